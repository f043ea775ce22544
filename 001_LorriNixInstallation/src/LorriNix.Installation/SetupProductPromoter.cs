/*
 * Moves a verified staging folder into Programs\LorriNix as a journaled transaction that can be
 * finished, undone or recovered after a crash. PromoteAsync validates the staging tree and moves
 * any previous version into rollback, and any unrecognized Programs folder aside, before moving
 * staging into place. It writes the journal phases Prepared, PreviousMoved and Promoted around
 * those moves. CompleteAsync then marks Completed and applies the release record, finalizer
 * commit, shortcut and registration. RestoreAsync and recovery use the same journal and promotion
 * data to quarantine the new payload and put the earlier folders back. Each public async entry
 * point holds the product maintenance lease, and each directory move is retried while files are
 * held, reporting through an optional IProgress.
 */
using System.Runtime.ExceptionServices;

namespace LorriNix.Installation;

/// <summary>Promotes a verified Setup staging tree and keeps its recoverable journal.</summary>
public sealed class SetupProductPromoter
{
    /// <summary>
    /// Only this many top-level entries of a leftover Programs folder are inspected and listed, so
    /// an entry beyond the 64th is never counted as unrecognized.
    /// </summary>
    private const int MaxInventoryEntries = 64;
    /// <summary>
    /// Upper bound on the recursive file count reported for a leftover folder; a larger tree
    /// reports this number.
    /// </summary>
    private const int InventoryScanCap = 100000;
    /// <summary>
    /// At most this many names appear in the "working in the LorriNix folder" part of a failure
    /// message.
    /// </summary>
    private const int MaxNamedPrograms = 4;

    /// <summary>
    /// Top-level directory names a leftover Programs\LorriNix may hold and still be set aside; they
    /// are matched case-insensitively, and a file bearing one of these names still counts as
    /// unrecognized.
    /// </summary>
    private static readonly string[] ProductFolders = ["Adapters", "Desktop", "Documentation", "Engine", "Logs", "Manifests", "Runtime", "Update"];

    private readonly InstalledProductResolver _installedProducts;
    private readonly ProductMigrationInventoryWriter _migrationInventory;
    private readonly IProductRegistrationService _registration;
    private readonly IProductRegistrationStateService _registrationState;
    private readonly IProductShortcutService _shortcuts;
    private readonly ProductFileHolders _fileHolders;
    /// <summary>
    /// Given a folder, returns the names of programs whose current folder lies inside it; used only
    /// to enrich the still-held failure message.
    /// </summary>
    private readonly Func<string, IReadOnlyList<string>> _currentFolderPrograms;
    /// <summary>
    /// Every promotion, quarantine, rollback and put-back move goes through this delegate, which
    /// defaults to Directory.Move.
    /// </summary>
    private readonly Action<string, string> _moveDirectory;
    /// <summary>
    /// Delay between retries, handed to HeldFileRetry.RunAsync; defaults to Task.Delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Source of running process names, filtered through GameProcessUpdateGuard.GameNames when a
    /// failure message is built.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _runningGames;

    public SetupProductPromoter(
        InstalledProductResolver? installedProducts = null,
        ProductMigrationInventoryWriter? migrationInventory = null,
        IProductRegistrationService? registration = null,
        IProductRegistrationStateService? registrationState = null,
        IProductShortcutService? shortcuts = null,
        ProductFileHolders? fileHolders = null,
        Action<string, string>? moveDirectory = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<IReadOnlyList<string>>? runningGames = null,
        Func<string, IReadOnlyList<string>>? currentFolderPrograms = null)
    {
        // Each dependency left null falls back to a default; the two registration services default
        // to separate NullProductRegistrationService instances.
        _installedProducts = installedProducts ?? new InstalledProductResolver();
        _migrationInventory = migrationInventory ?? new ProductMigrationInventoryWriter();
        _registration = registration ?? new NullProductRegistrationService();
        _registrationState = registrationState ?? new NullProductRegistrationService();
        _shortcuts = shortcuts ?? new NullProductShortcutService();
        _fileHolders = fileHolders ?? new ProductFileHolders();
        _moveDirectory = moveDirectory ?? Directory.Move;
        _delay = delay ?? Task.Delay;
        _runningGames = runningGames ?? GameProcessUpdateGuard.FindRunning;
        _currentFolderPrograms = currentFolderPrograms ?? ProcessCurrentFolders.FindProgramsInside;
    }

    /// <summary>What Setup shows while the new LorriNix files are held.</summary>
    public const string NewFilesWaitStatus = "Waiting for security software to release the new LorriNix files…";
    /// <summary>What Setup shows while another program holds the files of the version already in place.</summary>
    public const string FilesWaitStatus = "Waiting for another program to release the LorriNix files…";
    /// <summary>
    /// Why Setup halts rather than overwriting a Programs\LorriNix folder that holds entries it does not recognise as
    /// part of a LorriNix installation. Moving such a folder must be a deliberate choice.
    /// </summary>
    public const string UnrecognizedInstallFolder =
        "The LorriNix folder in Programs holds files that are not part of a LorriNix installation";

    /// <summary>Prefix of the folders in rollback that keep a previous-version folder Setup does not recognise.</summary>
    internal const string SetAsidePrefix = "unrecognized-";

    /// <summary>
    /// Blocking wrapper: runs PromoteAsync without progress or cancellation and waits for it on the
    /// calling thread.
    /// </summary>
    public SetupProductPromotion Promote(ProductPaths paths, string stagingRoot, string operationId)
        => PromoteAsync(paths, stagingRoot, operationId).GetAwaiter().GetResult();

    /// <summary>
    /// Promotes the verified staging tree. Every move of a file a program can still hold open is waited out here,
    /// reported through <paramref name="waiting"/>, and stops the install only after the full window passes.
    /// </summary>
    public async Task<SetupProductPromotion> PromoteAsync(
        ProductPaths paths,
        string stagingRoot,
        string operationId,
        IProgress<SetupPromotionWait>? waiting = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // Setup must not promote while the updater is committing a transaction.
        using FileStream setupLease = AcquireSetupLease(paths);
        // The id must be 32 hex digits with no hyphens ("N" format), which also guarantees that
        // the operationId[..8] slices below have eight characters.
        if (!Guid.TryParseExact(operationId, "N", out _)) throw new InvalidDataException("Setup operation identifier is invalid.");
        var staging = Path.GetFullPath(stagingRoot);
        // Staging is accepted only at Programs\LorriNix.staging-<operationId>, compared
        // case-insensitively after full-path normalisation, and only if it exists.
        var expectedStaging = Path.GetFullPath(Path.Combine(paths.ProgramsRoot, "LorriNix.staging-" + operationId));
        if (!staging.Equals(expectedStaging, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(staging)) throw new InvalidDataException("Setup staging directory is invalid.");
        // Refuses a staging path that reaches outside ProgramsRoot through a reparse point.
        SafePath.RejectReparseEscape(paths.ProgramsRoot, staging);
        var store = new SetupProductPromotionJournalStore(paths);
        // A leftover journal belongs to an unfinished transaction; writing a new one would
        // overwrite the record recovery needs.
        if (store.Exists) throw new InvalidDataException("An interrupted Setup transaction must be recovered before promotion.");
        var manifestPath = Path.Combine(staging, "Manifests", "product-manifest.json");
        var manifest = ProductManifestSerializer.Read(manifestPath);
        ManifestValidator.Validate(manifest, staging);
        ProductPackageArchive.ValidatePayloadClosure(manifest, staging, manifestPath);
        // Waits for programs holding the staged files but never fails on them; see
        // WaitForStagedFilesAsync.
        await WaitForStagedFilesAsync(staging, waiting, cancellationToken).ConfigureAwait(false);
        var previous = _installedProducts.TryResolve(paths);
        // The rollback folder name is "product-", the UTC time as yyyyMMdd-HHmmss, a hyphen and
        // the first eight hex digits of the operation id; it is null when no previous product was
        // resolved.
        var rollbackName = previous is null ? null : $"product-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{operationId[..8]}";
        var rollback = rollbackName is null ? null : SafePath.ResolveChild(paths.RollbackRoot, rollbackName);
        // A legacy install gets its migration inventory written before anything is moved.
        if (previous?.IsLegacy == true) _migrationInventory.Write(paths, previous, operationId);
        // A Programs folder that Setup does not resolve as the previous version must not be destroyed: set it
        // aside next to the rollback folders and claim Programs for the new version.
        string? setAsideDirectoryName = null;
        string? leftover = null;
        // Set-aside applies when Programs\LorriNix exists but is not the resolved previous product
        // root, compared by SamePath. For example, with no previous product and a Programs folder
        // holding only Engine and Logs, the folder is described and set aside; a stray file there
        // makes DescribeLeftover throw here, before any journal exists.
        if (Directory.Exists(paths.InstallRoot) && (previous is null || !SamePath(previous.ProductRoot, paths.InstallRoot)))
        {
            leftover = DescribeLeftover(paths.InstallRoot);
            setAsideDirectoryName = $"{SetAsidePrefix}{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{operationId[..8]}";
        }
        var setAside = setAsideDirectoryName is null ? null : SafePath.ResolveChild(paths.RollbackRoot, setAsideDirectoryName);
        // The journal format version is 3 when a set-aside name is recorded and 2 otherwise; the
        // current registration is captured now so restore and recovery can put it back.
        var journal = new SetupProductPromotionJournal(
            setAsideDirectoryName is null ? 2 : 3,
            operationId,
            Path.GetFileName(staging),
            rollbackName,
            previous is not null,
            previous?.DirectoryName,
            SetupProductPromotionPhase.Prepared,
            PreviousRegistration: _registrationState.Capture(paths),
            SetAsideDirectoryName: setAsideDirectoryName);
        // The Prepared journal is written before the first move, so a crash from here on leaves a
        // record for RecoverInterrupted.
        store.Write(journal);
        try
        {
            if (previous is not null)
            {
                Directory.CreateDirectory(paths.RollbackRoot);
                // Names combine a second-resolution timestamp with the id prefix, and an existing
                // destination is refused rather than merged into.
                if (Directory.Exists(rollback!)) throw new InvalidDataException("Setup rollback destination already exists.");
                // The previous and unrecognized folders move with the default retry window; the
                // staging move and every move during recovery and restore use the promotion
                // window.
                await MoveAsync(previous.ProductRoot, rollback!, HeldFileRetry.DefaultWindow, newFiles: false, waiting, cancellationToken).ConfigureAwait(false);
            }
            if (setAside is not null)
            {
                Directory.CreateDirectory(paths.RollbackRoot);
                if (Directory.Exists(setAside)) throw new InvalidDataException("Setup set-aside destination already exists.");
                await MoveAsync(paths.InstallRoot, setAside, HeldFileRetry.DefaultWindow, newFiles: false, waiting, cancellationToken).ConfigureAwait(false);
                // Reported with no status, only a detail line naming what the set-aside folder
                // held and where it went.
                waiting?.Report(new SetupPromotionWait(Status: null, Detail: $"Promotion: Programs\\LorriNix held no LorriNix version Setup recognises ({leftover}); it was moved aside to rollback\\{setAsideDirectoryName} and kept."));
            }
            // PreviousMoved is written even when nothing was moved, so from this phase on recovery
            // treats a missing staging folder as a payload already in Programs.
            journal = journal with { Phase = SetupProductPromotionPhase.PreviousMoved };
            store.Write(journal);
            await MoveAsync(staging, paths.InstallRoot, HeldFileRetry.PromotionWindow, newFiles: true, waiting, cancellationToken).ConfigureAwait(false);
            // Promoted is the only phase CompleteAsync accepts; the caller then passes the
            // returned promotion to CompleteAsync or RestoreAsync.
            journal = journal with { Phase = SetupProductPromotionPhase.Promoted };
            store.Write(journal);
            return new SetupProductPromotion(previous, rollback, paths.InstallRoot, operationId, setAside);
        }
        catch (Exception promotionException)
        {
            // Recovery runs with CancellationToken.None so a cancelled promotion still has its
            // folders put back, and with a NullProductUpdateFinalizer because no finalizer has
            // been handed to PromoteAsync.
            try
            {
                // Promotion failures are recoverable in the common Setup path, so attempt an immediate rollback/cleanup here.
                await RecoverInterruptedUnderLockAsync(paths, new NullProductUpdateFinalizer(), waiting, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception recoveryException) when (recoveryException is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // Both failures travel inside an AggregateException; recovery errors of other
                // types propagate as they are, and in either case the journal stays for a later
                // RecoverInterrupted.
                throw new InvalidDataException("Setup promotion failed and immediate recovery did not complete.", new AggregateException(promotionException, recoveryException));
            }
            // Recovery succeeded, so the original promotion exception is rethrown with its stack
            // intact.
            throw;
        }
    }

    /// <summary>
    /// Blocking wrapper that completes with a NullProductUpdateFinalizer and no installed release.
    /// </summary>
    public void Complete(ProductPaths paths, SetupProductPromotion promotion)
        => CompleteAsync(paths, promotion, new NullProductUpdateFinalizer()).GetAwaiter().GetResult();

    /// <summary>
    /// Completes a promoted Setup transaction: records the installed release, commits the finalizer, and repairs the
    /// shortcut and registration. A failure after the completed phase is written leaves the journal for recovery.
    /// </summary>
    public async Task CompleteAsync(
        ProductPaths paths,
        SetupProductPromotion promotion,
        IProductUpdateFinalizer finalizer,
        SetupInstalledRelease? installedRelease = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(promotion);
        ArgumentNullException.ThrowIfNull(finalizer);
        // A supplied release is validated before the lease is taken, so an invalid one changes
        // nothing.
        installedRelease?.Validate();
        using FileStream lease = AcquireSetupLease(paths);
        var store = new SetupProductPromotionJournalStore(paths);
        var loaded = store.Read() ?? throw new InvalidDataException("Setup transaction journal is missing.");
        // Completion requires this operation's journal in the Promoted phase and an existing
        // install root; any other state, including a journal already Completed, is refused.
        if (!loaded.OperationId.Equals(promotion.OperationId, StringComparison.Ordinal) || loaded.Phase != SetupProductPromotionPhase.Promoted || !Directory.Exists(paths.InstallRoot))
        {
            throw new InvalidDataException("Setup transaction cannot be completed.");
        }
        // Completed and the release are persisted before any side effect, so after a crash
        // recovery's Completed branch repeats the record, commit, shortcut and registration from
        // the journal.
        loaded = loaded with { Phase = SetupProductPromotionPhase.Completed, InstalledRelease = installedRelease };
        store.Write(loaded);
        // The installed release is recorded before the finalizer commit, registration, shortcut, and retention side effects.
        await RecordInstalledReleaseAsync(paths, installedRelease, cancellationToken).ConfigureAwait(false);
        await finalizer.CommitAsync(paths, cancellationToken).ConfigureAwait(false);
        _shortcuts.CreateOrReplaceOwnedShortcut(paths.InstallRoot);
        _registration.RegisterInstalled(paths);
        // Retention is queued with this promotion's rollback path, which is null for a first
        // install.
        ProductMaintenance.QueueSetupRetention(paths, promotion.RollbackPath);
        // The journal is removed only after every side effect has returned; staging was moved into
        // place, so there is nothing to delete here.
        store.Delete();
    }

    /// <summary>Recovers an interrupted promotion; returns true only if a pending transaction was handled.</summary>
    public bool RecoverInterrupted(ProductPaths paths)
        => RecoverInterruptedAsync(paths, new NullProductUpdateFinalizer()).GetAwaiter().GetResult();

    /// <summary>Recovers an unfinished Setup transaction under the maintenance lock.</summary>
    public async Task<bool> RecoverInterruptedAsync(ProductPaths paths, IProductUpdateFinalizer finalizer, CancellationToken cancellationToken = default)
    {
        using FileStream lease = AcquireSetupLease(paths);
        // The lease is held for the whole recovery and released when this method returns.
        return await RecoverInterruptedUnderLockAsync(paths, finalizer, waiting: null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Works from the journal alone, so it can run after a crash; the caller must already hold the
    /// Setup lease. It returns false only when no journal exists; otherwise it finishes a Completed
    /// transaction or undoes an unfinished one, then deletes the journal.
    /// </summary>
    private async Task<bool> RecoverInterruptedUnderLockAsync(
        ProductPaths paths,
        IProductUpdateFinalizer finalizer,
        IProgress<SetupPromotionWait>? waiting,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(finalizer);
        var store = new SetupProductPromotionJournalStore(paths);
        var journal = store.Read();
        if (journal is null) return false;
        // Names from the journal are resolved as children of their roots, so SafePath decides
        // whether a journal name outside those roots is accepted.
        var staging = SafePath.ResolveChild(paths.ProgramsRoot, journal.StagingDirectoryName);
        var rollback = journal.RollbackDirectoryName is null ? null : SafePath.ResolveChild(paths.RollbackRoot, journal.RollbackDirectoryName);
        var previousRoot = journal.PreviousProductDirectoryName is null ? null : InstalledProductResolver.ResolveRoot(paths, journal.PreviousProductDirectoryName);
        var rollbackExists = rollback is not null && Directory.Exists(rollback);
        // The install root can hold the new payload unless a set-aside was planned and its move is
        // not yet recorded; in that case, with phase Prepared, Programs\LorriNix may still be the
        // unrecognized folder and must not be quarantined.
        var installRootReplaced = journal.SetAsideDirectoryName is null || journal.Phase >= SetupProductPromotionPhase.PreviousMoved;
        // Trace: previous version moved to rollback, then a crash after staging landed in Programs
        // gives phase PreviousMoved, staging gone and install root present, so this is true and
        // the new tree is quarantined. With phase Prepared and a previous product it stays false,
        // which leaves a folder put back by an earlier restore in place.
        var promotedPayloadNeedsRollback = !Directory.Exists(staging) && Directory.Exists(paths.InstallRoot) && installRootReplaced &&
            (journal.Phase >= SetupProductPromotionPhase.PreviousMoved || !journal.HadPreviousProduct);
        // A Completed transaction is finished forward rather than undone, repeating each side
        // effect of CompleteAsync.
        if (journal.Phase == SetupProductPromotionPhase.Completed)
        {
            // The commit comes before the install-root check, matching CompleteAsync, where it
            // also follows the Completed write.
            await finalizer.CommitAsync(paths, cancellationToken).ConfigureAwait(false);
            if (!Directory.Exists(paths.InstallRoot)) throw new InvalidDataException("Completed Setup product is missing.");
            await RecordInstalledReleaseAsync(paths, journal.InstalledRelease, cancellationToken).ConfigureAwait(false);
            _shortcuts.CreateOrReplaceOwnedShortcut(paths.InstallRoot);
            _registration.RegisterInstalled(paths);
            // Any staging folder still present is removed, retrying while its files are held.
            await DeleteStagingAsync(staging, waiting, cancellationToken).ConfigureAwait(false);
            ProductMaintenance.QueueSetupRetention(paths, rollback);
            store.Delete();
            return true;
        }
        // Undo is needed when the previous version sits in rollback or the new payload is judged
        // to be in Programs.
        if (rollbackExists || promotedPayloadNeedsRollback)
        {
            if (installRootReplaced && Directory.Exists(paths.InstallRoot))
            {
                // Quarantine the unfinished new payload before putting back the previous state.
                await finalizer.RollbackAsync(paths, paths.InstallRoot, cancellationToken).ConfigureAwait(false);
                Directory.CreateDirectory(paths.RollbackRoot);
                // The quarantine name is fixed per operation, so a repeat after a partial move
                // meets an existing folder and throws instead of merging.
                var failed = SafePath.ResolveChild(paths.RollbackRoot, "failed-setup-interrupted-" + journal.OperationId[..8]);
                if (Directory.Exists(failed)) throw new InvalidDataException("Interrupted Setup quarantine already exists.");
                await MoveAsync(paths.InstallRoot, failed, HeldFileRetry.PromotionWindow, newFiles: true, waiting, cancellationToken).ConfigureAwait(false);
            }
            if (rollbackExists)
            {
                // The rollback copy goes back only to a known previous-product directory that does
                // not exist yet.
                if (previousRoot is null || Directory.Exists(previousRoot)) throw new InvalidDataException("Interrupted Setup previous-product target is unsafe.");
                await MoveAsync(rollback!, previousRoot, HeldFileRetry.PromotionWindow, newFiles: false, waiting, cancellationToken).ConfigureAwait(false);
            }
        }
        // Put-back returns quietly when the set-aside folder is gone and throws if
        // Programs\LorriNix still exists.
        if (journal.SetAsideDirectoryName is not null)
        {
            await PutBackSetAsideAsync(paths, SafePath.ResolveChild(paths.RollbackRoot, journal.SetAsideDirectoryName), waiting, cancellationToken).ConfigureAwait(false);
        }
        // Once the folders are back, the journal drops to Prepared, so a crash below does not move
        // them a second time.
        journal = MarkFoldersRestored(store, journal);
        // Shortcut and registration are restored only when the previous folder really came back;
        // with a previous product recorded but its folder missing, neither branch runs.
        if (journal.HadPreviousProduct && previousRoot is not null && Directory.Exists(previousRoot))
        {
            _shortcuts.CreateOrReplaceOwnedShortcut(previousRoot);
            if (journal.PreviousRegistration is not null) _registrationState.Restore(paths, journal.PreviousRegistration);
        }
        else if (!journal.HadPreviousProduct)
        {
            // A first install leaves no product behind, so owned shortcuts and the registration
            // are removed.
            _shortcuts.RemoveOwnedShortcuts();
            _registration.Unregister(paths);
        }
        await DeleteStagingAsync(staging, waiting, cancellationToken).ConfigureAwait(false);
        store.Delete();
        return true;
    }

    /// <summary>
    /// Blocking wrapper that restores with a NullProductUpdateFinalizer and no progress.
    /// </summary>
    public void Restore(ProductPaths paths, SetupProductPromotion promotion, string failedRoot)
        => RestoreAsync(paths, promotion, failedRoot, new NullProductUpdateFinalizer()).GetAwaiter().GetResult();

    /// <summary>
    /// Quarantines the failed product after the finalizer rolls it back, and restores the previous product.
    /// A transaction already completed is finished instead.
    /// </summary>
    public async Task RestoreAsync(
        ProductPaths paths,
        SetupProductPromotion promotion,
        string failedRoot,
        IProductUpdateFinalizer finalizer,
        IProgress<SetupPromotionWait>? waiting = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(promotion);
        ArgumentNullException.ThrowIfNull(finalizer);
        using FileStream lease = AcquireSetupLease(paths);
        var store = new SetupProductPromotionJournalStore(paths);
        var journal = store.Read();
        // A journal that already reached Completed is finished rather than undone, with retention
        // using this promotion's rollback path.
        if (journal?.Phase == SetupProductPromotionPhase.Completed)
        {
            await finalizer.CommitAsync(paths, cancellationToken).ConfigureAwait(false);
            if (!Directory.Exists(paths.InstallRoot)) throw new InvalidDataException("Completed Setup product is missing.");
            await RecordInstalledReleaseAsync(paths, journal.InstalledRelease, cancellationToken).ConfigureAwait(false);
            _shortcuts.CreateOrReplaceOwnedShortcut(paths.InstallRoot);
            _registration.RegisterInstalled(paths);
            ProductMaintenance.QueueSetupRetention(paths, promotion.RollbackPath);
            store.Delete();
            return;
        }
        // The caller's quarantine path must stay inside RollbackRoot, and its parent is created so
        // the move has a target directory.
        var failed = Path.GetFullPath(failedRoot);
        SafePath.RejectReparseEscape(paths.RollbackRoot, failed);
        Directory.CreateDirectory(Path.GetDirectoryName(failed)!);
        if (Directory.Exists(failed)) throw new InvalidDataException("Setup failure quarantine already exists.");
        // The finalizer rolls back before the new tree leaves Programs; with no install root the
        // finalizer is not called at all.
        if (Directory.Exists(paths.InstallRoot))
        {
            await finalizer.RollbackAsync(paths, paths.InstallRoot, cancellationToken).ConfigureAwait(false);
            await MoveAsync(paths.InstallRoot, failed, HeldFileRetry.PromotionWindow, newFiles: true, waiting, cancellationToken).ConfigureAwait(false);
        }
        // The previous version comes back only when this promotion moved one and its rollback
        // folder still exists, so a repeat Restore after that move skips it.
        if (promotion.PreviousProduct is not null && promotion.RollbackPath is not null && Directory.Exists(promotion.RollbackPath))
        {
            await MoveAsync(promotion.RollbackPath, promotion.PreviousProduct.ProductRoot, HeldFileRetry.PromotionWindow, newFiles: false, waiting, cancellationToken).ConfigureAwait(false);
        }
        if (promotion.SetAsidePath is not null)
        {
            // The set-aside path comes from the caller's promotion object, so it is checked
            // against RollbackRoot before being moved.
            SafePath.RejectReparseEscape(paths.RollbackRoot, promotion.SetAsidePath);
            await PutBackSetAsideAsync(paths, promotion.SetAsidePath, waiting, cancellationToken).ConfigureAwait(false);
        }
        // Mark the phase before touching machine surfaces: a crash during shortcut/registration repair must make recovery finish those folder-independent side effects too.
        if (journal is not null) journal = MarkFoldersRestored(store, journal);
        if (promotion.PreviousProduct is not null)
        {
            _shortcuts.CreateOrReplaceOwnedShortcut(promotion.PreviousProduct.ProductRoot);
            if (journal?.PreviousRegistration is not null) _registrationState.Restore(paths, journal.PreviousRegistration);
        }
        else
        {
            _shortcuts.RemoveOwnedShortcuts();
            _registration.Unregister(paths);
        }
        store.Delete();
    }

    /// <summary>
    /// Records the release Setup installed in the update state and the update channel enrollment. When the existing
    /// state records the same version and build, its release sequence, highest applied sequence, and manifest id carry
    /// over where the release does not give them; an unreadable state is replaced.
    /// </summary>
    private static async Task RecordInstalledReleaseAsync(
        ProductPaths paths,
        SetupInstalledRelease? installedRelease,
        CancellationToken cancellationToken)
    {
        // The manifest is read from the installed tree, not from staging, so this runs only after
        // promotion.
        var manifest = ProductManifestSerializer.Read(Path.Combine(paths.InstallRoot, "Manifests", "product-manifest.json"));
        // Without a supplied release, one is built for the embedded package from the manifest's
        // build version.
        var release = installedRelease ?? SetupInstalledRelease.ForEmbeddedPackage(manifest.BuildVersion);
        release.Validate();
        var stateStore = new JsonUpdateStateStore(paths);
        UpdateInstallationState? existing;
        // A state that is malformed or unreadable counts as absent and is overwritten below; other
        // exceptions propagate.
        try { existing = await stateStore.LoadAsync(cancellationToken).ConfigureAwait(false); }
        catch (Exception exception) when (exception is InvalidDataException or IOException or
            System.Text.Json.JsonException) { existing = null; }
        // The identity matches only when both product and build versions equal the manifest's,
        // compared ordinally.
        var sameIdentity = existing is not null &&
            string.Equals(existing.Installed.ProductVersion, manifest.ProductVersion, StringComparison.Ordinal) &&
            string.Equals(existing.Installed.BuildVersion, manifest.BuildVersion, StringComparison.Ordinal);
        // A positive release sequence wins; otherwise a matching identity keeps its stored
        // sequence, else 0. For example, release 0 with stored 42 and highest applied 50 gives 42
        // and 50; release 60 gives 60 and max(50, 60) = 60; a different identity with release 0
        // gives 0 and 0.
        var ledgerSequence = release.ReleaseSequence > 0 ? release.ReleaseSequence : sameIdentity ? existing!.Installed.ReleaseSequence : 0;
        var highestApplied = sameIdentity ? Math.Max(existing!.HighestAppliedSequence, ledgerSequence) : ledgerSequence;
        // A manifest id missing from the release carries over only for a matching identity.
        var manifestId = release.ManifestId ?? (sameIdentity ? existing!.LastManifestId : null);
        await stateStore.SaveAsync(
            new UpdateInstallationState(
                new UpdateVersionIdentity(manifest.ProductVersion, manifest.BuildVersion, ledgerSequence),
                rollback: null,
                highestApplied,
                manifestId),
            cancellationToken).ConfigureAwait(false);
        // Enrollment records the release's channel with the source "setup" and the current UTC
        // time.
        new UpdateChannelEnrollmentStore(paths.UpdatesRoot).Save(release.Channel, "setup", DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// True whenever a Setup journal exists, whatever its phase; it is read without taking the
    /// lease.
    /// </summary>
    public static bool HasPendingTransaction(ProductPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        return new SetupProductPromotionJournalStore(paths).Exists;
    }

    /// <summary>
    /// Sets phase Prepared and writes only when the phase changes; returns the journal that now
    /// matches the store.
    /// </summary>
    private static SetupProductPromotionJournal MarkFoldersRestored(SetupProductPromotionJournalStore store, SetupProductPromotionJournal journal)
    {
        // Once the set-aside or rollback folder is back, phase is prepared so recovery does not move it again.
        if (journal.Phase == SetupProductPromotionPhase.Prepared) return journal;
        journal = journal with { Phase = SetupProductPromotionPhase.Prepared };
        store.Write(journal);
        return journal;
    }

    private async Task PutBackSetAsideAsync(ProductPaths paths, string setAside, IProgress<SetupPromotionWait>? waiting, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(setAside)) return;
        if (Directory.Exists(paths.InstallRoot)) throw new InvalidDataException("Setup set-aside folder cannot go back: Programs\\LorriNix exists.");
        await MoveAsync(setAside, paths.InstallRoot, HeldFileRetry.PromotionWindow, newFiles: false, waiting, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Either throws for unrecognized content or returns a short description for the set-aside
    /// report. Example: directories Logs and Engine holding 3 files give "Engine, Logs; 3 files";
    /// one extra readme file throws with "(1 item LorriNix does not use)"; no entries give "empty".
    /// </summary>
    internal static string DescribeLeftover(string root)
    {
        var entries = Directory.EnumerateFileSystemEntries(root).Take(MaxInventoryEntries).ToArray();
        var strange = entries.Count(entry => !Directory.Exists(entry) || !ProductFolders.Contains(Path.GetFileName(entry), StringComparer.OrdinalIgnoreCase));
        if (strange > 0) throw new InvalidDataException(FormattableString.Invariant($"{UnrecognizedInstallFolder} ({strange} item{(strange == 1 ? "" : "s")} LorriNix does not use)."));
        if (entries.Length == 0) return "empty";
        // Counts files in all subdirectories, skipping reparse points and inaccessible folders,
        // and stops at InventoryScanCap.
        var files = Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }).Take(InventoryScanCap).Count();
        var names = string.Join(", ", entries.Select(Path.GetFileName).Order(StringComparer.OrdinalIgnoreCase));
        return FormattableString.Invariant($"{names}; {files} file{(files == 1 ? "" : "s")}");
    }

    /// <summary>
    /// Compares full paths with any trailing separator removed, case-insensitively, so C:\a\ and
    /// c:\A match.
    /// </summary>
    private static bool SamePath(string path, string other)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path))
            .Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(other)), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Never fails on held files: it reports who holds the staging tree, waits up to the promotion
    /// window, reports the outcome and returns, leaving any remaining refusal to MoveAsync's
    /// retries.
    /// </summary>
    private async Task WaitForStagedFilesAsync(string staging, IProgress<SetupPromotionWait>? waiting, CancellationToken cancellationToken)
    {
        var held = _fileHolders.FindHolders(staging);
        // A null or empty holder list skips both reports and the wait.
        if (held is null || held.Count <= 0) return;
        var window = HeldFileRetry.PromotionWindow.TotalSeconds;
        waiting?.Report(new SetupPromotionWait(
            NewFilesWaitStatus,
            FormattableString.Invariant($"Promotion: the new LorriNix programs are open in {Names(held)}; waiting up to {window:0} s for them to be released.")));
        var release = await _fileHolders.WaitForStagedFilesAsync(staging, HeldFileRetry.PromotionWindow, cancellationToken).ConfigureAwait(false);
        waiting?.Report(new SetupPromotionWait(
            Status: null,
            Detail: release.State switch
            {
                ProductFilesReleaseState.Free => "Promotion: the new LorriNix programs were released.",
                ProductFilesReleaseState.Blocked => FormattableString.Invariant($"Promotion: the new LorriNix programs are still open in {Names(release.Blockers)} after {window:0} s; moving them anyway."),
                _ => "Promotion: Windows could not tell whether the new LorriNix programs are still open; moving them."
            }));
    }

    /// <summary>
    /// Runs the move under HeldFileRetry with the given window, reporting only the first refusal.
    /// Held failures left after the window are rethrown through StillHeld; other exceptions pass
    /// through unchanged.
    /// </summary>
    private async Task MoveAsync(string source, string destination, TimeSpan window, bool newFiles, IProgress<SetupPromotionWait>? waiting, CancellationToken cancellationToken)
    {
        var what = newFiles ? "the new LorriNix files" : "the previous LorriNix version's files";
        var usually = newFiles ? "usually while security software scans or holds them" : "usually while a LorriNix program or a window open in its folder still uses them";
        var refusals = 0;
        try
        {
            await HeldFileRetry.RunAsync(
                    () => _moveDirectory(source, destination),
                    window,
                    HeldFileRetry.IsHeld,
                    (exception, attempt) =>
                    {
                        // Keeps the number of the last failed attempt, so a move refused twice and
                        // done on the third attempt reports "moved at attempt 3".
                        refusals = attempt;
                        if (attempt == 1)
                        {
                            waiting?.Report(new SetupPromotionWait(
                                newFiles ? NewFilesWaitStatus : FilesWaitStatus,
                                FormattableString.Invariant($"Promotion: Windows refused to move {what} ({Code(exception)}), {usually}; trying again for up to {window.TotalSeconds:0} s.")));
                        }
                    },
                    _delay,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (HeldFileRetry.IsHeld(exception))
        {
            // "new" or "installed" marks which tree was held; StillHeld adds program names only
            // for "installed".
            throw StillHeld(exception, source, window, newFiles ? "new" : "installed");
        }
        if (refusals > 0) waiting?.Report(new SetupPromotionWait(Status: null, Detail: FormattableString.Invariant($"Promotion: {what} were moved at attempt {refusals + 1}.")));
    }

    private async Task DeleteStagingAsync(string staging, IProgress<SetupPromotionWait>? waiting, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(staging)) return;
        try
        {
            // Existence is checked again on each attempt, so a retry after the folder has
            // disappeared does nothing.
            await HeldFileRetry.RunAsync(
                    () => { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); },
                    HeldFileRetry.PromotionWindow,
                    HeldFileRetry.IsHeld,
                    (exception, attempt) =>
                    {
                        if (attempt == 1) waiting?.Report(new SetupPromotionWait(NewFilesWaitStatus, FormattableString.Invariant($"Promotion: Windows refused to remove the unused new files ({Code(exception)}); trying again for up to {HeldFileRetry.PromotionWindow.TotalSeconds:0} s.")));
                    },
                    _delay,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (HeldFileRetry.IsHeld(exception))
        {
            throw StillHeld(exception, staging, HeldFileRetry.PromotionWindow, "new");
        }
    }

    /// <summary>
    /// Builds the failure reported once a retry window runs out: what holds the tree and, for the installed tree,
    /// which programs use it, work in it, or are games running. The failure stays an IOException or
    /// UnauthorizedAccessException carrying the same code and stack trace, marked as held.
    /// </summary>
    private Exception StillHeld(Exception exception, string source, TimeSpan window, string held)
    {
        // File-in-use detail comes first; the lookups of loading and working programs run only for
        // the installed tree and only when that detail is empty.
        var open = ProductUpdateTransaction.DescribeFileInUse(source, _fileHolders.Probe);
        var loadedBy = held == "installed" && open.Length == 0 ? LoadedBy(source) : string.Empty;
        var workingIn = held == "installed" && open.Length == 0 ? CurrentFolderIn(source) : string.Empty;
        // Running games are named for the installed tree whether or not holders were found.
        var games = held == "installed" ? RunningGames() : string.Empty;
        var message = FormattableString.Invariant($"Still refused after {window.TotalSeconds:0} s. {(open.Length == 0 ? "" : open + " ")}{loadedBy}{workingIn}{games}{exception.Message}");
        // An access refusal stays UnauthorizedAccessException with the original as its inner
        // exception; any other type becomes an IOException that keeps the original HResult and
        // carries its stack trace as a remote trace, with no inner exception.
        if (exception is UnauthorizedAccessException) return HeldFileRetry.Mark(new UnauthorizedAccessException(message, exception), held);
        var io = new IOException(message, exception.HResult);
        ExceptionDispatchInfo.SetRemoteStackTrace(io, exception.StackTrace ?? string.Empty);
        return HeldFileRetry.Mark(io, held);
    }

    /// <summary>Names the programs found holding files in the folder, or says nothing when that cannot be read.</summary>
    private string LoadedBy(string source)
    {
        try
        {
            // A null holder list counts as none, and each lookup failure of the listed types
            // yields an empty string so the failure message can still be built.
            var names = ProductFileHolders.DisplayNames(_fileHolders.FindHolders(source) ?? []);
            return names.Length == 0 ? string.Empty : "Programs using LorriNix files: " + string.Join(", ", names) + ". ";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception) { return string.Empty; }
    }

    /// <summary>Names running programs that work inside the folder, or says nothing when that cannot be read.</summary>
    private string CurrentFolderIn(string source)
    {
        try
        {
            var names = _currentFolderPrograms(source);
            // Only the first MaxNamedPrograms names are listed, while any non-empty result
            // produces the sentence.
            return names.Count == 0 ? string.Empty : "Programs working in the LorriNix folder: " + string.Join(", ", names.Take(MaxNamedPrograms)) + ". ";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception) { return string.Empty; }
    }

    /// <summary>Names performance-sensitive games that are running now, or says nothing when that evidence cannot be read.</summary>
    private string RunningGames()
    {
        try
        {
            // Names only the processes that GameNames keeps from the running list.
            var names = GameProcessUpdateGuard.GameNames(_runningGames());
            return names.Count == 0 ? string.Empty : "Games running: " + string.Join(", ", names) + ". ";
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or UnauthorizedAccessException) { return string.Empty; }
    }

    /// <summary>
    /// Gives the type name and the HResult as eight uppercase hex digits; a negative HResult prints
    /// in its 32-bit two's-complement form.
    /// </summary>
    private static string Code(Exception exception) => FormattableString.Invariant($"{exception.GetType().Name} 0x{exception.HResult:X8}");

    private static string Names(IReadOnlyList<ProductFileHolder> holders)
    {
        var names = ProductFileHolders.DisplayNames(holders);
        // Falls back to "another program" when no display names result.
        return names.Length == 0 ? "another program" : string.Join(", ", names);
    }

    /// <summary>
    /// Takes the product maintenance lock so the updater cannot work on the same product root while Setup promotes,
    /// rolls back, or finalizes, and refuses while an updater transaction is pending. A lock held elsewhere is marked
    /// as a held lease before it propagates.
    /// </summary>
    private static FileStream AcquireSetupLease(ProductPaths paths)
    {
        // Returns the open lock stream; the caller owns it and must dispose it, which the using
        // declarations do.
        FileStream lease;
        try { lease = ProductMaintenanceLock.Acquire(paths); }
        catch (IOException exception) when (ProductMaintenanceLock.IsHeldElsewhere(exception))
        {
            // The exception is marked as a held lease and rethrown with its original stack.
            HeldFileRetry.Mark(exception, "lease");
            throw;
        }
        // A pending updater transaction file blocks Setup even after the lock is taken; the lease
        // is disposed first so the failed call does not keep the lock.
        if (File.Exists(Path.Combine(paths.UpdatesRoot, "transaction.json")))
        {
            lease.Dispose();
            throw new IOException("Updater transaction must finish or recover before Setup.");
        }
        return lease;
    }
}
