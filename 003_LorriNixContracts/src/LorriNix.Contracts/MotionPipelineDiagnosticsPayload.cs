namespace LorriNix.Contracts;

/// <summary>
/// Redacted motion-pipeline state: rates, per-axis signals and reset/hitch causes.
/// Accompanies the settings snapshot in <see cref="MotionPipelineSnapshotPayload"/>.
/// </summary>
/// <param name="TrackingState">"off", "tracking", "preview" or "stale".</param>
/// <param name="TrackingRateHz">Decoded samples per second, if any samples were counted.</param>
/// <param name="LastTrackingGapMilliseconds">Longest gap between consecutive samples.</param>
/// <param name="TelemetryRateHz">Telemetry samples counted per second.</param>
/// <param name="RawManualInput">Latest accepted manual input axis values.</param>
/// <param name="FilteredManualInput">Manual input after filtering.</param>
/// <param name="InputAgeMilliseconds">Age of the latest input sample; null when there has never been one.</param>
/// <param name="InputState">"none", "fresh", "held" or "stale".</param>
/// <param name="ActiveEffects">Effect layers contributing right now, e.g. "impacts", "engine".</param>
/// <param name="MaximumTranslationOffsetMeters">Largest absolute translation-offset axis.</param>
/// <param name="MaximumRotationOffsetDegrees">Largest absolute rotation-offset axis.</param>
/// <param name="LastResetReason">The cause of the most recent pipeline reset.</param>
/// <param name="LastHitchMilliseconds">Duration of the most recent worker tick that ran far past its budget.</param>
/// <param name="RejectedSamples">Decoded samples rejected as invalid since startup.</param>
/// <param name="StaleInputs">Count of inputs that went stale.</param>
public sealed record MotionPipelineDiagnosticsPayload(
    string TrackingState,
    double? TrackingRateHz,
    double? LastTrackingGapMilliseconds,
    double? TelemetryRateHz,
    IReadOnlyList<double> RawManualInput,
    IReadOnlyList<double> FilteredManualInput,
    double? InputAgeMilliseconds,
    string InputState,
    IReadOnlyList<string> ActiveEffects,
    double MaximumTranslationOffsetMeters,
    double MaximumRotationOffsetDegrees,
    string LastResetReason,
    double? LastHitchMilliseconds,
    long RejectedSamples,
    long StaleInputs);

/// <summary>
/// The diagnostics snapshot: the settings snapshot, the adopted session, and the redacted
/// pipeline diagnostics.
/// </summary>
/// <param name="SettingsPath">Full path of the settings file behind Settings.</param>
public sealed record MotionPipelineSnapshotPayload(
    MotionSettingsPayload Settings,
    Guid? ActiveSessionId,
    string? ActiveGameId,
    MotionPipelineDiagnosticsPayload Diagnostics,
    string SettingsPath);
