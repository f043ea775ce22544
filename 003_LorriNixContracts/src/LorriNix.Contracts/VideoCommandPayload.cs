namespace LorriNix.Contracts;
/// <summary>Empty video command input.</summary>
public sealed record VideoCommandPayload;
