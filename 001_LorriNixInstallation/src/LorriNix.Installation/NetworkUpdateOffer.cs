using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using LorriNix.Contracts;

namespace LorriNix.Installation;

public sealed record NetworkUpdateOffer(
    NetworkUpdateStatus Status,
    UpdateChannel Channel,
    string CurrentVersion,
    string? AvailableVersion,
    string? BuildVersion,
    long? ReleaseSequence,
    long? PackageSize,
    string? PackageSha256,
    string? ManifestSha256,
    string? KeyId,
    GameAdapterUpdatePolicy AdapterPolicy,
    string? ReleaseNotes,
    string? ManifestEndpoint,
    string? PackageEndpoint,
    string? DownloadToken,
    int DownloadTokenExpiresIn,
    DateTimeOffset CheckedAtUtc,
    string? IosPublishedVersion = null,
    string? AndroidPublishedVersion = null,
    bool DevChannelAvailable = false,
    string? DeltaEndpoint = null,
    string? DeltaSha256 = null,
    long? DeltaSize = null);
