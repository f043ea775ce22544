using System.Net;
using System.Text.Json.Serialization;

namespace LorriNix.Installation;

/// <summary>
/// Code is a snake_case identifier such as "update_release_changed". StatusCode is null when no
/// HTTP response applies.
/// </summary>
public sealed class UpdateNetworkException(string code, string message, HttpStatusCode? statusCode = null, Exception? innerException = null)
    : Exception(message, innerException)
{
    public string Code { get; } = code;
    public HttpStatusCode? StatusCode { get; } = statusCode;
}

/// <summary>A renewed offer and the access token to fetch it with.</summary>
public sealed record UpdateDownloadAuthorization(NetworkUpdateOffer Offer, string AccessToken);

public sealed record UpdateDownloadSummary(
    bool PreparedEarlier,
    bool UsedDelta,
    long DownloadedBytes,
    long PackageBytes,
    int DownloadedFiles,
    int ReusedFiles,
    string? DeltaSkippedReason = null);

/// <summary>HTTPS to the Worker (HTTP only on loopback), no redirects, no cookies.</summary>
public sealed class SecureUpdateHttpTransport : IUpdateHttpTransport
{
    private readonly HttpClient _http = new(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false })
    {
        Timeout = TimeSpan.FromMinutes(10),
    };

    public static void ValidateNetworkUri(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // Rejects relative URIs, user info and fragments, and allows plain HTTP only for loopback
        // hosts. && binds tighter than ||, which gives the intended grouping.
        if (!uri.IsAbsoluteUri || uri.UserInfo.Length > 0 || uri.Fragment.Length > 0 ||
            uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            throw new ArgumentException("Updates require HTTPS, or HTTP on loopback.", nameof(uri));
    }

    public Task<HttpResponseMessage> SendAsync(HttpMethod method, Uri uri, IReadOnlyDictionary<string, string> headers,
        HttpCompletionOption completionOption, CancellationToken cancellationToken)
    {
        ValidateNetworkUri(uri);
        var request = new HttpRequestMessage(method, uri);
        // Values are added unvalidated. A name the request headers refuse is skipped without
        // error.
        foreach (var (name, value) in headers) request.Headers.TryAddWithoutValidation(name, value);
        return _http.SendAsync(request, completionOption, cancellationToken);
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>Reads exactly <paramref name="length"/> bytes: fewer is an interrupted download, more is cut off.</summary>
public sealed class ExactLengthReadStream(Stream inner, long length) : Stream
{
    private long _remaining = length;

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length { get; } = length;
    public override long Position { get => Length - _remaining; set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        // Once length bytes have been read, this returns 0 without touching the inner stream,
        // leaving any extra bytes unread.
        if (_remaining == 0 || buffer.Length == 0) return 0;
        var read = inner.Read(buffer[..(int)Math.Min(buffer.Length, _remaining)]);
        return Count(read);
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (_remaining == 0 || buffer.Length == 0) return 0;
        var read = await inner.ReadAsync(buffer[..(int)Math.Min(buffer.Length, _remaining)], cancellationToken).ConfigureAwait(false);
        return Count(read);
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    private int Count(int read)
    {
        // A zero-byte read before the expected length is reached is treated as an interrupted
        // download, not as end of stream.
        if (read == 0) throw new EndOfStreamException("The download ended before its expected length.");
        _remaining -= read;
        return read;
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        // The inner stream is disposed along with this one.
        if (disposing) inner.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>The update result report in the snake_case form of <see cref="UpdateResultReportFormat"/>.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(UpdateResultReport))]
public sealed partial class SetupJsonContext : JsonSerializerContext;
