/*
 * Immutable record of hub state for support output. Every parameter is optional and defaults to
 * null or false, so callers set only the fields they have.
 */
namespace LorriNix.Installation;

public sealed record SupportHubContext(
    string? HubVersion = null,
    string? HubBuild = null,
    int? HubProcessId = null,
    DateTimeOffset? HubStartedUtc = null,
    bool CoreConnected = false,
    CoreSnapshot? Core = null,
    DateTimeOffset? CoreSnapshotAtUtc = null,
    string? CoreOfflineDetail = null,
    DateTimeOffset? CoreOfflineAtUtc = null,
    AccountSnapshotPayload? Account = null,
    UpdateSnapshotPayload? Update = null,
    VideoSnapshotPayload? Video = null);
