/*
 * Declares the shared enumerations for core health, cinema actions, recording lifecycle, product
 * update channels and stages, engine states, entitlements and video capture, plus string constants
 * naming the two recording kinds.
 */
namespace LorriNix.Contracts;

public enum CoreHealth
{
    Healthy,
    Stopping
}

public enum CinemaAction
{
    Refresh,
    Apply,
    /// <summary>
    /// Stop and ToggleFollow have fixed values of 7 and 13 instead of following on from Apply at 1,
    /// so any numeric cast of these members depends on those numbers.
    /// </summary>
    Stop = 7,
    ToggleFollow = 13
}

public static class RecordingKinds
{
    public const string Video = "video";
    public const string Photo = "photo";
}

public enum RecordingLifecycleState
{
    Idle,
    Recording,
    Finalizing,
    Ready,
    Error
}

public enum ProductUpdateChannel
{
    Stable,
    Beta,
    Dev,
    Auto
}

public enum ProductUpdateStage
{
    Idle,
    Checking,
    Downloading,
    Verifying,
    Preparing,
    Installing,
    Restarting,
    CheckingHealth,
    Done,
    RolledBack,
    Failed
}

public enum EngineType
{
    LegacyPython
}

public enum EngineDesiredState
{
    Stopped,
    Running
}

public enum EngineActualState
{
    NotConfigured,
    Stopped,
    Starting,
    Healthy,
    Degraded,
    BlockedByExistingInstance,
    RestartBackoff,
    Stopping,
    Faulted
}

public enum EntitlementState
{
    Unknown,
    Active,
    Cancelled,
    Grace,
    Expired,
    Unavailable
}

public enum VideoCaptureState
{
    NotConfigured,
    Stopped,
    WaitingForTarget,
    Starting,
    Capturing,
    Streaming,
    Degraded,
    Blocked,
    Stopping,
    Faulted
}
