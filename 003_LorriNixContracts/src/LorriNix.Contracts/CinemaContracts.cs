/*
 * Defines immutable records for a car-following camera feature: its settings, the cars it can
 * target, a request pairing an action with settings and a value, and a snapshot of connection and
 * state. It also defines an exception and event arguments that both carry the reason a core
 * connection was lost and whether it timed out.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LorriNix.Contracts;

public sealed record CinemaSettings(
    bool Enabled = false,
    int Rig = 0,
    int Gimbal = 0,
    bool PredictiveTracking = false,
    int TargetCar = 0,
    double LeadSeconds = 0.100,
    double Framing = 0.0,
    double FollowStrength = 0.75,
    double TransitionSeconds = 0.35,
    string TargetModel = "",
    string TargetDriver = "",
    int FollowMode = 0);

public sealed record CinemaCar(
    int Index,
    string ModelId,
    string ModelName,
    string DriverName)
{
    /// <summary>
    /// For example, model name "M", driver "D" and index 4 give "M · D · #4".
    /// </summary>
    public string Label => $"{ModelName} · {DriverName} · #{Index}";
}

public sealed record CinemaRequest(
    CinemaAction Action,
    CinemaSettings Settings,
    double Value = 0.0);

public sealed record CinemaSnapshot(
    CinemaSettings Settings,
    bool Connected,
    double FollowAmount,
    double PhoneAspect,
    bool PhoneGeometryKnown,
    string State,
    string Message,
    bool Busy,
    IReadOnlyList<CinemaCar>? Cars = null,
    bool TargetAvailable = false,
    CinemaCar? RememberedTarget = null);

/// <summary>
/// Since this derives from IOException, handlers that catch IOException also catch it, and the
/// reason also becomes the exception message.
/// </summary>
public sealed class CoreConnectionLostException(
    string reason,
    bool timedOut = false,
    Exception? innerException = null)
    : IOException(reason, innerException)
{
    public string Reason { get; } = reason;
    public bool TimedOut { get; } = timedOut;
}

public sealed class CoreConnectionLostEventArgs(string reason, bool timedOut) : EventArgs
{
    public string Reason { get; } = reason;
    public bool TimedOut { get; } = timedOut;
}
