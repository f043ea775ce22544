/*
 * Chooses the folder where recordings are stored and saves that choice. ResolveDirectory first
 * uses a valid path saved as JSON under local application data. Without one, it keeps the legacy
 * Pictures folder if that already holds recordings or metadata, and otherwise uses the Videos
 * default. Write stores the path that later ResolveDirectory calls return, and DataDirectory maps
 * the chosen folder to its metadata folder.
 */
using System.Text.Json;

namespace LorriNix.Contracts;

public static class RecordsStoragePreferences
{
    public static string PreferencePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LorriNix",
        "records-storage.json");
    public static string LegacyMediaDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        "LorriNix");
    public static string LegacyRecordsDirectory => Path.Combine(
        LegacyMediaDirectory,
        "Records");
    // Without a stored preference, legacy records/metadata stay in their
    // established place; only then is this default used.
    public static string DefaultRecordsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
        "LorriNix Records");

    public static string ResolveDirectory()
    {
        try
        {
            // A missing file, malformed JSON, a missing "directory" property or a non-string value
            // ends in the catch below, so resolution falls through to the legacy check instead of
            // throwing.
            using var document = JsonDocument.Parse(File.ReadAllText(PreferencePath));
            if (document.RootElement
                    .GetProperty("directory").GetString() is { } value
                && IsValidDirectory(value)) return Path.GetFullPath(value);
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or JsonException or KeyNotFoundException
            or InvalidOperationException) { }
        var legacyVideos = Directory.Exists(LegacyRecordsDirectory)
            && Directory.EnumerateFiles(LegacyRecordsDirectory, "*.mp4")
                .Any();
        // Only .json files named with exactly 16 lowercase hex characters count, so
        // "0123456789abcdef.json" qualifies while an uppercase or 15-character name does not.
        var legacyMetadata = Directory.Exists(Path.Combine(
                LegacyMediaDirectory, "Data"))
            && Directory.EnumerateFiles(Path.Combine(LegacyMediaDirectory, "Data"),
                "*.json").Any(file =>
                    Path.GetFileNameWithoutExtension(file) is { Length: 16 } key
                    && key.All(character => character is (>= 'a' and <= 'f')
                        or (>= '0' and <= '9')));
        return legacyVideos || legacyMetadata
            ? LegacyRecordsDirectory : DefaultRecordsDirectory;
    }

    /// <summary>
    /// The legacy layout keeps Data beside Records under the Pictures folder, and any other folder
    /// holds Data inside itself; normalized paths are compared case-insensitively.
    /// </summary>
    public static string DataDirectory(string recordsDirectory)
        => Path.GetFullPath(recordsDirectory).Equals(
                Path.GetFullPath(LegacyRecordsDirectory),
                StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(LegacyMediaDirectory, "Data")
            : Path.Combine(recordsDirectory, "Data");

    public static bool IsValidDirectory(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 1024
            || !Path.IsPathFullyQualified(value)) return false;
        try
        {
            // A root such as "C:\" is rejected because its full path equals its own root.
            var full = Path.GetFullPath(value);
            return !full.Equals(Path.GetPathRoot(full), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException
            or NotSupportedException or PathTooLongException) { return false; }
    }

    public static void Write(string directory)
    {
        if (!IsValidDirectory(directory)) throw new ArgumentException(
            "Select a non-root absolute folder.", nameof(directory));
        Directory.CreateDirectory(Path.GetDirectoryName(PreferencePath)!);
        var temporary = PreferencePath + ".tmp";
        // Writing to a .tmp file first, then moving it over the preference, avoids truncating the
        // live file mid-write.
        File.WriteAllText(temporary, JsonSerializer.Serialize(
            new { directory = Path.GetFullPath(directory) }));
        File.Move(temporary, PreferencePath, true);
    }
}
