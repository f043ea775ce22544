using System.Text.Json;

namespace LorriNix.Contracts;

/// <summary>
/// A studio command against one game, with its optional arguments.
/// </summary>
public sealed record StudioRequestPayload(
    string GameId,
    string Command,
    int? Arg = null,
    string? Move = null,
    int? Key = null,
    int? Segment = null,
    int? Via = null,
    int? Target = null,
    JsonElement? Values = null,
    long? Revision = null);
