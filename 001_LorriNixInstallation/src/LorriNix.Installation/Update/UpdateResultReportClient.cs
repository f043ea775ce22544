/*
 * Posts one update result report as JSON to a fixed path on the Worker host and turns the reply
 * into an accepted or rejected outcome. The constructor pins the endpoint to the base URL's
 * scheme, host and port. It builds an HttpClient that follows no redirects and keeps no cookies.
 * On rejection, ErrorCodeAsync reads a small JSON body and keeps its error string only in a
 * tightly limited form, so callers get a short code or null.
 */
namespace LorriNix.Installation;

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Classifies a completed result-report request.</summary>
public sealed record UpdateResultSendOutcome(
    UpdateResultSendStatus Status,
    string? Code,
    HttpStatusCode? StatusCode = null);

/// <summary>
/// Sends an authenticated result report to the Worker's fixed result endpoint.
/// </summary>
public sealed class UpdateResultReportClient : IDisposable
{
    /// <summary>Fixed result-report endpoint.</summary>
    public const string EndpointPath = "/api/v1/updates/result";
    /// <summary>
    /// Caps how much of an error body is read when looking for an error code.
    /// </summary>
    private const int MaximumResponseBytes = 4096;
    private readonly HttpClient _http;
    private readonly Uri _endpoint;

    /// <summary>Create a client; private absolute HTTP is only valid for a loopback test server.</summary>
    public UpdateResultReportClient(
        Uri workerBaseUrl,
        HttpMessageHandler? handler = null,
        TimeSpan? timeout = null)
    {
        SecureUpdateHttpTransport.ValidateNetworkUri(workerBaseUrl);
        _endpoint = new Uri(new Uri(workerBaseUrl.GetLeftPart(UriPartial.Authority)), EndpointPath);
        // The client disposes the handler, including a caller-supplied one.
        _http = new HttpClient(handler ?? new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
        }, disposeHandler: true)
        {
            // Defaults to 15 seconds when no timeout is given.
            Timeout = timeout ?? TimeSpan.FromSeconds(15),
        };
    }

    /// <summary>Send one report with the account access token; retry policy belongs to the caller.</summary>
    public async Task<UpdateResultSendOutcome> SendAsync(
        string accessToken,
        UpdateResultReport report,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint);
        NetworkUpdateClient.ApplyRequestHeaders(request, accessToken);
        request.Content = new StringContent(
            JsonSerializer.Serialize(
                report,
                SetupJsonContext.Default.UpdateResultReport),
            Encoding.UTF8,
            "application/json");
        // Transport failures and timeouts from this call are not caught here and reach the caller.
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Only 2xx statuses count as accepted; every other completed response is rejected.
        if (response.IsSuccessStatusCode &&
            (int)response.StatusCode is >= 200 and < 300)
        {
            return new UpdateResultSendOutcome(UpdateResultSendStatus.Accepted, null, response.StatusCode);
        }

        return new UpdateResultSendOutcome(
            UpdateResultSendStatus.Rejected,
            await ErrorCodeAsync(response, cancellationToken).ConfigureAwait(false),
            response.StatusCode);
    }

    private static async Task<string?> ErrorCodeAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            // A declared length over the cap skips reading entirely.
            if (response.Content.Headers.ContentLength is > MaximumResponseBytes)
            {
                return null;
            }

            // Buffering is capped at the same 4096 bytes. An oversized body without Content-Length
            // fails here, and that failure ends in the catch below.
            await response.Content.LoadIntoBufferAsync(MaximumResponseBytes, cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            // The root must be an object whose "error" is a string of 1 to 64 lowercase ASCII
            // letters, digits or underscores, so "token_expired" is kept and "Token-Expired" gives
            // null.
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("error", out var code) &&
                   code.ValueKind == JsonValueKind.String &&
                   code.GetString() is { Length: > 0 and <= 64 } value &&
                   value.All(static c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_')
                ? value
                : null;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or JsonException or InvalidOperationException)
        {
            // A body that is unreadable, too large or not JSON yields no code and does not change
            // the rejected outcome.
            return null;
        }
    }

    /// <summary>Release owned HTTP resources.</summary>
    public void Dispose() => _http.Dispose();
}
