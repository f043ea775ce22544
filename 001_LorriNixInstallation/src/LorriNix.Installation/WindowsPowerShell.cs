namespace LorriNix.Installation;

/// <summary>
/// Locates Windows PowerShell (powershell.exe) on disk: first under the System directory,
/// then in every fully qualified directory on PATH.
/// </summary>
public static class WindowsPowerShell
{
    public const string MissingMessage =
        "Windows PowerShell (powershell.exe) was not found on this PC, and LorriNix needs it to " +
        "connect to Forza. Check that Windows PowerShell opens from the Start menu, then " +
        "restart LorriNix.";

    /// <summary>The PowerShell executable LorriNix's scripts can use, or null.</summary>
    public static string? Resolve() =>
        Resolve(
            Environment.SystemDirectory,
            Environment.GetEnvironmentVariable("PATH"),
            File.Exists);

    public static string? Resolve(string systemDirectory, string? path, Func<string, bool> exists)
    {
        var candidates = new List<string>();

        if (!string.IsNullOrWhiteSpace(systemDirectory))
        {
            candidates.Add(Path.Combine(systemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"));
        }

        foreach (var raw in (path ?? string.Empty).Split(Path.PathSeparator,
            StringSplitOptions.RemoveEmptyEntries))
        {
            var directory = raw.Trim().Trim('"');
            if (directory.Length == 0) continue;
            try
            {
                if (Path.IsPathFullyQualified(directory))
                    candidates.Add(Path.Combine(directory, "powershell.exe"));
            }
            catch (ArgumentException)
            {
                // A malformed PATH entry proves nothing about PowerShell.
            }
        }

        return candidates.FirstOrDefault(exists);
    }
}
