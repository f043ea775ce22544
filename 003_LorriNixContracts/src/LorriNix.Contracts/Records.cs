namespace LorriNix.Contracts;

/// <summary>
/// Parameters after FramesPerSecond are optional. Callers that omit them get an item that is not a
/// favorite, has no take, has a source size of zero and has Kind "video".
/// </summary>
public sealed record RecordingItemPayload(
    string Id,
    string FileName,
    string VideoPath,
    string ThumbnailPath,
    string GameId,
    DateTimeOffset CreatedAtUtc,
    long DurationMilliseconds,
    long SizeBytes,
    int Width,
    int Height,
    int FramesPerSecond,
    bool IsFavorite = false,
    RecordTakePayload? Take = null,
    int SourceWidth = 0,
    int SourceHeight = 0,
    string Kind = "video");

/// <summary>
/// A take within a multi-clip recording group: the group it belongs to, its index,
/// the number of takes in the group, and its title.
/// </summary>
public sealed record RecordTakePayload(
    string Group,
    int Index,
    int Count,
    string Title);

/// <summary>
/// FailedRecordId is the only optional parameter and is null when not supplied.
/// </summary>
public sealed record RecordsSnapshotPayload(
    int Version,
    int MaximumRecords,
    int RecordingFramesPerSecond,
    string RecordsDirectory,
    RecordingLifecycleState State,
    string? ActiveRecordId,
    string? LatestRecordId,
    string? LastError,
    IReadOnlyList<RecordingItemPayload> Records,
    DateTimeOffset GeneratedAtUtc,
    string? FailedRecordId = null);
