/*
 * Applies a verified product update as a journaled directory swap: the installed product is moved
 * to a rollback folder, the staged payload is moved into the install root, and the product is
 * restarted and health-checked. A journal phase is written before each step, so that after a crash
 * RecoverInterruptedUnderLockAsync can tell whether the update committed or must be undone. It
 * decides this from the saved state and from which folders exist. ApplyAsync and
 * RecoverInterruptedAsync both take the maintenance lock and refuse while a setup transaction file
 * exists, and ApplyAsync first resolves any leftover journal. A failure after the old product has
 * moved goes through RestorePreviousAsync, which quarantines the new install and moves the
 * rollback copy back.
 */
namespace LorriNix.Installation;

public sealed class ProductUpdateTransaction
{
    readonly ProductPaths _paths;
    readonly UpdateManifestVerifier _verifier;
    readonly UpdateStagingManager _staging;
    readonly IUpdateStateStore _stateStore;
    readonly IProductUpdateRuntime _runtime;
    readonly IProductRegistrationService _registration;
    readonly InstalledProductResolver _installedProducts;
    readonly ProductMigrationInventoryWriter _migrationInventory;
    readonly IProductUpdateFinalizer _finalizer;
    readonly IProductShortcutService _shortcuts;
    readonly UpdateTransactionJournalStore _journal;
    readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// Only paths and verifier are required; every other collaborator falls back to a default
    /// (Windows runtime, JSON state store, null registration, finalizer and shortcut services),
    /// while the staging manager and journal store are always built from paths.
    /// </summary>
    public ProductUpdateTransaction(ProductPaths paths, UpdateManifestVerifier verifier, IUpdateStateStore? stateStore = null, IProductUpdateRuntime? runtime = null, Func<DateTimeOffset>? utcNow = null, IProductRegistrationService? registration = null, InstalledProductResolver? installedProducts = null, ProductMigrationInventoryWriter? migrationInventory = null, IProductUpdateFinalizer? finalizer = null, IProductShortcutService? shortcuts = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _staging = new UpdateStagingManager(paths);
        _stateStore = stateStore ?? new JsonUpdateStateStore(paths);
        _runtime = runtime ?? new WindowsProductUpdateRuntime();
        _registration = registration ?? new NullProductRegistrationService();
        _installedProducts = installedProducts ?? new InstalledProductResolver();
        _migrationInventory = migrationInventory ?? new ProductMigrationInventoryWriter();
        _finalizer = finalizer ?? new NullProductUpdateFinalizer();
        _shortcuts = shortcuts ?? new NullProductShortcutService();
        _journal = new UpdateTransactionJournalStore(paths);
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }
    /// <summary>
    /// Applies the update <paramref name="source"/> offered: verified against the installed state, staged, the product stopped and
    /// moved to its rollback folder, the staged version promoted, restarted and checked, then recorded. A product that cannot be
    /// stopped or release its files leaves everything in place; a failure after anything moved puts the previous version back.
    /// </summary>
    public async Task<UpdateTransactionResult> ApplyAsync(IUpdateSource source, UpdateManifest manifest, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(manifest);
        // The lease is disposed when the method returns, so it covers recovery, staging, promotion
        // and any rollback below.
        using var maintenanceLease = ProductMaintenanceLock.Acquire(_paths);
        if (File.Exists(Path.Combine(_paths.UpdatesRoot, "setup-transaction.json")))
            throw new IOException("Setup transaction must finish or recover before updating.");
        // A journal left by an interrupted run is resolved before the installed product is read,
        // so the state used for verification is either the committed update or the restored
        // previous product.
        await RecoverInterruptedUnderLockAsync(cancellationToken).ConfigureAwait(false);
        var installed = await ResolveInstalledProductAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("No installed product with a readable update state was found.");
        // Verification gets the installed state, the enrolled channel (null when no enrollment is
        // stored), the fixed runtime identifier "win-x64" and the time from the injectable clock.
        var verified = _verifier.Verify(manifest, new UpdateVerificationContext(installed.State,
            new UpdateChannelEnrollmentStore(_paths.UpdatesRoot).Load()?.Channel, "win-x64", _utcNow()));
        var staged = await _staging.StageAsync(source, verified, cancellationToken).ConfigureAwait(false);
        var previous = installed.Product;
        // Schema version 2 records the previous directory name. HadPreviousProduct is always true
        // here because an installed product was resolved. The rollback folder is "product-" plus
        // the operation id, for example RollbackRoot\product-abc for operation "abc".
        var journal = new UpdateTransactionJournal(2, staged.OperationId, manifest.ManifestId, verified.Versions.Available, UpdateTransactionPhase.Prepared,
            "product-" + staged.OperationId, HadPreviousProduct: true, previous.IsLegacy, previous.DirectoryName);
        var rollbackPath = SafePath.ResolveChild(_paths.RollbackRoot, journal.RollbackDirectoryName);
        // Directory.Move cannot cross volumes, so a mismatch removes the staged files and rethrows
        // before any journal exists.
        try { EnsureSameVolume(staged.OperationRoot, _paths.ProgramsRoot, _paths.RollbackRoot); }
        catch (InvalidDataException) { TryCleanupStaging(staged); throw; }
        _journal.Write(journal);
        // The phase is advanced to ProductStopped before the stop is attempted. Recovery therefore
        // restarts the product in place if the process dies between stopping and moving.
        _journal.Write(journal = journal with { Phase = UpdateTransactionPhase.ProductStopped });
        // If the runtime cannot stop the product, the journal and staging are dropped and the
        // product is restarted from its untouched root.
        if (!await _runtime.StopOwnedAsync(previous.ProductRoot, cancellationToken).ConfigureAwait(false))
            return await RefuseBeforeMovingAsync(staged, previous.ProductRoot, new(UpdateTransactionStatus.FailedBeforePromotion, "product_not_stopped"), cancellationToken).ConfigureAwait(false);
        // Both checks must not report Blocked. The || short-circuits, so staged files are not
        // waited on once the installed files are already blocked.
        if ((await _runtime.ReleaseProductFilesAsync(previous.ProductRoot, cancellationToken).ConfigureAwait(false)).State == ProductFilesReleaseState.Blocked
            || (await _runtime.WaitForStagedFilesAsync(staged.PayloadRoot, cancellationToken).ConfigureAwait(false)).State == ProductFilesReleaseState.Blocked)
            return await RefuseBeforeMovingAsync(staged, previous.ProductRoot, new(UpdateTransactionStatus.FailedBeforePromotion, "product_files_in_use"), cancellationToken).ConfigureAwait(false);
        // ProductMoved is written before the move, but recovery decides by whether the rollback
        // folder exists, not by this phase.
        _journal.Write(journal = journal with { Phase = UpdateTransactionPhase.ProductMoved });
        // Legacy products get a migration inventory written before their folder leaves its
        // original location.
        if (previous.IsLegacy) _migrationInventory.Write(_paths, previous, staged.OperationId);
        Directory.CreateDirectory(_paths.RollbackRoot);
        // A move that still fails after retries is treated as a refusal: journal and staging are
        // dropped and the product is restarted from its original root.
        try { await MoveDirectoryWithRetryAsync(previous.ProductRoot, rollbackPath, cancellationToken, PromotionRetryWindow).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return await RefuseBeforeMovingAsync(staged, previous.ProductRoot, new(UpdateTransactionStatus.FailedBeforePromotion, "product_files_in_use"), cancellationToken).ConfigureAwait(false);
        }
        UpdateHealthCheckResult health;
        // Set once the new state is persisted, so the catch can write the previous state back
        // before restoring directories.
        var stateSaved = false;
        try
        {
            _journal.Write(journal = journal with { Phase = UpdateTransactionPhase.ProductPromoted });
            await MoveDirectoryWithRetryAsync(staged.PayloadRoot, _paths.InstallRoot, cancellationToken, PromotionRetryWindow).ConfigureAwait(false);
            // The finalizer runs on the promoted install before restart; its RollbackAsync
            // counterpart runs in RestorePreviousAsync and recovery.
            await _finalizer.FinalizeAsync(_paths, _paths.InstallRoot, cancellationToken).ConfigureAwait(false);
            _journal.Write(journal = journal with { Phase = UpdateTransactionPhase.Restarted });
            await _runtime.RestartAsync(_paths.InstallRoot, cancellationToken).ConfigureAwait(false);
            health = await _runtime.CheckHealthAsync(_paths.InstallRoot, cancellationToken).ConfigureAwait(false);
            // Only a healthy product gets new state; an unhealthy one leaves the try and is rolled
            // back below.
            if (health.IsHealthy)
            {
                var before = installed.State.Installed;
                // The rollback entry keeps the previous versions and the rollback folder name.
                // HighestAppliedSequence never decreases: with a stored highest of 12 and a
                // manifest sequence of 10 it stays 12.
                await _stateStore.SaveAsync(new UpdateInstallationState(verified.Versions.Available,
                    new UpdateRollbackState(before.ProductVersion, before.BuildVersion, before.ReleaseSequence, journal.RollbackDirectoryName),
                    Math.Max(installed.State.HighestAppliedSequence, manifest.ReleaseSequence), manifest.ManifestId), cancellationToken).ConfigureAwait(false);
                stateSaved = true;
                // Commit, shortcut, registration and retention all follow the save. A throw from
                // any of them reaches the catch with stateSaved true, so the old state is restored
                // too.
                await _finalizer.CommitAsync(_paths, cancellationToken).ConfigureAwait(false);
                _shortcuts.CreateOrReplaceOwnedShortcut(_paths.InstallRoot);
                _registration.RegisterInstalled(_paths);
                ProductMaintenance.QueueSetupRetention(_paths, rollbackPath);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (stateSaved) await _stateStore.SaveAsync(installed.State, CancellationToken.None).ConfigureAwait(false);
            await RestorePreviousAsync(journal, staged, CancellationToken.None).ConfigureAwait(false);
            return new UpdateTransactionResult(UpdateTransactionStatus.RolledBack, "update_failed");
        }
        if (!health.IsHealthy)
        {
            await RestorePreviousAsync(journal, staged, CancellationToken.None).ConfigureAwait(false);
            // Uses the runtime's error code, or "health_check_failed" when it supplies none.
            return new UpdateTransactionResult(UpdateTransactionStatus.RolledBack, health.ErrorCode ?? "health_check_failed");
        }
        // The journal is deleted only after success. Staging cleanup errors are then swallowed
        // because the update already stands.
        _journal.Delete();
        TryCleanupStaging(staged);
        return new UpdateTransactionResult(UpdateTransactionStatus.Updated);
    }
    /// <summary>
    /// Used only while the previous product is still at its original root. Restart errors of the
    /// listed kinds are swallowed so the caller still receives the refusal result.
    /// </summary>
    async Task<UpdateTransactionResult> RefuseBeforeMovingAsync(StagedUpdatePackage staged, string previousProductRoot, UpdateTransactionResult result, CancellationToken cancellationToken)
    {
        _journal.Delete();
        _staging.Cleanup(staged);
        try { await _runtime.RestartAsync(previousProductRoot, cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException) { }
        return result;
    }
    /// <summary>
    /// Reads the journal without taking the maintenance lock. It returns null when there is no
    /// journal or it cannot be read or parsed.
    /// </summary>
    public static string? ReadInterruptedOperationId(ProductPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        try { return new UpdateTransactionJournalStore(paths).Read()?.OperationId; }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException) { return null; }
    }
    /// <summary>
    /// Returns false when no journal exists, and true once a journal has been resolved and deleted.
    /// </summary>
    public async Task<bool> RecoverInterruptedAsync(CancellationToken cancellationToken = default)
    {
        using var maintenanceLease = ProductMaintenanceLock.Acquire(_paths);
        if (File.Exists(Path.Combine(_paths.UpdatesRoot, "setup-transaction.json")))
            throw new IOException("Setup transaction must finish or recover before updating.");
        return await RecoverInterruptedUnderLockAsync(cancellationToken).ConfigureAwait(false);
    }
    async Task<bool> RecoverInterruptedUnderLockAsync(CancellationToken cancellationToken)
    {
        var journal = _journal.Read();
        if (journal is null) return false;
        var previousRoot = PreviousProductRoot(journal);
        var currentState = await _stateStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        var operationRoot = SafePath.ResolveChild(_paths.StagingRoot, journal.OperationId);
        var rollbackPath = SafePath.ResolveChild(_paths.RollbackRoot, journal.RollbackDirectoryName);
        // A match on manifest id (case-insensitive) and on target product and build versions
        // (ordinal) means ApplyAsync had saved its new state. Recovery then finishes the post-save
        // steps instead of rolling back.
        if (currentState is not null && string.Equals(currentState.LastManifestId, journal.ManifestId, StringComparison.OrdinalIgnoreCase) && string.Equals(currentState.Installed.ProductVersion, journal.Target.ProductVersion, StringComparison.Ordinal) && string.Equals(currentState.Installed.BuildVersion, journal.Target.BuildVersion, StringComparison.Ordinal))
        {
            await _finalizer.CommitAsync(_paths, cancellationToken).ConfigureAwait(false);
            _shortcuts.CreateOrReplaceOwnedShortcut(_paths.InstallRoot);
            _registration.RegisterInstalled(_paths);
            if (Directory.Exists(operationRoot)) Directory.Delete(operationRoot, recursive: true);
            // Retention gets the rollback folder recorded in the saved state, or null when that
            // state has no rollback.
            ProductMaintenance.QueueSetupRetention(_paths, currentState.Rollback is null ? null : SafePath.ResolveChild(_paths.RollbackRoot, currentState.Rollback.DirectoryName));
            _journal.Delete();
            return true;
        }
        // The rollback folder's existence, not the journal phase, shows whether the old product
        // left its root. If the install root also exists, the new payload had been promoted.
        bool productWasMoved = Directory.Exists(rollbackPath);
        var promotedProductExists = productWasMoved && Directory.Exists(_paths.InstallRoot);
        // A journal without a previous product counts as promoted once its phase reached
        // ProductPromoted and the install root exists.
        if (promotedProductExists || (!journal.HadPreviousProduct && journal.Phase >= UpdateTransactionPhase.ProductPromoted && Directory.Exists(_paths.InstallRoot)))
            await _finalizer.RollbackAsync(_paths, _paths.InstallRoot, cancellationToken).ConfigureAwait(false);
        // The promoted install is stopped and moved into the operation's "interrupted-product"
        // folder. An existing folder of that name aborts recovery instead of being overwritten.
        if (promotedProductExists || (!journal.HadPreviousProduct && journal.Phase >= UpdateTransactionPhase.ProductPromoted && Directory.Exists(_paths.InstallRoot)))
        {
            await _runtime.StopOwnedAsync(_paths.InstallRoot, cancellationToken).ConfigureAwait(false);
            _ = Directory.CreateDirectory(operationRoot);
            var interruptedProductPath = Path.Combine(operationRoot, "interrupted-product");
            if (Directory.Exists(interruptedProductPath))
                throw new InvalidDataException("Interrupted update recovery target already exists.");
            await MoveDirectoryWithRetryAsync(_paths.InstallRoot, interruptedProductPath, cancellationToken).ConfigureAwait(false);
        }
        // With the install root cleared and the rollback copy present, the previous product is
        // moved back and restarted. Legacy products skip the health check and registration.
        if (productWasMoved && !Directory.Exists(_paths.InstallRoot))
        {
            await MoveDirectoryWithRetryAsync(rollbackPath, previousRoot, cancellationToken).ConfigureAwait(false);
            _shortcuts.CreateOrReplaceOwnedShortcut(previousRoot);
            await _runtime.RestartAsync(previousRoot, cancellationToken).ConfigureAwait(false);
            if (!journal.PreviousProductWasLegacy)
            {
                var health = await _runtime.CheckHealthAsync(previousRoot, cancellationToken).ConfigureAwait(false);
                if (!health.IsHealthy) throw new InvalidDataException("Recovered product failed its health check.");
                _registration.RegisterInstalled(_paths);
            }
        }
        else if (journal.HadPreviousProduct && !productWasMoved && journal.Phase >= UpdateTransactionPhase.ProductStopped && Directory.Exists(previousRoot))
        {
            _shortcuts.CreateOrReplaceOwnedShortcut(previousRoot);
            await _runtime.RestartAsync(previousRoot, cancellationToken).ConfigureAwait(false);
            if (!journal.PreviousProductWasLegacy)
            {
                var health = await _runtime.CheckHealthAsync(previousRoot, cancellationToken).ConfigureAwait(false);
                if (!health.IsHealthy) throw new InvalidDataException("Recovered product failed its health check.");
                _registration.RegisterInstalled(_paths);
            }
        }
        else if (!journal.HadPreviousProduct)
        {
            _shortcuts.RemoveOwnedShortcuts();
            _registration.Unregister(_paths);
        }
        // Deleting the operation folder also discards any interrupted-product copy. The journal
        // goes last, so a throw anywhere above leaves it for the next recovery.
        if (Directory.Exists(operationRoot)) Directory.Delete(operationRoot, recursive: true);
        _journal.Delete();
        return true;
    }
    /// <summary>
    /// The journal and staging are removed only if every step succeeds. A missing rollback folder
    /// or a failed health check throws and leaves the journal for RecoverInterruptedUnderLockAsync.
    /// </summary>
    async Task RestorePreviousAsync(UpdateTransactionJournal journal, StagedUpdatePackage staged, CancellationToken cancellationToken)
    {
        await _runtime.StopOwnedAsync(_paths.InstallRoot, cancellationToken).ConfigureAwait(false);
        await _finalizer.RollbackAsync(_paths, _paths.InstallRoot, cancellationToken).ConfigureAwait(false);
        var rollbackPath = SafePath.ResolveChild(_paths.RollbackRoot, journal.RollbackDirectoryName);
        if (Directory.Exists(_paths.InstallRoot))
        {
            // The failed install is kept under the staging operation folder rather than deleted,
            // so Cleanup removes it with the rest of the staging.
            var quarantinePath = Path.Combine(staged.OperationRoot, "failed-product");
            if (Directory.Exists(quarantinePath))
                throw new InvalidDataException("Failed update quarantine already exists.");
            await MoveDirectoryWithRetryAsync(_paths.InstallRoot, quarantinePath, cancellationToken).ConfigureAwait(false);
        }
        if (journal.HadPreviousProduct)
        {
            if (!Directory.Exists(rollbackPath)) throw new InvalidDataException("Last known-good product is missing.");
            var previousRoot = PreviousProductRoot(journal);
            await MoveDirectoryWithRetryAsync(rollbackPath, previousRoot, cancellationToken).ConfigureAwait(false);
            _shortcuts.CreateOrReplaceOwnedShortcut(previousRoot);
            await _runtime.RestartAsync(previousRoot, cancellationToken).ConfigureAwait(false);
            if (!journal.PreviousProductWasLegacy)
            {
                var health = await _runtime.CheckHealthAsync(previousRoot, cancellationToken).ConfigureAwait(false);
                if (!health.IsHealthy) throw new InvalidDataException("Rollback health check failed.");
                _registration.RegisterInstalled(_paths);
            }
        }
        else
        {
            _shortcuts.RemoveOwnedShortcuts();
            _registration.Unregister(_paths);
        }
        _journal.Delete();
        _staging.Cleanup(staged);
    }
    async Task<ResolvedInstalledProduct?> ResolveInstalledProductAsync(CancellationToken cancellationToken) => await InstalledUpdateState.ResolveAsync(_paths, _stateStore, cancellationToken, _installedProducts).ConfigureAwait(false);
    /// <summary>
    /// Schema version 1 journals record no directory name and resolve the fixed "LorriNix" folder;
    /// later schemas use the recorded name.
    /// </summary>
    string PreviousProductRoot(UpdateTransactionJournal journal) => InstalledProductResolver.ResolveRoot(_paths, journal.SchemaVersion == 1 ? "LorriNix" : journal.PreviousProductDirectoryName);
    static void EnsureSameVolume(params string[] paths)
    {
        // Roots are compared case-insensitively. For example, C:\Staging\op, C:\Programs and
        // c:\Rollback give the single root C:\ and pass, while a staging folder on D:\ gives two
        // roots and throws.
        var roots = paths.Select(path => Path.GetPathRoot(Path.GetFullPath(path))).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (roots.Length != 1) throw new InvalidDataException("Atomic update requires staging, product and rollback on the same volume.");
    }
    void TryCleanupStaging(StagedUpdatePackage staged)
    {
        try { _staging.Cleanup(staged); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Applies only to the two promotion moves in ApplyAsync; recovery and restore moves use
    /// HeldFileRetry.DefaultWindow.
    /// </summary>
    static readonly TimeSpan PromotionRetryWindow = HeldFileRetry.PromotionWindow;
    /// <summary>
    /// Retries Directory.Move while it throws IOException or UnauthorizedAccessException. When
    /// retries run out, the same exception type is rethrown with a note naming the first locked
    /// file under source.
    /// </summary>
    static async Task MoveDirectoryWithRetryAsync(string source, string destination, CancellationToken cancellationToken, TimeSpan? retryWindow = null)
    {
        try
        {
        await HeldFileRetry.RunAsync(() => Directory.Move(source, destination), retryWindow ?? HeldFileRetry.DefaultWindow, exception => exception is IOException or UnauthorizedAccessException, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            var detail = (ex.Message + " " + DescribeFileInUse(source)).Trim();
            if (ex is UnauthorizedAccessException) throw new UnauthorizedAccessException(detail, ex);
            throw new IOException(detail, ex);
        }
    }
    /// <summary>
    /// Opens up to 4096 files with FileShare.None and reports the first that fails, with holder
    /// names from the probe (Restart Manager by default). For example, a held C:\P\bin\a.dll under
    /// root C:\P gives "File in use: bin\a.dll." plus any holders.
    /// </summary>
    internal static string DescribeFileInUse(string root, IProductFileHolderProbe? probe = null)
    {
        try
        {
            foreach (var path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Take(4096))
            {
                try { using var opened = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    var holders = (probe ?? new RestartManagerFileHolderProbe()).FindHolders(new[] { path });
                    var names = holders is null ? Array.Empty<string>() : ProductFileHolders.DisplayNames(holders);
                    var holder = names.Length == 0 ? "" : " Held by " + string.Join(", ", names) + ".";
                    return "File in use: " + Path.GetRelativePath(root, path) + "." + holder;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // Returned when no locked file is found or enumeration itself fails, so the caller's
        // message is then only trimmed.
        return string.Empty;
    }
}
