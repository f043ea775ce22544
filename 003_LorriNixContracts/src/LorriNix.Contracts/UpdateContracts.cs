namespace LorriNix.Contracts;

/// <summary>
/// Product update and rollback state.
/// Snapshot wire payload sent to product UI units.
/// </summary>
public sealed record UpdateSnapshotPayload(
    ProductUpdateStage Stage,
    string InstalledVersion,
    string AvailableVersion,
    UpdateSettingsPayload Settings,
    bool UpdateAvailable,
    bool InstallEnabled,
    bool Offline,
    int ProgressPercent,
    long BytesReceived,
    long? TotalBytes,
    string PublicMessage,
    string ReleaseNotes,
    DateTimeOffset? LastCheckedAtUtc,
    string LastErrorCode,
    bool RollbackAvailable,
    string? IosPublishedVersion = null,
    string? InstalledBuildVersion = null,
    string? AvailableBuildVersion = null,
    string? LastErrorDetail = null,
    string? AndroidPublishedVersion = null,
    bool UpdatePrepared = false,
    bool PreparingInBackground = false,
    ProductUpdateChannel? FollowedChannel = null,
    bool DevChannelAvailable = false,
    string? WhatsNewVersion = null,
    string? WhatsNewBuildVersion = null,
    string? WhatsNewNotes = null,
    bool ReinstallRequired = false,
    string? RepairNotice = null);

/// <summary>Result wire payload returned to product UI units for commands.</summary>
public sealed record UpdateCommandResultPayload(
    bool Accepted,
    string Code,
    string Message,
    UpdateSnapshotPayload Snapshot);

/// <summary>Wire payload sent when the update state changed out-of-band.</summary>
public sealed record UpdateStateChangedPayload(UpdateSnapshotPayload Snapshot);
