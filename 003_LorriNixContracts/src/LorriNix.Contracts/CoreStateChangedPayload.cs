/*
 * Wraps a single CoreSnapshot in an immutable record with value equality.
 */
namespace LorriNix.Contracts;

public sealed record CoreStateChangedPayload(
    CoreSnapshot Snapshot);
