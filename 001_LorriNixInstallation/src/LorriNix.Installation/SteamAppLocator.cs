/*
 * Finds an installed Steam app by checking candidate library folders in order and returning the
 * first whose app manifest matches the requested app id and whose install folder holds the given
 * executable. Find reads each manifest through ReadSmallText, pulls quoted pairs with Value and
 * rejects install folder names that SafeLeaf refuses. Filesystem, argument and regex-timeout
 * errors from one library are swallowed so the next library is still tried; null means none
 * qualified.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LorriNix.Installation;

public sealed record SteamAppInstallation(string InstallPath, string? BuildId);

public static class SteamAppLocator
{
    /// <summary>
    /// Manifests larger than 1,048,576 bytes are treated as absent rather than read.
    /// </summary>
    private const long MaximumManifestBytes = 1024 * 1024;
    public static SteamAppInstallation? Find(IEnumerable<string> libraries, string appId, string executable)
    {
        ArgumentNullException.ThrowIfNull(libraries);
        ArgumentException.ThrowIfNullOrWhiteSpace(appId);
        ArgumentException.ThrowIfNullOrWhiteSpace(executable);
        foreach (string library in libraries)
            try
            {
                string? text = ReadSmallText(Path.Combine(library, "steamapps", $"appmanifest_{appId}.acf"));
                // The appid inside the file must equal the requested id exactly (ordinal), so a
                // manifest whose content names another app is skipped.
                if (text is null || Value(text, "appid") != appId) continue;
                string? installDir = Value(text, "installdir");
                if (!SafeLeaf(installDir)) continue;
                string target = Path.GetFullPath(Path.Combine(library, "steamapps", "common", installDir!));
                if (!File.Exists(Path.Combine(target, executable))) continue;
                string? build = Value(text, "buildid");
                // A build id is kept only if every character is an ASCII digit: "12345" is kept,
                // "12a" becomes null, and an empty value passes All and stays empty.
                return new SteamAppInstallation(target, build is not null && build.All(char.IsAsciiDigit) ? build : null);
            }
            catch (Exception error) when (IsMetadataError(error)) { }
        return null;
    }
    private static string? ReadSmallText(string path)
    {
        FileInfo target = new(path);
        return target.Exists && target.Length <= MaximumManifestBytes
            ? File.ReadAllText(path)
            : null;
    }
    private static string? Value(string text, string key)
    {
        // Takes the first quoted "key" "value" pair anywhere in the text, case-insensitively and
        // regardless of nesting; a value cannot contain a quote, and the 100 ms timeout throws
        // RegexMatchTimeoutException, which Find catches.
        Match match = Regex.Match(text, "\"" + Regex.Escape(key) + "\"\\s+\"(?<value>[^\"]*)\"",
            RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100));
        return match.Success ? match.Groups["value"].Value : null;
    }
    /// <summary>
    /// Allows exactly one path segment, with no separator, drive colon, NUL or invalid file-name
    /// character and not . or .., so the combined target stays directly under steamapps/common.
    /// </summary>
    private static bool SafeLeaf(string? value) => !string.IsNullOrWhiteSpace(value) && value is not "." and not ".." &&
        value.IndexOfAny(['/', '\\', ':', '\0']) < 0 && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    private static bool IsMetadataError(Exception exception) => exception
        is IOException or UnauthorizedAccessException or ArgumentException or
           NotSupportedException or System.Security.SecurityException or RegexMatchTimeoutException;
}
