namespace LorriNix.Contracts;

/// <summary>
/// Payload for <see cref="IpcMessageType.GameFramePresetsReset"/>, the request
/// that forgets the saved frame presets for one game.
/// </summary>
/// <param name="GameId">The registry game id whose presets to forget.</param>
/// <param name="AppliedNow">
/// <c>true</c> when the response describes a game that was running and whose
/// presets are changing live; <c>false</c> when no running window is recorded
/// for the game and the reset lands at its next launch instead.
/// </param>
public sealed record GameFramePresetsResetPayload(string GameId, bool AppliedNow);
