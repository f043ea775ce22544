/*
 * Talks to a setup authorization service over HTTP to turn an installation's sign-in into
 * short-lived setup grants and desktop sessions. Callers either build a browser authorization URI
 * and then exchange the returned code with its PKCE verifier, or sign in with an access key, and
 * both paths post JSON through PostGrantAsync. A grant can then be traded for a desktop session
 * through PostDesktopSessionAsync. A stored refresh token later restores both a session and a
 * fresh grant, in that order. Every request goes to one fixed origin, every response body is
 * capped in size, error replies become SetupAccessException with a mapped message, and malformed
 * bodies raise InvalidDataException.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace LorriNix.Installation;

/// <summary>
/// Session returned by the desktop endpoints, with snake_case wire names on each property;
/// PostDesktopSessionAsync rejects one whose tokens are blank or whose account or entitlement is
/// missing.
/// </summary>
public sealed record SetupDesktopSession(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("account")] SetupAccessAccount Account,
    [property: JsonPropertyName("entitlement")] SetupDesktopEntitlement Entitlement);

/// <summary>
/// Entitlement part of a desktop session. Lease is null when the field is absent, and each of the
/// two second counts must be at least 60 or the whole session is rejected.
/// </summary>
public sealed record SetupDesktopEntitlement(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("access_active")] bool AccessActive,
    [property: JsonPropertyName("premium")] bool Premium,
    [property: JsonPropertyName("valid_until")] DateTimeOffset? ValidUntil,
    [property: JsonPropertyName("offline_grace_seconds")] int OfflineGraceSeconds,
    [property: JsonPropertyName("lease_refresh_seconds")] int LeaseRefreshSeconds,
    [property: JsonPropertyName("lease")] string? Lease = null);

/// <summary>
/// Carries StatusCode and Code when the service answered with an error status, and leaves both null
/// when the client itself rejects the account a reply names.
/// </summary>
public sealed class SetupAccessException : Exception
{
    public HttpStatusCode? StatusCode { get; }
    public string? Code { get; }

    public SetupDownloadTransfer? Transfer { get; }
    public int Attempts { get; internal set; }
    public bool NothingReceived { get; internal set; }
    public SetupUpdateOffer? SetupUpdate { get; init; }

    public SetupAccessException(string message) : base(message) { }

    /// <summary>
    /// Used for non-success replies; code is null when the error body held no usable code.
    /// </summary>
    public SetupAccessException(string message, HttpStatusCode? statusCode, string? code) : base(message) =>
        (StatusCode, Code) = (statusCode, code);

    /// <summary>
    /// Wraps an inner failure together with a required code and an optional transfer.
    /// </summary>
    public SetupAccessException(string? message, string code, Exception innerException, SetupDownloadTransfer? transfer = null)
        : base(message, innerException) => (Code, Transfer) = (code, transfer);
}

public sealed partial class SetupAccessClient : IDisposable
{
    /// <summary>
    /// Caps every response body at 16,384 bytes; a larger body raises InvalidDataException once it
    /// has been read.
    /// </summary>
    private const int MaximumResponseBytes = 16 * 1024;
    /// <summary>
    /// Web defaults match JSON names case-insensitively, and the anonymous request bodies already
    /// use snake_case member names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly Uri _baseUri;

    public SetupAccessClient(Uri workerBaseUrl, HttpMessageHandler? handler = null)
    {
        ArgumentNullException.ThrowIfNull(workerBaseUrl);
        // Accepts absolute HTTPS URIs, or plain HTTP only when the host is loopback, and rejects
        // embedded user info and fragments; plain HTTP to a non-loopback host throws.
        if (!workerBaseUrl.IsAbsoluteUri ||
            workerBaseUrl.UserInfo.Length > 0 ||
            workerBaseUrl.Fragment.Length > 0 ||
            (workerBaseUrl.Scheme != Uri.UriSchemeHttps &&
             (workerBaseUrl.Scheme != Uri.UriSchemeHttp ||
              !workerBaseUrl.IsLoopback)))
        {
            throw new ArgumentException(
                "Setup authorization requires HTTPS or loopback HTTP.",
                nameof(workerBaseUrl));
        }

        // Keeps only scheme, host and port, so any path or query in the given URI is dropped and
        // each rooted /api path below resolves against this origin.
        _baseUri = new Uri(workerBaseUrl.GetLeftPart(UriPartial.Authority));
        // A supplied handler is used as given, redirect setting included; the default handler
        // turns redirects off, so a 3xx reply reaches the status check as a failure.
        if (handler is null)
        {
            handler = new SocketsHttpHandler { AllowAutoRedirect = false };
        }
        // The client owns the handler, so Dispose releases a caller-supplied one too.
        _http = new HttpClient(handler, disposeHandler: true)
        {
            Timeout = TimeSpan.FromSeconds(30),
        };
    }

    /// <summary>
    /// Builds the browser start URI without contacting the service; the caller keeps the verifier
    /// behind codeChallenge for ExchangePatreonCodeAsync.
    /// </summary>
    public Uri CreatePatreonAuthorizationUri(
        string installId,
        string clientState,
        string codeChallenge,
        int callbackPort)
    {
        ValidateFlowIdentity(installId, clientState);
        // The challenge must be exactly 43 base64url characters, the length of an unpadded encoded
        // SHA-256 digest.
        if (!ChallengePattern().IsMatch(codeChallenge))
            throw new ArgumentException("Invalid PKCE challenge.", nameof(codeChallenge));
        // Port window: 1023 throws, while 1024 and 65535 pass.
        if (callbackPort is < 1024 or > 65535) throw new ArgumentOutOfRangeException(nameof(callbackPort));

        // String values are escaped; the port is an int and needs no escaping.
        var builder = new UriBuilder(new Uri(_baseUri, "/api/setup/auth/start"))
        {
            Query =
                $"install_id={Uri.EscapeDataString(installId)}" +
                $"&client_state={Uri.EscapeDataString(clientState)}" +
                $"&code_challenge={Uri.EscapeDataString(codeChallenge)}" +
                $"&callback_port={callbackPort}",
        };
        return builder.Uri;
    }

    public Task<SetupAccessGrant> ExchangePatreonCodeAsync(
        string installId,
        string clientState,
        string code,
        string codeVerifier,
        CancellationToken cancellationToken = default)
    {
        ValidateFlowIdentity(installId, clientState);
        // The code may be up to 1024 characters; the verifier must be 43 to 128 unreserved
        // characters.
        if (string.IsNullOrWhiteSpace(code) || code.Length > 1024 ||
            !VerifierPattern().IsMatch(codeVerifier))
        {
            throw new ArgumentException("Invalid OAuth exchange.");
        }

        return PostGrantAsync(
            "/api/setup/auth/exchange",
            new { install_id = installId, client_state = clientState, code, code_verifier = codeVerifier },
            cancellationToken);
    }

    public Task<SetupAccessGrant> SignInWithAccessKeyAsync(
        string installId,
        string accessCode,
        CancellationToken cancellationToken = default)
    {
        // Same check as ValidateInstallId, done inline; no client state is involved on this path.
        if (!InstallIdPattern().IsMatch(installId))
            throw new ArgumentException("Invalid installation identifier.", nameof(installId));
        // Length window: a 15-character key throws, while 16 to 128 characters pass.
        if (string.IsNullOrWhiteSpace(accessCode) || accessCode.Length is < 16 or > 128)
            throw new ArgumentException("Invalid access key.", nameof(accessCode));

        return PostGrantAsync(
            "/api/setup/auth/manual",
            new { install_id = installId, access_code = accessCode },
            cancellationToken);
    }

    public async Task<(SetupAccessGrant Grant, SetupDesktopSession Session)>
        RestoreSessionAsync(
            string installId,
            string refreshToken,
            CancellationToken cancellationToken = default)
    {
        ValidateInstallId(installId);
        if (string.IsNullOrWhiteSpace(refreshToken) || refreshToken.Length > 2048)
            throw new ArgumentException("Invalid refresh token.", nameof(refreshToken));

        SetupDesktopSession session;
        // The refresh call sends no bearer, and the access token it returns becomes the bearer of
        // the grant request, so these two calls must run in this order.
        session = await PostDesktopSessionAsync(
            "/api/desktop/session/refresh",
            new { install_id = installId, refresh_token = refreshToken },
            bearerToken: null,
            cancellationToken).ConfigureAwait(false);

        // Passing installId makes PostGrantAsync reject a grant whose account names another
        // installation.
        var grant = await PostGrantAsync(
            "/api/setup/auth/session",
            new { install_id = installId },
            cancellationToken,
            session.AccessToken,
            installId).ConfigureAwait(false);
        return (grant, session);
    }

    public Task<SetupDesktopSession> CreateDesktopSessionAsync(
        string installId,
        SetupAccessGrant grant,
        CancellationToken cancellationToken = default)
    {
        ValidateInstallId(installId);
        ArgumentNullException.ThrowIfNull(grant);
        // The setup grant string is sent as the bearer token that obtains the session.
        if (string.IsNullOrWhiteSpace(grant.SetupGrant))
            throw new ArgumentException("Invalid Setup grant.", nameof(grant));

        return PostDesktopSessionAsync(
            "/api/setup/auth/desktop",
            new { install_id = installId },
            grant.SetupGrant,
            cancellationToken,
            installId);
    }

    /// <summary>
    /// Sends one JSON POST, with or without a bearer, and validates the grant reply; shared by the
    /// exchange, access-key and restore paths.
    /// </summary>
    private async Task<SetupAccessGrant> PostGrantAsync(
        string path,
        object body,
        CancellationToken cancellationToken,
        string? bearerToken = null,
        string? installId = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUri, path));
        // TryAddWithoutValidation adds the header without parsing the token's format.
        if (!string.IsNullOrWhiteSpace(bearerToken))
            request.Headers.TryAddWithoutValidation(
                "Authorization",
                "Bearer " + bearerToken);
        request.Content = JsonContent.Create(body, options: JsonOptions);

        // Only headers are awaited here; the full body is read on the next step so its size can be
        // checked before any status or JSON handling.
        using var response = await _http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        var data = await response.Content.ReadAsByteArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        // A 20,000-byte body, for example, throws here before its status is looked at.
        if (data.Length > MaximumResponseBytes)
            throw new InvalidDataException("Setup access response exceeded its size limit.");
        if (!response.IsSuccessStatusCode)
        {
            // Known codes get a user-facing message; any other code, or null, falls back to the
            // numeric status, as in "Access check failed (403)."
            var code = TryErrorCode(data);
            var message = code switch
            {
                "setup_patreon_no_membership" =>
                    "Patreon account not found. Confirm your email and apply your access key.",
                "setup_patreon_membership_ended" =>
                    "No active Patreon membership was found.",
                "setup_desktop_session_required" =>
                    "Please log in again to continue using Lorrinix.",
                "setup_desktop_device_not_registered" =>
                    "This computer is not registered. Please log in again.",
                _ => $"Access check failed ({(int)response.StatusCode})."
            };
            throw new SetupAccessException(message, response.StatusCode, code);
        }

        SetupAccessGrant? grant;
        try
        {
            // Malformed JSON is rewrapped, so callers see InvalidDataException both for bad JSON
            // and for failed field checks.
            grant = await response.Content.ReadFromJsonAsync<SetupAccessGrant>(
                JsonOptions,
                cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Invalid setup access response.", exception);
        }
        // A grant needs a non-blank SetupGrant and an ExpiresIn from 1 to 900 seconds; 0 or 901 is
        // rejected.
        if (grant is null || string.IsNullOrWhiteSpace(grant.SetupGrant) ||
            grant.ExpiresIn is < 1 or > 900)
            throw new InvalidDataException("Invalid setup access response.");
        // Runs only when installId is passed, which here is from RestoreSessionAsync; a null
        // Account fails the comparison.
        if (installId is not null &&
            !string.Equals(
                grant.Account?.InstallId,
                installId,
                StringComparison.Ordinal))
        {
            throw new SetupAccessException(
                "Access grant returned an unexpected account.");
        }
        return grant;
    }

    /// <summary>
    /// Same request, size and error handling as PostGrantAsync, but parses a desktop session and
    /// checks its tokens and entitlement timing.
    /// </summary>
    private async Task<SetupDesktopSession> PostDesktopSessionAsync(
        string path,
        object body,
        string? bearerToken,
        CancellationToken cancellationToken,
        string? installId = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUri, path));
        if (!string.IsNullOrWhiteSpace(bearerToken))
            request.Headers.TryAddWithoutValidation(
                "Authorization",
                "Bearer " + bearerToken);
        request.Content = JsonContent.Create(body, options: JsonOptions);

        using var response = await _http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        var data = await response.Content.ReadAsByteArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        if (data.Length > MaximumResponseBytes)
            throw new InvalidDataException("Desktop session response exceeded its size limit.");
        if (!response.IsSuccessStatusCode)
        {
            var code = TryErrorCode(data);
            var message = code switch
            {
                "setup_patreon_no_membership" =>
                    "Patreon account not found. Confirm your email and apply your access key.",
                "setup_patreon_membership_ended" =>
                    "No active Patreon membership was found.",
                "setup_desktop_session_required" =>
                    "Please log in again to continue using Lorrinix.",
                "setup_desktop_device_not_registered" =>
                    "This computer is not registered. Please log in again.",
                _ => $"Access check failed ({(int)response.StatusCode})."
            };
            throw new SetupAccessException(message, response.StatusCode, code);
        }

        SetupDesktopSession? session;
        try
        {
            session = await response.Content.ReadFromJsonAsync<SetupDesktopSession>(
                JsonOptions,
                cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Invalid setup access response.", exception);
        }
        // Timing values under 60 seconds are refused; a LeaseRefreshSeconds of 30, for example,
        // throws.
        if (session is null || string.IsNullOrWhiteSpace(session.AccessToken) ||
            string.IsNullOrWhiteSpace(session.RefreshToken) ||
            session.Account is null ||
            session.Entitlement is null ||
            session.Entitlement.OfflineGraceSeconds < 60 ||
            session.Entitlement.LeaseRefreshSeconds < 60)
        {
            throw new InvalidDataException("Invalid setup access response.");
        }
        // CreateDesktopSessionAsync passes installId and so gets this comparison; the refresh call
        // in RestoreSessionAsync passes none.
        if (installId is not null &&
            !string.Equals(
                session.Account.InstallId,
                installId,
                StringComparison.Ordinal))
        {
            throw new SetupAccessException(
                "Desktop session returned an unexpected account.");
        }
        return session;
    }

    private static void ValidateInstallId(string installId)
    {
        if (!InstallIdPattern().IsMatch(installId))
            throw new ArgumentException("Invalid installation identifier.", nameof(installId));
    }

    /// <summary>
    /// Pulls a machine-readable code from an error body, and returns null when the body is not
    /// JSON, has no string "error", or holds a code that fails ErrorPattern.
    /// </summary>
    private static string? TryErrorCode(byte[] data)
    {
        try
        {
            using var document = JsonDocument.Parse(data);
            if (document.RootElement.TryGetProperty("error", out var value) &&
                value.ValueKind == JsonValueKind.String)
            {
                var code = value.GetString();
                // The paid-membership error is narrowed by its string "reason" into one of the two
                // specific membership codes; an unknown reason leaves the generic code to the
                // pattern check below.
                if (code == "setup_active_paid_membership_required" &&
                    document.RootElement.TryGetProperty("reason", out var reason) &&
                    reason.ValueKind == JsonValueKind.String)
                {
                    var mapped = reason.GetString() switch
                    {
                        "patreon_no_membership" => "setup_patreon_no_membership",
                        "patreon_entitlement_inactive" => "setup_patreon_membership_ended",
                        _ => null,
                    };
                    if (mapped is not null) return mapped;
                }
                // "Bad-Code", for example, has an uppercase letter and a hyphen, fails the pattern
                // and yields null.
                return code is not null && ErrorPattern().IsMatch(code) ? code : null;
            }
        }
        catch (JsonException)
        {
            // Status text is sufficient when the error body is invalid.
        }
        return null;
    }

    /// <summary>
    /// Shared by both browser-flow methods; the install id and the client state are each checked
    /// against their own length window.
    /// </summary>
    private static void ValidateFlowIdentity(string installId, string clientState)
    {
        if (!InstallIdPattern().IsMatch(installId))
            throw new ArgumentException("Invalid installation identifier.", nameof(installId));
        if (!ClientStatePattern().IsMatch(clientState))
            throw new ArgumentException("Invalid OAuth client state.", nameof(clientState));
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Install ids are 16 to 256 URI-unreserved characters.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9._~-]{16,256}$", RegexOptions.CultureInvariant)]
    private static partial Regex InstallIdPattern();
    /// <summary>
    /// Client state is 16 to 128 URI-unreserved characters.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9._~-]{16,128}$", RegexOptions.CultureInvariant)]
    private static partial Regex ClientStatePattern();
    [GeneratedRegex("^[A-Za-z0-9_-]{43}$", RegexOptions.CultureInvariant)]
    private static partial Regex ChallengePattern();
    [GeneratedRegex("^[A-Za-z0-9._~-]{43,128}$", RegexOptions.CultureInvariant)]
    private static partial Regex VerifierPattern();
    /// <summary>
    /// Error codes start with a lowercase letter followed by up to 63 lowercase letters, digits or
    /// underscores, 64 characters at most.
    /// </summary>
    [GeneratedRegex("^[a-z][a-z0-9_]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex ErrorPattern();
}
