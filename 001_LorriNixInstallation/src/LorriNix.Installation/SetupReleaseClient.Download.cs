/*
 * Downloads a release file for Setup and checks it, and turns a release-service refusal into an
 * exception. DownloadVerifiedCoreAsync fetches a verified offer for its ticket when none is given,
 * then streams the response to disk, bounding each read by a stall timeout and tracking the byte
 * count and a running SHA-256 against the release identity. On any failure the partial file is
 * deleted. RequireInstallerPackage then checks that the package's embedded versions are this
 * release's, and ApiErrorAsync reads a refusal's error code and any offered Setup update.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;

namespace LorriNix.Installation;

public sealed partial class SetupReleaseClient
{
    /// <summary>
    /// Streams a release object into <paramref name="directory"/> with its size and SHA-256 checked. Without a
    /// ticket the verified release offer names the ticket, and its manifest comes back with the file.
    /// </summary>
    private async Task<SetupDownloadedPackage> DownloadVerifiedCoreAsync(
        SetupAccessGrant grant,
        string installId,
        SetupReleaseIdentity identity,
        string directory,
        IProgress<SetupDownloadProgress>? progress,
        CancellationToken cancellationToken,
        string endpoint = "/api/setup/releases/package",
        string? ticket = null)
    {
        // The manifest is known only when the offer is fetched here; a caller that passes a ticket
        // gets no manifest.
        UpdateManifest? manifest = null;
        if (ticket is null)
        {
            var verified = await GetVerifiedOfferAsync(grant, installId, identity, cancellationToken).ConfigureAwait(false);
            (ticket, manifest) = (verified.Offer.DownloadTicket, verified.Manifest);
        }
        Directory.CreateDirectory(directory);
        // The file name comes from the endpoint's last segment: the default endpoint gives
        // "package.zip", and the self-update endpoint gets ".exe" instead.
        var path = Path.Combine(directory, Path.GetFileName(endpoint) + (endpoint == SetupSelfUpdate.Endpoint ? ".exe" : ".zip"));
        using var request = AuthorizedRequest(new Uri(_workerBaseUrl, endpoint), grant, installId, ticket);
        using var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A missing Content-Length passes here; the byte count in the loop then enforces the size.
        if (response.Content.Headers.ContentLength is { } length && length != identity.PackageSize)
            throw new InvalidDataException("Setup download size does not match the release.");

        var clock = Stopwatch.StartNew();
        long received = 0;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            await using (var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true))
            await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            {
                var buffer = new byte[128 * 1024];
                while (true)
                {
                    // A new linked source on each read makes the stall timeout limit the wait for
                    // one read, not the whole download.
                    using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    stall.CancelAfter(DownloadStallTimeout);
                    int read;
                    try { read = await input.ReadAsync(buffer, stall.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException error) when (!cancellationToken.IsCancellationRequested)
                    {
                        throw new SetupAccessException("The download stalled.", "setup_download_stalled", error,
                            new SetupDownloadTransfer(received, identity.PackageSize, clock.Elapsed));
                    }
                    if (read == 0) break;
                    received += read;
                    // Stops as soon as the stream passes the expected size, before the surplus is
                    // hashed or written.
                    if (received > identity.PackageSize) throw new InvalidDataException("Setup download is larger than the release.");
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    progress?.Report(new SetupDownloadProgress(received, identity.PackageSize));
                }
            }
            // A stream that ends short is reported as interrupted, with the bytes received so far.
            if (received != identity.PackageSize)
                throw new SetupAccessException("The download ended early.", "setup_download_interrupted", new EndOfStreamException(),
                    new SetupDownloadTransfer(received, identity.PackageSize, clock.Elapsed));
            // The lowercase hex digest is compared without case, so an uppercase expected hash
            // still matches.
            if (!Convert.ToHexStringLower(hash.GetHashAndReset()).Equals(identity.PackageSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Setup download SHA-256 does not match the release.");
            return new SetupDownloadedPackage(path, manifest!);
        }
        catch (Exception error)
        {
            // The output stream is already disposed here, so the partial file can be deleted; I/O
            // and HTTP failures are rewrapped with transfer figures and other errors rethrown
            // unchanged.
            File.Delete(path);
            if (error is IOException or HttpRequestException)
                throw new SetupAccessException("The download was interrupted.", "setup_download_interrupted", error,
                    new SetupDownloadTransfer(received, identity.PackageSize, clock.Elapsed));
            throw;
        }
    }

    /// <summary>The download must be the LorriNix package of this release, not some other file with its hash.</summary>
    private static SetupDownloadedPackage RequireInstallerPackage(SetupDownloadedPackage downloaded, SetupReleaseIdentity identity)
    {
        // Reads the package's embedded preview; its product and build versions must both equal the
        // release's, or the file is deleted and rejected.
        SetupEmbeddedPackagePreview preview;
        using (var package = File.OpenRead(downloaded.Path))
            preview = SetupEmbeddedPackagePreviewReader.Read(package);
        if (preview.ProductVersion == identity.ProductVersion && preview.BuildVersion == identity.BuildVersion)
            return downloaded;
        File.Delete(downloaded.Path);
        throw new InvalidDataException("The downloaded package is not this release of LorriNix.");
    }

    /// <summary>The Worker's refusal, with its error code and any Setup update it offers.</summary>
    private static async Task<SetupAccessException> ApiErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        string? code = null;
        SetupUpdateOffer? update = null;
        try
        {
            // The body is read up to MaximumOfferBytes; a code is kept only if it matches
            // ErrorPattern.
            using var body = JsonDocument.Parse(await ReadBoundedAsync(response, MaximumOfferBytes, cancellationToken).ConfigureAwait(false));
            if (body.RootElement.ValueKind == JsonValueKind.Object && body.RootElement.TryGetProperty("error", out var error) &&
                error.GetString() is { } value && ErrorPattern().IsMatch(value))
                code = value;
            update = SetupSelfUpdate.ReadOffer(body.RootElement);
        }
        catch (Exception error) when (error is JsonException or InvalidDataException or InvalidOperationException or IOException) { }
        return new SetupAccessException($"The release service refused the request ({(int)response.StatusCode}).", response.StatusCode, code)
        {
            SetupUpdate = update,
        };
    }
}
