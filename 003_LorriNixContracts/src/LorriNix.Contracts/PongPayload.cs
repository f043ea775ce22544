/*
 * Immutable record pairing a sent timestamp with a received timestamp, both DateTimeOffset.
 */
namespace LorriNix.Contracts;

public sealed record PongPayload(
    DateTimeOffset SentAtUtc,
    DateTimeOffset ReceivedAtUtc);
