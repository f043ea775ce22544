/*
 * Immutable record payloads for camera effects diagnostics, plus a snapshot pairing them with
 * settings.
 */
namespace LorriNix.Contracts;

/// <summary>
/// Focus distances are nullable, allowing absent measurements; BeamNgDriveActive defaults to false
/// when omitted.
/// </summary>
public sealed record CameraFxDiagnosticsPayload(
    string State,
    bool AssettoCorsaActive,
    bool PostProcessingAvailable,
    double? MeasuredFocusDistanceMeters,
    double? AppliedFocusDistanceMeters,
    double MeasurementRateHz,
    string LastResetReason,
    bool BeamNgDriveActive = false);

public sealed record CameraFxSnapshotPayload(
    CameraFxSettingsPayload Settings,
    CameraFxDiagnosticsPayload Diagnostics);
