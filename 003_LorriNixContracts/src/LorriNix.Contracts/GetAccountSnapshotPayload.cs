/*
 * Declares a sealed record with no fields; equality and hashing ignore instance identity.
 */
namespace LorriNix.Contracts;

public sealed record GetAccountSnapshotPayload;
