/*
 * Immutable record carrying a single free-form reason string, with value equality.
 */
namespace LorriNix.Contracts;

public sealed record ShutdownRequestPayload(
    string Reason);
