namespace LorriNix.Installation;

/// <summary>One update result report: the handoff between the runner that writes it and the
/// service that uploads it.</summary>
public sealed record UpdateResultReport(
    int SchemaVersion,
    string OperationId,
    string Status,
    string Phase,
    string ErrorCode,
    string ErrorDetail,
    UpdateResultBuild From,
    UpdateResultBuild To,
    UpdateResultBuild Reporter,
    string Channel,
    DateTimeOffset? StartedAt,
    DateTimeOffset CompletedAt,
    UpdateResultDownload Download,
    UpdateResultBridge Bridge);

/// <summary>A version/build identity block (the planned/current version or the reporter).</summary>
public sealed record UpdateResultBuild(string Version, string Build);

/// <summary>Transfer-mode and byte counters observed by the runner.</summary>
public sealed record UpdateResultDownload(string Mode, long DownloadedBytes, long PackageBytes, int DownloadedFiles, int ReusedFiles, string WholeReason);

/// <summary>The observer bridge state.</summary>
public sealed record UpdateResultBridge(string Status, string State, string Detail);
