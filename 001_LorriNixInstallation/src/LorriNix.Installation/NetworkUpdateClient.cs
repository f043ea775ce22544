/*
 * Queries an update service over HTTPS for an offer that matches the installed version and
 * channel, and hands an available offer to an HttpsUpdateSource for downloading. CheckAsync checks
 * its inputs, builds a query URI on the scheme-and-authority base fixed in the constructor, and
 * sends it with a bearer header through the transport. It then reads the body under a size cap,
 * deserializes it strictly and passes the result to Validate. A failed status code becomes an
 * UpdateNetworkException that carries the server's error code when one can be read.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorriNix.Installation;

/// <summary>Authenticated update discovery and package download using the secure HTTPS transport.</summary>
public sealed partial class NetworkUpdateClient : IDisposable
{
    /// <summary>
    /// Cap on the update-check body, 131072 bytes; ReadBoundedAsync enforces it.
    /// </summary>
    private const int MaximumResponseBytes = 128 * 1024;
    private readonly Uri _baseUri;
    private readonly IUpdateHttpTransport _transport;
    /// <summary>
    /// True only when the constructor created the transport itself, so Dispose never disposes a
    /// transport the caller supplied.
    /// </summary>
    private readonly bool _ownsTransport;

    public NetworkUpdateClient(Uri baseUri, IUpdateHttpTransport? transport = null)
    {
        SecureUpdateHttpTransport.ValidateNetworkUri(baseUri);
        _baseUri = new Uri(baseUri.GetLeftPart(UriPartial.Authority));
        _transport = transport ?? new SecureUpdateHttpTransport();
        _ownsTransport = transport is null;
    }

    public Task<NetworkUpdateOffer> CheckAsync(
        string accessToken,
        string currentVersion,
        UpdateChannel channel,
        CancellationToken cancellationToken = default) =>
        CheckAsync(accessToken, currentVersion, null, channel, cancellationToken);

    public async Task<NetworkUpdateOffer> CheckAsync(
        string accessToken,
        string currentVersion,
        string? currentBuildVersion,
        UpdateChannel channel,
        CancellationToken cancellationToken = default)
    {
        ValidateSecret(accessToken, "access token");
        if (!ProductVersionComparer.IsValid(currentVersion)) {
            throw new ArgumentException("Current product version is invalid.", nameof(currentVersion));
        }
        if (currentBuildVersion is not null && !IsBuildIdentity(currentBuildVersion)) {
            throw new ArgumentException("Current build version is invalid.", nameof(currentBuildVersion));
        }
        // Ordinal keys; BuildUri escapes every key and value, so the commas in clientCapabilities
        // are sent as %2C.
        var query = new Dictionary<string, string>(StringComparer.Ordinal) {
            ["channel"] = ChannelName(channel),
            ["currentVersion"] = currentVersion,
            ["platform"] = "windows",
            ["architecture"] = "win-x64",
            ["productId"] = "lorrinix-desktop",
            ["clientCapabilities"] =
                "ios-release-notice-v1,android-release-notice-v1,dev-channel-offer-v1,update-delta-v1"
        };
        if (currentBuildVersion is not null) {
            query["currentBuildVersion"] = currentBuildVersion;
        }
        Uri uri = BuildUri("/api/v1/updates/check", query);
        using HttpResponseMessage response = await _transport.SendAsync(
            HttpMethod.Get,
            uri,
            Authorization(accessToken),
            HttpCompletionOption.ResponseContentRead,
            cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) {
            throw await ErrorAsync(response, cancellationToken).ConfigureAwait(false);
        }
        byte[] bytes = await ReadBoundedAsync(response.Content, MaximumResponseBytes, cancellationToken).ConfigureAwait(false);
        UpdateCheckResponse body;
        try {
            // A JSON literal null yields a null result, which is turned into a JsonException so it
            // gets the same invalid_update_response wrapping as malformed or unexpected JSON.
            body = JsonSerializer.Deserialize<UpdateCheckResponse>(bytes, JsonOptions)
                ?? throw new JsonException("Response is empty.");
        } catch (JsonException exception) {
            throw new UpdateNetworkException("invalid_update_response",
                "The update service returned an invalid response.", innerException: exception);
        }
        return Validate(body, currentVersion, channel);
    }

    public HttpsUpdateSource CreateSource(
        NetworkUpdateOffer offer,
        string accessToken,
        Func<CancellationToken, Task<UpdateDownloadAuthorization?>>? refresh = null,
        Func<DateTimeOffset>? utcNow = null)
    {
        if (offer.Status != NetworkUpdateStatus.Available) {
            throw new InvalidOperationException("No update package is available.");
        }
        // The source receives this client's transport instance, and the default clock is the
        // current UTC time unless the caller supplies a fixed one.
        return new HttpsUpdateSource(_baseUri, offer, accessToken, _transport, refresh, utcNow ?? (() => DateTimeOffset.UtcNow));
    }

    public void Dispose() { if (_ownsTransport) { _transport.Dispose(); } }

    private Uri BuildUri(string path, IReadOnlyDictionary<string, string> query)
    {
        var builder = new UriBuilder(new Uri(_baseUri, path));
        // Replaces any query the base might have carried, joining escaped key=value pairs with
        // '&'.
        builder.Query = string.Join("&", query.Select(pair =>
            Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
        return builder.Uri;
    }

    /// <summary>
    /// Accepts only a relative path under /api/v1/updates/ with no "..", query or fragment;
    /// "/api/v1/updates/package/1" passes, "/api/v1/updates/../admin" fails.
    /// </summary>
    private static bool IsEndpoint(string? value) =>
        !string.IsNullOrWhiteSpace(value) && Uri.TryCreate(value, UriKind.Relative, out _)
        && value.StartsWith("/api/v1/updates/", StringComparison.Ordinal)
        && !value.Contains("..", StringComparison.Ordinal)
        && !value.Contains('?') && !value.Contains('#');
    /// <summary>
    /// True for exactly 64 hex digits in either case, the length of a SHA-256 digest written as
    /// hex; null fails because null == 64 is false.
    /// </summary>
    private static bool IsHash(string? value) =>
        value?.Length == 64 && value.All(Uri.IsHexDigit);
    /// <summary>
    /// Allows 1 to 128 ASCII letters, digits, '-', '.' or '_'; "1.4.2-rc_3" passes, "1.4 2" fails
    /// on the space.
    /// </summary>
    private static bool IsBuildIdentity(string value) =>
        value.Length is >= 1 and <= 128
        && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');
    private static IReadOnlyDictionary<string, string> Authorization(string token) =>
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            ["Authorization"] = "Bearer " + token
        };
    /// <summary>
    /// Keys compare case-insensitively; range is sent verbatim when given, for example
    /// "bytes=1024-" to resume after 1024 bytes.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> DownloadHeaders(string accessToken, string ticket, string? range = null)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            ["Authorization"] = "Bearer " + accessToken,
            ["X-LorriNix-Update-Ticket"] = ticket
        };
        if (range is not null) { headers["Range"] = range; }
        return headers;
    }

    private static async Task<UpdateNetworkException> ErrorAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // Fallback code, kept when the error body is missing, too long, not JSON, has extra fields
        // or has a blank or over-128-character error value.
        string code = "update_service_error";
        try {
            byte[] bytes = await ReadBoundedAsync(response.Content, 16 * 1024, cancellationToken).ConfigureAwait(false);
            UpdateErrorResponse? body = JsonSerializer.Deserialize<UpdateErrorResponse>(bytes, JsonOptions);
            if (!string.IsNullOrWhiteSpace(body?.Error) && body.Error.Length <= 128) {
                code = body.Error;
            }
        } catch (Exception exception) when (exception is JsonException or InvalidDataException) {
        }
        // The user-facing message depends only on the status code, while the code string may come
        // from the server.
        string message = response.StatusCode switch {
            HttpStatusCode.Unauthorized => "Sign in again before checking for updates.",
            HttpStatusCode.Forbidden => "Your account cannot use this update channel.",
            _ => "The update service could not complete the request."
        };
        return new UpdateNetworkException(code, message, response.StatusCode);
    }

    internal static async Task<byte[]> ReadBoundedAsync(
        HttpContent content,
        int maximumBytes,
        CancellationToken cancellationToken)
    {
        // Rejects early when Content-Length is declared and above the cap; a missing or zero
        // length skips this and relies on the streaming check below.
        if (content.Headers.ContentLength is > 0 and var declared && declared > maximumBytes) {
            throw new InvalidDataException("Update response is too large.");
        }
        using Stream stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[16 * 1024];
        while (true) {
            int read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)
                .ConfigureAwait(false);
            if (read == 0) { break; }
            // Counts the bytes actually received, so an absent or wrong Content-Length cannot get
            // past the cap; with a cap of 131072, eight full 16 KiB chunks fill it exactly and any
            // further byte throws.
            if (output.Length + read > maximumBytes) {
                throw new InvalidDataException("Update response is too large.");
            }
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    private static void ValidateSecret(string value, string name)
    {
        // Rejects blank values, values over 32768 characters and any control character, which
        // keeps characters such as CR and LF out of the header value.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 32 * 1024 || value.Any(char.IsControl)) {
            throw new ArgumentException("Update " + name + " is invalid.");
        }
    }
    /// <summary>
    /// Undefined enum values, such as a cast integer, throw instead of sending an unknown channel.
    /// </summary>
    public static string ChannelName(UpdateChannel channel) => channel switch
    {
        UpdateChannel.Stable => "stable",
        UpdateChannel.Beta => "beta",
        UpdateChannel.Dev => "dev",
        UpdateChannel.Auto => "auto",
        _ => throw new ArgumentOutOfRangeException(nameof(channel))
    };
    /// <summary>
    /// Web defaults make property matching case-insensitive, and Disallow turns any property not
    /// declared on the target record into a JsonException.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    /// <summary>
    /// Enum.TryParse also accepts numeric text, so IsDefined is what rejects a value such as "7"
    /// that names no member.
    /// </summary>
    private static bool TryParseChannel(string? value, out UpdateChannel channel) =>
        Enum.TryParse(value, ignoreCase: true, out channel) && Enum.IsDefined(channel);

    /// <summary>
    /// Matching is exact and case-sensitive; unknown text maps to -1, and the result is accepted
    /// only if that value is a defined member.
    /// </summary>
    private static bool TryParsePolicy(string? value, out GameAdapterUpdatePolicy policy)
    {
        policy = value switch
        {
            "noChange" => GameAdapterUpdatePolicy.NoChange,
            "optionalUpdate" => GameAdapterUpdatePolicy.OptionalUpdate,
            "requiredUpdate" => GameAdapterUpdatePolicy.RequiredUpdate,
            "incompatible" => GameAdapterUpdatePolicy.Incompatible,
            _ => (GameAdapterUpdatePolicy)(-1)
        };
        return Enum.IsDefined(policy);
    }

    private sealed record UpdateErrorResponse([property: JsonPropertyName("error")] string Error);

    /// <summary>
    /// Maps the snake_case fields of a check response; the trailing parameters default to null, so
    /// responses that omit them still deserialize.
    /// </summary>
    private sealed record UpdateCheckResponse(
        [property: JsonPropertyName("schema_version")] int SchemaVersion,
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("channel")] string Channel,
        [property: JsonPropertyName("current_version")] string CurrentVersion,
        [property: JsonPropertyName("available_version")] string? AvailableVersion,
        [property: JsonPropertyName("build_version")] string? BuildVersion,
        [property: JsonPropertyName("release_sequence")] long? ReleaseSequence,
        [property: JsonPropertyName("package_size")] long? PackageSize,
        [property: JsonPropertyName("package_sha256")] string? PackageSha256,
        [property: JsonPropertyName("manifest_sha256")] string? ManifestSha256,
        [property: JsonPropertyName("key_id")] string? KeyId,
        [property: JsonPropertyName("adapter_policy")] string? AdapterPolicy,
        [property: JsonPropertyName("release_notes")] string? ReleaseNotes,
        [property: JsonPropertyName("manifest_endpoint")] string? ManifestEndpoint,
        [property: JsonPropertyName("package_endpoint")] string? PackageEndpoint,
        [property: JsonPropertyName("download_token")] string? DownloadToken,
        [property: JsonPropertyName("download_token_expires_in")] int DownloadTokenExpiresIn,
        [property: JsonPropertyName("checked_at")] DateTimeOffset CheckedAt,
        [property: JsonPropertyName("ios_published_version")] string? IosPublishedVersion = null,
        [property: JsonPropertyName("android_published_version")] string? AndroidPublishedVersion = null,
        [property: JsonPropertyName("dev_channel_available")] bool? DevChannelAvailable = null,
        [property: JsonPropertyName("delta_endpoint")] string? DeltaEndpoint = null,
        [property: JsonPropertyName("delta_sha256")] string? DeltaSha256 = null,
        [property: JsonPropertyName("delta_size")] long? DeltaSize = null);
}
