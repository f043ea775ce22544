using System.Reflection;

namespace LorriNix.Contracts;

/// <summary>
/// The public Worker endpoint bundled with LorriNix. A build can override it through
/// the <c>LorriNixWorkerUrl</c> assembly metadata, for example to point the same
/// download path at a staging or experimental endpoint.
/// </summary>
public static class LorriNixWorkerEndpoint
{
    /// <summary>
    /// Used whenever the build metadata is missing, blank or rejected by IsAcceptable.
    /// </summary>
    public const string ProductionUrl = "https://license-worker.example";

    /// <summary>Assembly metadata key a build may set to override the endpoint.</summary>
    public const string BuildMetadataKey = "LorriNixWorkerUrl";

    /// <summary>
    /// Stable public path for the first-run setup download.
    /// </summary>
    public const string StableSetupDownloadPath = "/lorrinix/download/windows";

    public static Uri BaseUri => new(Url, UriKind.Absolute);

    public static Uri StableSetupDownloadUri => new(BaseUri, StableSetupDownloadPath);

    /// <summary>
    /// Normalises a possibly-empty / tampered configured value to a safe
    /// Worker URL: only HTTPS (or HTTP loopback) absolute URIs are accepted,
    /// falling back to the production endpoint otherwise.
    /// </summary>
    public static string Resolve(string? configured)
    {
        var candidate = configured?.Trim();

        if (string.IsNullOrEmpty(candidate))
            return ProductionUrl;

        if (!IsAcceptable(candidate))
            return ProductionUrl;

        return candidate.TrimEnd('/');
    }

    public static bool IsAcceptable(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
            return false;

        // The endpoint must be an origin: a base URI with a root path and
        // no API route, query, fragment, or userinfo smuggled into it.
        if (uri.UserInfo.Length > 0 || uri.Query.Length > 0 ||
            uri.Fragment.Length > 0 || uri.AbsolutePath != "/")
        {
            return false;
        }

        return uri.Scheme == Uri.UriSchemeHttps ||
               (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);
    }

    /// <summary>
    /// Computed once, when the type is first used. If several attributes carry the key, the last
    /// one wins. With none, Resolve gets null and returns ProductionUrl.
    /// </summary>
    public static string Url { get; } =
        Resolve(typeof(LorriNixWorkerEndpoint).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .LastOrDefault(attribute => attribute.Key == BuildMetadataKey)?.Value);
}

public static class RecordsRetentionOptions
{
    /// <summary>
    /// int.MaxValue is a sentinel, not a count. IsSupported lists it, so callers must test
    /// IsUnlimited before using the value as a limit.
    /// </summary>
    public const int Unlimited = int.MaxValue;

    /// <summary>
    /// Supported retention limits: 10, 15 or 30 records, or unlimited.
    /// </summary>
    public static bool IsSupported(int maximumRecords) =>
        maximumRecords is 10 or 15 or 30 or Unlimited;

    public static bool IsUnlimited(int maximumRecords) =>
        maximumRecords == Unlimited;
}

public static class RecordingFrameRateOptions
{
    public const int Default = 30;

    public static bool IsSupported(int framesPerSecond) =>
        framesPerSecond is Default or 60;
}

/// <summary>
/// Presentation copy for Records storage failures. <see cref="IsFolderBlocked"/>
/// recognises the blocked-folder message by its prefix.
/// </summary>
public static class RecordsStorageMessages
{
    public const string FolderBlocked =
        "Windows blocked the Records folder. Open Records in LorriNix Hub to choose another folder or allow LorriNix.";

    /// <summary>
    /// The match is an ordinal prefix test, so text after the prefix still counts. Null gives
    /// false.
    /// </summary>
    public static bool IsFolderBlocked(string? lastError) =>
        lastError?.StartsWith("Windows blocked the Records folder", StringComparison.Ordinal) == true;
}
