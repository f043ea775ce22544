namespace LorriNix.Contracts;

public sealed record StudioSettingsPayload(
    bool Allowed,
    bool Untested,
    bool Open,
    double PreRollS,
    double AfterRollS,
    string? RecordFrame = null);

/// <summary>The recording frame: 16:9 landscape or 9:16 portrait.</summary>
public static class StudioRecordFrames
{
    public const string Landscape = "16:9";
    public const string Portrait = "9:16";

    /// <summary>
    /// Only the exact strings "16:9" and "9:16" match, and the match is case-sensitive. Null is
    /// never valid.
    /// </summary>
    public static bool IsValid(string? frame) =>
        frame is Landscape or Portrait;

    /// <summary>Capture orientation of a frame. Null only for an unknown frame.</summary>
    public static string? Orientation(string? frame) => frame switch
    {
        Landscape => "landscape",
        Portrait => "portrait",
        _ => null,
    };
}
