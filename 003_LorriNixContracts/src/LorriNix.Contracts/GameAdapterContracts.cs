/*
 * Declares immutable positional records that carry game-adapter results and status as plain data,
 * with record value equality and no other behavior.
 */
namespace LorriNix.Contracts;

/// <summary>
/// Both session ids are nullable, so a result may carry neither, one or both ids.
/// </summary>
public sealed record ActivateGameSessionResultPayload(
    bool Accepted,
    string Code,
    string Message,
    Guid? PreviousSessionId,
    Guid? ActiveSessionId);

/// <summary>
/// Every parameter after PublicError defaults to null, so callers can omit any of them.
/// </summary>
public sealed record GameAdapterSummaryPayload(
    string AdapterId,
    string AdapterVersion,
    string GameId,
    string GameDisplayName,
    Guid SessionId,
    string AdapterState,
    string GameProcessState,
    string GameSessionState,
    IReadOnlyList<string> Capabilities,
    string PublicError,
    string? VehicleState = null,
    double? PoseRateHz = null,
    double? TelemetryRateHz = null,
    string? LastCommand = null,
    string? CaptureTarget = null,
    int? ProcessId = null,
    string? CameraState = null,
    string? ReplayState = null,
    bool? CaptureTargetReady = null,
    DateTimeOffset? CaptureTargetConfiguredAtUtc = null,
    GameControllerPayload? Controller = null);

/// <summary>
/// Only RecordPresses has a default, zero; the other seven values must be supplied.
/// </summary>
public sealed record GameControllerPayload(
    bool Connected,
    string Driver,
    int PressCount,
    int LastPress,
    int NextMotionFxPresses,
    int ViewTwicePresses,
    int TogglePadPresses,
    int RecordPresses = 0);
