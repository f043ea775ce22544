/*
 * Uploads a zipped setup error report to the Worker's support-report endpoint. Size, URL, HTTP and
 * network failures come back as a SetupErrorReportSendResult instead of an exception. SendAsync
 * validates the size and base URL, then PostAsync sends the bytes, optionally with the Setup grant
 * as a bearer token plus the install id header. A 401 on a credentialed attempt triggers one retry
 * without credentials. Redirects are never followed, response bodies are capped at 4096 bytes, and
 * success requires a 201 with ok set and a GUID id.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using LorriNix.Contracts;

namespace LorriNix.Installation;

public sealed class SetupErrorReportClient : IDisposable
{
    public const string InstallIdHeader = "X-LorriNix-Install-Id";
    private readonly HttpClient _http;
    private readonly Uri _workerBaseUrl;
    public static string DefaultWorkerUrl => LorriNixWorkerEndpoint.Url;

    public SetupErrorReportClient(Uri workerBaseUrl, HttpMessageHandler? handler = null)
    {
        ArgumentNullException.ThrowIfNull(workerBaseUrl);
        _workerBaseUrl = workerBaseUrl;
        // The default handler disables redirects so a 3xx is reported rather than followed. The
        // client owns and disposes whichever handler it is given.
        _http = new HttpClient(handler ?? new SocketsHttpHandler { AllowAutoRedirect = false }, true)
        {
            // A timeout surfaces as TaskCanceledException, which PostAsync maps to
            // report_network_unavailable, the same code a caller cancellation gets.
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    public Task<SetupErrorReportSendResult> SendAsync(
        byte[] report,
        CancellationToken cancellationToken = default)
        => SendAsync(report, null, cancellationToken);

    public async Task<SetupErrorReportSendResult> SendAsync(
        byte[] report,
        SetupReportCredentials? credentials,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        // Accepts 1 to SetupErrorReportBuilder.MaximumBytes bytes. An empty or oversized report is
        // rejected before any network call.
        if (report.Length is <= 0 or > SetupErrorReportBuilder.MaximumBytes)
            return new SetupErrorReportSendResult(false, null, "invalid_report_size");
        // The base URL must be absolute, with no user info or fragment. It must use https, or
        // plain http only to a loopback host.
        if (!_workerBaseUrl.IsAbsoluteUri ||
            _workerBaseUrl.UserInfo.Length > 0 ||
            _workerBaseUrl.Fragment.Length > 0 ||
            (_workerBaseUrl.Scheme != Uri.UriSchemeHttps &&
             (_workerBaseUrl.Scheme != Uri.UriSchemeHttp || !_workerBaseUrl.IsLoopback)))
        {
            return new SetupErrorReportSendResult(false, null, "invalid_worker_url");
        }

        var result = await PostAsync(report, credentials, cancellationToken).ConfigureAwait(false);
        // Expired or rejected credentials should not block the report, so a 401 retries once
        // anonymously. Any other failure is returned as is.
        if (credentials is not null && result.StatusCode == HttpStatusCode.Unauthorized)
            result = await PostAsync(report, null, cancellationToken).ConfigureAwait(false);
        return result;
    }

    private async Task<SetupErrorReportSendResult> PostAsync(
        byte[] report,
        SetupReportCredentials? credentials,
        CancellationToken cancellationToken)
    {
        try
        {
            // Because the relative path starts with a slash, any path on the base URL is replaced.
            // Only its scheme, host and port are kept.
            using var request = new HttpRequestMessage(HttpMethod.Post,
                new Uri(_workerBaseUrl, "/api/setup/support-reports"));
            if (credentials is not null)
            {
                request.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", credentials.SetupGrant);
                // TryAddWithoutValidation adds the install id as given, without header parsing.
                request.Headers.TryAddWithoutValidation(InstallIdHeader, credentials.InstallId);
            }
            request.Content = new ByteArrayContent(report);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");

            // ResponseHeadersRead lets the status and declared length be checked before the body
            // is read.
            using var response = await _http.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken)
                .ConfigureAwait(false);

            if ((int)response.StatusCode is >= 300 and < 400)
                return new SetupErrorReportSendResult(
                    false, null, "untrusted_redirect", response.StatusCode);
            // This only catches a declared Content-Length. A body without one is limited by
            // LoadIntoBufferAsync, which throws HttpRequestException past 4096 bytes.
            if (response.Content.Headers.ContentLength is > 4096)
                return new SetupErrorReportSendResult(
                    false, null, "invalid_worker_response", response.StatusCode);

            ReportResponse? parsed;
            try
            {
                await response.Content
                    .LoadIntoBufferAsync(4096, cancellationToken)
                    .ConfigureAwait(false);
                parsed = await response.Content
                    .ReadFromJsonAsync<ReportResponse>(cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception error) when (
                error is HttpRequestException or System.Text.Json.JsonException)
            {
                parsed = null;
                // An unreadable body on a success status is treated as a bad response. On an error
                // status, parsing continues with parsed null so the status decides the code.
                if (response.IsSuccessStatusCode)
                    return new SetupErrorReportSendResult(
                        false, null, "invalid_worker_response", response.StatusCode);
            }

            if (response.StatusCode == HttpStatusCode.Created &&
                parsed?.Ok == true && Guid.TryParse(parsed.Id, out _))
            {
                return new SetupErrorReportSendResult(
                    true,
                    parsed.Id,
                    null,
                    response.StatusCode);
            }

            // An unusable or missing server code falls back to report_service_unavailable for 404
            // and report_not_accepted for anything else.
            var errorCode = SupportReportUploadErrors.SafeCode(parsed?.Error);
            return new SetupErrorReportSendResult(
                false,
                null,
                errorCode ?? (response.StatusCode == HttpStatusCode.NotFound
                    ? "report_service_unavailable"
                    : "report_not_accepted"),
                response.StatusCode);
        }
        catch (Exception error) when (error is HttpRequestException or IOException or TaskCanceledException)
        {
            return new SetupErrorReportSendResult(false, null, "report_network_unavailable", null);
        }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Only these three fields of the Worker's JSON are read.
    /// </summary>
    private sealed record ReportResponse(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("id")] string? Id,
        [property: JsonPropertyName("error")] string? Error);
}
