using System;

namespace LorriNix.Contracts;

/// <summary>
/// Payload for the current video-pipeline status response.
/// </summary>
public sealed record VideoSnapshotPayload(
    VideoCaptureState CaptureState,
    string? TargetProcessName,
    int? TargetProcessId,
    bool TargetWindowFound,
    string? TargetWindowId,
    int? CaptureHelperProcessId,
    int? EncoderProcessId,
    int CaptureWidth,
    int CaptureHeight,
    int OutputWidth,
    int OutputHeight,
    int FramesPerSecondRequested,
    double? FramesPerSecondMeasured,
    long FramesCaptured,
    long? FramesDropped,
    bool EncoderRunning,
    bool StreamingActive,
    long UptimeMilliseconds,
    int RestartCount,
    string? LastError,
    DateTimeOffset? LastFrameAtUtc,
    string LogsDirectory,
    string? CaptureNotice = null,
    string? ForzaModLoaders = null
);

/// <summary>
/// Payload for a response to a video-pipeline command.
/// </summary>
public sealed record VideoCommandResultPayload(
    bool Accepted,
    string Code,
    string Message,
    VideoSnapshotPayload Snapshot
);

/// <summary>
/// Payload for a unsolicited video-pipeline state change.
/// </summary>
public sealed record VideoStateChangedPayload(
    VideoSnapshotPayload Snapshot
);

/// <summary>
/// Payload for the games snapshot request.
/// </summary>
public sealed record GetGamesSnapshotPayload();

/// <summary>
/// Payload for the game-session activation command.
/// </summary>
public sealed record ActivateGameSessionPayload(Guid SessionId);
