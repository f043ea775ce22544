/*
 * Immutable record reporting an accepted flag together with an explanatory message string.
 */
namespace LorriNix.Contracts;

public sealed record ShutdownResultPayload(
    bool Accepted,
    string Message);
