/*
 * Lists the network ports the installation claims and builds the support log and runtime folder
 * paths. Each port claim pairs a number with its transport and purpose. Each path helper joins
 * fixed folder names onto a caller-supplied data root.
 */
namespace LorriNix.Installation;

public static class LorriNixNetworkPorts
{
    /// <summary>
    /// Transport is a lowercase "tcp" or "udp" string in every entry, not an enum.
    /// </summary>
    public static IReadOnlyList<Claim> Claims { get; } =
    [
        new(4244, "tcp", "Bridge HTTP health and control (loopback)"),
        new(9051, "tcp", "Live View video"),
        new(9054, "tcp", "Record transfer"),
        new(8889, "tcp", "MediaMTX WebRTC HTTP"),
        new(8554, "tcp", "MediaMTX RTSP"),
        new(9050, "udp", "Phone RC3 control"),
        new(8189, "udp", "MediaMTX ICE")
    ];

    public sealed record Claim(
        int Port,
        string Transport,
        string Purpose);
}

public static class SupportLogLocations
{
    public static string HubLogs(string dataRoot)
        => Path.Combine(dataRoot, "Logs", "Hub");

    public static string CoreLogs(string dataRoot)
        => Path.Combine(dataRoot, "Logs", "Core");

    public static string EngineLogs(string dataRoot)
        => Path.Combine(dataRoot, "Logs", "Engine");

    public static string VideoLogs(string dataRoot)
        => Path.Combine(dataRoot, "Logs", "Video");

    /// <summary>
    /// Unlike the four log folders, which sit under dataRoot/Logs, this runtime folder sits
    /// directly under dataRoot.
    /// </summary>
    public static string BridgeRuntime(string dataRoot)
        => Path.Combine(dataRoot, "runtime");
}
