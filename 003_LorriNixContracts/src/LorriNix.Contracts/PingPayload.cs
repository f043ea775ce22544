/*
 * Immutable record holding a single DateTimeOffset timestamp, compared by value.
 */
namespace LorriNix.Contracts;

public sealed record PingPayload(
    DateTimeOffset SentAtUtc);
