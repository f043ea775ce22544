namespace LorriNix.Installation;

/// <summary>
/// Outcome of synchronizing the bundled LorriNix companion with one game installation.
/// </summary>
public sealed record CompanionSynchronizationResult(
    string GameId,
    bool Detected,
    bool Changed,
    bool Succeeded,
    string Message,
    string? BackupPath = null,
    bool Skipped = false);

/// <summary>
/// One game's backup, recorded by a relative path and not an absolute one.
/// </summary>
public sealed record CompanionRollbackEntry(
    string GameId,
    string BackupRelativePath);
