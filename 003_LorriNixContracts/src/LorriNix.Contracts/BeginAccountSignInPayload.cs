/*
 * Declares a sealed record with no members, so every instance compares equal to every other.
 */
namespace LorriNix.Contracts;

public sealed record BeginAccountSignInPayload;
