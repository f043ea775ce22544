using LorriNix.Installation;

namespace LorriNix.PackageContract;

/// <summary>A signed release manifest; its JSON names are the field names of <see cref="UpdateManifestCanonicalizer"/>.</summary>
public sealed record UpdateManifest(
    int SchemaVersion,
    string ManifestId,
    long ReleaseSequence,
    string ProductVersion,
    string BuildVersion,
    string Architecture,
    string? Channel,
    string PackagePath,
    long PackageSize,
    string PackageSha256,
    DateTimeOffset PublishedAtUtc,
    DateTimeOffset? ExpiresAtUtc,
    string? MinimumInstalledVersion,
    string? MaximumInstalledVersion,
    bool IsRollback,
    string? RollbackFromVersion,
    string SignatureAlgorithm,
    string KeyId,
    string Signature);

/// <summary>The signed list of files a release package holds, for fetching only the changed ones.</summary>
public sealed record UpdateDeltaIndex(
    int SchemaVersion,
    string ManifestId,
    string Channel,
    string ProductVersion,
    string BuildVersion,
    string Architecture,
    long PackageSize,
    string PackageSha256,
    IReadOnlyList<string>? Directories,
    IReadOnlyList<UpdateDeltaFile>? Files,
    string SignatureAlgorithm,
    string KeyId,
    string Signature);

/// <summary>One file of a delta index: its payload path, SHA-256 and size, and where its entry lies in the package.</summary>
public sealed record UpdateDeltaFile(string Path, string? Sha256, long Size, long Offset, long CompressedSize, int Method);

/// <summary>A release-signing public key and the channels it may sign for (null: the legacy untagged model).</summary>
public sealed record UpdateTrustedKey(
    string SubjectPublicKeyInfoBase64,
    string SignatureAlgorithm,
    IReadOnlySet<UpdateChannel>? AllowedChannels);
