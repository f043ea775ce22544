using System;
namespace LorriNix.Contracts;
/// <summary>
/// Empty desired-state input for an engine command.
/// </summary>
public sealed record EngineCommandPayload;

/// <summary>
/// Complete engine state snapshot.
/// </summary>
/// <param name="EngineType">This snapshot's runtime</param>
/// <param name="DesiredState">Desired state</param>
/// <param name="ActualState">Observed actual state</param>
/// <param name="OwnedProcessId">Owned process id</param>
/// <param name="StartedAtUtc">Current process start time</param>
/// <param name="UptimeMilliseconds">Process uptime</param>
/// <param name="LastHealthCheckAtUtc">Last health check time</param>
/// <param name="LastHealthSucceeded">Last health result; null when none happened</param>
/// <param name="RestartCount">Automatic restart attempts</param>
/// <param name="NextRestartDelayMilliseconds">Delay before the next automatic restart</param>
/// <param name="LastExitCode">Last owned process exit code</param>
/// <param name="LastExitAtUtc">Last owned process exit time</param>
/// <param name="PublicError">User-safe failure summary</param>
/// <param name="LogsDirectory">Engine log directory</param>
/// <param name="EngineVersion">Engine version, or null when unknown</param>
/// <param name="MobileClientConnected">Whether a mobile client session is present</param>
/// <param name="MobileStreamActive">Whether the mobile video stream is active</param>
/// <param name="MobileLastPacketAgeMilliseconds">Age of the last received mobile packet</param>
/// <param name="MobileAppVersion">Mobile app version</param>
/// <param name="MobileAppBuild">Mobile app build identifier</param>
/// <param name="MobilePlatform">Mobile platform label</param>
public sealed record EngineSnapshotPayload(
    EngineType EngineType,
    EngineDesiredState DesiredState,
    EngineActualState ActualState,
    int? OwnedProcessId,
    DateTimeOffset? StartedAtUtc,
    long UptimeMilliseconds,
    DateTimeOffset? LastHealthCheckAtUtc,
    bool? LastHealthSucceeded,
    int RestartCount,
    int? NextRestartDelayMilliseconds,
    int? LastExitCode,
    DateTimeOffset? LastExitAtUtc,
    string? PublicError,
    string LogsDirectory,
    string? EngineVersion,
    bool? MobileClientConnected = null,
    bool? MobileStreamActive = null,
    long? MobileLastPacketAgeMilliseconds = null,
    string? MobileAppVersion = null,
    string? MobileAppBuild = null,
    string? MobilePlatform = null);

/// <summary>Result of an engine command with a code, a message and the current snapshot</summary>
public sealed record EngineCommandResultPayload(
    bool Accepted,
    string Code,
    string Message,
    EngineSnapshotPayload Snapshot);

/// <summary>
/// Pushed without a requestId. Decoding checks the wrapped snapshot with the same rules as
/// EngineSnapshot: logs directory of 1..1024 characters, non-negative counters, a positive process
/// id when set, and text length caps.
/// </summary>
public sealed record EngineStateChangedPayload(EngineSnapshotPayload Snapshot);

/// <summary>Empty request for a video snapshot.</summary>
public sealed record GetVideoSnapshotPayload;
