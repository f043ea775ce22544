/*
 * Defines immutable records for support-diagnostic observations, with one snapshot combining
 * process, mutex, pipe, port, antivirus, USB, elevated-component and bridge state. Nullable
 * booleans and Status strings let a part report that it was not observed instead of showing a
 * false value.
 */
namespace LorriNix.Installation;

/// <summary>
/// Deterministic observations for support diagnostics.
/// </summary>
public sealed record SupportEnvironmentSnapshot(
    string Status,
    IReadOnlyList<SupportProcessInfo> Processes,
    bool? CoreMutexHeld,
    bool? CorePipePresent,
    bool? BridgeMutexHeld,
    SupportExcludedPorts ExcludedPorts,
    string ListenersStatus,
    IReadOnlyList<SupportPortListener> Listeners,
    SupportAntivirus Antivirus,
    SupportAndroidUsb AndroidUsb,
    SupportElevatedComponent Elevated,
    SupportBridgeProbe Bridge,
    long ElapsedMilliseconds = 0)
{
    /// <summary>
    /// Fills each part with its own NotCollected value and leaves ElapsedMilliseconds at 0, so
    /// nested records stay non-null.
    /// </summary>
    public static SupportEnvironmentSnapshot NotCollected { get; } = new(
        "not_collected",
        Array.Empty<SupportProcessInfo>(),
        null,
        null,
        null,
        SupportExcludedPorts.NotCollected,
        "not_collected",
        Array.Empty<SupportPortListener>(),
        SupportAntivirus.NotCollected,
        SupportAndroidUsb.NotCollected,
        SupportElevatedComponent.NotCollected,
        SupportBridgeProbe.NotCollected);
}

public sealed record SupportProcessInfo(
    string Name,
    string Kind,
    int ProcessId,
    DateTimeOffset? StartedUtc,
    bool? UnderInstallRoot,
    bool? Elevated,
    string? Integrity);

public sealed record SupportPortRange(int Start, int End);

public sealed record SupportExcludedPorts(string Status, IReadOnlyList<SupportPortRange> Tcp, IReadOnlyList<SupportPortRange> Udp)
{
    /// <summary>
    /// Empty TCP and UDP lists mean no ranges were read.
    /// </summary>
    public static SupportExcludedPorts NotCollected { get; } = new("not_collected", [], []);
}
