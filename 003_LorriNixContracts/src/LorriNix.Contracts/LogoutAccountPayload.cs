/*
 * Declares a sealed, memberless record whose instances are interchangeable under value equality.
 */
namespace LorriNix.Contracts;

public sealed record LogoutAccountPayload;
