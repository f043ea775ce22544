/*
 * Immutable records for setup releases: a release's channel, versions, package size and SHA-256
 * hash, a downloaded package's path and manifest, and download byte counts. Only
 * SetupDownloadTransfer has behaviour, turning its counts into a message fragment.
 */
using System.Globalization;

namespace LorriNix.Installation;

public sealed record SetupReleaseIdentity(
    UpdateChannel Channel,
    string ProductVersion,
    string BuildVersion,
    long PackageSize,
    string PackageSha256);

public sealed record SetupDownloadedPackage(
    string Path,
    UpdateManifest Manifest);

public sealed record SetupDownloadProgress(
    long BytesReceived,
    long TotalBytes);

public sealed record SetupDownloadTransfer(
    long BytesReceived,
    long ExpectedBytes,
    TimeSpan Elapsed)
{
    /// <summary>
    /// Invariant culture keeps the text the same on every locale: 1234567 of 2000000 bytes over 3.2
    /// s gives "after 1,234,567 of 2,000,000 bytes in 3.2 s".
    /// </summary>
    public string Describe() =>
        $"after {BytesReceived.ToString("N0", CultureInfo.InvariantCulture)} of {ExpectedBytes.ToString("N0", CultureInfo.InvariantCulture)} bytes in {Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)} s";
}
