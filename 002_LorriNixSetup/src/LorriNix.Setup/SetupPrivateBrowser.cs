/*
 * Finds an installed Edge executable and launches it with one HTTPS address in a new private
 * window. FindEdge checks the per-user and then the machine-wide App Paths registration, then the
 * two Program Files folders, and returns the first path that exists. IsAvailable and Open each run
 * that search again; the result is not cached.
 */
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;

namespace LorriNix.Setup;

/// <summary>
/// Opens Patreon's own consent page for another Patreon account in an InPrivate Edge window,
/// so the user's normal browser session is never touched.
/// </summary>
internal static class SetupPrivateBrowser
{
    public static bool IsAvailable => FindEdge() is not null;

    public static void Open(Uri authorizationUri)
    {
        if (!authorizationUri.IsAbsoluteUri
            || authorizationUri.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(authorizationUri.UserInfo))
        {
            throw new ArgumentException("The Patreon authorization address must use HTTPS.", nameof(authorizationUri));
        }

        var edge = FindEdge()
            ?? throw new IOException("Microsoft Edge is required to use another Patreon account.");
        // With UseShellExecute off, the executable starts directly. ArgumentList passes each entry
        // as its own argument, so the URI stays a single argument.
        var start = new ProcessStartInfo
        {
            FileName = edge,
            UseShellExecute = false
        };
        start.ArgumentList.Add("--inprivate");
        start.ArgumentList.Add("--new-window");
        start.ArgumentList.Add(authorizationUri.AbsoluteUri);
        // Disposing the Process only releases its handle; it neither waits for the browser nor
        // closes it.
        using var _ = Process.Start(start)
            ?? throw new IOException("Microsoft Edge could not be opened.");
    }

    private static string? FindEdge()
    {
        foreach (var keyPath in new[]
        {
            @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe",
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe"
        })
        {
            // Reads the key's default value, and accepts it only if that path also exists on disk.
            if (Registry.GetValue(keyPath, string.Empty, null) is string path && File.Exists(path))
            {
                return path;
            }
        }

        foreach (var folder in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
        })
        {
            // GetFolderPath returns an empty string when a special folder is not defined on the
            // system, and such a folder is skipped.
            if (string.IsNullOrWhiteSpace(folder))
            {
                continue;
            }
            var path = Path.Combine(folder, "Microsoft", "Edge", "Application", "msedge.exe");
            if (File.Exists(path))
            {
                return path;
            }
        }

        return null;
    }
}
