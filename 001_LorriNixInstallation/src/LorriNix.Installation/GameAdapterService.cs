/*
 * Manages a game companion folder inside a game directory: it checks the folder's health, installs
 * or repairs it from a hashed package, uninstalls it, and restores it from a backup. Install,
 * repair and uninstall first check for blocking game processes. They then resolve the target under
 * the game root and copy each file they will overwrite or delete into a per-operation backup
 * folder, recording what they touched. On a caught failure they walk that record backwards to put
 * the files back. A JSON copy of the applied package, stored beside the companion files, is what
 * InspectDetailed and UninstallInstalledAsync later read to judge or remove the installation.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LorriNix.Installation;

/// <summary>Installs, verifies, backs up and removes first-party game companion files with rollback.</summary>
public sealed class GameAdapterService
{
    /// <summary>
    /// Name of the JSON file written into the target folder after a successful install or repair.
    /// Its presence separates a managed installation from a folder of unmanaged files.
    /// </summary>
    public const string InstalledManifestName = ".lorrinix-adapter-v1.json";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so manifests written here
    /// with indentation read back into AdapterPackage.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// All companion file access goes through this abstraction, and Hash picks its hashing strategy
    /// from the concrete type held here.
    /// </summary>
    private readonly IInstallationFileSystem _files;
    private readonly IProcessProbe _processes;

    /// <summary>
    /// Null arguments fall back to the physical file system and the Windows process probe.
    /// </summary>
    public GameAdapterService(IInstallationFileSystem? files = null, IProcessProbe? processes = null)
    {
        _files = files ?? new PhysicalInstallationFileSystem();
        _processes = processes ?? new WindowsProcessProbe();
    }

    /// <summary>
    /// Drops the installed version from the detailed result.
    /// </summary>
    public InstallationHealth Inspect(AdapterPackage package, string packageRoot, string gameRoot) => InspectDetailed(package, packageRoot, gameRoot).Health;

    /// <summary>
    /// Classifies the target folder in a fixed order. The steps are: Error when the package or
    /// target path fails validation, Unknown when the folder is absent or empty, LegacyInstallation
    /// when it holds files but no installed manifest, and CorruptedFiles when that manifest cannot
    /// be read or does not fit this package. Per-file checks come next, and finally
    /// InstalledUpToDate or UpdateAvailable. It only reads, and ApplyAsync calls it both before and
    /// after changing anything.
    /// </summary>
    public AdapterInspection InspectDetailed(AdapterPackage package, string packageRoot, string gameRoot)
    {
        string target;
        try
        {
            // Validation hashes every package source file, so even a read-only inspection reads
            // the whole package.
            ValidatePackage(package, packageRoot);
            target = SafePath.ResolveChild(gameRoot, package.TargetRelativePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return new AdapterInspection(InstallationHealth.Error);
        }

        var installedPath = Path.Combine(target, InstalledManifestName);
        if (!_files.DirectoryExists(target)) return new AdapterInspection(InstallationHealth.Unknown);
        if (!_files.FileExists(installedPath))
        {
            // A folder with content but no manifest is reported as a legacy installation, never as
            // a managed one.
            return _files.EnumerateFiles(target).Any()
                ? new AdapterInspection(InstallationHealth.LegacyInstallation)
                : new AdapterInspection(InstallationHealth.Unknown);
        }

        AdapterPackage installed;
        try
        {
            // A JSON literal null deserializes to null and is turned into the same CorruptedFiles
            // outcome as a parse failure.
            installed = JsonSerializer.Deserialize<AdapterPackage>(_files.ReadAllText(installedPath), JsonOptions) ?? throw new InvalidDataException("Installed adapter manifest is empty.");
            // Rejects manifests for another game or folder, or ones listing paths the current
            // package does not know, before any listed path is opened.
            ValidateInstalledManifest(installed, package);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or NotSupportedException)
        {
            return new AdapterInspection(InstallationHealth.CorruptedFiles);
        }

        var missing = false;
        var corrupted = false;
        // All files are checked before deciding, and a hash mismatch outranks absence: with one
        // file missing and another altered, the result is CorruptedFiles.
        foreach (var file in installed.Files)
        {
            var path = SafePath.ResolveChild(target, file.Destination);
            if (!_files.FileExists(path))
            {
                missing = true;
                continue;
            }
            if (!Hash(path).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                corrupted = true;
        }
        if (corrupted) return new AdapterInspection(InstallationHealth.CorruptedFiles, installed.AdapterVersion);
        if (missing) return new AdapterInspection(InstallationHealth.MissingFiles, installed.AdapterVersion);

        // Up to date needs identical content (destinations, hashes and legacy lists) and an
        // installed version that IsOlderInstalledVersion does not report as older. Any content
        // difference gives UpdateAvailable even when the versions are equal.
        var sameContent = HasSameInstalledContent(installed, package);
        var olderInstalledVersion = IsOlderInstalledVersion(installed.AdapterVersion, package.AdapterVersion);
        return new AdapterInspection(sameContent && !olderInstalledVersion ? InstallationHealth.InstalledUpToDate : InstallationHealth.UpdateAvailable, installed.AdapterVersion);
    }

    /// <summary>
    /// Install and repair share ApplyAsync. The kind decides whether an existing managed
    /// installation blocks the run and whether the folder is inventoried first.
    /// </summary>
    public Task<AdapterOperationResult> InstallAsync(AdapterPackage package, string packageRoot, string gameRoot, string backupRoot, IEnumerable<string> blockingProcesses,
        IProgress<AdapterOperationProgress>? progress = null, CancellationToken cancellationToken = default, string? operationId = null, Action<string>? backupPrepared = null)
        => ApplyAsync(AdapterOperationKind.Install, package, packageRoot, gameRoot, backupRoot, blockingProcesses, progress, cancellationToken, operationId, backupPrepared);

    public Task<AdapterOperationResult> RepairAsync(AdapterPackage package, string packageRoot, string gameRoot, string backupRoot, IEnumerable<string> blockingProcesses,
        IProgress<AdapterOperationProgress>? progress = null, CancellationToken cancellationToken = default, string? operationId = null, Action<string>? backupPrepared = null)
        => ApplyAsync(AdapterOperationKind.Repair, package, packageRoot, gameRoot, backupRoot, blockingProcesses, progress, cancellationToken, operationId, backupPrepared);

    /// <summary>
    /// Removes the folder described by the caller's package, without reading the installed
    /// manifest.
    /// </summary>
    public Task<AdapterOperationResult> UninstallAsync(AdapterPackage package, string gameRoot, string backupRoot, IEnumerable<string> blockingProcesses,
        IProgress<AdapterOperationProgress>? progress = null, CancellationToken cancellationToken = default)
        => UninstallPackageAsync(package, gameRoot, backupRoot, blockingProcesses, progress, cancellationToken);

    /// <summary>
    /// Prefers the installed manifest's file list, but only after checking it against the trusted
    /// package; with no manifest, the trusted package drives the uninstall. A verification failure
    /// returns a failed result before anything is deleted.
    /// </summary>
    public Task<AdapterOperationResult> UninstallInstalledAsync(AdapterPackage trustedPackage, string gameRoot, string backupRoot, IEnumerable<string> blockingProcesses,
        IProgress<AdapterOperationProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(trustedPackage);
        var gameId = trustedPackage.GameId;
        // These path checks run before the try, so their exceptions reach the caller instead of
        // becoming a failed result.
        var relative = SafePath.NormalizeRelative(trustedPackage.TargetRelativePath);
        var target = SafePath.ResolveChild(gameRoot, relative);
        SafePath.RejectReparseEscape(gameRoot, target);
        var installedPath = Path.Combine(target, InstalledManifestName);
        if (!_files.FileExists(installedPath))
            return UninstallPackageAsync(trustedPackage, gameRoot, backupRoot, blockingProcesses, progress, cancellationToken);

        try
        {
            var installed = JsonSerializer.Deserialize<AdapterPackage>(_files.ReadAllText(installedPath), JsonOptions)
                ?? throw new InvalidDataException("Installed adapter manifest is empty.");
            ValidateInstalledManifest(installed, trustedPackage);
            // UninstallPackageAsync is not marked async, so its synchronous throws, such as for an
            // unrecognised game id, land in the catch below when reached from here.
            return UninstallPackageAsync(installed, gameRoot, backupRoot, blockingProcesses, progress, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or NotSupportedException)
        {
            return Task.FromResult(Failed(Guid.NewGuid().ToString("N"), AdapterOperationKind.Uninstall, gameId,
                "LorriNix could not verify the installed companion. No game files were removed.", exception.ToString()));
        }
    }

    /// <summary>
    /// Only two game ids are accepted, each pinned to one dedicated relative folder, and the
    /// package target must match it case-insensitively; anything else throws before a backup path
    /// exists. Every file found in the folder, not only those the package lists, is archived,
    /// hash-verified and then deleted. The folder therefore ends empty, or the deletions are
    /// undone.
    /// </summary>
    private Task<AdapterOperationResult> UninstallPackageAsync(AdapterPackage package, string gameRoot, string backupRoot, IEnumerable<string> blockingProcesses,
        IProgress<AdapterOperationProgress>? progress, CancellationToken cancellationToken)
    {
        var operationId = Guid.NewGuid().ToString("N");
        // Checked first, so a running game stops the call before any path work.
        if (_processes.IsAnyRunning(blockingProcesses))
            return Task.FromResult(Failed(operationId, AdapterOperationKind.Uninstall, package.GameId, "Close the game before uninstalling the LorriNix adapter.", "Game process is running."));
        var dedicatedTarget = package.GameId switch
        {
            "assetto-corsa" => Path.Combine("apps", "lua", "rcarkit"),
            "beamng-drive" => Path.Combine("mods", "unpacked", BeamNgModsInspector.LorriNixModName),
            _ => throw new InvalidDataException("Unknown LorriNix companion target.")
        };
        var packageRelative = SafePath.NormalizeRelative(package.TargetRelativePath);
        if (!packageRelative.Equals(dedicatedTarget, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("LorriNix companion target is not the dedicated game folder.");
        var targetRoot = SafePath.ResolveChild(gameRoot, package.TargetRelativePath);
        SafePath.RejectReparseEscape(gameRoot, targetRoot);
        // Only computes the path; the folder comes into being when BackupInventory creates its
        // files subfolder.
        var backup = CreateBackupPath(backupRoot, package.GameId, operationId);
        var touched = new List<(string Target, string Backup)>();
        try
        {
            // A missing folder counts as already uninstalled and returns success with no backup
            // and no log entry.
            if (!_files.DirectoryExists(targetRoot))
                return Task.FromResult(new AdapterOperationResult(operationId, AdapterOperationKind.Uninstall, package.GameId, true));
            // Materialised up front so the copy and delete passes work on the same snapshot, with
            // each path rechecked against the folder root.
            var files = _files.EnumerateFiles(targetRoot).Select(path =>
            {
                var relative = SafePath.NormalizeRelative(Path.GetRelativePath(targetRoot, path));
                var destination = SafePath.ResolveChild(targetRoot, relative);
                SafePath.RejectReparseEscape(targetRoot, destination);
                return (Target: destination, Relative: relative);
            }).ToArray();
            progress?.Report(new(AdapterOperationStage.Backup, 25, "Backing up installed LorriNix files"));
            // Records each current file with its hash in migration-manifest.json before anything
            // is copied or deleted.
            BackupInventory(targetRoot, backup, package, operationId, "uninstall");
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var item in files)
            {
                var archived = SafePath.ResolveChild(Path.Combine(backup, "files"), item.Relative);
                _files.CreateDirectory(Path.GetDirectoryName(archived)!);
                // With overwrite false, a name clash inside the backup folder fails instead of
                // replacing an archived copy.
                _files.CopyFile(item.Target, archived, overwrite: false);
                // Comparing source and copy hashes means a file is deleted only once a matching
                // archive exists.
                if (!Hash(item.Target).Equals(Hash(archived), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Companion backup verification failed.");
            }
            var manifestPath = Path.Combine(targetRoot, InstalledManifestName);
            if (_files.FileExists(manifestPath)) _files.CopyFile(manifestPath, Path.Combine(backup, "installed-manifest.json"), overwrite: false);
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new(AdapterOperationStage.Install, 60, "Removing the archived LorriNix companion"));
            // Each entry is recorded before its delete, so a failure on that very file still
            // restores it.
            foreach (var item in files)
            {
                var archived = SafePath.ResolveChild(Path.Combine(backup, "files"), item.Relative);
                touched.Add((item.Target, archived));
                _files.DeleteFile(item.Target);
            }
            // A file that survives or appears between the passes turns the uninstall into a
            // failure and triggers restoration.
            if (_files.EnumerateFiles(targetRoot).Any())
                throw new InvalidDataException("LorriNix companion files remain active after uninstall.");
            WriteOperationLog(backupRoot, operationId, package.GameId, AdapterOperationKind.Uninstall, true, backup, null);
            progress?.Report(new(AdapterOperationStage.Done, 100, "Adapter uninstalled"));
            return Task.FromResult(new AdapterOperationResult(operationId, AdapterOperationKind.Uninstall, package.GameId, true, backup));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Restores in reverse order from the verified archive. A file that cannot be put back
            // is skipped so the rest still are, and the backup path is returned either way.
            foreach (var item in touched.AsEnumerable().Reverse())
            {
                try { _files.CreateDirectory(Path.GetDirectoryName(item.Target)!); _files.CopyFile(item.Backup, item.Target, overwrite: true); }
                catch (Exception restoreException) when (restoreException is IOException or UnauthorizedAccessException) { }
            }
            return Task.FromResult(Failed(operationId, AdapterOperationKind.Uninstall, package.GameId,
                "LorriNix could not uninstall the adapter. Your files were preserved in a backup.", exception.ToString(), backup));
        }
    }

    /// <summary>
    /// Runs in two layers: the outer try turns validation and path failures into a result with no
    /// backup, and the inner try rolls back every recorded change. It contains no await, so it runs
    /// synchronously on the caller's thread.
    /// </summary>
    private async Task<AdapterOperationResult> ApplyAsync(AdapterOperationKind operation, AdapterPackage package, string packageRoot, string gameRoot, string backupRoot,
        IEnumerable<string> blockingProcesses, IProgress<AdapterOperationProgress>? progress, CancellationToken cancellationToken, string? requestedOperationId, Action<string>? backupPrepared)
    {
        // A supplied id is used for the backup folder and log names, so it must have at least
        // eight characters for CreateBackupPath.
        var operationId = string.IsNullOrWhiteSpace(requestedOperationId) ? Guid.NewGuid().ToString("N") : requestedOperationId;
        try
        {
            ValidatePackage(package, packageRoot);
            if (_processes.IsAnyRunning(blockingProcesses)) return Failed(operationId, operation, package.GameId, CompanionStrings.GameMustBeClosed, "Game process is running.");
            var target = SafePath.ResolveChild(gameRoot, package.TargetRelativePath);
            SafePath.RejectReparseEscape(gameRoot, target);
            // Install refuses only when a managed companion exists; legacy, missing, corrupted or
            // absent states may be overwritten. Repair proceeds in every state.
            var health = InspectDetailed(package, packageRoot, gameRoot);
            if (operation == AdapterOperationKind.Install && health.Health is InstallationHealth.InstalledUpToDate or InstallationHealth.UpdateAvailable)
                return Failed(operationId, operation, package.GameId, CompanionStrings.ExistingInstallationRequiresRepair, "A LorriNix companion already exists for this game.");
            var backup = CreateBackupPath(backupRoot, package.GameId, operationId);
            // The callback receives the backup path before any file changes, so the caller has it
            // even if the operation later fails.
            backupPrepared?.Invoke(backup);
            var touched = new List<(string Target, string? Backup)>();
            try
            {
                progress?.Report(new(AdapterOperationStage.Backup, 20, CompanionStrings.BackingUpGame));
                // A plain install skips the inventory even when the folder holds files, but files
                // it overwrites are still archived below.
                if (operation != AdapterOperationKind.Install && _files.DirectoryExists(target))
                    BackupInventory(target, backup, package, operationId, operation.ToString());
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new(AdapterOperationStage.Install, 55, operation == AdapterOperationKind.Install ? CompanionStrings.InstallingCompanion : CompanionStrings.RepairingCompanion));
                foreach (var file in package.Files)
                {
                    var source = SafePath.ResolveChild(packageRoot, file.Source);
                    var destination = SafePath.ResolveChild(target, file.Destination);
                    // Backups mirror destination paths under files, which is how
                    // RestoreInstalledUpdate later finds them by the same relative path.
                    var backupFile = SafePath.ResolveChild(Path.Combine(backup, "files"), file.Destination);
                    if (_files.FileExists(destination)) _files.CopyFile(destination, backupFile, overwrite: false);
                    // A null backup marks a newly created file, which rollback deletes instead of
                    // restoring. The entry is added before the copy, so a half-written destination
                    // is still undone.
                    touched.Add((destination, _files.FileExists(backupFile) ? backupFile : null));
                    _files.CreateDirectory(Path.GetDirectoryName(destination)!);
                    _files.CopyFile(source, destination, overwrite: true);
                    // Hashing the written copy catches a destination that differs from the already
                    // verified source.
                    if (!Hash(destination).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(CompanionStrings.CompanionHashMismatch);
                }
                // Legacy names that are also current destinations were just replaced, so only
                // stale ones are archived and removed.
                var desired = package.Files.Select(file => SafePath.NormalizeRelative(file.Destination)).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var legacy in package.KnownLegacyFiles.Select(SafePath.NormalizeRelative))
                {
                    if (desired.Contains(legacy)) continue;
                    var path = SafePath.ResolveChild(target, legacy);
                    if (!_files.FileExists(path)) continue;
                    var backupFile = SafePath.ResolveChild(Path.Combine(backup, "files"), legacy);
                    _files.CopyFile(path, backupFile, overwrite: false);
                    touched.Add((path, backupFile));
                    _files.DeleteFile(path);
                }
                progress?.Report(new(AdapterOperationStage.Verification, 85, CompanionStrings.VerifyingFiles));
                // The manifest is written after every file is in place, so the post-check reads a
                // manifest matching the files just copied.
                var manifest = JsonSerializer.Serialize(package, JsonOptions);
                var installedManifest = Path.Combine(target, InstalledManifestName);
                var archivedManifest = Path.Combine(backup, "installed-manifest.json");
                _files.CreateDirectory(backup);
                if (_files.FileExists(installedManifest)) _files.CopyFile(installedManifest, archivedManifest, overwrite: false);
                // The previous manifest is recorded like any other file, so rollback either
                // restores it or deletes the new one.
                touched.Add((installedManifest, _files.FileExists(archivedManifest) ? archivedManifest : null));
                _files.WriteAllText(installedManifest, manifest);
                // This inspection reruns package validation and rehashes the installed files, and
                // either managed state passes.
                var inspection = InspectDetailed(package, packageRoot, gameRoot);
                if (inspection.Health is not (InstallationHealth.InstalledUpToDate or InstallationHealth.UpdateAvailable))
                    throw new InvalidDataException(CompanionStrings.CompanionPostVerificationFailed);
                WriteOperationLog(backupRoot, operationId, package.GameId, operation, true, backup, null);
                progress?.Report(new(AdapterOperationStage.Done, 100, CompanionStrings.CompanionDone));
                return new AdapterOperationResult(operationId, operation, package.GameId, true, backup);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or OperationCanceledException)
            {
                // Cancellation lands here too, so a cancelled run is undone rather than left
                // half-applied.
                RollbackTouched(touched);
                return Failed(operationId, operation, package.GameId, CompanionStrings.CompanionChangesRolledBack, exception.ToString(), backup);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return Failed(operationId, operation, package.GameId, CompanionStrings.CompanionPackageInvalid, exception.ToString());
        }
    }

    /// <summary>
    /// Reverts an install or repair using a backup from ApplyAsync, which archives every file it
    /// overwrites or deletes. For each current or legacy path, an archived copy is put back, and a
    /// path without one is deleted. The manifest follows the same rule. Unlike the other
    /// operations, this one throws instead of returning a failed result and does not check for
    /// running processes.
    /// </summary>
    public void RestoreInstalledUpdate(AdapterPackage package, string gameRoot, string backupsRoot, string backupPath)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentException.ThrowIfNullOrWhiteSpace(gameRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(backupsRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(backupPath);

        // The backup must lie under backupsRoot, and its existence is checked on the real disk
        // rather than through the file abstraction.
        var backup = Path.GetFullPath(backupPath);
        SafePath.RejectReparseEscape(backupsRoot, backup);
        if (!Directory.Exists(backup)) throw new DirectoryNotFoundException("Companion rollback backup is missing.");

        var target = SafePath.ResolveChild(gameRoot, package.TargetRelativePath);
        SafePath.RejectReparseEscape(gameRoot, target);
        // Distinct stops a legacy name that repeats a current destination from being handled
        // twice.
        var paths = package.Files.Select(file => SafePath.NormalizeRelative(file.Destination))
            .Concat(package.KnownLegacyFiles.Select(SafePath.NormalizeRelative))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        foreach (var relative in paths)
        {
            var destination = SafePath.ResolveChild(target, relative);
            var archived = SafePath.ResolveChild(Path.Combine(backup, "files"), relative);
            if (_files.FileExists(archived))
            {
                _files.CreateDirectory(Path.GetDirectoryName(destination)!);
                _files.CopyFile(archived, destination, overwrite: true);
            }
            else if (_files.FileExists(destination))
            {
                _files.DeleteFile(destination);
            }
        }

        var installedManifest = Path.Combine(target, InstalledManifestName);
        var archivedManifest = Path.Combine(backup, "installed-manifest.json");
        if (_files.FileExists(archivedManifest))
        {
            _files.CreateDirectory(target);
            _files.CopyFile(archivedManifest, installedManifest, overwrite: true);
        }
        else if (_files.FileExists(installedManifest))
        {
            _files.DeleteFile(installedManifest);
        }

        // Logged as a Repair under a fresh id, because no operation id is passed in.
        WriteOperationLog(backupsRoot, Guid.NewGuid().ToString("N"), package.GameId,
            AdapterOperationKind.Repair, true, backup, "Restored by product rollback.");
    }

    /// <summary>
    /// A package is usable only with schema version 1, at least one file, case-insensitively unique
    /// destinations, well-formed hashes, and source files whose contents match those hashes. The
    /// first failure throws.
    /// </summary>
    private void ValidatePackage(AdapterPackage package, string packageRoot)
    {
        if (package.SchemaVersion != 1 || package.Files.Count == 0) throw new InvalidDataException("Adapter package manifest is invalid.");
        // Called only to validate; the normalised value is discarded.
        SafePath.NormalizeRelative(package.TargetRelativePath);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in package.Files)
        {
            var source = SafePath.ResolveChild(packageRoot, file.Source);
            var normalized = SafePath.NormalizeRelative(file.Destination);
            if (!seen.Add(normalized) || !IsSha256(file.Sha256))
                throw new InvalidDataException("Adapter package manifest is invalid.");
            if (!_files.FileExists(source)) throw new FileNotFoundException("Adapter package file is missing.", source);
            if (!Hash(source).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Adapter package hash mismatch: " + file.Source);
        }
    }

    /// <summary>
    /// Installed destinations must be unique and each must appear among the desired package's files
    /// or known legacy files, so the installed manifest never names a path the package does not
    /// cover. The installed files may be a subset.
    /// </summary>
    private static void ValidateInstalledManifest(AdapterPackage installed, AdapterPackage desired)
    {
        if (installed.SchemaVersion != 1 || installed.Files.Count == 0 || string.IsNullOrWhiteSpace(installed.AdapterVersion))
            throw new InvalidDataException("Installed adapter manifest is invalid.");
        if (!installed.GameId.Equals(desired.GameId, StringComparison.OrdinalIgnoreCase)
            || !SafePath.NormalizeRelative(installed.TargetRelativePath).Equals(SafePath.NormalizeRelative(desired.TargetRelativePath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Installed adapter manifest does not match this game package.");

        var installedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var desiredPaths = desired.Files.Select(file => SafePath.NormalizeRelative(file.Destination))
            .Concat(desired.KnownLegacyFiles.Select(SafePath.NormalizeRelative))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var file in installed.Files)
        {
            var normalized = SafePath.NormalizeRelative(file.Destination);
            if (!installedPaths.Add(normalized) || !desiredPaths.Contains(normalized) || !IsSha256(file.Sha256))
                throw new InvalidDataException("Installed adapter manifest is invalid.");
        }
    }

    /// <summary>
    /// Compares regardless of order: each file becomes its upper-cased normalised path, a NUL
    /// separator and its lower-cased hash, and the sorted lists must match exactly. For example,
    /// hashes AB12… and ab12… for the same path give the same identity, so casing alone never
    /// signals a change.
    /// </summary>
    private static bool HasSameInstalledContent(AdapterPackage installed, AdapterPackage desired)
    {
        static string[] FileIdentities(AdapterPackage package) => package.Files
            .Select(file => SafePath.NormalizeRelative(file.Destination).ToUpperInvariant() + "\0" + file.Sha256.ToLowerInvariant())
            .Order(StringComparer.Ordinal)
            .ToArray();
        // Legacy lists are compared as well, so a package that only adds a legacy name reports an
        // update.
        static string[] LegacyIdentities(AdapterPackage package) => package.KnownLegacyFiles
            .Select(path => SafePath.NormalizeRelative(path).ToUpperInvariant())
            .Order(StringComparer.Ordinal)
            .ToArray();

        return FileIdentities(installed).SequenceEqual(FileIdentities(desired), StringComparer.Ordinal)
            && LegacyIdentities(installed).SequenceEqual(LegacyIdentities(desired), StringComparer.Ordinal);
    }

    private static bool IsOlderInstalledVersion(string installed, string desired)
    {
        // Case-insensitively equal strings are never older, even if the comparer would reject
        // them.
        if (installed.Equals(desired, StringComparison.OrdinalIgnoreCase)) return false;
        // Malformed versions are unsafe to classify as current; allow the verified package to repair them.
        if (!ProductVersionComparer.IsValid(installed) || !ProductVersionComparer.IsValid(desired)) return true;
        return ProductVersionComparer.Compare(installed, desired) < 0;
    }

    /// <summary>
    /// Exactly 64 hex characters of either case. For example, a 63-character string or one
    /// containing g is rejected.
    /// </summary>
    private static bool IsSha256(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Creates backup/files and writes migration-manifest.json. It lists every file under
    /// targetRoot with its forward-slash relative path and hash, sorted by path, plus the
    /// operation, game and package version.
    /// </summary>
    private void BackupInventory(string targetRoot, string backup, AdapterPackage package, string operationId, string operation)
    {
        _files.CreateDirectory(Path.Combine(backup, "files"));
        var inventory = _files.EnumerateFiles(targetRoot)
            .Select(path => new { path = Path.GetRelativePath(targetRoot, path).Replace('\\', '/'), sha256 = Hash(path) })
            .OrderBy(item => item.path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var manifest = new
        {
            schemaVersion = 1,
            operationId,
            operation,
            gameId = package.GameId,
            adapterVersion = package.AdapterVersion,
            targetRoot,
            createdAt = DateTimeOffset.UtcNow,
            files = inventory
        };
        _files.WriteAllText(Path.Combine(backup, "migration-manifest.json"), JsonSerializer.Serialize(manifest, JsonOptions));
    }

    /// <summary>
    /// The folder name is the UTC time to the second plus the first eight characters of the
    /// operation id, so two runs in the same second still differ by id. An id shorter than eight
    /// characters makes the range slice throw.
    /// </summary>
    private static string CreateBackupPath(string backupRoot, string gameId, string operationId)
        => Path.Combine(backupRoot, gameId, $"{DateTimeOffset.UtcNow:yyyy-MM-dd_HHmmss}-{operationId[..8]}");

    /// <summary>
    /// Writes one JSON file per call into logs/installation under the parent of the given root, or
    /// under the root itself when it has no parent. It writes to the real disk directly, not
    /// through the file abstraction.
    /// </summary>
    private static void WriteOperationLog(string localRoot, string operationId, string gameId, AdapterOperationKind operation, bool success, string? backup, string? error)
    {
        var root = Directory.GetParent(localRoot)?.FullName ?? localRoot;
        var journalRoot = Path.Combine(root, "logs", "installation");
        Directory.CreateDirectory(journalRoot);
        var value = JsonSerializer.Serialize(new { timestampUtc = DateTimeOffset.UtcNow, operationId, gameId, operation = operation.ToString(), success, backup, error }, JsonOptions);
        File.WriteAllText(Path.Combine(journalRoot, $"{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{operationId}.json"), value);
    }

    /// <summary>
    /// Undoes entries in reverse recording order: an entry whose backup exists is copied back, and
    /// one without is deleted. IO and access errors on an entry are swallowed so later entries are
    /// still tried.
    /// </summary>
    private void RollbackTouched(IEnumerable<(string Target, string? Backup)> touched)
    {
        foreach (var item in touched.Reverse())
        {
            try
            {
                if (item.Backup is not null && _files.FileExists(item.Backup))
                {
                    _files.CreateDirectory(Path.GetDirectoryName(item.Target)!);
                    _files.CopyFile(item.Backup, item.Target, overwrite: true);
                }
                else if (_files.FileExists(item.Target)) _files.DeleteFile(item.Target);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The physical file system uses the shared product hasher, and an abstraction implementing
    /// IInstallationFileHasher supplies its own. Anything else hashes the UTF-8 bytes of the file
    /// read as text, as lower-case hex. Callers compare case-insensitively, so casing never
    /// matters.
    /// </summary>
    private string Hash(string path)
    {
        if (_files is PhysicalInstallationFileSystem) return ProductManifestSerializer.HashFile(path);
        if (_files is IInstallationFileHasher hasher) return hasher.HashFile(path);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_files.ReadAllText(path)))).ToLowerInvariant();
    }

    /// <summary>
    /// Failed results carry a user message, technical detail and, when one was created, the backup
    /// path.
    /// </summary>
    private static AdapterOperationResult Failed(string id, AdapterOperationKind operation, string gameId, string message, string technical, string? backup = null)
        => new(id, operation, gameId, false, backup, message, technical);
}
