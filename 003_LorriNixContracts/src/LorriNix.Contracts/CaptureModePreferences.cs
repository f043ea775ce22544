using System.Text.Json;

namespace LorriNix.Contracts;

/// <summary>
/// How the app reaches a game window, stored as a per-user preference.
/// </summary>
public static class CaptureModePreferences
{
    public const string Direct = "gpu_direct";
    public const string Compatible = "window_compatible";

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LorriNix",
        "capture-mode.json");

    // Any unreadable value resolves to the default. A missing file during first launch is the
    // same outcome as a damaged one, and the preference cannot report failure to its callers.
    public static string Read(string? path = null)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path ?? DefaultPath));
            // Only an exact match selects Compatible; an unknown string or JSON null becomes
            // Direct. A non-object root or a non-string value throws InvalidOperationException
            // into the catch below.
            return document.RootElement.GetProperty("mode").GetString() == Compatible
                ? Compatible
                : Direct;
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException
                or InvalidOperationException)
        {
            return Direct;
        }
    }

    public static void Write(string mode, string? path = null)
    {
        // Checking before touching disk keeps the file limited to the two strings Read recognizes.
        if (mode != Direct && mode != Compatible)
        {
            throw new ArgumentOutOfRangeException(nameof(mode));
        }
        var target = path ?? DefaultPath;
        // Needed on the first write, when the folder may not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Write beside the destination and move it over, so a reader can never observe a torn file.
        var scratch = target + ".tmp";
        File.WriteAllText(scratch, JsonSerializer.Serialize(new { mode }));
        File.Move(scratch, target, overwrite: true);
    }
}
