/*
 * Installs, inspects and removes a BepInEx-based companion plugin in a CarX game folder, recording
 * each change in a JSON receipt so it can be undone. The inspect, install and uninstall paths all
 * first classify the folder's existing loader through ExamineLoader, which compares files against
 * SHA-256 hashes read once from the bundled loader zip and cached. Install plans every write,
 * records backups and hashes in the receipt, and only then copies files. Uninstall first checks
 * every recorded file and backup, and then restores or deletes them. The receipt, backups and
 * archived receipts live under the carx folder of the data root.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorriNix.Installation;

public sealed class CarXCompanionInstaller
{
    public const string GameExecutable = "Drift Racing Online.exe";
    public const string ProcessName = "Drift Racing Online";
    public const string PluginRelative = "BepInEx/plugins/LorriNix.CarX.Companion.dll";
    public const string ModdableMarkerRelative = "Drift Racing Online_Data/Managed/Assembly-CSharp.dll";
    public const string ReceiptSchema = "lorrinix.carx.hub-install.v1";

    /// <summary>
    /// Every loader-conflict detail built in ExamineLoader ends with this phrase.
    /// </summary>
    public const string LoaderConflictRetry = "then install the companion again.";

    private const string LoaderCoreRelative = "BepInEx/core/BepInEx.dll";
    private const string DoorstopRelative = "winhttp.dll";
    private const string DoorstopConfigRelative = "doorstop_config.ini";

    /// <summary>What LorriNix requires of a BepInEx. Below these thresholds no LorriNix companion is installed at all.</summary>
    private static readonly Version MinimumBepInEx = new(5, 4);

    /// <summary>BepInEx 6 proves itself by these assemblies.</summary>
    private static readonly string[] BepInEx6Markers =
    [
        "BepInEx/core/BepInEx.Core.dll",
        "BepInEx/core/BepInEx.Unity.Mono.dll",
        "BepInEx/core/BepInEx.Unity.IL2CPP.dll",
        "BepInEx/core/BepInEx.IL2CPP.dll",
    ];
    /// <summary>
    /// _dataRoot is stored as a full path, and _stateRoot (dataRoot/carx) holds the receipt, the
    /// backups folder and the archived receipts. The process check and the clock can be injected;
    /// the clock stamps backup folders, archived receipt names and the receipt's updatedUtc.
    /// </summary>
    private readonly CarXCompanionBundle _bundle; private readonly string _dataRoot, _stateRoot; private readonly Func<bool> _gameRunning; private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Cache of relative path to lowercase SHA-256 for every file in the loader zip, filled on
    /// first use by LoaderHashes.
    /// </summary>
    private IReadOnlyDictionary<string, string>? _loaderHashes;

    public CarXCompanionInstaller(CarXCompanionBundle bundle, string dataRoot, Func<bool>? gameRunning = null, Func<DateTimeOffset>? clock = null)
    { _bundle = bundle; _dataRoot = Path.GetFullPath(dataRoot); _stateRoot = Path.Combine(_dataRoot, "carx"); _gameRunning = gameRunning ?? IsGameRunning; _clock = clock ?? (() => DateTimeOffset.UtcNow); }

    public string ReceiptPath => Path.Combine(_stateRoot, "install-receipt.json");
    /// <summary>
    /// True when any process carries the game's name; each returned process handle is disposed
    /// before the count is checked.
    /// </summary>
    public static bool IsGameRunning() { var processes = Process.GetProcessesByName(ProcessName); foreach (var process in processes) process.Dispose(); return processes.Length != 0; }

    public CarXCompanionInspection Inspect(string gameRoot)
    {
        if (!IsGameFolder(gameRoot)) return new(CarXCompanionState.GameNotDetected, "Game not detected", "Install CarX Drift Racing Online from Steam, then select Refresh games.", null, false);
        // installed only reflects that a readable receipt for this exact root exists, not that the
        // files on disk match it.
        var root = Path.GetFullPath(gameRoot); var installed = ReadReceipt(root) is not null;
        if (!File.Exists(Path.Combine(root, ModdableMarkerRelative))) return new(CarXCompanionState.ModdableBranchRequired, "Select the moddable branch in Steam", "In Steam, open CarX Drift Racing Online › Properties › Betas, select \"moddable\" and let Steam update the game.", null, installed);
        // IOException, UnauthorizedAccessException and InvalidDataException (the last raised by
        // LoaderHashes for a bad loader package) all end as UpdateAvailable with a repair message.
        try
        {
            var loader = ExamineLoader(root);
            if (loader.Conflict is { } conflict) return new(CarXCompanionState.LoaderConflict, conflict.Status, conflict.Detail, null, installed, loader.Kind, loader.Version, loader.Differing);
            var pluginPath = Path.Combine(root, PluginRelative);
            if (!File.Exists(pluginPath)) return new(CarXCompanionState.NotInstalled, "Companion not installed", loader.Kind == CarXLoaderKind.CompatibleBepInEx5 ? $"LorriNix adds its companion next to the mods of your BepInEx {loader.Version} and keeps that BepInEx. Install it while CarX is closed." : "Install the LorriNix companion while CarX is closed.", null, installed, loader.Kind, loader.Version, loader.Differing);
            var version = AssemblyVersion(pluginPath);
            // With the user's own BepInEx 5 the loader is not LorriNix's, so only the plugin
            // counts; otherwise every bundled loader file must exist and none may differ.
            bool loaderCurrent = loader.Kind == CarXLoaderKind.CompatibleBepInEx5
                || (loader.Differing.Count == 0 && LoaderHashes().Keys.All(relative => File.Exists(Path.Combine(root, relative))));
            // Hashes are lowercase hex compared ordinally, so the bundle's stored hashes must be
            // lowercase too.
            if (!loaderCurrent || !string.Equals(HashFile(pluginPath), _bundle.PluginSha256, StringComparison.Ordinal)) return new(CarXCompanionState.UpdateAvailable, "Companion out of date", $"This Hub carries companion {_bundle.CompanionVersion}. It replaces this one while CarX is closed.", version, installed, loader.Kind, loader.Version, loader.Differing);
            return new(CarXCompanionState.Installed, "Ready", "Launch CarX on the moddable branch. LorriNix connects when the companion answers.", version, installed, loader.Kind, loader.Version, loader.Differing);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { return new(CarXCompanionState.UpdateAvailable, "Companion needs repair", "LorriNix could not read the CarX companion files. Close CarX, then repair.", null, installed); }
    }

    public CarXCompanionResult Install(string gameRoot)
    {
        if (!IsGameFolder(gameRoot)) return new(false, "CarX Drift Racing Online was not found. Select Refresh games.");
        if (_gameRunning()) return new(false, "Close CarX before installing the LorriNix companion.");
        var root = Path.GetFullPath(gameRoot);
        if (!File.Exists(Path.Combine(root, ModdableMarkerRelative))) return new(false, "Select the moddable branch of CarX in Steam (Properties › Betas), let Steam update the game, then install again.");
        try
        {
            // The bundled loader zip and plugin are verified before anything in the game folder is
            // examined or changed.
            if (!string.Equals(HashFile(_bundle.LoaderPath), _bundle.LoaderSha256, StringComparison.Ordinal) || !string.Equals(HashFile(_bundle.PluginPath), _bundle.PluginSha256, StringComparison.Ordinal)) return new(false, "This Hub's CarX companion files are damaged. Run Setup again.");
            var loader = ExamineLoader(root);
            if (loader.Conflict is { } conflict) return new(false, $"{conflict.Status} in CarX. {conflict.Detail} Nothing was changed.");
            // Keyed case-insensitively so a receipt entry matches a planned write whatever its
            // casing; a missing or unreadable receipt starts empty.
            var receipt = (ReadReceipt(root) ?? new Receipt(root, Array.Empty<ReceiptFile>())).Files.ToDictionary(entry => entry.Relative, StringComparer.OrdinalIgnoreCase);
            var writes = new List<PlannedWrite>();
            // A compatible BepInEx 5 is left untouched, so only the plugin is planned.
            if (loader.Kind != CarXLoaderKind.CompatibleBepInEx5)
            {
                using var source = ZipFile.OpenRead(_bundle.LoaderPath);
                // Entries with an empty Name are zip directory entries and are skipped.
                foreach (var entry in source.Entries.Where(entry => entry.Name.Length > 0))
                {
                    var relative = Relative(entry.FullName);
                    var target = Target(root, relative);
                    var sha = LoaderHashes()[relative];
                    // Only missing or differing files are planned; Replaces is null when the
                    // target does not exist yet.
                    if (!File.Exists(target)) writes.Add(new(relative, sha, entry.FullName, null));
                    else if (!string.Equals(HashFile(target), sha, StringComparison.Ordinal)) writes.Add(new(relative, sha, entry.FullName, target));
                }
            }
            var pluginTarget = Target(root, PluginRelative);
            if (!File.Exists(pluginTarget) || !string.Equals(HashFile(pluginTarget), _bundle.PluginSha256, StringComparison.Ordinal)) writes.Add(new(PluginRelative, _bundle.PluginSha256, null, File.Exists(pluginTarget) ? pluginTarget : null));
            // Nothing to write means loader and plugin already match, so no backup folder or
            // receipt is touched.
            if (writes.Count == 0) return new(true, "The LorriNix CarX companion is already installed.");
            // Millisecond stamp keeps backup folders from separate runs apart; the folder is
            // created only when a backup is actually copied.
            var backup = Path.Combine(_stateRoot, "backups", _clock().ToString("yyyyMMdd-HHmmss-fff"));
            foreach (var item in writes)
            {
                // previous is null when the receipt has no entry for this file.
                receipt.TryGetValue(item.Relative, out var previous);
                // A new file keeps any earlier backup, so a file LorriNix replaced, then saw
                // deleted, is still restorable to its original on uninstall.
                if (item.Replaces is null) receipt[item.Relative] = new(item.Relative, item.Sha256, previous?.Backup, previous?.PreviousSha256);
                else
                {
                    var previousSha = HashFile(item.Replaces);
                    // The file is exactly what LorriNix last installed, so the original backup is
                    // kept instead of backing up LorriNix's own copy.
                    if (previous is not null && string.Equals(previous.InstalledSha256, previousSha, StringComparison.Ordinal)) receipt[item.Relative] = previous with { InstalledSha256 = item.Sha256 };
                    else
                    {
                        // Backups are named by file name only, and overwrite is off, so a name
                        // already in this backup folder raises IOException and the install returns
                        // failure.
                        Directory.CreateDirectory(backup); var preserved = Path.Combine(backup, Path.GetFileName(item.Relative)); File.Copy(item.Replaces, preserved, false);
                        receipt[item.Relative] = new(item.Relative, item.Sha256, preserved, previousSha);
                    }
                }
            }
            // The receipt is written before any game file changes, so each backup and previous
            // hash is on record before its original is overwritten; ordinal sorting keeps the file
            // order stable.
            WriteReceipt(new(root, receipt.Values.OrderBy(entry => entry.Relative, StringComparer.Ordinal).ToArray()));
            // The zip is opened a second time because the planning handle was scoped to the loader
            // block.
            using var apply = ZipFile.OpenRead(_bundle.LoaderPath);
            foreach (var item in writes)
            {
                var target = Target(root, item.Relative);
                // Replace checks the copied bytes against the planned hash before moving them into
                // place.
                if (item.ArchiveEntry is not null) { using var stream = apply.GetEntry(item.ArchiveEntry)!.Open(); Replace(stream, target, item.Sha256); }
                else { using var stream = File.OpenRead(_bundle.PluginPath); Replace(stream, target, item.Sha256); }
            }
            return new(true, loader.Kind == CarXLoaderKind.CompatibleBepInEx5
                ? $"LorriNix CarX companion {_bundle.CompanionVersion} installed next to your BepInEx {loader.Version} mods. Launch CarX on the moddable branch."
                : "LorriNix CarX companion " + _bundle.CompanionVersion + " installed. Launch CarX on the moddable branch.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { return new(false, "LorriNix could not write to the CarX folder. Make sure Steam is not updating CarX, then try again. (" + ex.Message + ")"); }
    }

    public CarXCompanionResult Uninstall(string gameRoot)
    {
        if (!IsGameFolder(gameRoot)) return new(false, "CarX Drift Racing Online was not found. Select Refresh games.");
        if (_gameRunning()) return new(false, "Close CarX before removing the LorriNix companion.");
        var root = Path.GetFullPath(gameRoot);
        try
        {
            // A receipt for another game root, a different schema or an unreadable file all read
            // as null here.
            var receipt = ReadReceipt(root);
            if (receipt is null) return new(false, "LorriNix did not install a companion in this CarX folder, so nothing was removed.");
            // The first pass checks everything before any change, so a single mismatch leaves
            // every file as it was. A target that no longer exists passes.
            foreach (var item in receipt.Files)
            {
                var target = Target(root, item.Relative);
                if (File.Exists(target) && !string.Equals(HashFile(target), item.InstalledSha256, StringComparison.Ordinal)) return new(false, item.Relative.Replace('/', '\\') + " changed after LorriNix installed it, so LorriNix kept every file.");
                // A recorded backup must still exist and still hash to the value it had when it
                // was taken.
                if (item.Backup is not null && (!File.Exists(item.Backup) || !string.Equals(HashFile(item.Backup), item.PreviousSha256, StringComparison.Ordinal))) return new(false, "The backup of a replaced CarX file is missing, so LorriNix kept every file.");
            }
            // Files that replaced originals get the backup copied back; files that were new are
            // deleted, along with folders left empty by the delete.
            foreach (var item in receipt.Files)
            {
                var target = Target(root, item.Relative);
                if (item.Backup is not null) { using var source = File.OpenRead(item.Backup); Replace(source, target, item.PreviousSha256!); }
                else if (File.Exists(target)) { File.Delete(target); RemoveEmptyFolders(root, Path.GetDirectoryName(target)!); }
            }
            Directory.CreateDirectory(Path.Combine(_stateRoot, "receipts"));
            // Moving the receipt away makes later ReadReceipt calls return null, so a later
            // install starts a fresh receipt.
            File.Move(ReceiptPath, Path.Combine(_stateRoot, "receipts", $"removed-{_clock():yyyyMMdd-HHmmss-fff}.json"));
            CarXChannelSession.Remove(_dataRoot);
            // A BepInEx core that remains means loader files not recorded in the receipt were
            // kept.
            return new(true, File.Exists(Path.Combine(root, LoaderCoreRelative))
                ? "LorriNix CarX companion removed. BepInEx files that LorriNix did not install were kept."
                : "LorriNix CarX companion removed. CarX starts without BepInEx again.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { return new(false, "LorriNix could not change the CarX folder. Make sure Steam is not updating CarX, then try again. (" + ex.Message + ")"); }
    }

    /// <summary>
    /// Status is the short title and Detail the user-facing instructions of a blocking conflict.
    /// </summary>
    private sealed record LoaderConflict(string Status, string Detail);
    /// <summary>
    /// Differing lists bundled loader files that exist in the game folder with another hash; a
    /// non-null Conflict blocks install.
    /// </summary>
    private sealed record LoaderCheck(CarXLoaderKind Kind, string? Version, IReadOnlyList<string> Differing, LoaderConflict? Conflict = null);

    private LoaderCheck ExamineLoader(string root)
    {
        // Only files that exist and differ are listed; missing bundled files do not appear.
        var differing = LoaderHashes().Where(pair => File.Exists(Path.Combine(root, pair.Key)) && !string.Equals(HashFile(Path.Combine(root, pair.Key)), pair.Value, StringComparison.Ordinal)).Select(pair => pair.Key).Order(StringComparer.OrdinalIgnoreCase).ToArray();
        var corePath = Path.Combine(root, LoaderCoreRelative);
        if (File.Exists(corePath))
        {
            bool pristine = string.Equals(HashFile(corePath), LoaderHashes()[LoaderCoreRelative], StringComparison.Ordinal);
            bool doorstop = File.Exists(Path.Combine(root, DoorstopRelative));
            // A core identical to the bundled one counts as LorriNix's loader when nothing
            // differs, or when no winhttp.dll exists. Example: pristine core, winhttp.dll present
            // and differing, so the code falls through and is judged as a user BepInEx of the
            // bundled version.
            if (pristine && (differing.Length == 0 || !doorstop)) return new(CarXLoaderKind.LorriNix, _bundle.LoaderVersion, differing);

            // A pristine core reports the bundle's declared loader version; any other core reports
            // its assembly version, or null if that cannot be read.
            var version = pristine ? (Version.TryParse(_bundle.LoaderVersion, out var bundled) ? bundled : null) : ReadAssemblyVersion(corePath);
            var reported = version?.ToString(version.Revision > 0 ? 4 : 3);
            // Requires major 5 and at least 5.4: 5.4.21 passes, 5.3 and 6.0 fail.
            if (version is { Major: 5 } && version >= MinimumBepInEx)
            {
                // Only a BepInEx 5 that has winhttp.dll is kept as the user's loader.
                if (doorstop) return new(CarXLoaderKind.CompatibleBepInEx5, reported, differing);
                return new(CarXLoaderKind.IncompatibleBepInEx, reported, differing, new("Another BepInEx is installed", $"CarX has BepInEx {reported} without its winhttp.dll, so it cannot start. Reinstall that BepInEx, or remove its BepInEx folder, then install the companion again."));
            }
            return new(CarXLoaderKind.IncompatibleBepInEx, reported, differing, new("Another BepInEx is installed", $"LorriNix needs BepInEx 5.4 or a newer 5.x, and CarX has {(reported is null ? "another version" : "BepInEx " + reported)}. Update or remove that BepInEx, then install the companion again."));
        }
        // Reached only when no BepInEx 5 core exists; any one of these assemblies identifies
        // BepInEx 6.
        if (BepInEx6Markers.Any(relative => File.Exists(Path.Combine(root, relative))))
            return new(CarXLoaderKind.BepInEx6, null, differing, new("BepInEx 6 is installed", "CarX has BepInEx 6, which does not load the LorriNix companion (a BepInEx 5 plugin). Replace it with BepInEx 5, or remove it, then install the companion again."));
        // No core and no differing files means no loader to protect, so install lays down the
        // bundled one.
        if (differing.Length == 0) return new(CarXLoaderKind.None, null, differing);
        // Differing files without a BepInEx core, for example a foreign winhttp.dll.
        var target = DoorstopTarget(root);
        if (target is not null)
            return new(CarXLoaderKind.OtherLoader, null, differing, new("Another mod loader is installed", $"winhttp.dll in the CarX folder starts {target.Replace('/', '\\')}, not BepInEx. Remove that mod loader, then install the companion again."));
        // A differing loader file that starts nothing verifiable is not a conflict; install
        // replaces it and backs it up.
        return new(CarXLoaderKind.OrphanDoorstop, null, differing);
    }

    /// <summary>The mod an unrelated winhttp.dll starts, or null when no verifiable one is declared.</summary>
    private static string? DoorstopTarget(string root)
    {
        // Without a doorstop config there is nothing to check.
        var configPath = Path.Combine(root, DoorstopConfigRelative);
        if (!File.Exists(configPath)) return null;
        foreach (var raw in File.ReadLines(configPath))
        {
            // Lines without '=' or with '=' first have no key and are skipped.
            var separator = raw.IndexOf('=');
            // && binds tighter than ||, so a line is skipped when it has no key or when the key is
            // neither target_assembly nor targetAssembly. The first matching line decides the
            // result.
            if (separator <= 0 || !raw[..separator].Trim().Equals("target_assembly", StringComparison.OrdinalIgnoreCase) && !raw[..separator].Trim().Equals("targetAssembly", StringComparison.OrdinalIgnoreCase)) continue;
            var value = raw[(separator + 1)..].Trim().Trim('"').Replace('\\', '/');
            // An empty value or one under BepInEx/ is treated as BepInEx's own target, so no other
            // loader is reported.
            if (value.Length == 0 || value.StartsWith("BepInEx/", StringComparison.OrdinalIgnoreCase)) return null;
            // A relative value resolves against the game root. The value is returned as written,
            // and only when that file exists; a malformed path yields null.
            try { return File.Exists(Path.IsPathRooted(value) ? value : Path.Combine(root, value)) ? value : null; }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { return null; }
        }
        return null;
    }

    /// <summary>
    /// Any path error counts as no game folder rather than propagating.
    /// </summary>
    private static bool IsGameFolder(string gameRoot) { try { return !string.IsNullOrWhiteSpace(gameRoot) && File.Exists(Path.Combine(Path.GetFullPath(gameRoot), GameExecutable)); } catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException) { return false; } }
    private IReadOnlyDictionary<string, string> LoaderHashes()
    {
        // The zip is read once per installer instance; later calls reuse the cached hashes.
        if (_loaderHashes is not null) return _loaderHashes;
        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var source = ZipFile.OpenRead(_bundle.LoaderPath);
        foreach (var entry in source.Entries.Where(entry => entry.Name.Length > 0))
        {
            var relative = Relative(entry.FullName);
            // The plugin must come only from the separate plugin file, so a loader zip carrying it
            // is rejected as invalid data.
            if (relative.Equals(PluginRelative, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The loader package must not contain the LorriNix plugin.");
            using var stream = entry.Open(); hashes[relative] = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        // ExamineLoader indexes the core hash directly, so a package without the core is rejected
        // here.
        if (!hashes.ContainsKey(LoaderCoreRelative)) throw new InvalidDataException("The loader package has no BepInEx core.");
        return _loaderHashes = hashes;
    }
    /// <summary>
    /// Archive paths go through SafePath.NormalizeRelative, then use '/' so they match the
    /// constants and receipt entries.
    /// </summary>
    private static string Relative(string archivePath) => SafePath.NormalizeRelative(archivePath).Replace(Path.DirectorySeparatorChar, '/');
    /// <summary>
    /// Every write and delete target goes through SafePath.ResolveChild and
    /// SafePath.RejectReparseEscape with the game root.
    /// </summary>
    private static string Target(string root, string relative) { var target = SafePath.ResolveChild(root, relative); SafePath.RejectReparseEscape(root, target); return target; }
    private static void Replace(Stream source, string target, string expectedSha256)
    {
        // The copy goes to a sibling temporary file first, so the target itself is only ever
        // swapped in whole.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!); var temporary = target + ".lorrinix-new";
        // The temporary file is hashed and moved over the target only when its hash matches; a
        // mismatch throws InvalidDataException, which callers report as a failure.
        try { using (var destination = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) source.CopyTo(destination); if (!string.Equals(HashFile(temporary), expectedSha256, StringComparison.Ordinal)) throw new InvalidDataException(Path.GetFileName(target) + " did not copy correctly."); File.Move(temporary, target, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    private static void RemoveEmptyFolders(string root, string folder)
    {
        var anchor = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar); var current = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        // Walks upward deleting empty folders while strictly inside root, so the root itself is
        // never deleted. Example: deleting root\BepInEx\plugins\x.dll removes plugins if empty,
        // then BepInEx if empty, then stops at root.
        while (current.Length > anchor.Length && current.StartsWith(anchor + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && Directory.Exists(current) && !Directory.EnumerateFileSystemEntries(current).Any()) { Directory.Delete(current); current = Path.GetDirectoryName(current)!; }
    }
    private Receipt? ReadReceipt(string root)
    {
        // One receipt per data root, so only one game folder is tracked at a time.
        if (!File.Exists(ReceiptPath)) return null;
        try
        {
            var value = JsonNode.Parse(File.ReadAllText(ReceiptPath)) as JsonObject;
            // A receipt whose gameRoot differs from this root, ignoring case, reads as absent.
            if (value?["schema"]?.GetValue<string>() != ReceiptSchema || !string.Equals(value["gameRoot"]?.GetValue<string>(), root, StringComparison.OrdinalIgnoreCase) || value["files"] is not JsonArray entries) return null;
            // Missing required fields throw NullReferenceException and wrong value types throw
            // InvalidOperationException, and both are caught as an unreadable receipt.
            return new(root, entries.OfType<JsonObject>().Select(file => new ReceiptFile(Relative(file["relative"]!.GetValue<string>()), file["installedSha256"]!.GetValue<string>(), file["backup"]?.GetValue<string>(), file["previousSha256"]?.GetValue<string>())).ToArray());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or InvalidDataException or NullReferenceException) { return null; }
    }
    private void WriteReceipt(Receipt receipt)
    {
        Directory.CreateDirectory(_stateRoot);
        // Null backup and previous hash values are written as JSON nulls, which ReadReceipt reads
        // back as null.
        var value = new JsonObject { ["schema"] = ReceiptSchema, ["updatedUtc"] = _clock().ToString("O"), ["gameRoot"] = receipt.GameRoot, ["companionVersion"] = _bundle.CompanionVersion, ["loaderVersion"] = _bundle.LoaderVersion, ["files"] = new JsonArray(receipt.Files.Select(file => new JsonObject { ["relative"] = file.Relative, ["installedSha256"] = file.InstalledSha256, ["backup"] = file.Backup, ["previousSha256"] = file.PreviousSha256 }).ToArray()) };
        // Writing to a .new file and moving it over the receipt leaves either the old or the new
        // receipt on disk, never a partial one.
        var temporary = ReceiptPath + ".new"; File.WriteAllText(temporary, value.ToJsonString(new JsonSerializerOptions { WriteIndented = true })); File.Move(temporary, ReceiptPath, true);
    }
    /// <summary>
    /// Lowercase hex SHA-256, the same form LoaderHashes produces and every comparison expects.
    /// </summary>
    private static string HashFile(string path) { using var stream = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(); }
    private static string? AssemblyVersion(string path) { var version = ReadAssemblyVersion(path); return version?.ToString(version.Revision > 0 ? 4 : 3); }
    /// <summary>
    /// Any file that is not a readable managed assembly yields null instead of throwing.
    /// </summary>
    private static Version? ReadAssemblyVersion(string path) { try { return AssemblyName.GetAssemblyName(path).Version; } catch (Exception ex) when (ex is BadImageFormatException or IOException or UnauthorizedAccessException or ArgumentException) { return null; } }

    /// <summary>
    /// ArchiveEntry null means the write comes from the plugin file; Replaces holds the existing
    /// target path or null when the file is new.
    /// </summary>
    private sealed record PlannedWrite(string Relative, string Sha256, string? ArchiveEntry, string? Replaces);
    /// <summary>
    /// Backup and PreviousSha256 are null when LorriNix created the file; uninstall then deletes it
    /// instead of restoring.
    /// </summary>
    private sealed record ReceiptFile(string Relative, string InstalledSha256, string? Backup, string? PreviousSha256);
    private sealed record Receipt(string GameRoot, IReadOnlyList<ReceiptFile> Files);
}
