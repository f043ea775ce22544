using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security;
using System.Windows.Media.Imaging;

namespace LorriNix.Setup;

/// <summary>One showcase clip: its embedded media and its artist credit.</summary>
internal sealed record SetupClip(string Video, string Poster, string Credit, string CreditName, Uri Profile);

/// <summary>
/// Provides media embedded at build time. The video is extracted to a temporary directory
/// because a media element needs a file URI.
/// </summary>
internal static class SetupMediaLibrary
{
    /// <summary>
    /// Embedded media must be named with this prefix.
    /// </summary>
    private static string ResourceName(string file) => "LorriNix.SetupMedia." + file;
    private static string ExtractionRoot => Path.Combine(Path.GetTempPath(), "LorriNixSetup", "media");

    private static readonly Uri SynelixProfile = new("https://www.instagram.com/synelix.fh/");
    private static readonly Uri LanlaDexProfile = new("https://www.instagram.com/lanladex/");

    /// <summary>The showcase clips with their posters and credits.</summary>
    public static IReadOnlyList<SetupClip> Playlist { get; } =
    [
        new("setup-synelix.mp4", "setup-synelix.jpg", "@synelix.fh", "Synelix | Forza Horizon Photography", SynelixProfile),
        new("setup-lanladex-1.mp4", "setup-lanladex-1.jpg", "@lanladex", "lanladex", LanlaDexProfile),
        new("setup-lanladex-2.mp4", "setup-lanladex-2.jpg", "@lanladex", "lanladex", LanlaDexProfile),
        new("setup-lanladex-3.mp4", "setup-lanladex-3.jpg", "@lanladex", "lanladex", LanlaDexProfile)
    ];

    public static BitmapImage? LoadPoster(SetupClip clip)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName(clip.Poster));
        if (stream is null) return null;
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole stream inside EndInit, so the using can dispose the stream on
        // return. Freeze lets other threads use the image.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>Extracts the clip's video to a temporary file; returns null when it is missing or cannot be written.</summary>
    public static Uri? ExtractVideo(SetupClip clip)
    {
        try
        {
            using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName(clip.Video));
            if (resource is null) return null;
            Directory.CreateDirectory(ExtractionRoot);
            var destination = Path.Combine(ExtractionRoot, clip.Video);
            // An existing file is reused only when its length matches the resource. A truncated
            // earlier copy is extracted again, but an equal length counts as current.
            if (!File.Exists(destination) || new FileInfo(destination).Length != resource.Length)
            {
                // The copy goes to a name unique to this process and is then moved into place. Two
                // running setups never write the same file, and a reader never sees a half-written
                // video.
                var partial = $"{destination}.{Environment.ProcessId}.partial";
                using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    resource.CopyTo(output);
                }
                File.Move(partial, destination, overwrite: true);
            }
            return new Uri(destination, UriKind.Absolute);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            // Only I/O, access and security failures become null. Other exceptions reach the
            // caller.
            return null;
        }
    }

    /// <summary>Removes the extracted media. Best-effort: another process may briefly hold the files.</summary>
    public static void DeleteExtractedFiles()
    {
        try
        {
            // This also removes any leftover partial files.
            if (Directory.Exists(ExtractionRoot)) Directory.Delete(ExtractionRoot, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
        }
    }
}
