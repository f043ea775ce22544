/*
 * Fetches a setup release from a worker service and checks it before anything is installed. A
 * request is first validated locally, then an offer matching the caller's release identity is
 * requested, and the manifest it points to is downloaded. That manifest is checked by hash, by the
 * manifest verifier and by sequence and key id against the offer. Every request carries the grant
 * as a bearer token and the install id, and manifest requests also carry the offer's download
 * ticket. Response bodies are read through a byte-capped reader, and one HttpClient built in the
 * constructor serves all calls until Dispose.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LorriNix.Installation;

public sealed partial class SetupReleaseClient : IDisposable
{
    /// <summary>
    /// Init-only, so it can be set in an object initializer but not changed afterwards; defaults to
    /// 60 seconds.
    /// </summary>
    public TimeSpan DownloadStallTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, though both offer records
    /// name every JSON property explicitly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// 16 * 1024 = 16384 bytes, the most ReadBoundedAsync accepts for an offer body.
    /// </summary>
    private const int MaximumOfferBytes = 16 * 1024;
    /// <summary>
    /// Holds only scheme, host and port, because the constructor drops any path, query or fragment.
    /// </summary>
    private readonly Uri _workerBaseUrl;
    private readonly HttpClient _http;
    /// <summary>
    /// Built from the trust store supplied to the constructor and reused for every manifest check.
    /// </summary>
    private readonly UpdateManifestVerifier _manifestVerifier;

    public SetupReleaseClient(
        Uri workerBaseUrl,
        IUpdateTrustStore trustStore,
        HttpMessageHandler? handler = null)
    {
        ArgumentNullException.ThrowIfNull(workerBaseUrl);
        ArgumentNullException.ThrowIfNull(trustStore);
        // Rejects relative URLs, embedded credentials and fragments; plain HTTP passes only for a
        // loopback host, and every other scheme must be HTTPS.
        if (!workerBaseUrl.IsAbsoluteUri || workerBaseUrl.UserInfo.Length > 0 ||
            workerBaseUrl.Fragment.Length > 0 ||
            (workerBaseUrl.Scheme != Uri.UriSchemeHttps &&
                (workerBaseUrl.Scheme != Uri.UriSchemeHttp || !workerBaseUrl.IsLoopback)))
        {
            throw new ArgumentException("Setup downloads require HTTPS or loopback HTTP.", nameof(workerBaseUrl));
        }
        // GetLeftPart(UriPartial.Authority) keeps scheme, host and port, so a base ending in a
        // path such as /v1/ loses that path and the rooted endpoint paths below resolve from the
        // host root.
        _workerBaseUrl = new Uri(workerBaseUrl.GetLeftPart(UriPartial.Authority));
        _manifestVerifier = new UpdateManifestVerifier(trustStore);
        // With the default handler a 3xx response is not followed, so SendAsync sees a non-success
        // status and throws; a caller-supplied handler keeps its own redirect setting.
        _http = new HttpClient(handler ?? new SocketsHttpHandler { AllowAutoRedirect = false })
        {
            // Replaces HttpClient's default 100-second timeout.
            Timeout = TimeSpan.FromMinutes(10)
        };
    }

    /// <summary>
    /// Runs the full offer and manifest verification without fetching the package and returns only
    /// the manifest; any mismatch surfaces as InvalidDataException.
    /// </summary>
    public async Task<UpdateManifest> VerifyAvailabilityAsync(
        SetupAccessGrant grant,
        string installId,
        SetupReleaseIdentity identity,
        CancellationToken cancellationToken = default)
    {
        ValidateRequest(grant, installId, identity);
        return (await GetVerifiedOfferAsync(grant, installId, identity, cancellationToken).ConfigureAwait(false)).Manifest;
    }

    public async Task<SetupDownloadedPackage> DownloadVerifiedAsync(
        SetupAccessGrant grant, string installId, SetupReleaseIdentity identity,
        string temporaryDirectory, IProgress<SetupDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Validating first means malformed input fails before any network request is made.
        ValidateRequest(grant, installId, identity);
        SetupDownloadedPackage downloaded = await DownloadVerifiedCoreAsync(
            grant,
            installId,
            identity,
            temporaryDirectory,
            progress,
            cancellationToken).ConfigureAwait(false);
        // The downloaded result is passed through RequireInstallerPackage with the same identity
        // before it is handed back.
        return RequireInstallerPackage(downloaded, identity);
    }

    public async Task<SetupUpdateDownload> DownloadSetupUpdateAsync(
        SetupAccessGrant grant, string installId, SetupUpdateOffer offer,
        SetupUpdateClaims claims, string directory,
        IProgress<SetupDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(offer);
        ArgumentNullException.ThrowIfNull(claims);
        // The channel name is parsed case-insensitively; a name matching no UpdateChannel member
        // throws ArgumentException before any request is sent.
        SetupReleaseIdentity identity = new(Enum.Parse<UpdateChannel>(claims.Channel, ignoreCase: true),
            claims.ProductVersion, claims.BuildVersion, offer.SetupSize, offer.SetupSha256);
        ValidateRequest(grant, installId, identity);
        // The ticket must be 1 to 8192 characters and its expiry value 1 to 120, the same bounds
        // ParseOffer applies to offers fetched from the server.
        if (offer.DownloadTicket.Length is <= 0 or > 8192 ||
            offer.DownloadTicketExpiresIn is <= 0 or > 120)
        {
            throw new InvalidDataException("Setup update offer is invalid.");
        }
        // The offer's own endpoint and ticket are passed through, where DownloadVerifiedAsync
        // passes neither.
        SetupDownloadedPackage downloaded = await DownloadVerifiedCoreAsync(
            grant,
            installId,
            identity,
            directory,
            progress,
            cancellationToken,
            endpoint: offer.Endpoint,
            ticket: offer.DownloadTicket).ConfigureAwait(false);
        // Unlike DownloadVerifiedAsync, no RequireInstallerPackage check is applied; the path is
        // returned with the claims it was requested for.
        return new SetupUpdateDownload(downloaded.Path, claims);
    }

    private static void ValidateRequest(SetupAccessGrant grant, string installId, SetupReleaseIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(grant);
        ArgumentNullException.ThrowIfNull(identity);
        // Every check throws the same exception, so the caller cannot tell which field failed. The
        // token type must be exactly "Bearer" (ordinal, case-sensitive), the grant 1 to 4096
        // non-blank characters, the size within 1 to MaximumPackageBytes, and the hash 64 hex
        // digits in either case.
        if (!grant.Ok || grant.SchemaVersion != 1 || grant.TokenType != "Bearer" ||
            string.IsNullOrWhiteSpace(grant.SetupGrant) || grant.SetupGrant.Length > 4096 ||
            !InstallIdPattern().IsMatch(installId) || !ProductVersionComparer.IsValid(identity.ProductVersion) ||
            !BuildPattern().IsMatch(identity.BuildVersion) || identity.PackageSize <= 0 ||
            identity.PackageSize > UpdateManifestVerifier.MaximumPackageBytes ||
            !HashPattern().IsMatch(identity.PackageSha256))
        {
            throw new InvalidDataException("Setup release identity is invalid.");
        }
    }

    /// <summary>
    /// Order matters: the offer supplies the ticket, size and hash that the manifest download and
    /// check depend on, and the final sequence and key comparison ties the two documents together.
    /// </summary>
    private async Task<(SetupReleaseOffer Offer, UpdateManifest Manifest)> GetVerifiedOfferAsync(
        SetupAccessGrant grant,
        string installId,
        SetupReleaseIdentity identity,
        CancellationToken cancellationToken)
    {
        // Lowercased so the same string serves the query and the exact comparison in ParseOffer.
        string channel = identity.Channel.ToString().ToLowerInvariant();
        // Product, platform and architecture are fixed, so only the channel and the three identity
        // values vary between requests; the hash is lowercased.
        Dictionary<string, string> query = new()
        {
            ["channel"] = channel,
            ["product_id"] = "lorrinix-desktop",
            ["platform"] = "windows",
            ["architecture"] = "win-x64",
            ["version"] = identity.ProductVersion,
            ["build_version"] = identity.BuildVersion,
            ["package_sha256"] = identity.PackageSha256.ToLowerInvariant()
        };
        // Every key and value goes through EscapeDataString, so a reserved character such as & or
        // = in a value cannot split a query parameter.
        Uri uri = new(_workerBaseUrl, "/api/setup/releases/current?" +
            string.Join("&", query.Select(pair =>
                Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value))));
        using HttpRequestMessage offerRequest = AuthorizedRequest(uri, grant, installId);
        using HttpResponseMessage offerResponse = await SendAsync(offerRequest, cancellationToken).ConfigureAwait(false);
        byte[] offerBytes = await ReadBoundedAsync(offerResponse, MaximumOfferBytes, cancellationToken)
            .ConfigureAwait(false);
        SetupReleaseOffer offer = ParseOffer(offerBytes, identity);
        // The manifest is fetched with the offer's ticket and must arrive at exactly the size the
        // offer declared.
        byte[] manifestBytes = await GetPrivateBytesAsync(
            "/api/setup/releases/manifest", offer.DownloadTicket, offer.Manifest.Size,
            grant, installId, cancellationToken).ConfigureAwait(false);
        // The comparison ignores case, so an uppercase hash in the offer still matches.
        if (!HashEquals(manifestBytes, offer.Manifest.Sha256))
        {
            throw new InvalidDataException("Setup manifest hash does not match the release offer.");
        }
        UpdateManifest manifest = UpdateManifestSerializer.Read(manifestBytes);
        // The context carries the caller's identity and the current UTC time.
        _manifestVerifier.VerifyForSetup(manifest, new SetupManifestVerificationContext(
            "win-x64", identity.Channel, identity.ProductVersion,
            identity.BuildVersion, identity.PackageSize, identity.PackageSha256, DateTimeOffset.UtcNow));
        // Key ids compare ordinally; the sequence must match exactly, not merely be newer.
        if (manifest.ReleaseSequence != offer.ReleaseSequence ||
            !string.Equals(manifest.KeyId, offer.KeyId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Setup manifest identity does not match the release offer.");
        }
        return (offer, manifest);
    }

    private async Task<byte[]> GetPrivateBytesAsync(string endpoint, string ticket, long expectedSize,
        SetupAccessGrant grant, string installId, CancellationToken cancellationToken)
    {
        // 131072 bytes (128 KiB) matches the manifest size bound in ParseOffer. Reading stops at
        // that cap, then the exact length is required: if the offer declares 2048 bytes and 2047
        // arrive, it throws.
        if (expectedSize is <= 0 or > 131072) throw new InvalidDataException("Setup manifest size is invalid.");
        using HttpRequestMessage request = AuthorizedRequest(new Uri(_workerBaseUrl, endpoint), grant, installId, ticket);
        using HttpResponseMessage response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        byte[] bytes = await ReadBoundedAsync(response, 131072, cancellationToken).ConfigureAwait(false);
        if (bytes.Length != expectedSize) throw new InvalidDataException("Setup manifest size changed during download.");
        return bytes;
    }

    /// <summary>
    /// Callers own the returned message and dispose it; both call sites use using.
    /// </summary>
    private HttpRequestMessage AuthorizedRequest(
        Uri uri,
        SetupAccessGrant grant,
        string installId,
        string? ticket = null)
    {
        HttpRequestMessage request = new(HttpMethod.Get, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", grant.SetupGrant);
        request.Headers.Add("X-LorriNix-Install-Id", installId);
        // The offer request is sent without a ticket; only manifest requests carry one.
        if (ticket is not null) request.Headers.Add("X-LorriNix-Setup-Ticket", ticket);
        return request;
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // ResponseHeadersRead returns once headers arrive, leaving the body to be streamed by
        // ReadBoundedAsync instead of buffered by HttpClient.
        HttpResponseMessage response = await _http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode) return response;
        // The response stays open while ApiErrorAsync builds the exception and is disposed before
        // it propagates.
        using (response) throw await ApiErrorAsync(response, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<byte[]> ReadBoundedAsync(
        HttpResponseMessage response,
        int maximum,
        CancellationToken cancellationToken)
    {
        // A declared Content-Length over the cap fails before reading; the loop still counts real
        // bytes, since the header may be missing or inaccurate.
        if (response.Content.Headers.ContentLength is { } length && length > 0 && length > maximum)
            throw new InvalidDataException("Setup response is too large.");
        await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using MemoryStream buffer = new();
        byte[] chunk = new byte[8192];
        while (true)
        {
            int read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            // Exactly maximum bytes is accepted: with maximum 16384, two full 8192-byte chunks
            // pass, and any further byte gives 16385 and throws.
            if (buffer.Length + read > maximum) throw new InvalidDataException("Setup response is too large.");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// A null or malformed expected hash simply compares unequal.
    /// </summary>
    private static bool HashEquals(byte[] bytes, string hash)
        => string.Equals(Convert.ToHexStringLower(SHA256.HashData(bytes)), hash, StringComparison.OrdinalIgnoreCase);

    private static SetupReleaseOffer ParseOffer(byte[] bytes, SetupReleaseIdentity identity)
    {
        SetupReleaseOffer? offer;
        // Malformed JSON is folded into the same rejection as a mismatched field rather than
        // surfacing as JsonException.
        try { offer = JsonSerializer.Deserialize<SetupReleaseOffer>(bytes, JsonOptions); }
        catch (JsonException) { offer = null; }
        // The channel must be exactly the lowercase form, endpoints must be these fixed paths, and
        // package size and hash must equal the caller's identity; manifest content is only checked
        // later, against the hash accepted here.
        if (offer is null || !offer.Ok || offer.SchemaVersion != 1 || offer.Status != "available" ||
            offer.ProductId != "lorrinix-desktop" ||
            offer.Platform != "windows" ||
            offer.Architecture != "win-x64" ||
            offer.Channel != identity.Channel.ToString().ToLowerInvariant() ||
            offer.Version != identity.ProductVersion || offer.BuildVersion != identity.BuildVersion ||
            offer.ReleaseSequence <= 0 || string.IsNullOrWhiteSpace(offer.KeyId) ||
            offer.Manifest?.Endpoint != "/api/setup/releases/manifest" || offer.Manifest.Size is <= 0 or > 131072 ||
            !HashPattern().IsMatch(offer.Manifest.Sha256 ?? string.Empty) ||
            offer.Package?.Endpoint != "/api/setup/releases/package" || offer.Package.Size != identity.PackageSize ||
            !string.Equals(offer.Package.Sha256, identity.PackageSha256, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(offer.DownloadTicket) || offer.DownloadTicket.Length > 8192 ||
            offer.DownloadTicketExpiresIn is <= 0 or > 120)
        {
            throw new InvalidDataException("Setup release offer does not match this installer.");
        }
        return offer;
    }

    /// <summary>
    /// HttpClient disposes its handler, including one passed to the constructor.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// 16 to 256 characters drawn from letters, digits, dot, underscore, tilde and hyphen.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9._~-]{16,256}$", RegexOptions.CultureInvariant)]
    private static partial Regex InstallIdPattern();
    /// <summary>
    /// Starts with a letter or digit; at most 128 characters in total.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]{0,127}$", RegexOptions.CultureInvariant)]
    private static partial Regex BuildPattern();
    [GeneratedRegex("^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex HashPattern();
    /// <summary>
    /// A lowercase identifier starting with a letter, 1 to 64 characters.
    /// </summary>
    [GeneratedRegex("^[a-z][a-z0-9_]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex ErrorPattern();

    /// <summary>
    /// Each property is bound to its snake_case JSON name.
    /// </summary>
    private sealed record SetupReleaseOffer(
        [property: System.Text.Json.Serialization.JsonPropertyName("ok")] bool Ok,
        [property: System.Text.Json.Serialization.JsonPropertyName("schema_version")] int SchemaVersion,
        [property: System.Text.Json.Serialization.JsonPropertyName("status")] string Status,
        [property: System.Text.Json.Serialization.JsonPropertyName("product_id")] string ProductId,
        [property: System.Text.Json.Serialization.JsonPropertyName("platform")] string Platform,
        [property: System.Text.Json.Serialization.JsonPropertyName("architecture")] string Architecture,
        [property: System.Text.Json.Serialization.JsonPropertyName("channel")] string Channel,
        [property: System.Text.Json.Serialization.JsonPropertyName("version")] string Version,
        [property: System.Text.Json.Serialization.JsonPropertyName("build_version")] string BuildVersion,
        [property: System.Text.Json.Serialization.JsonPropertyName("release_sequence")] long ReleaseSequence,
        [property: System.Text.Json.Serialization.JsonPropertyName("key_id")] string KeyId,
        [property: System.Text.Json.Serialization.JsonPropertyName("manifest")] SetupReleaseObject Manifest,
        [property: System.Text.Json.Serialization.JsonPropertyName("package")] SetupReleaseObject Package,
        [property: System.Text.Json.Serialization.JsonPropertyName("download_ticket")] string DownloadTicket,
        [property: System.Text.Json.Serialization.JsonPropertyName("download_ticket_expires_in")]
        int DownloadTicketExpiresIn);

    /// <summary>
    /// Shared shape for the offer's manifest and package entries.
    /// </summary>
    private sealed record SetupReleaseObject(
        [property: System.Text.Json.Serialization.JsonPropertyName("endpoint")] string Endpoint,
        [property: System.Text.Json.Serialization.JsonPropertyName("size")] long Size,
        [property: System.Text.Json.Serialization.JsonPropertyName("sha256")] string Sha256);
}
