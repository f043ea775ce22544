/*
 * Immutable records that describe a detected game installation and its companion, plus an optional
 * list of editions that each carry their own path and version.
 */
namespace LorriNix.Installation;

/// <summary>
/// The first eleven values are required. Every later member defaults to null, so callers can leave
/// out editions, process and timing details.
/// </summary>
public sealed record SupportGameDetails(
    string GameId,
    string DisplayName,
    string InstallPath,
    string DetectedVersion,
    bool Running,
    string CompanionPath,
    bool CompanionAvailable,
    string CompanionVersion,
    bool CompanionRunning,
    string CompanionPhase,
    string CompanionDetail,
    IReadOnlyList<SupportGameEdition>? Editions = null,
    string? ActiveEdition = null,
    int? ProcessId = null,
    string? ProcessPath = null,
    string? StartupMode = null,
    DateTimeOffset? StartedUtc = null,
    DateTimeOffset? UpdatedUtc = null,
    int? WatcherGamePid = null);

/// <summary>
/// DetectedVersion defaults to null, so an edition can be built from its id, name and install path
/// alone.
/// </summary>
public sealed record SupportGameEdition(
    string Id,
    string Name,
    string InstallPath,
    string? DetectedVersion = null);
