/*
 * Fetches one release's manifest, file index and package bytes over HTTPS from the endpoints named
 * in an authenticated offer, and checks each download against the offer's hashes and sizes. Every
 * request goes through SendAsync. When a refresh callback was given, SendAsync renews the download
 * ticket before it expires and retries once after a 401. A refresh must describe the same release
 * or the download stops; only tokens and endpoints may change. GetAvailableAsync verifies and
 * caches the manifest, callers pass that manifest to the package methods, and the streams those
 * methods return own and free their HTTP responses.
 */
namespace LorriNix.Installation;

using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Downloads only the update that Worker named for this manifest.  The signed manifest still
/// decides everything after the bytes arrive; no package is fetched from a path chosen by the
/// manifest or by a pointer on its own.
/// </summary>
public sealed class HttpsUpdateSource : IUpdateSource, IUpdateDeltaSource
{
    /// <summary>
    /// Byte limits handed to NetworkUpdateClient.ReadBoundedAsync for the two bodies that are read
    /// fully into memory; the package itself is streamed and has no limit here.
    /// </summary>
    private const int MaxManifestBytes = 131072;
    private const int MaxDeltaBytes = 1048576;
    /// <summary>
    /// Upper bound on how early a ticket is renewed; RenewalTime shrinks it to a quarter of a short
    /// lifetime.
    /// </summary>
    private static readonly TimeSpan TicketMargin = TimeSpan.FromSeconds(60);

    private readonly Uri _baseUri;
    private readonly IUpdateHttpTransport _transport;
    private readonly Func<CancellationToken, Task<UpdateDownloadAuthorization>>? _refresh;
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// _offer, _accessToken and _ticketRenewAt are replaced together by RefreshAsync, so each
    /// request uses the tokens and endpoints from the latest accepted offer.
    /// </summary>
    private NetworkUpdateOffer _offer;
    private string _accessToken;
    private DateTimeOffset _ticketRenewAt;
    /// <summary>
    /// Set only after every manifest check passes, so a failed download leaves nothing cached and
    /// the next call tries again.
    /// </summary>
    private UpdateManifest? _manifest;

    /// <summary>Private construction shape used by the client after verifying its trust roots.</summary>
    internal HttpsUpdateSource(
        Uri baseUri,
        NetworkUpdateOffer offer,
        string accessToken,
        IUpdateHttpTransport transport,
        Func<CancellationToken, Task<UpdateDownloadAuthorization>>? refresh,
        Func<DateTimeOffset> utcNow)
    {
        _baseUri = baseUri;
        _offer = offer;
        _accessToken = accessToken;
        _transport = transport;
        _refresh = refresh;
        _utcNow = utcNow;
        // The renewal deadline is counted from construction time, not from when the offer was
        // issued.
        _ticketRenewAt = RenewalTime(offer);
    }

    /// <inheritdoc />
    public bool DeltaAvailable => _offer.DeltaEndpoint is not null;

    /// <inheritdoc />
    public async Task<UpdateManifest> GetAvailableAsync(CancellationToken cancellationToken = default)
    {
        // Later calls reuse the verified manifest without a network request.
        if (_manifest is not null)
        {
            return _manifest;
        }

        // The manifest endpoint is passed as a selector, not a string, so a retry after a refresh
        // reads the endpoint from the new offer.
        using var response = await SendAsync(offer => offer.ManifestEndpoint, HttpCompletionOption.ResponseContentRead, range: null, cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new UpdateNetworkException(
                "update_manifest_download_failed",
                "The update manifest could not be downloaded.",
                response.StatusCode);
        }

        var bytes = await NetworkUpdateClient.ReadBoundedAsync(response.Content, MaxManifestBytes, cancellationToken).ConfigureAwait(false);
        var hash = SHA256.HashData(bytes);
        // The manifest bytes must hash to the value the offer carried before they are parsed, so
        // the serializer never sees unmatched bytes.
        if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(_offer.ManifestSha256), hash))
        {
            throw new InvalidDataException("Downloaded update manifest SHA-256 does not match the channel pointer.");
        }

        var manifest = UpdateManifestSerializer.Read(bytes);
        // A manifest that names no channel passes. A manifest that names one is refused when the
        // offer is for Auto, or when the name differs from the offer's channel name.
        if (manifest.Channel is not null &&
            (_offer.Channel == UpdateChannel.Auto ||
             !string.Equals(manifest.Channel, NetworkUpdateClient.ChannelName(_offer.Channel), StringComparison.Ordinal)))
        {
            throw new InvalidDataException("Downloaded update manifest is signed for a different channel.");
        }

        // The manifest must describe the same release as the offer: versions, sequence, package
        // size and hash, and key id. Only the package hash is compared without regard to case.
        if (!string.Equals(manifest.ProductVersion, _offer.AvailableVersion, StringComparison.Ordinal) ||
            !string.Equals(manifest.BuildVersion, _offer.BuildVersion, StringComparison.Ordinal) ||
            manifest.ReleaseSequence != _offer.ReleaseSequence ||
            manifest.PackageSize != _offer.PackageSize ||
            !string.Equals(manifest.PackageSha256, _offer.PackageSha256, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(manifest.KeyId, _offer.KeyId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Downloaded update manifest does not match the authenticated channel pointer.");
        }

        // The checked manifest is stored so later calls reuse it.
        _manifest = manifest;
        return manifest;
    }

    /// <inheritdoc />
    public async Task<Stream> OpenPackageAsync(UpdateManifest manifest, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // The response is not wrapped in using, because on success ownership passes to the
        // returned stream; each failure path below disposes it by hand.
        var response = await SendAsync(
            offer => offer.PackageEndpoint,
            HttpCompletionOption.ResponseHeadersRead,
            range: null,
            cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var status = response.StatusCode;
            response.Dispose();
            throw new UpdateNetworkException(
                "update_package_download_failed",
                "The update package could not be downloaded.",
                status);
        }

        // The length is checked only when the server sends Content-Length, e.g. a header of 1000
        // with PackageSize 999 throws.
        if (response.Content.Headers.ContentLength is { } length && length != manifest.PackageSize)
        {
            response.Dispose();
            throw new InvalidDataException("Update package Content-Length does not match the signed manifest.");
        }

        // Disposing the returned stream also disposes the response, which holds the connection
        // open while the body is read.
        return new ResponseOwnedStream(
            await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false),
            response);
    }

    /// <inheritdoc />
    public async Task<byte[]> GetDeltaAsync(CancellationToken cancellationToken = default)
    {
        if (!DeltaAvailable)
        {
            throw new InvalidOperationException("This update has no file index.");
        }

        using var response = await SendAsync(
            offer => offer.DeltaEndpoint,
            HttpCompletionOption.ResponseContentRead,
            range: null,
            cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new UpdateNetworkException(
                "update_delta_download_failed",
                "The update file index could not be downloaded.",
                response.StatusCode);
        }

        var bytes = await NetworkUpdateClient.ReadBoundedAsync(response.Content, MaxDeltaBytes, cancellationToken)
            .ConfigureAwait(false);
        // Both the exact size and the SHA-256 from the offer must match before the file index is
        // returned.
        if (bytes.Length != _offer.DeltaSize ||
            !CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(_offer.DeltaSha256),
                SHA256.HashData(bytes)))
        {
            throw new InvalidDataException("Downloaded update file index does not match the channel pointer.");
        }

        return bytes;
    }

    /// <inheritdoc />
    public async Task<Stream> OpenPackageRangeAsync(
        UpdateManifest manifest,
        long offset,
        long length,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Writing the bound as PackageSize - length keeps offset + length from overflowing.
        // Example: PackageSize 1000, offset 900, length 100 gives 900 > 900, false, so the range
        // is accepted.
        if (offset < 0 || length <= 0 || offset > manifest.PackageSize - length)
        {
            throw new ArgumentOutOfRangeException(nameof(length), "The byte range is outside the update package.");
        }

        // HTTP byte ranges are inclusive, so offset 900 and length 100 request bytes=900-999.
        var last = offset + length - 1;
        var response = await SendAsync(
            offer => offer.PackageEndpoint,
            HttpCompletionOption.ResponseHeadersRead,
            $"bytes={offset}-{last}",
            cancellationToken).ConfigureAwait(false);
        var contentRange = response.Content.Headers.ContentRange;
        // Only a 206 whose Content-Range repeats exactly the requested bytes and the full package
        // size is accepted. A 200 carrying the whole package is refused, as is any other range.
        if (response.StatusCode != HttpStatusCode.PartialContent ||
            contentRange is null ||
            !string.Equals(contentRange.Unit, "bytes", StringComparison.OrdinalIgnoreCase) ||
            contentRange.From != offset ||
            contentRange.To != last ||
            contentRange.Length != manifest.PackageSize ||
            (response.Content.Headers.ContentLength is { } receivedLength && receivedLength != length))
        {
            var status = response.StatusCode;
            response.Dispose();
            throw new UpdateNetworkException(
                "update_range_download_failed",
                "Part of the update package could not be downloaded.",
                status);
        }

        // The range stream is wrapped with the requested length, and it still owns the response.
        return new ExactLengthReadStream(new ResponseOwnedStream(
            await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false),
            response), length);
    }

    private async Task<HttpResponseMessage> SendAsync(
        Func<NetworkUpdateOffer, string?> endpoint,
        HttpCompletionOption option,
        string? range,
        CancellationToken cancellationToken)
    {
        // Renewal runs only when a refresh callback exists and the deadline has passed; without a
        // callback the first tokens are used for every request.
        if (_refresh is not null && _utcNow() >= _ticketRenewAt)
        {
            await RefreshAsync(cancellationToken).ConfigureAwait(false);
        }

        var response = await SendOnceAsync(endpoint(_offer), option, range, cancellationToken).ConfigureAwait(false);
        // Any status other than 401, success or failure, goes back to the caller, who checks it.
        if (_refresh is null || response.StatusCode != HttpStatusCode.Unauthorized)
        {
            return response;
        }

        // The 401 response is released before the refresh, and only one retry follows, so a second
        // 401 is returned to the caller.
        response.Dispose();
        await RefreshAsync(cancellationToken).ConfigureAwait(false);
        return await SendOnceAsync(endpoint(_offer), option, range, cancellationToken).ConfigureAwait(false);
    }

    private Task<HttpResponseMessage> SendOnceAsync(
        string? endpoint,
        HttpCompletionOption option,
        string? range,
        CancellationToken cancellationToken)
    {
        if (endpoint is null)
        {
            throw new InvalidOperationException("The update service named no endpoint for this download.");
        }

        // The endpoint is resolved against the base URI, so it may be a relative path. The result
        // is checked by ValidateNetworkUri before any request is sent.
        var uri = new Uri(_baseUri, endpoint);
        SecureUpdateHttpTransport.ValidateNetworkUri(uri);
        return _transport.SendAsync(
            HttpMethod.Get,
            uri,
            NetworkUpdateClient.DownloadHeaders(_accessToken, _offer.DownloadToken!, range),
            option,
            cancellationToken);
    }

    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        var refreshed = await _refresh!(cancellationToken).ConfigureAwait(false);
        var offer = refreshed.Offer;
        // The refreshed offer must still be available and match the current one in every release
        // and hash field, and it must carry non-blank tokens. Endpoints are not compared, so they
        // may move.
        if (offer.Status != NetworkUpdateStatus.Available ||
            offer.Channel != _offer.Channel ||
            offer.AvailableVersion != _offer.AvailableVersion ||
            offer.BuildVersion != _offer.BuildVersion ||
            offer.ReleaseSequence != _offer.ReleaseSequence ||
            offer.PackageSize != _offer.PackageSize ||
            offer.PackageSha256 != _offer.PackageSha256 ||
            offer.ManifestSha256 != _offer.ManifestSha256 ||
            offer.KeyId != _offer.KeyId ||
            offer.DeltaSha256 != _offer.DeltaSha256 ||
            offer.DeltaSize != _offer.DeltaSize ||
            string.IsNullOrWhiteSpace(offer.DownloadToken) ||
            string.IsNullOrWhiteSpace(refreshed.AccessToken))
        {
            throw new UpdateNetworkException("update_release_changed", "The offered update changed during the download.");
        }

        // All three fields change only after every check above passes, so a refused refresh leaves
        // the old offer, token and deadline in place.
        _offer = offer;
        _accessToken = refreshed.AccessToken;
        _ticketRenewAt = RenewalTime(offer);
    }

    private DateTimeOffset RenewalTime(NetworkUpdateOffer offer)
    {
        // A negative lifetime is treated as zero, which places the deadline at now, so the next
        // request refreshes first.
        var ttl = TimeSpan.FromSeconds(Math.Max(offer.DownloadTokenExpiresIn, 0));
        // Example: 600 s gives a margin of min(60, 150) = 60 s, so renewal is due at now + 540 s;
        // 100 s gives min(60, 25) = 25 s, so it is due at now + 75 s.
        return _utcNow() + ttl - TimeSpan.FromTicks(Math.Min(TicketMargin.Ticks, ttl.Ticks / 4));
    }

    /// <summary>
    /// A read-only pass-through stream that keeps its HttpResponseMessage alive until the stream is
    /// disposed; writes and SetLength throw.
    /// </summary>
    private sealed class ResponseOwnedStream(Stream inner, HttpResponseMessage response) : Stream
    {
        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => inner.Position = value; }

        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
            => inner.ReadAsync(buffer, cancellationToken);

        /// <summary>
        /// The inner stream is disposed before the response it was read from.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
                response.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The async path frees the same two objects as Dispose(true) and also suppresses
        /// finalization.
        /// </summary>
        public override async ValueTask DisposeAsync()
        {
            await inner.DisposeAsync().ConfigureAwait(false);
            response.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
