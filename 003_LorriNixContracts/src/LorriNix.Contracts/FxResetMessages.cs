/*
 * Request and reply for resetting FX settings; the reply adds a result code and the motion
 * snapshot.
 */
namespace LorriNix.Contracts;

public sealed record ResetFxSettingsPayload();

public sealed record ResetFxSettingsResultPayload(
    bool Accepted,
    string Code,
    string? Message,
    MotionPipelineSnapshotPayload Motion);
