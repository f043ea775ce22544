/*
 * Immutable message records for recordings, covering requests to read a snapshot, change
 * retention, frame rate or storage directory, delete, favorite, start and stop, plus results
 * reporting acceptance, a code and message.
 */
namespace LorriNix.Contracts;

/// <summary>
/// Has no fields, so the request carries no data beyond its type.
/// </summary>
public sealed record GetRecordsSnapshotPayload();

public sealed record SetRecordsRetentionPayload(int MaximumRecords);

public sealed record SetRecordsFrameRatePayload(int FramesPerSecond);

public sealed record SetRecordsStoragePayload(string Directory);

public sealed record DeleteRecordingPayload(string RecordId);

public sealed record SetRecordFavoritePayload(string RecordId, bool IsFavorite);

public sealed record DeleteRecordingResultPayload(
    bool Accepted,
    string Code,
    string Message,
    RecordsSnapshotPayload Snapshot);

public sealed record StartRecordingPayload(string GameId);

public sealed record StopRecordingPayload(string RecordId);

/// <summary>
/// Unlike the delete result, RecordId and Snapshot are nullable here, so a reply may omit them.
/// </summary>
public sealed record RecordingCommandResultPayload(
    bool Accepted,
    string Code,
    string Message,
    string? RecordId,
    RecordsSnapshotPayload? Snapshot);
