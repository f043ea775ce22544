/*
 * Declares a sealed record carrying no data, equal to any other instance.
 */
namespace LorriNix.Contracts;

public sealed record RefreshAccountPayload;
