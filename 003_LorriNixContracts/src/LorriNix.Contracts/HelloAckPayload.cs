/*
 * Immutable record pairing a selected protocol version number with a core version string.
 */
namespace LorriNix.Contracts;

public sealed record HelloAckPayload(
    int SelectedProtocolVersion,
    string CoreVersion);
