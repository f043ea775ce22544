/*
 * Declares a sealed positional record holding one string, compared by value.
 */
namespace LorriNix.Contracts;

/// <summary>
/// Nothing here rejects a null or empty AccessCode.
/// </summary>
public sealed record SignInWithAccessCodePayload(string AccessCode);
