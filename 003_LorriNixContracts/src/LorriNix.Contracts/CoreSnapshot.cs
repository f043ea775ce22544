/*
 * Immutable record that bundles core version, protocol version, process id, start time, uptime,
 * health, client count and logs directory into one value.
 */
namespace LorriNix.Contracts;

public sealed record CoreSnapshot(
    string CoreVersion,
    int IpcProtocolVersion,
    int ProcessId,
    DateTimeOffset StartedAtUtc,
    long UptimeMilliseconds,
    CoreHealth Health,
    int ConnectedDesktopClients,
    string LogsDirectory);
