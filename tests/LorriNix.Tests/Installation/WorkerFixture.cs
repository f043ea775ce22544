/*
 * Provides fakes for the update and access client tests. An HTTP handler answers from routes the
 * test registers and records every request with its body. Helpers build the Worker's JSON payloads
 * and the matching parsed grant, and a stream feeds a body that breaks or stalls partway. The same
 * handler works both as an HttpMessageHandler under HttpClient and as the IUpdateHttpTransport, so
 * either path ends in the same routing and logging.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using LorriNix.Installation;

namespace LorriNix.Tests.Installation;

/// <summary>Answers as the LorriNix Worker would, from routes the test sets; records every request it saw.</summary>
public sealed class WorkerHandler : HttpMessageHandler, IUpdateHttpTransport
{
    /// <summary>
    /// Routes are keyed by the absolute path of the request URI, compared ordinally. The query
    /// string plays no part in choosing a route.
    /// </summary>
    public Dictionary<string, Func<HttpRequestMessage, HttpResponseMessage>> Routes { get; } = new(StringComparer.Ordinal);
    public List<(HttpRequestMessage Request, string Body)> Seen { get; } = [];
    public static readonly Uri BaseUri = new("https://worker.test");

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Reads the body before routing so the log keeps its text even if the content is later
        // consumed or disposed. No content is recorded as "".
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        Seen.Add((request, body));
        // A path with no route gets a 404 whose JSON body has error "not_found".
        return Routes.TryGetValue(request.RequestUri!.AbsolutePath, out var route) ? route(request) : Json(HttpStatusCode.NotFound, new { error = "not_found" });
    }

    public Task<HttpResponseMessage> SendAsync(HttpMethod method, Uri uri, IReadOnlyDictionary<string, string> headers, HttpCompletionOption completionOption, CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(method, uri);
        // TryAddWithoutValidation accepts header values that typed header parsing would reject or
        // reformat.
        foreach (var (name, value) in headers) request.Headers.TryAddWithoutValidation(name, value);
        return SendAsync(request, cancellationToken);
    }

    public static HttpResponseMessage Json(HttpStatusCode status, object body) => new(status) { Content = JsonContent.Create(body) };

    public static HttpResponseMessage Bytes(byte[] bytes) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) };

    /// <summary>
    /// Uses snake_case fields as sent on the wire. Each call gets a new random setup_grant, so
    /// grants from separate calls differ. install_id stays null unless given.
    /// </summary>
    public static object Grant(string? installId = null, int expiresIn = 600) => new
    {
        ok = true, schema_version = 1, token_type = "Bearer", setup_grant = "grant-" + Guid.NewGuid().ToString("N"), expires_in = expiresIn,
        account = new { install_id = installId, display_name = "Racer", source = "patreon" }
    };

    public static object Session(string installId) => new
    {
        access_token = "access", refresh_token = "refresh-2", account = new { install_id = installId, display_name = "Racer", source = "access_key" },
        entitlement = new { state = "active", access_active = true, premium = true, valid_until = (DateTimeOffset?)null, offline_grace_seconds = 86400, lease_refresh_seconds = 1200 }
    };

    /// <summary>
    /// The already-parsed form of a grant, using the fixed token "grant-test" and the InstallId
    /// constant below.
    /// </summary>
    public static SetupAccessGrant ParsedGrant(int expiresIn = 600) =>
        new(true, 1, "Bearer", "grant-test", expiresIn, new SetupAccessAccount(InstallId, "Racer"));

    public const string InstallId = "install-0123456789abcdef";
}

/// <summary>A response body that sends some bytes, then stalls or breaks.</summary>
public sealed class FailingStream(byte[] start, bool stall) : Stream
{
    private int _position;
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => _position; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    /// <summary>
    /// Synchronous reads throw, so only the async path can read the body.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    /// <summary>
    /// Serves the start bytes in chunks no larger than the caller's buffer, then fails. For
    /// example, 10 bytes read through a 4-byte buffer return 4, 4 and 2.
    /// </summary>
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (_position < start.Length)
        {
            var count = Math.Min(buffer.Length, start.Length - _position);
            start.AsMemory(_position, count).CopyTo(buffer);
            _position += count;
            return count;
        }
        // After the prefix, a breaking stream throws IOException at once. A stalling stream waits
        // until the token is cancelled, and the wait then throws instead of returning.
        if (!stall) throw new IOException("The connection was reset.");
        await Task.Delay(Timeout.Infinite, cancellationToken);
        return 0;
    }
}
