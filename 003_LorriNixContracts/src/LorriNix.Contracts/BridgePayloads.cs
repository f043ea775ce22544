/*
 * Defines the data records exchanged over the bridge, the protocol's version, size and timeout
 * constants, and the exception type for protocol errors. It also holds one helper that turns
 * free-form mobile platform strings and connection state into display text. Apart from that helper
 * and the named constants, the types hold values and do no work of their own.
 */
namespace LorriNix.Contracts;

public sealed record GamesSnapshotPayload(
    IReadOnlyList<GameAdapterSummaryPayload> Adapters,
    Guid? ActiveSessionId,
    DateTimeOffset GeneratedAtUtc);

public sealed record GameAdapterStateChangedPayload(GameAdapterSummaryPayload Adapter);

public sealed record ActiveGameChangedPayload(
    Guid? PreviousSessionId,
    Guid? ActiveSessionId,
    string? GameId);

/// <summary>
/// The two protocol version bounds default to null, so an error can be built from just a code and a
/// message.
/// </summary>
public sealed record ErrorPayload(
    string Code,
    string Message,
    int? SupportedMinimumProtocolVersion = null,
    int? SupportedMaximumProtocolVersion = null);

public static class IpcProtocol
{
    public const int CurrentVersion = 4;
    public const int MinimumVersion = 1;
    public const int LengthPrefixSize = 4;
    /// <summary>
    /// Evaluates to 1,048,576.
    /// </summary>
    public const int MaximumFrameSize = 1024 * 1024;
    public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan ClientIdleTimeout = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan AccountTimeout = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan SupportReportTimeout = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan RecordsStorageTimeout = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan UpdateCheckTimeout = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan UpdateInstallationTimeout = TimeSpan.FromMinutes(30);
}

public sealed class IpcProtocolException : Exception
{
    public IpcProtocolException(string message) : base(message)
    {
    }

    public IpcProtocolException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

public static class MobilePlatformWording
{
    /// <summary>
    /// Trims and lowercases with invariant culture, so " iOS " maps to "ios". Null, empty or any
    /// other name yields null.
    /// </summary>
    public static string? Normalize(string? platform) =>
        platform?.Trim().ToLowerInvariant() switch
        {
            "ios" => "ios",
            "android" => "android",
            _ => null
        };

    /// <summary>
    /// Any value that Normalize rejects falls back to "Mobile app", so "windows" and null both show
    /// that label.
    /// </summary>
    public static string Label(string? platform) =>
        Normalize(platform) switch
        {
            "ios" => "iOS",
            "android" => "Android",
            _ => "Mobile app"
        };

    public static string ConnectionStatus(bool connected, string? version, string? platform)
    {
        if (!connected) return "Not connected";
        // Example: version " 2.1 " and platform "ANDROID" give "Connected · 2.1 · Android". A
        // blank or whitespace-only version shows as "version unknown".
        return $"Connected · {(string.IsNullOrWhiteSpace(version) ? "version unknown" : version.Trim())} · {Label(platform)}";
    }
}

public sealed record TrackingSettingsPayload(
    bool Enabled,
    double PositionSmoothing,
    double RotationSmoothing,
    bool LevelHorizonOnReset = true,
    double PositionGain = TrackingSettingsPayload.DefaultPositionGain)
{
    /// <summary>
    /// PositionGain defaults to this value. The record does not clamp PositionGain to the minimum
    /// and maximum below.
    /// </summary>
    public const double DefaultPositionGain = 1.0;
    public const double MinimumPositionGain = 0.5;
    public const double MaximumPositionGain = 3.0;
}

public sealed record ManualInputSettingsPayload(
    double Deadzone,
    double Smoothing,
    double Response);

public sealed record MotionEffectSettingsPayload(
    bool Enabled,
    double Intensity,
    double Speed = 1.0);
