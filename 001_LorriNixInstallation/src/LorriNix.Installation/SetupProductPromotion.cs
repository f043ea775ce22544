/*
 * Reads a private release identity from a JSON resource embedded in Setup, checks it, and turns it
 * into the channel, version and package identity that the install and update code uses.
 * ReadFromAssembly caps the resource's size and then calls Read, which checks the schema, channel,
 * versions, size and hash and lowercases the hash. SetupInstalledRelease joins that metadata to a
 * verified update manifest only when both versions match exactly, and takes the release sequence
 * and manifest id from the manifest.
 */
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LorriNix.Installation;
// Private release identity embedded in Setup as a JSON resource.
public sealed record SetupPrivateReleaseMetadata(
    int SchemaVersion,
    string Channel,
    string ProductVersion,
    string BuildVersion,
    long PackageSize,
    string PackageSha256,
    bool IncludesForzaCompanion,
    bool IncludesCarXCompanion = false)
{
    /// <summary>
    /// The first character must be a letter or digit, followed by at most 127 letters, digits,
    /// dots, underscores or hyphens, so 1 to 128 characters in all; "dev.42-a1" matches and ".x"
    /// does not.
    /// </summary>
    private static readonly Regex BuildVersionPattern = new(
        @"^[A-Za-z0-9][A-Za-z0-9._-]{0,127}$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Exactly 64 hex digits in either case; Read lowercases the value only after it matches.
    /// </summary>
    private static readonly Regex Sha256Pattern = new(
        @"^[0-9a-fA-F]{64}$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    public const string ResourceName = "LorriNix.Setup.Release.json";

    [System.Text.Json.Serialization.JsonPropertyName("schema_version")]
    public int SchemaVersion { get; init; } = SchemaVersion;

    [System.Text.Json.Serialization.JsonPropertyName("channel")]
    public string Channel { get; init; } = Channel;

    [System.Text.Json.Serialization.JsonPropertyName("product_version")]
    public string ProductVersion { get; init; } = ProductVersion;

    [System.Text.Json.Serialization.JsonPropertyName("build_version")]
    public string BuildVersion { get; init; } = BuildVersion;

    [System.Text.Json.Serialization.JsonPropertyName("package_size")]
    public long PackageSize { get; init; } = PackageSize;

    [System.Text.Json.Serialization.JsonPropertyName("package_sha256")]
    public string PackageSha256 { get; init; } = PackageSha256;

    [System.Text.Json.Serialization.JsonPropertyName("includes_forza_companion")]
    public bool IncludesForzaCompanion { get; init; } = IncludesForzaCompanion;

    [System.Text.Json.Serialization.JsonPropertyName("includes_carx_companion")]
    public bool IncludesCarXCompanion { get; init; } = IncludesCarXCompanion;

    public static SetupPrivateReleaseMetadata? ReadFromAssembly(System.Reflection.Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        using var stream = assembly.GetManifestResourceStream(ResourceName);
        if (stream is null) return null;
        // An empty resource or one over 4096 bytes is rejected before parsing, so a null result
        // from this method only means the resource is absent.
        if (stream.Length is <= 0 or > 4096)
            throw new InvalidDataException("Private Setup release metadata has an invalid size.");
        return Read(stream);
    }

    public static SetupPrivateReleaseMetadata Read(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        SetupPrivateReleaseMetadata? metadata;
        try
        {
            // A JSON document that is just null deserializes to null, which the check below
            // rejects; parse errors are rewrapped so callers see only InvalidDataException.
            metadata = JsonSerializer.Deserialize<SetupPrivateReleaseMetadata>(stream);
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("Private Setup release metadata is invalid.", error);
        }
        // The size limit 8_589_934_592 is 2^33 bytes, or 8 GiB; a size of zero or less fails.
        if (metadata is null || metadata.SchemaVersion != 1 ||
            metadata.Channel is not ("dev" or "beta" or "stable") ||
            !ProductVersionComparer.IsValid(metadata.ProductVersion) ||
            !BuildVersionPattern.IsMatch(metadata.BuildVersion) ||
            metadata.PackageSize is <= 0 or > 8_589_934_592 ||
            !Sha256Pattern.IsMatch(metadata.PackageSha256))
            throw new InvalidDataException("Private Setup release identity is invalid.");

        // The with expression returns a copy, so an uppercase digest in the resource gives the
        // same stored value as a lowercase one.
        return metadata with { PackageSha256 = metadata.PackageSha256.ToLowerInvariant() };
    }

    public SetupReleaseIdentity ToReleaseIdentity()
    {
        // The default arm is still needed because the record can be built directly, without going
        // through Read's channel check.
        var channel = Channel switch
        {
            "dev" => UpdateChannel.Dev,
            "beta" => UpdateChannel.Beta,
            "stable" => UpdateChannel.Stable,
            _ => throw new InvalidDataException("Private Setup channel is invalid.")
        };
        return new SetupReleaseIdentity(channel, ProductVersion, BuildVersion,
            PackageSize, PackageSha256);
    }

    // Display only.
    public string DisplayVersion =>
        Channel == "dev" && BuildVersion.StartsWith("dev.", StringComparison.Ordinal)
            ? $"{ProductVersion}-{BuildVersion.Split('-', 2)[0]}"
            : ProductVersion;
}

public sealed record SetupProductPromotion(
    InstalledProductSnapshot? PreviousProduct,
    string? RollbackPath,
    string InstallRoot,
    string OperationId,
    string? SetAsidePath = null);

public sealed record SetupPromotionWait(string? Status, string Detail)
{
    /// <summary>
    /// Detail may hold text whether or not the code is waiting; only Status decides.
    /// </summary>
    public bool Waiting => Status is not null;
}

public sealed record SetupInstalledRelease(
    UpdateChannel Channel,
    long ReleaseSequence = 0,
    string? ManifestId = null)
{
    /// <summary>
    /// No manifest has been verified for an embedded package, so the channel comes from the build
    /// version alone, with sequence 0 and no manifest id.
    /// </summary>
    public static SetupInstalledRelease ForEmbeddedPackage(string packageBuildVersion) =>
        new(UpdateChannelPolicy.ForSetup(packageBuildVersion, null), 0, null);

    public static SetupInstalledRelease ForPrivateRelease(
        SetupPrivateReleaseMetadata metadata,
        UpdateManifest verifiedManifest)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(verifiedManifest);
        // The comparison is ordinal and exact, so "1.2.0" against "1.2" or a case difference
        // counts as a mismatch.
        if (!string.Equals(verifiedManifest.ProductVersion, metadata.ProductVersion,
                StringComparison.Ordinal) ||
            !string.Equals(verifiedManifest.BuildVersion, metadata.BuildVersion,
                StringComparison.Ordinal))
            throw new InvalidDataException("The verified release manifest does not match this Setup.");
        return new SetupInstalledRelease(
            UpdateChannelPolicy.ForSetup(metadata.BuildVersion, metadata.Channel),
            verifiedManifest.ReleaseSequence,
            verifiedManifest.ManifestId);
    }

    internal void Validate()
    {
        // A null ManifestId passes; otherwise it must be in the "D" GUID form, 32 hex digits in
        // 8-4-4-4-12 groups with hyphens and no braces.
        if (!UpdateChannelPolicy.IsEnrollable(Channel) || ReleaseSequence < 0 ||
            (ManifestId is not null && !Guid.TryParseExact(ManifestId, "D", out _)))
            throw new InvalidDataException("Setup installed release identity is invalid.");
    }
}
