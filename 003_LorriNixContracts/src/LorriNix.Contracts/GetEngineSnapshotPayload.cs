/*
 * Sealed record with no members, so any two instances compare equal.
 */
namespace LorriNix.Contracts;

public sealed record GetEngineSnapshotPayload;
