namespace LorriNix.Installation;

/// <summary>The recoverable record of one Setup promotion: <c>&lt;UpdatesRoot&gt;\setup-transaction.json</c>.</summary>
internal sealed record SetupProductPromotionJournal(
    int SchemaVersion,
    string OperationId,
    string StagingDirectoryName,
    string? RollbackDirectoryName,
    bool HadPreviousProduct,
    string? PreviousProductDirectoryName,
    SetupProductPromotionPhase Phase,
    ProductRegistrationState? PreviousRegistration = null,
    string? SetAsideDirectoryName = null,
    SetupInstalledRelease? InstalledRelease = null);

/// <summary>
/// Read returns null when setup-transaction.json is absent, so no file means no Setup promotion to
/// recover.
/// </summary>
internal sealed class SetupProductPromotionJournalStore(ProductPaths paths)
{
    private readonly string _path = Path.Combine(paths.UpdatesRoot, "setup-transaction.json");
    public bool Exists => File.Exists(_path);
    public SetupProductPromotionJournal? Read() => JournalFile.Read<SetupProductPromotionJournal>(_path);
    public void Write(SetupProductPromotionJournal journal) => JsonFiles.Write(_path, journal);
    public void Delete() => File.Delete(_path);
}

/// <summary>The recoverable record of one updater transaction: <c>&lt;UpdatesRoot&gt;\transaction.json</c>.</summary>
internal sealed record UpdateTransactionJournal(
    int SchemaVersion,
    string OperationId,
    string ManifestId,
    UpdateVersionIdentity Target,
    UpdateTransactionPhase Phase,
    string RollbackDirectoryName,
    bool HadPreviousProduct,
    bool PreviousProductWasLegacy,
    string PreviousProductDirectoryName);

internal sealed class UpdateTransactionJournalStore(ProductPaths paths)
{
    private readonly string _path = Path.Combine(paths.UpdatesRoot, "transaction.json");
    public UpdateTransactionJournal? Read() => JournalFile.Read<UpdateTransactionJournal>(_path);
    public void Write(UpdateTransactionJournal journal) => JsonFiles.Write(_path, journal);
    public void Delete() => File.Delete(_path);
}

internal static class JournalFile
{
    /// <summary>
    /// The journal files go through the update manifest deserializer. A missing file yields null
    /// rather than an exception.
    /// </summary>
    public static T? Read<T>(string path) where T : class =>
        File.Exists(path) ? UpdateManifestSerializer.Deserialize<T>(File.ReadAllBytes(path), "Transaction journal") : null;
}

public sealed record UpdateTransactionResult(UpdateTransactionStatus Status, string? ErrorCode = null);

public sealed record InstalledProductSnapshot(string ProductRoot, string DirectoryName, bool IsLegacy);

/// <summary>Finds the LorriNix version in Programs: one with its product manifest, or a legacy one with only its programs.</summary>
public sealed class InstalledProductResolver
{
    public InstalledProductSnapshot? TryResolve(ProductPaths paths)
    {
        var root = paths.InstallRoot;
        // The product manifest is checked first. An install root holding both the manifest and
        // Desktop\LorriNix.Desktop.exe counts as non-legacy.
        if (File.Exists(Path.Combine(root, "Manifests", "product-manifest.json")))
            return new InstalledProductSnapshot(root, Path.GetFileName(root), IsLegacy: false);
        return File.Exists(Path.Combine(root, "Desktop", "LorriNix.Desktop.exe"))
            ? new InstalledProductSnapshot(root, Path.GetFileName(root), IsLegacy: true)
            : null;
    }

    /// <summary>
    /// The directory name is resolved beneath ProgramsRoot, not combined with an arbitrary base.
    /// </summary>
    public static string ResolveRoot(ProductPaths paths, string directoryName) => SafePath.ResolveChild(paths.ProgramsRoot, directoryName);
}

/// <summary>Before a legacy version is replaced, records the files it held: <c>&lt;UpdatesRoot&gt;\migration-&lt;operation&gt;.json</c>.</summary>
public sealed class ProductMigrationInventoryWriter
{
    public void Write(ProductPaths paths, InstalledProductSnapshot previous, string operationId)
    {
        // Reparse points are skipped so links inside the product are not followed, and the listing
        // stops at 100,000 files. Paths are stored relative with forward slashes, e.g.
        // "Desktop\LorriNix.Desktop.exe" becomes "Desktop/LorriNix.Desktop.exe".
        var files = Directory.EnumerateFiles(previous.ProductRoot, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint })
            .Take(100_000)
            .Select(file => new { Path = Path.GetRelativePath(previous.ProductRoot, file).Replace('\\', '/'), Size = new FileInfo(file).Length })
            .ToArray();
        // Each operation gets its own file, "migration-<operationId>.json".
        JsonFiles.Write(Path.Combine(paths.UpdatesRoot, $"migration-{operationId}.json"),
            new { SchemaVersion = 1, OperationId = operationId, previous.DirectoryName, Files = files });
    }
}

public sealed record ProductRegistrationState;

public sealed record ProductRegistrationSnapshot;

public sealed record ProductTreeCleanupResult;

/// <summary>Leaves Windows' installed-programs list alone.</summary>
public sealed class NullProductRegistrationService : IProductRegistrationService, IProductRegistrationStateService
{
    public void RegisterInstalled(ProductPaths paths) { }
    public void Unregister(ProductPaths paths) { }
    /// <summary>
    /// The captured state is always empty, and Restore ignores it.
    /// </summary>
    public ProductRegistrationState Capture(ProductPaths paths) => new();
    public void Restore(ProductPaths paths, ProductRegistrationState state) { }
}

/// <summary>A product with no companions to finalize.</summary>
public sealed class NullProductUpdateFinalizer : IProductUpdateFinalizer
{
    public Task<IReadOnlyList<CompanionSynchronizationResult>> FinalizeAsync(ProductPaths paths, string productRoot, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<CompanionSynchronizationResult>>([]);
    public Task RollbackAsync(ProductPaths paths, string productRoot, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task CommitAsync(ProductPaths paths, CancellationToken cancellationToken = default) => Task.CompletedTask;
}

/// <summary>Retries a file operation another program holds, for a window of time.</summary>
public static class HeldFileRetry
{
    private const string KindKey = "LorriNix.HeldKind";
    private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(500);

    public static TimeSpan DefaultWindow { get; } = TimeSpan.FromSeconds(10);
    public static TimeSpan PromotionWindow { get; } = TimeSpan.FromSeconds(60);

    public static async Task RunAsync(
        Action action,
        TimeSpan window,
        Func<Exception, bool> isHeld,
        Action<Exception, int>? onRefused = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        CancellationToken cancellationToken = default)
    {
        // Only the delay intervals count toward the window; time spent inside action does not.
        // With the 10 s window and 500 ms interval, 20 refusals are absorbed and the 21st
        // attempt's exception propagates. With 60 s, 121 attempts are made.
        var waited = TimeSpan.Zero;
        for (var attempt = 1; ; attempt++)
        {
            // Cancellation is checked before every attempt, and the delay also observes the token.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                action();
                return;
            }
            catch (Exception exception) when (isHeld(exception) && waited < window)
            {
                // The attempt number starts at 1. A non-held exception, or a held one once the
                // window is spent, bypasses this filter and propagates unchanged.
                onRefused?.Invoke(exception, attempt);
            }
            // The delay can be substituted so the wait need not be real time.
            await (delay ?? Task.Delay)(Interval, cancellationToken).ConfigureAwait(false);
            waited += Interval;
        }
    }

    /// <summary>A refusal another program causes: a sharing violation or denied access, not a missing path.</summary>
    public static bool IsHeld(Exception exception) =>
        exception is UnauthorizedAccessException ||
        exception is IOException and not (FileNotFoundException or DirectoryNotFoundException or PathTooLongException);

    /// <summary>What was held, as marked: "new", "installed" or "lease"; null when unmarked.</summary>
    public static string? HeldKind(Exception exception) => exception.Data[KindKey] as string;

    /// <summary>
    /// The same exception is returned so a caller can write throw HeldFileRetry.Mark(error, "new").
    /// </summary>
    public static Exception Mark(Exception exception, string kind)
    {
        exception.Data[KindKey] = kind;
        return exception;
    }
}
