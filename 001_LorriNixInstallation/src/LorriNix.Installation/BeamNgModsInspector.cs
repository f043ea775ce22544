using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LorriNix.Installation;

/// <summary>
/// Reads BeamNG.drive's own settings and mod database to decide whether the
/// game has turned its mods off, or is about to, and why.
///
/// This class never changes anything; it only reports what it finds.
/// </summary>
public static partial class BeamNgModsInspector
{
    /// <summary>
    /// The mod's name in BeamNG.drive's mod database.
    /// </summary>
    public const string LorriNixModName = "lorrinix_beamng";

    public const string NeedsAttentionStage = "Needs attention";

    public const string OffAfterUpdateStatus
        = "BeamNG turned its mods off after updating. Reactivate them in BeamNG › Mods.";

    public const string OffAfterUpdateDetail
        = "BeamNG.drive turned its mods off after its update, so LorriNix is not loaded. "
        + "In BeamNG.drive, open Mods and select \"I accept the risk, reactivate all mods\". "
        + "If LorriNix still waits, restart BeamNG.drive.";

    public const string OffAtNextStartStatus
        = "BeamNG was updated and turns its mods off at its next start. "
        + "Reactivate them in BeamNG › Mods.";

    public const string OffAtNextStartDetail
        = "BeamNG.drive was updated and turns its mods off at its next start, so LorriNix will not load. "
        + "Once it has started, open Mods and select \"I accept the risk, reactivate all mods\".";

    public const string LorriNixModOffStatus
        = "The LorriNix mod is turned off in BeamNG. Turn it on in BeamNG › Mods.";

    public const string LorriNixModOffDetail
        = "The lorrinix_beamng mod is turned off in BeamNG.drive. Turn it back on in "
        + "BeamNG.drive's Mods list, then LorriNix connects by itself.";

    /// <summary>BeamNG.drive's version strings start "MAJOR.MINOR"; what follows varies between releases of the same branch.</summary>
    private static readonly Regex MajorVersionPattern = new(@"^(\d+\.\d+)", RegexOptions.CultureInvariant);

    // Upper bounds for reading BeamNG.drive's files.
    internal const long MaxSettingsBytes = 1L << 20;
    /// <summary>
    /// 64L &lt;&lt; 20 is 64 MiB, or 67,108,864 bytes.
    /// </summary>
    internal const long MaxModsDatabaseBytes = 64L << 20;
    internal const long MaxIntegrityBytes = 64L << 20;

    /// <summary>
    /// The game's JSON files may hold comments and trailing commas.
    /// </summary>
    private static readonly JsonReaderOptions ReaderOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public static readonly BeamNgModsInspection UnknownInspection = new(
        BeamNgModsState.Unknown, string.Empty, string.Empty);

    public static readonly BeamNgModsInspection OnInspection = new(
        BeamNgModsState.On, string.Empty, string.Empty);

    public static BeamNgModsInspection Evaluate(
        string? settingsJson,
        string? modsDatabaseJson,
        string? installedGameVersion)
        => Evaluate(
            FromText(settingsJson, bytes => ParseSettings(bytes)),
            FromText(modsDatabaseJson, bytes => ParseModsDatabase(bytes)),
            installedGameVersion);

    /// <summary>
    /// Decides the mods state: off after an update when the settings say so,
    /// off at the next start when the game build the settings last recorded
    /// belongs to another branch than the installed one and any mod is listed,
    /// and off when the mod itself is listed as inactive.
    /// </summary>
    internal static BeamNgModsInspection Evaluate(
        BeamNgFile<BeamNgSettings> settings,
        BeamNgFile<BeamNgModsDatabase> modsDatabase,
        string? installedGameVersion)
    {
        // Without readable settings no state can be decided, even when the mod database is fine.
        if (!settings.Readable)
        {
            return UnknownInspection;
        }

        // This is checked before the mod database's readability, so an unreadable database cannot
        // hide mods that were already turned off.
        if (settings.Value?.DisableModsAfterUpdate == true)
        {
            return new BeamNgModsInspection(
                BeamNgModsState.OffAfterUpdate, OffAfterUpdateStatus, OffAfterUpdateDetail);
        }

        // A readable database is required for the branch and mod checks below.
        if (!modsDatabase.Readable)
        {
            return UnknownInspection;
        }

        var lastVersion = settings.Value?.LastVersion;
        var installedMajor = MajorVersion(installedGameVersion);

        if (!string.IsNullOrEmpty(lastVersion) && installedMajor is not null
            && modsDatabase.Value?.AnyMod == true
            && !string.Equals(MajorVersion(lastVersion), installedMajor, StringComparison.Ordinal))
        {
            return new BeamNgModsInspection(
                BeamNgModsState.OffAtNextStart, OffAtNextStartStatus, OffAtNextStartDetail);
        }

        // Compared with false so that a missing record, or one without a boolean "active", counts
        // as on.
        if (modsDatabase.Value?.LorriNixModActive == false)
        {
            return new BeamNgModsInspection(
                BeamNgModsState.LorriNixModOff, LorriNixModOffStatus, LorriNixModOffDetail);
        }

        return OnInspection;
    }

    /// <summary>
    /// The detail to show while the game runs: mods that were to be turned off
    /// at the next start are reported as turned off after the update.
    /// </summary>
    public static string RunningDetail(BeamNgModsInspection inspection)
        => inspection.State == BeamNgModsState.OffAtNextStart
            ? OffAfterUpdateDetail
            : inspection.Detail;

    /// <summary>Two builds belong to one branch when their MAJOR.MINOR prefixes match; patch and build number do not matter.</summary>
    public static string? MajorVersion(string? version)
    {
        if (string.IsNullOrEmpty(version))
        {
            return null;
        }

        var match = MajorVersionPattern.Match(version);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// The installed game build, read from the top-level "version" property of
    /// the game's integrity file.
    /// </summary>
    public static string? ReadInstalledVersion(ReadOnlySpan<byte> integrityJson)
    {
        try
        {
            // Utf8JsonReader does not accept a leading byte order mark, so it is dropped first.
            var reader = new Utf8JsonReader(WithoutByteOrderMark(integrityJson), ReaderOptions);
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                return null;
            }

            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                // The name is checked before Read moves the reader off the property name.
                var isVersion = reader.ValueTextEquals("version"u8);
                if (!reader.Read())
                {
                    return null;
                }

                if (isVersion)
                {
                    // The first "version" property decides the result. A non-string value gives
                    // null instead of searching further.
                    return reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
                }

                // Skip moves past a nested object or array. On a primitive value it leaves the
                // reader where it is.
                reader.Skip();
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // Malformed or truncated JSON gives null, the same as a file with no version.
            return null;
        }

        return null;
    }

    /// <summary>
    /// Reads whether the mod database's "mods" object lists any mod, and the
    /// "active" flag of the lorrinix_beamng record.
    /// </summary>
    internal static BeamNgModsDatabase? ParseModsDatabase(ReadOnlySpan<byte> modsDatabaseJson)
    {
        try
        {
            var reader = new Utf8JsonReader(WithoutByteOrderMark(modsDatabaseJson), ReaderOptions);
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                return null;
            }

            var anyMod = false;
            bool? lorriNixModActive = null;

            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                var isMods = reader.ValueTextEquals("mods"u8);
                reader.Read();

                // Other top-level properties, and a "mods" value that is not an object, are
                // skipped whole.
                if (!isMods || reader.TokenType != JsonTokenType.StartObject)
                {
                    reader.Skip();
                    continue;
                }

                while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
                {
                    // Every property name counts as a listed mod, even one whose value is not an
                    // object.
                    anyMod = true;
                    // GetString unescapes the name and allows a case-insensitive match, which
                    // ValueTextEquals cannot do.
                    var isLorriNix = string.Equals(reader.GetString(), LorriNixModName, StringComparison.OrdinalIgnoreCase);
                    reader.Read();

                    if (isLorriNix && reader.TokenType == JsonTokenType.StartObject)
                    {
                        // ReadActive consumes the record through its closing brace, so the loop
                        // resumes at the next mod. With duplicate records, the last one read wins.
                        lorriNixModActive = ReadActive(ref reader);
                    }
                    else
                    {
                        reader.Skip();
                    }
                }
            }

            // Any early stop, such as "mods" ending on a non-property token or content after the
            // top-level object, makes the whole database unreadable rather than partly read.
            return IsWholeObject(ref reader) ? new BeamNgModsDatabase(anyMod, lorriNixModActive) : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // FromText turns this null into an unreadable file.
            return null;
        }
    }

    /// <summary>
    /// Reads the boolean "active" entry of a mod's record; null when it is
    /// missing or not a boolean.
    /// </summary>
    private static bool? ReadActive(ref Utf8JsonReader reader)
    {
        // With duplicate "active" entries the last boolean wins. A later non-boolean entry does
        // not reset an earlier one.
        bool? active = null;
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            var isActive = reader.ValueTextEquals("active"u8);
            reader.Read();
            if (isActive && reader.TokenType is JsonTokenType.True or JsonTokenType.False)
            {
                active = reader.GetBoolean();
            }
            else
            {
                reader.Skip();
            }
        }

        return active;
    }

    /// <summary>
    /// Drops a leading UTF-8 byte order mark.
    /// </summary>
    internal static ReadOnlySpan<byte> WithoutByteOrderMark(ReadOnlySpan<byte> bytes)
        => bytes.StartsWith("\uFEFF"u8) ? bytes[3..] : bytes;

    /// <summary>
    /// A null text means the file is missing. Text that fails to parse means the file is
    /// unreadable.
    /// </summary>
    private static BeamNgFile<T> FromText<T>(string? json, Func<byte[], T?> parse) where T : class
        => json is null
            ? BeamNgFile<T>.Missing
            : parse(Encoding.UTF8.GetBytes(json)) is T value
                ? new BeamNgFile<T>(true, value)
                : BeamNgFile<T>.Unreadable;

    /// <summary>True when the reader is back at the end of the top-level object being parsed and nothing else follows.</summary>
    private static bool IsWholeObject(ref Utf8JsonReader reader)
        => reader.TokenType == JsonTokenType.EndObject
           && reader.CurrentDepth == 0
           && !reader.Read();
}

/// <summary>
/// The mods state found in the game's files, with the status line and the
/// detail text to show for it.
/// </summary>
public sealed record BeamNgModsInspection(
    BeamNgModsState State,
    string Status,
    string Detail)
{
    /// <summary>
    /// True when BeamNG.drive has turned, or is about to turn, its mods or
    /// lorrinix_beamng off.
    /// </summary>
    public bool KeepsLorriNixOff
        => State is BeamNgModsState.OffAfterUpdate
            or BeamNgModsState.OffAtNextStart or BeamNgModsState.LorriNixModOff;
}

/// <summary>The parts of BeamNG.drive's settings file that the inspection uses.</summary>
internal sealed record BeamNgSettings(bool? DisableModsAfterUpdate, string? LastVersion);

/// <summary>
/// The parts of BeamNG.drive's mod database that the inspection uses: whether
/// any mod is listed, and whether lorrinix_beamng is active.
/// </summary>
internal sealed record BeamNgModsDatabase(bool AnyMod, bool? LorriNixModActive);
