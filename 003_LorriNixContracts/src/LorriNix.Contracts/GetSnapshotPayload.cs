/*
 * Carries no data; as a memberless record, every instance equals every other.
 */
namespace LorriNix.Contracts;

public sealed record GetSnapshotPayload;
