/*
 * Holds constant limits and defaults: a capability string, roll durations, text lengths, index and
 * argument caps, and payload byte sizes.
 */
namespace LorriNix.Contracts;

public static class StudioLimits
{
    public const string Capability = "camera.studio";
    public const double MaximumRollSeconds = 5;
    public const double DefaultPreRollSeconds = 0.5;
    public const double DefaultAfterRollSeconds = 0.5;
    public const int MaximumCommandLength = 32;
    public const int MaximumMoveIdLength = 64;
    public const int MaximumIndex = 999;
    public const int MaximumArg = 255;
    /// <summary>
    /// Byte caps are multiples of 1024; for example 16 * 1024 is 16384.
    /// </summary>
    public const int MaximumValuesBytes = 16 * 1024;
    public const int MaximumLiveBytes = 64 * 1024;
    public const int MaximumLibraryBytes = 640 * 1024;
    public const int MaximumViewBytes = 256 * 1024;
}
