namespace LorriNix.Contracts;

/// <summary>FX snapshot for one game id (capture + motion).</summary>
public sealed record GameFxProfilePayload(
    string GameId,
    MotionSettingsPayload Motion,
    CameraFxSettingsPayload Camera);

/// <summary>Request FX profile load for a game id.</summary>
public sealed record GetGameFxProfilePayload(string GameId);

/// <summary>Update per-game motion slice.</summary>
public sealed record UpdateGameMotionFxProfilePayload(string GameId, MotionSettingsPayload Settings);

/// <summary>Update per-game camera / capture FX slice.</summary>
public sealed record UpdateGameCameraFxProfilePayload(string GameId, CameraFxSettingsPayload Settings);

/// <summary>
/// Covers the whole per-game FX profile for GameId, unlike the motion and camera slice updates.
/// </summary>
public sealed record ResetGameFxProfilePayload(string GameId);

/// <summary>
/// Targets only the frame presets for GameId, separate from the full profile reset.
/// </summary>
public sealed record ResetGameFramePresetsPayload(string GameId);
