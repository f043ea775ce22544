namespace LorriNix.Contracts;

/// <summary>
/// Reads one game's studio state, identified by its game id.
/// </summary>
public sealed record GetStudioPayload(
    string GameId,
    long? LibraryStamp = null,
    long? ViewStamp = null,
    string? MoveId = null,
    bool LiveOnly = false);
