/*
 * Declares the status, operation-kind and stage enums for adapter work, fixed string ids for
 * supported games, and the service interfaces that adapter installation calls. Companion
 * synchronization reports each result and each prepared rollback entry through optional callbacks
 * while it runs. A caller can keep those entries and later hand them to Rollback with the same
 * product root and paths.
 */
namespace LorriNix.Installation;

public enum AdapterStatus
{
    NotDetected,
    Detected,
    NotInstalled,
    Installing,
    Installed,
    UpdateAvailable,
    RepairRequired,
    Repairing,
    Uninstalling,
    Error
}

public enum AdapterOperationKind 
{ 
    Install, 
    Repair, 
    Uninstall 
}

public enum AdapterOperationStage
{
    Prepare,
    Validate,
    Backup,
    Install,
    Verification,
    Rollback,
    Done
}

public interface IGameCompanionSynchronizer
{
    /// <summary>
    /// Both callbacks are optional. The entries delivered through rollbackPrepared have the type
    /// that Rollback accepts as its list.
    /// </summary>
    Task<IReadOnlyList<CompanionSynchronizationResult>> SynchronizeAsync(
        string productRoot,
        ProductPaths paths,
        IProgress<AdapterOperationProgress>? progress = null,
        Action<CompanionSynchronizationResult>? resultObserver = null,
        Action<CompanionRollbackEntry>? rollbackPrepared = null,
        CancellationToken cancellationToken = default);

    void Rollback(
        string productRoot,
        ProductPaths paths,
        IReadOnlyList<CompanionRollbackEntry> entries);
}

public interface ISupportEnvironmentProbe
{
    SupportEnvironmentSnapshot Capture();
}

public interface IAuthenticodeSignerReader
{
    string ValidSignerSubject(string path);
}

public static class GameIds 
{
    public const string AssettoCorsa = "assetto-corsa";
    public const string BeamNgDrive = "beamng-drive";
    /// <summary>
    /// This is the BeamNgDrive id with a colon suffix, so it never equals a plain game id.
    /// </summary>
    public const string BeamNgCompanionPathOverride = "beamng-drive:companion";
    public const string ForzaHorizon6 = "forza-horizon-6";
    public const string CarXDriftRacingOnline = "carx-drift-racing-online";
}

public interface IProductCompanionUninstaller
{
    Task<IReadOnlyList<AdapterOperationResult>> UninstallAsync(
        string productRoot,
        ProductPaths paths,
        CancellationToken cancellationToken = default);
}
