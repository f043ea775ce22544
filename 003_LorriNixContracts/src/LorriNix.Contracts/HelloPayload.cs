/*
 * Immutable record giving a protocol version range plus client name and version strings.
 */
namespace LorriNix.Contracts;

public sealed record HelloPayload(
    int MinimumProtocolVersion,
    int MaximumProtocolVersion,
    string ClientName,
    string ClientVersion);
