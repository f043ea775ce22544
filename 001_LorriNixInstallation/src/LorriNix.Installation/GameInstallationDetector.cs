/*
 * Finds Assetto Corsa and BeamNG.drive install folders and BeamNG's user-data folder, and stores
 * manually chosen game folders in a JSON file. Detect first gathers Steam library paths, either
 * from explicit roots or from the registry and common drive locations, each expanded through
 * SteamVdfParser. For each game, a stored override path is walked upward to a validated game root;
 * if that fails, each library's app manifest and steamapps\common folder are probed. BeamNG's user
 * data is then resolved through a fixed chain: explicit option, launcher ini, startup.ini, legacy
 * registry value, then the default local-app-data folder. Most filesystem and registry failures
 * become null results or diagnostic text instead of exceptions.
 */
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using LorriNix.Contracts;

namespace LorriNix.Installation;

/// <summary>Detection of simulators using Steam manifests and safe path suggestions.</summary>
public sealed class GameInstallationDetector
{
    private const string AssettoAppId = "244210";
    private const string BeamNgAppId = "284160";
    /// <summary>
    /// Captures the quoted value after the first "installdir" key; the captured value ends at the
    /// next double quote, so it can never contain one.
    /// </summary>
    private static readonly Regex InstallDirRegex = new("\"installdir\"\\s+\"(?<value>[^\"]+)\"", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Returns two entries, Assetto Corsa first. Libraries are resolved once and shared by both
    /// games, even when both overrides succeed. A valid override wins outright. Otherwise the Steam
    /// result is used, and WithChosenFolder explains a rejected override when Steam also failed.
    /// </summary>
    public IReadOnlyList<GameInstallation> Detect(GameDetectionOptions? options = null)
    {
        options ??= new();
        var libraries = ResolveLibraries(options);
        var assetto = DetectOverride(options, "assetto-corsa", "Assetto Corsa") ?? WithChosenFolder(options, "assetto-corsa", DetectSteamGame(libraries, AssettoAppId, "assettocorsa", IsAssetto, "assetto-corsa", "Assetto Corsa"));
        var beamNg = DetectOverride(options, "beamng-drive", "BeamNG.drive") ?? WithChosenFolder(options, "beamng-drive", DetectSteamGame(libraries, BeamNgAppId, "BeamNG.drive", IsBeamNg, "beamng-drive", "BeamNG.drive"));
        // Runs even when BeamNG was not found; InstallPath is then null, so the startup.ini step
        // is skipped.
        var beamResolution = ResolveBeamNgUserData(options, beamNg.InstallPath);
        beamNg = beamNg with { UserDataPath = beamResolution.Path, UserDataDiagnostic = beamResolution.Diagnostic };
        return [assetto, beamNg];
    }

    private static GameInstallation? DetectOverride(GameDetectionOptions options, string gameId, string displayName)
    {
        // Returns null, which lets Detect fall back to Steam, when there is no map, no entry for
        // this id, or a blank entry.
        if (options.GamePathOverrides is null || !options.GamePathOverrides.TryGetValue(gameId, out var overridePath) || string.IsNullOrWhiteSpace(overridePath)) return null;
        try
        {
            // An accepted override gets the same status as a Steam hit but no build id, because no
            // manifest is read on this path.
            return TryResolveGameRoot(gameId, overridePath, out var gameRoot)
                ? new(gameId, displayName, gameRoot, null, null, AdapterStatus.NotInstalled)
                : null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>Explains a rejected user-chosen folder instead of implying none was tried.</summary>
    private static GameInstallation WithChosenFolder(GameDetectionOptions options, string gameId, GameInstallation game)
    {
        // Text is only added when detection failed and a non-blank choice existed, which means
        // DetectOverride already rejected that folder.
        if (game.IsDetected || options.GamePathOverrides is null || !options.GamePathOverrides.TryGetValue(gameId, out var chosen) || string.IsNullOrWhiteSpace(chosen))
            return game;
        // TrimEnd drops the trailing space left when the Steam diagnostic is null or empty.
        return game with { DetectionDiagnostic = $"The folder chosen in LorriNix ({chosen}) is not a valid game folder. {game.DetectionDiagnostic}".TrimEnd() };
    }

    public static bool IsAssetto(string path) =>
        File.Exists(Path.Combine(path, "acs.exe")) &&
        Directory.Exists(Path.Combine(path, "content")) &&
        Directory.Exists(Path.Combine(path, "apps"));

    public static bool IsBeamNg(string path) =>
        File.Exists(Path.Combine(path, "BeamNG.drive.exe")) &&
        Directory.Exists(Path.Combine(path, "Bin64")) &&
        File.Exists(Path.Combine(path, "gameengine.zip"));

    /// <summary>Searches upwards from an exact path shown in the native Browse dialog.</summary>
    public static bool TryResolveGameRoot(string gameId, string? selectedPath, out string gameRoot)
    {
        // The walk checks the selected path and up to eight ancestors, nine folders in all. For
        // example, choosing ...\assettocorsa\content\cars validates two levels up. An unknown
        // gameId gets a validator that always fails. Path or IO errors end the walk with false and
        // an empty gameRoot.
        gameRoot = string.Empty;
        if (string.IsNullOrWhiteSpace(selectedPath)) return false;
        var validator = gameId switch { "assetto-corsa" => (Func<string, bool>)IsAssetto, "beamng-drive" => IsBeamNg, _ => static _ => false };
        try
        {
            var candidate = Path.GetFullPath(selectedPath);
            for (var depth = 0; depth <= 8; depth++)
            {
                if (validator(candidate)) { gameRoot = candidate; return true; }
                var parent = Directory.GetParent(candidate);
                if (parent is null) break;
                candidate = parent.FullName;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or IOException or UnauthorizedAccessException) { }
        return false;
    }

    /// <summary>Extracts BeamNG's active-version user-data root from the exact Browse path.</summary>
    public static bool TryResolveBeamNgUserDataPath(string? selectedPath, out string userDataPath, GameDetectionOptions? options = null)
    {
        userDataPath = string.Empty;
        if (string.IsNullOrWhiteSpace(selectedPath)) return false;
        try
        {
            // The reference root comes from the default chain without a game root, so startup.ini
            // is not consulted here.
            var root = ResolveBeamNgUserData(options ?? new(), null).Path;
            var candidate = Path.GetFullPath(selectedPath);
            for (var depth = 0; depth <= 8; depth++)
            {
                // A candidate is accepted if it is a version root itself, or if it equals the
                // default root. For example, ...\BeamNG.drive\0.32\mods\vehicles walks up to 0.32,
                // whose parent is BeamNG.drive and which contains mods.
                if (IsBeamNgUserDataVersionRoot(candidate) || (root is not null && candidate.Equals(root, StringComparison.OrdinalIgnoreCase)))
                {
                    userDataPath = candidate;
                    return true;
                }
                // When the walk reaches a folder named BeamNG.drive, the resolution chain is rerun
                // with options built from that folder alone. Whatever path that yields is
                // accepted.
                if (Path.GetFileName(Path.TrimEndingDirectorySeparator(candidate)).Equals("BeamNG.drive", StringComparison.OrdinalIgnoreCase))
                {
                    var versionRoot = ResolveBeamNgUserData(new(null, candidate, null, null, null), null).Path;
                    if (versionRoot is not null) { userDataPath = versionRoot; return true; }
                }
                var parent = Directory.GetParent(candidate);
                if (parent is null) break;
                candidate = parent.FullName;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or IOException or UnauthorizedAccessException) { }
        return false;
    }

    /// <summary>Exposed for focused tests; production calls use the default filesystem/registry context.</summary>
    public static IReadOnlyList<string> SteamLibraries(GameDetectionOptions? options = null) => ResolveLibraries(options ?? new());

    /// <summary>
    /// Explicit SteamRoots bypass both registry and drive scanning. A non-null FixedDriveRoots,
    /// even an empty one, suppresses the registry read. Every root is expanded into library paths.
    /// Duplicates are removed case-insensitively, keeping first-seen order, so registry-derived
    /// libraries come before drive-scan ones.
    /// </summary>
    private static IReadOnlyList<string> ResolveLibraries(GameDetectionOptions options)
    {
        var roots = new List<string>();
        if (options.SteamRoots is { Count: > 0 }) roots.AddRange(options.SteamRoots);
        else
        {
            // An explicit fixture is hermetic by design. The real registry is
            // intentionally preferred only in normal production operation.
            if (options.FixedDriveRoots is null && OperatingSystem.IsWindows()) roots.AddRange(ReadRegistrySteamRoots());
            roots.AddRange(FindConventionalSteamRoots(options.FixedDriveRoots));
        }
        return roots
            .Where(static path => !string.IsNullOrWhiteSpace(path))
            .SelectMany(SteamVdfParser.ReadLibraryPaths)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Tries four key opens, two hives times two registry views, and reads three values from each.
    /// SteamExe holds an executable path, so its directory is used instead. Repeats across views
    /// are left for the later Distinct, and a hive or view that throws is skipped.
    /// </summary>
    private static IEnumerable<string> ReadRegistrySteamRoots()
    {
        var results = new List<string>();
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine }) foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var steam = root.OpenSubKey("Software\\Valve\\Steam");
                foreach (var valueName in new[] { "SteamPath", "InstallPath", "SteamExe" })
                {
                    if (steam?.GetValue(valueName) is not string value || string.IsNullOrWhiteSpace(value)) continue;
                    var candidate = valueName == "SteamExe" ? Path.GetDirectoryName(value) : value;
                    if (!string.IsNullOrWhiteSpace(candidate)) results.Add(candidate);
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        }
        return results;
    }

    /// <summary>
    /// Lazily yields each candidate under a fixed drive that has a steamapps subfolder. The empty
    /// relative entry tests the drive root itself. A drive root that cannot form a valid full path
    /// is skipped, not fatal.
    /// </summary>
    private static IEnumerable<string> FindConventionalSteamRoots(IReadOnlyList<string>? fixedDriveRoots)
    {
        IEnumerable<string?> roots = fixedDriveRoots ?? (OperatingSystem.IsWindows() ? ReadyFixedDriveRoots() : Array.Empty<string>());
        foreach (var driveRoot in roots.Where(static path => !string.IsNullOrWhiteSpace(path)))
            foreach (var relative in new[] { "", "Steam", "SteamLibrary", Path.Combine("Program Files (x86)", "Steam"), Path.Combine("Program Files", "Steam") })
            {
                string candidate;
                try { candidate = Path.GetFullPath(Path.Combine(driveRoot!, relative)); }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { continue; }
                if (Directory.Exists(Path.Combine(candidate, "steamapps"))) yield return candidate;
            }
    }

    /// <summary>
    /// Only fixed drives that report ready are yielded; a drive whose properties throw is skipped.
    /// </summary>
    private static IEnumerable<string?> ReadyFixedDriveRoots()
    {
        foreach (var drive in DriveInfo.GetDrives())
        {
            string? root = null;
            try { if (drive.DriveType == DriveType.Fixed && drive.IsReady) root = drive.RootDirectory.FullName; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            if (root is not null) yield return root;
        }
    }

    /// <summary>
    /// Within each library, the default folder name applies unless a readable manifest supplies a
    /// safe installdir. The first library whose folder passes the validator wins, carrying the
    /// manifest's buildid if any. Libraries without a manifest are still probed at the default
    /// name, so hand-copied installs can be found.
    /// </summary>
    private static GameInstallation DetectSteamGame(IReadOnlyList<string> libraries, string appId, string fallbackDirectory, Func<string, bool> validator, string gameId, string displayName)
    {
        var diagnostics = new List<string>();
        foreach (var library in libraries)
        {
            var manifest = Path.Combine(library, "steamapps", $"appmanifest_{appId}.acf");
            var installDirectory = fallbackDirectory;
            string? buildId = null;
            if (File.Exists(manifest))
            {
                try
                {
                    var manifestText = File.ReadAllText(manifest);
                    var find = InstallDirRegex.Match(manifestText);
                    // Steam's value is an untrusted path segment. Only accept a
                    // plain leaf name, then still require the game validators
                    // before exposing the complete folder to the GUI.
                    if (find.Success && IsSafeInstallDirectory(find.Groups["value"].Value)) installDirectory = find.Groups["value"].Value;
                    buildId = ReadVdfValue(manifestText, "buildid");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* treat unreadable manifest as unknown */ }
            }
            var gameRoot = Path.GetFullPath(Path.Combine(library, "steamapps", "common", installDirectory));
            if (validator(gameRoot)) return new(gameId, displayName, gameRoot, null, buildId, AdapterStatus.NotInstalled);
            // Notes are kept only where something was found: a manifest whose folder is missing or
            // incomplete, or a folder without a manifest. A library with neither adds nothing.
            if (File.Exists(manifest)) diagnostics.Add(Directory.Exists(gameRoot) ? $"Steam lists it in {library}, but {gameRoot} is incomplete (game executable or files missing)." : $"Steam lists it in {library}, but {gameRoot} does not exist.");
            else if (Directory.Exists(gameRoot)) diagnostics.Add($"{gameRoot} exists without a Steam manifest and is incomplete.");
        }
        // For two libraries with no matches, the final diagnostic reads "2 Steam libraries
        // checked. None lists Steam app 244210."
        var librarySummary = libraries.Count == 0 ? "No Steam library was found." : $"{libraries.Count} Steam libraries checked.";
        return new(gameId, displayName, null, null, null, AdapterStatus.NotDetected)
        {
            DetectionDiagnostic = diagnostics.Count == 0
                ? $"{librarySummary} None lists Steam app {appId}."
                : $"{librarySummary} {string.Join(" ", diagnostics)}"
        };
    }

    /// <summary>
    /// Accepts only a single leaf name. Blank values, "." and "..", rooted paths, and anything with
    /// either separator are rejected; for example, "..\\x" fails on the separator. A rejected value
    /// leaves the default folder name in use.
    /// </summary>
    private static bool IsSafeInstallDirectory(string value) =>
        !string.IsNullOrWhiteSpace(value) &&
        value is not ("." or "..") &&
        !Path.IsPathFullyQualified(value) &&
        value.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]) < 0;

    /// <summary>
    /// Builds a new case-insensitive pattern on each call and takes the first match. It returns
    /// null when the key is absent or its value is empty, because the value pattern needs at least
    /// one character.
    /// </summary>
    private static string? ReadVdfValue(string text, string key)
    {
        var match = new Regex("\\\"" + Regex.Escape(key) + "\\\"\\s+\\\"(?<value>[^\\\"]+)\\\"", RegexOptions.IgnoreCase).Match(text);
        return match.Success ? match.Groups["value"].Value : null;
    }

    /// <summary>
    /// BeamNG stores its active data folder in user settings, and Steam may move
    /// the install library. A launch parameter, startup/launcher user folder,
    /// sorted version folders, then the default are all checked before treating
    /// the drive's default user data as missing.
    /// </summary>
    private static BeamNgUserDataResolution ResolveBeamNgUserData(GameDetectionOptions options, string? gameRoot = null)
    {
        // An explicit root that does not resolve falls through silently to the later steps, with
        // no diagnostic.
        if (!string.IsNullOrWhiteSpace(options.BeamNgUserDataRoot))
        {
            var selected = ResolveBeamNgDirectory(options.BeamNgUserDataRoot!, allowDirect: true);
            if (selected is not null) return new(selected, null);
        }
        var localAppData = options.LocalAppData ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var launcherIni = Path.Combine(localAppData, "BeamNG", "BeamNG.drive.ini");
        // Once this ini exists, the startup.ini and registry steps are both skipped. If it has no
        // userFolder value, resolution goes straight to the default folder.
        if (File.Exists(launcherIni))
        {
            try
            {
                // Files over 64 KiB (65,536 bytes) are refused before any line is read.
                if (new FileInfo(launcherIni).Length > 64 * 1024)
                    return new(null, "BeamNG.drive.ini is too large to read safely. Check Manage User Folder in the BeamNG launcher.");
                var configured = ReadIniValue(launcherIni, "userFolder");
                if (!string.IsNullOrWhiteSpace(configured))
                {
                    // A relative userFolder is resolved against the ini's own folder, ...\BeamNG
                    // under local app data.
                    var launcherRoot = ResolveBeamNgDirectory(Path.GetFullPath(configured!, Path.GetDirectoryName(launcherIni)!), allowDirect: true);
                    return launcherRoot is null
                        ? new(null, "BeamNG.drive.ini points to an unavailable user folder. Check Manage User Folder in the BeamNG launcher.")
                        : new(launcherRoot, null);
                }
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                return new(null, "BeamNG.drive.ini could not be read or contains an invalid userFolder path. Check Manage User Folder in the BeamNG launcher.");
            }
        }

        var startupIni = gameRoot is null ? null : Path.Combine(gameRoot, "startup.ini");
        // Only consulted when no launcher ini exists and the game root is known.
        if (!File.Exists(launcherIni) && startupIni is not null && File.Exists(startupIni))
        {
            try
            {
                if (new FileInfo(startupIni).Length > 64 * 1024)
                    return new(null, "BeamNG startup.ini is too large to read safely. Check Manage User Folder in the BeamNG launcher.");
                var configured = ReadIniValue(startupIni, "UserPath");
                if (!string.IsNullOrWhiteSpace(configured))
                {
                    // A relative UserPath is resolved against the game root, not the working
                    // directory.
                    var startupRoot = ResolveBeamNgDirectory(Path.GetFullPath(configured!, gameRoot!), allowDirect: true);
                    return startupRoot is null
                        ? new(null, "BeamNG startup.ini points to an unavailable user folder. Check Manage User Folder in the BeamNG launcher.")
                        : new(startupRoot, null);
                }
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                return new(null, "BeamNG startup.ini could not be read or contains an invalid UserPath. Check Manage User Folder in the BeamNG launcher.");
            }
        }

        // The registry is read only when no launcher ini exists and LocalAppData was not supplied,
        // so runs with LocalAppData set never read it. A startup.ini without UserPath also falls
        // through to here.
        var legacyOverride = !File.Exists(launcherIni) && options.LocalAppData is null ? ReadLegacyBeamNgRegistryPath() : null;
        if (!string.IsNullOrWhiteSpace(legacyOverride))
        {
            var legacyRoot = ResolveBeamNgDirectory(legacyOverride!, allowDirect: true);
            return legacyRoot is null
                ? new(null, "BeamNG's launcher registry path is unavailable. Check Manage User Folder in the BeamNG launcher.")
                : new(legacyRoot, null);
        }
        // With allowDirect false, this folder is never returned itself, since its parent is BeamNG
        // rather than BeamNG.drive. Instead, its current subfolder or its highest version
        // subfolder is chosen.
        var userData = Path.Combine(localAppData, "BeamNG", "BeamNG.drive");
        var chosen = ResolveBeamNgDirectory(userData, allowDirect: false);
        return chosen is null
            ? new(null, "BeamNG's user folder was not found. In the BeamNG launcher, use Manage User Folder > Open in Explorer.")
            : new(chosen, null);
    }

    /// <summary>
    /// The first matching key wins anywhere in the file. Sections are ignored, and lines starting
    /// with # or ; are skipped. One pair of surrounding quotes is stripped, so userFolder =
    /// "D:\Games\BNG" yields D:\Games\BNG. An empty value returns "", which callers treat as unset.
    /// </summary>
    private static string? ReadIniValue(string ini, string key)
    {
        foreach (var raw in File.ReadLines(ini))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] is '#' or ';') continue;
            var split = line.IndexOf('=');
            if (split < 0 || !line[..split].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
            var value = line[(split + 1)..].Trim();
            return value.Length >= 2 && value[0] == '"' && value[^1] == '"' ? value[1..^1] : value;
        }
        return null;
    }

    private static string? ReadLegacyBeamNgRegistryPath()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\BeamNG\\BeamNG.drive");
            var value = key?.GetValue("userpath_override") as string;
            // Relative or blank registry values are discarded as null, so only absolute paths
            // reach ResolveBeamNgDirectory.
            return string.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value) ? null : value;
        }
        catch (Exception ex) when (ex is ArgumentException or System.Security.SecurityException or UnauthorizedAccessException or IOException) { return null; }
    }

    /// <summary>
    /// A missing folder yields null. A version root is accepted directly. With allowDirect, a
    /// folder with mods, a leaf named current, or a leaf that parses as a Version is also accepted.
    /// </summary>
    private static string? ResolveBeamNgDirectory(string root, bool allowDirect)
    {
        if (string.IsNullOrWhiteSpace(root)) return null;
        try
        {
            var full = Path.GetFullPath(root);
            if (!Directory.Exists(full)) return null;
            var leaf = Path.GetFileName(Path.TrimEndingDirectorySeparator(full));
            if (IsBeamNgUserDataVersionRoot(full) || (allowDirect && (Directory.Exists(Path.Combine(full, "mods")) || leaf.Equals("current", StringComparison.OrdinalIgnoreCase) || Version.TryParse(leaf, out _))))
                return full;
            // Otherwise a current subfolder is preferred. Failing that, the highest Version-named
            // subfolder wins, compared numerically: among 0.9, 0.30 and 0.31, 0.31 is chosen
            // because minor 31 exceeds 9. Version.TryParse needs at least two parts, so a folder
            // named 32 never qualifies.
            var current = Path.Combine(full, "current");
            if (Directory.Exists(current)) return Path.GetFullPath(current);
            // Take(64) applies before filtering, so version folders beyond the first 64 enumerated
            // entries are never considered.
            return Directory.EnumerateDirectories(full).Take(64)
                .Select(path => new { Path = path, Version = Version.TryParse(Path.GetFileName(path), out var parsed) ? parsed : null })
                .Where(item => item.Version is not null)
                .OrderByDescending(item => item.Version)
                .Select(item => Path.GetFullPath(item.Path)).FirstOrDefault();
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or IOException or UnauthorizedAccessException or System.Security.SecurityException) { return null; }
    }

    /// <summary>
    /// All three conditions are required: the parent is named BeamNG.drive, the leaf is current or
    /// a Version, and a mods folder exists.
    /// </summary>
    private static bool IsBeamNgUserDataVersionRoot(string path)
    {
        var leaf = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        var parent = Directory.GetParent(path);
        return parent is not null && parent.Name.Equals("BeamNG.drive", StringComparison.OrdinalIgnoreCase) &&
            (leaf.Equals("current", StringComparison.OrdinalIgnoreCase) || Version.TryParse(leaf, out _)) &&
            Directory.Exists(Path.Combine(path, "mods"));
    }

    /// <summary>
    /// Every construction in this class sets exactly one of Path or Diagnostic.
    /// </summary>
    private sealed record BeamNgUserDataResolution(string? Path, string? Diagnostic);
}

/// <summary>Open, versioned persistence for manual game-root choices.</summary>
public sealed class GamePathOverridesStore
{
    private readonly string _path;
    /// <summary>
    /// Web defaults are used with indented output; dictionary keys are written as given.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web) { WriteIndented = true };

    public GamePathOverridesStore(string dataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        _path = Path.Combine(dataRoot, "game-paths.v1.json");
    }

    /// <summary>
    /// A missing, unreadable, malformed or literal-null file all yield an empty case-insensitive
    /// map. Load never throws for these cases.
    /// </summary>
    public IReadOnlyDictionary<string, string> Load()
    {
        if (!File.Exists(_path)) return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var values = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path), JsonOptions);
            return values is null ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) : new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Works as a read-modify-write: existing entries are kept, and this id's value is replaced by
    /// the full path. Because Load returns empty for a corrupt file, saving over one discards its
    /// old entries.
    /// </summary>
    public void Save(string gameId, string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gameId);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The data folder must exist before the temp file can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var values = new Dictionary<string, string>(Load(), StringComparer.OrdinalIgnoreCase) { [gameId] = Path.GetFullPath(path) };
        // The JSON goes to a sibling .tmp file first and is then moved over the target. The target
        // is therefore replaced in one move rather than rewritten in place.
        var temp = _path + ".tmp";
        File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(values, JsonOptions));
        File.Move(temp, _path, overwrite: true);
    }
}
