/*
 * Depth-of-field settings records; CameraFxSettingsPayload bundles a version number, the general
 * settings and optional BeamNG-specific settings.
 */
namespace LorriNix.Contracts;

public sealed record DepthOfFieldSettingsPayload(
    bool Enabled,
    double BlurStrength,
    double MinimumFocusDistanceMeters,
    double MaximumFocusDistanceMeters);

public sealed record BeamNgDepthOfFieldSettingsPayload(
    double NearBlurStrength,
    double FarBlurStrength,
    double FocusWidthMeters,
    double FalloffSharpness);

/// <summary>
/// BeamNgDepthOfField defaults to null, so a payload can leave it out.
/// </summary>
public sealed record CameraFxSettingsPayload(
    int Version,
    DepthOfFieldSettingsPayload DepthOfField,
    BeamNgDepthOfFieldSettingsPayload? BeamNgDepthOfField = null);
