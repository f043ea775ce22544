namespace LorriNix.Installation;

/// <summary>Observed state of the elevated component, or why it is not observed.</summary>
public sealed record SupportElevatedComponent(
    string Status,
    bool? Ready,
    string? Problem,
    string? ProductVersion,
    string? BuildVersion,
    IReadOnlyList<SupportElevatedFailure> RecentFailures)
{
    /// <summary>
    /// Shared placeholder: Ready and every detail stay null, and RecentFailures is an empty array
    /// rather than null.
    /// </summary>
    public static SupportElevatedComponent NotCollected { get; } = new(
        "not_collected",
        null,
        null,
        null,
        null,
        Array.Empty<SupportElevatedFailure>());
}

/// <summary>Observed state of the installation bridge, or why it is not observed.</summary>
public sealed record SupportBridgeProbe(
    string Status,
    string? HealthJson,
    string? PairedDevicesJson,
    string? AndroidUsbJson)
{
    /// <summary>
    /// Placeholder whose JSON payloads are all null, so only Status carries meaning here.
    /// </summary>
    public static SupportBridgeProbe NotCollected { get; } = new(
        "not_collected",
        null,
        null,
        null);
}
