/*
 * Checks update manifests and delta indexes in two stages: structural and policy rules first, then
 * an ECDSA P-256 signature over the canonical payload. The signature check uses a key looked up by
 * KeyId in the injected trust store. Verify serves in-place updates: it adds compatibility-range,
 * replay and upgrade/rollback rules against the installed state, and returns the manifest with its
 * version set. VerifyForSetup instead pins the manifest to values the installer already knows.
 * Delta indexes are matched field by field to an accepted manifest and signed under the same
 * channel rules. Rejections are raised as InvalidDataException.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace LorriNix.Installation;

public sealed class UpdateManifestVerifier
{
    public const string SignatureAlgorithm = "ECDSA-P256-SHA256-P1363";
    /// <summary>
    /// 8 GiB (8 × 1024³ bytes), the upper bound for a package and for a delta index's PackageSize.
    /// </summary>
    public const long MaximumPackageBytes = 8L * 1024 * 1024 * 1024;
    /// <summary>
    /// Applies to the directory list and the file list separately.
    /// </summary>
    public const int MaximumDeltaEntries = 20_000;
    /// <summary>
    /// 64 hex digits of either case, so hash comparisons elsewhere are case-insensitive.
    /// </summary>
    private static readonly Regex HashPattern = new(
        "^[0-9a-fA-F]{64}$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// One to 128 characters, starting with a letter or digit; used for build versions,
    /// architectures and key identifiers.
    /// </summary>
    private static readonly Regex IdentifierPattern = new(
        "^[A-Za-z0-9][A-Za-z0-9._-]{0,127}$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Maps a key identifier to a public key, its algorithm and the channels it may sign for.
    /// </summary>
    private readonly IUpdateTrustStore _trustStore;

    public UpdateManifestVerifier(IUpdateTrustStore trustStore)
    {
        _trustStore = trustStore ?? throw new ArgumentNullException(nameof(trustStore));
    }

    /// <summary>
    /// The returned Available identity comes from the manifest and Installed from the state, while
    /// Rollback is copied from the state's recorded rollback target, or null if none is recorded.
    /// </summary>
    public VerifiedUpdateManifest Verify(
        UpdateManifest manifest,
        UpdateVerificationContext context)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(context);
        // State is required because the replay and version rules read Installed,
        // HighestAppliedSequence and LastManifestId.
        ArgumentNullException.ThrowIfNull(context.State);

        // Any structural, replay or version rejection happens before the trust store is consulted
        // or any cryptography runs.
        ValidateStructure(manifest, context);
        VerifySignature(manifest, context.ExpectedChannel);
        var rollback = context.State.Rollback is null
            ? null
            : new UpdateVersionIdentity(
                context.State.Rollback.ProductVersion,
                context.State.Rollback.BuildVersion,
                context.State.Rollback.ReleaseSequence);
        return new VerifiedUpdateManifest(
            manifest,
            new UpdateVersionSet(
                context.State.Installed,
                new UpdateVersionIdentity(
                    manifest.ProductVersion,
                    manifest.BuildVersion,
                    manifest.ReleaseSequence),
                rollback));
    }

    public UpdateManifest VerifyForSetup(
        UpdateManifest manifest,
        SetupManifestVerificationContext context)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(context);

        // Setup skips the compatibility-range, replay and upgrade checks and keeps only the
        // schema, format, architecture and time rules.
        ValidateCommonStructure(
            manifest,
            context.ExpectedArchitecture,
            context.NowUtc);
        // The manifest must describe exactly this installer's package: same product and build,
        // same hash in either case, same size, a package path of exactly "package.zip", and no
        // rollback metadata.
        if (!string.Equals(
                manifest.ProductVersion,
                context.ExpectedProductVersion,
                StringComparison.Ordinal)
            || !string.Equals(
                manifest.BuildVersion,
                context.ExpectedBuildVersion,
                StringComparison.Ordinal)
            || !string.Equals(
                manifest.PackageSha256,
                context.ExpectedPackageSha256,
                StringComparison.OrdinalIgnoreCase)
            || manifest.PackageSize != context.ExpectedPackageSize
            || !string.Equals(
                manifest.PackagePath,
                "package.zip",
                StringComparison.Ordinal)
            || manifest.IsRollback
            || manifest.RollbackFromVersion is not null)
        {
            throw new InvalidDataException(
                "Setup manifest does not match this installer.");
        }

        // The signature is checked last, after the manifest has been tied to the installer's own
        // values.
        VerifySignature(manifest, context.ExpectedChannel);
        return manifest;
    }

    /// <summary>
    /// Returns the channel the signing key must be allowed for, or null when only channel-free keys
    /// may be used.
    /// </summary>
    private static UpdateChannel? ResolveVerificationChannel(
        UpdateManifest manifest,
        UpdateChannel? expectedChannel)
    {
        // Auto is refused because a key cannot be matched against an unresolved channel.
        if (expectedChannel is UpdateChannel.Auto)
        {
            throw new InvalidDataException(
                "Update verification requires the installation's concrete channel.");
        }
        if (manifest.SchemaVersion != 2)
        {
            // Legacy manifests deliberately keep the historical untagged key
            // model.
            return expectedChannel;
        }
        // For schema 2, the signed channel string decides; an unparseable value is rejected here
        // even though structure validation already checks it.
        if (!UpdateChannelPolicy.TryParseSigned(manifest.Channel, out var signedChannel))
        {
            throw new InvalidDataException(
                "Update manifest channel is invalid.");
        }
        // With no expected channel, the signed channel still binds the key check. With one, both
        // must agree: for example, an installation on one channel rejects a manifest signed for
        // another.
        if (expectedChannel is UpdateChannel expected && expected != signedChannel)
        {
            throw new InvalidDataException(
                "Update manifest channel does not match this installation's channel.");
        }
        return signedChannel;
    }

    private void VerifySignature(
        UpdateManifest manifest,
        UpdateChannel? expectedChannel)
        => VerifySignedPayload(
            "Update manifest",
            manifest.KeyId,
            manifest.SignatureAlgorithm,
            manifest.Signature,
            UpdateManifestCanonicalizer.GetSignedPayload(manifest),
            ResolveVerificationChannel(
                manifest,
                expectedChannel));

    /// <summary>
    /// Taking a VerifiedUpdateManifest means the delta is checked against a manifest object that
    /// Verify produced.
    /// </summary>
    public VerifiedUpdateDelta VerifyDelta(
        UpdateDeltaIndex delta,
        VerifiedUpdateManifest verified,
        UpdateChannel? expectedChannel)
    {
        ArgumentNullException.ThrowIfNull(verified);
        return VerifyDeltaFor(delta, verified.Manifest, expectedChannel);
    }

    /// <summary>
    /// Membership is checked before the signature, and the channel is resolved from the manifest,
    /// so the delta key must be allowed for the manifest's signed channel.
    /// </summary>
    internal VerifiedUpdateDelta VerifyDeltaFor(
        UpdateDeltaIndex delta,
        UpdateManifest manifest,
        UpdateChannel? expectedChannel)
    {
        EnsureDeltaBelongsTo(delta, manifest);
        VerifySignedPayload(
            "Update delta index",
            delta.KeyId,
            delta.SignatureAlgorithm,
            delta.Signature,
            UpdateDeltaCanonicalizer.GetSignedPayload(delta),
            ResolveVerificationChannel(manifest, expectedChannel));
        return new VerifiedUpdateDelta(delta, manifest);
    }

    internal static void EnsureDeltaBelongsTo(
        UpdateDeltaIndex delta,
        UpdateManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(delta);
        ArgumentNullException.ThrowIfNull(manifest);
        // Delta indexes exist only for schema 2, so a legacy manifest never has a channel-free
        // delta.
        if (manifest.SchemaVersion != 2)
        {
            throw new InvalidDataException(
                "Only a channel-bound update manifest can have a delta index.");
        }
        ValidateDeltaStructure(delta);
        // Every identity field must match the manifest. ManifestId and PackageSha256 ignore case,
        // while the channel, versions, architecture and KeyId must match exactly, so a delta is
        // signed by the same key identifier as its manifest.
        if (!string.Equals(
                delta.ManifestId,
                manifest.ManifestId,
                StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                delta.Channel,
                manifest.Channel,
                StringComparison.Ordinal)
            || !string.Equals(
                delta.ProductVersion,
                manifest.ProductVersion,
                StringComparison.Ordinal)
            || !string.Equals(
                delta.BuildVersion,
                manifest.BuildVersion,
                StringComparison.Ordinal)
            || !string.Equals(
                delta.Architecture,
                manifest.Architecture,
                StringComparison.Ordinal)
            || delta.PackageSize != manifest.PackageSize
            || !string.Equals(
                delta.PackageSha256,
                manifest.PackageSha256,
                StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                delta.KeyId,
                manifest.KeyId,
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "Update delta index does not belong to this update manifest.");
        }
    }

    /// <summary>
    /// Shared by manifest and delta checks; subject only prefixes error messages.
    /// </summary>
    private void VerifySignedPayload(
        string subject,
        string keyId,
        string signatureAlgorithm,
        string encodedSignature,
        byte[] payload,
        UpdateChannel? verificationChannel)
    {
        // An unknown key identifier and a lookup that returns a null key are rejected the same
        // way.
        if (!_trustStore.TryGet(keyId, out var publicKey)
            || publicKey is null)
        {
            throw new InvalidDataException(
                $"{subject} signing key is not trusted.");
        }
        // A key with a channel list may sign only for a resolved channel in that list, and a key
        // without one may sign only when no channel is resolved. For example, a schema 1 manifest
        // verified with a null expected channel needs a key whose AllowedChannels is null.
        if (verificationChannel is UpdateChannel channel)
        {
            if (publicKey.AllowedChannels is null
                || !publicKey.AllowedChannels.Contains(channel))
            {
                throw new InvalidDataException(
                    $"{subject} signing key is not trusted for this channel.");
            }
        }
        else if (publicKey.AllowedChannels is not null)
        {
            throw new InvalidDataException(
                $"{subject} signing key requires the installation's channel.");
        }
        // Both the trust-store entry and the manifest's declared algorithm must equal the single
        // supported algorithm.
        if (!string.Equals(
                publicKey.SignatureAlgorithm,
                SignatureAlgorithm,
                StringComparison.Ordinal)
            || !string.Equals(
                signatureAlgorithm,
                SignatureAlgorithm,
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"{subject} signature algorithm is not supported.");
        }
        // Malformed base64 in either the stored key or the signature becomes one
        // InvalidDataException.
        byte[] key, signature;
        try
        {
            key = Convert.FromBase64String(
                publicKey.SubjectPublicKeyInfoBase64);
            signature = Convert.FromBase64String(encodedSignature);
        }
        catch (FormatException error)
        {
            throw new InvalidDataException(
                $"{subject} signature encoding is invalid.",
                error);
        }
        // P1363 format for P-256 is two 32-byte values concatenated, so any other length is
        // rejected before import.
        if (signature.Length != 64)
        {
            throw new InvalidDataException(
                $"{subject} signature size is invalid.");
        }

        try
        {
            using var ecdsa = ECDsa.Create();
            // The consumed count must equal the key length, so bytes after the encoded key fail.
            // KeySize 256 rejects keys on other curves.
            ecdsa.ImportSubjectPublicKeyInfo(key, out var consumed);
            if (consumed != key.Length
                || ecdsa.KeySize != 256
                || !ecdsa.VerifyData(
                    payload,
                    signature,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                // This exception is not a CryptographicException, so it passes through the catch
                // below unchanged.
                throw new InvalidDataException($"{subject} signature is invalid.");
            }
        }
        catch (CryptographicException error)
        {
            // Import or verification failures from the crypto library are reported as a key
            // problem, not as a bad signature.
            throw new InvalidDataException(
                $"{subject} signing key is invalid.",
                error);
        }
    }

    /// <summary>
    /// Checks a delta index's own schema, identity fields and entry table before it is compared
    /// with a manifest.
    /// </summary>
    private static void ValidateDeltaStructure(UpdateDeltaIndex delta)
    {
        if (delta.SchemaVersion != 1)
        {
            throw new InvalidDataException("Unsupported update delta index schema.");
        }
        // Null or whitespace in any required string, or a missing entry list, fails here, before
        // the format checks dereference them.
        if (new[]
            {
                delta.ManifestId,
                delta.Channel,
                delta.ProductVersion,
                delta.BuildVersion,
                delta.Architecture,
                delta.PackageSha256,
                delta.SignatureAlgorithm,
                delta.KeyId,
                delta.Signature
            }.Any(string.IsNullOrWhiteSpace)
            || delta.Directories is null
            || delta.Files is null)
        {
            throw new InvalidDataException("Update delta index contains a missing value.");
        }
        // Uses the same format rules as the manifest, so the equality check in
        // EnsureDeltaBelongsTo compares well-formed values.
        if (!Guid.TryParseExact(delta.ManifestId, "D", out _)
            || !UpdateChannelPolicy.TryParseSigned(delta.Channel, out _)
            || !ProductVersionComparer.IsValid(delta.ProductVersion)
            || !IdentifierPattern.IsMatch(delta.BuildVersion)
            || !IdentifierPattern.IsMatch(delta.Architecture)
            || delta.PackageSize <= 0
            || delta.PackageSize > MaximumPackageBytes
            || !HashPattern.IsMatch(delta.PackageSha256)
            || !IdentifierPattern.IsMatch(delta.KeyId)
            || delta.Signature.Length > 256)
        {
            throw new InvalidDataException("Update delta index identity is invalid.");
        }
        // At least one file is required; an empty directory list is allowed.
        if (delta.Directories.Count > MaximumDeltaEntries
            || delta.Files.Count is 0 or > MaximumDeltaEntries)
        {
            throw new InvalidDataException("Update delta index has too many entries.");
        }

        // Directory names are deduplicated ignoring case, so "Bin" and "bin" count as duplicates.
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in delta.Directories)
        {
            if (!IsDeltaPath(value) || !directories.Add(value))
            {
                throw new InvalidDataException("Update delta index directory is invalid.");
            }
        }
        // File paths must be unique case-insensitively and must not also be
        // listed as a directory entry.
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Running sum of uncompressed sizes, kept within the same 16 GiB bound as a single file.
        long totalFileSize = 0;
        foreach (var file in delta.Files)
        {
            // Offset is tested as Offset > PackageSize − CompressedSize to avoid overflowing
            // Offset + CompressedSize. For example, PackageSize 100 with CompressedSize 30 allows
            // offsets 0–70. Methods 0 and 8 are stored and deflate in ZIP numbering, and a stored
            // entry must have equal compressed and uncompressed sizes.
            if (file is null
                || !IsDeltaPath(file.Path)
                || directories.Contains(file.Path)
                || !files.Add(file.Path)
                || file.Sha256 is null
                || !HashPattern.IsMatch(file.Sha256)
                || file.Size < 0
                || file.Size > 16L * 1024 * 1024 * 1024
                || file.Offset < 0
                || file.CompressedSize < 0
                || file.Offset > delta.PackageSize - file.CompressedSize
                || file.Method is not (0 or 8)
                || (file.Method == 0 && file.CompressedSize != file.Size))
            {
                throw new InvalidDataException("Update delta index file is invalid.");
            }
            // Written as a subtraction so the sum cannot overflow. For example, a 7 GiB file after
            // 10 GiB already counted fails because only 6 GiB remain.
            if (file.Size > 16L * 1024 * 1024 * 1024 - totalFileSize)
            {
                throw new InvalidDataException(
                    "Update delta index expands beyond the allowed limit.");
            }
            totalFileSize += file.Size;
        }
        // This prevents a file path being interpreted as a folder that also
        // exists as a signed file entry.
        foreach (var path in files)
        {
            // Visits each '/' in turn and tests the prefix before it; for "a/b/c" it checks "a"
            // and then "a/b". The lookup uses the case-insensitive file set.
            for (var separator = path.IndexOf('/'); separator > 0;
                 separator = path.IndexOf('/', separator + 1))
            {
                if (files.Contains(path[..separator]))
                {
                    throw new InvalidDataException("Update delta index file is invalid.");
                }
            }
        }
    }

    /// <summary>
    /// A delta path must be non-blank, at most 1024 characters, slash-separated and without a
    /// trailing slash.
    /// </summary>
    private static bool IsDeltaPath(string value)
    {
        if (string.IsNullOrWhiteSpace(value)
            || value.Length > 1024
            || value.Contains('\\')
            || value.EndsWith('/'))
        {
            return false;
        }
        // Only InvalidDataException from the path model turns into false; any other exception
        // propagates.
        try
        {
            // Reuse the stricter installer path model.
            SafePath.NormalizeRelative(value);
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Adds the rules that depend on the installed state to the common manifest checks.
    /// </summary>
    private static void ValidateStructure(
        UpdateManifest manifest,
        UpdateVerificationContext context)
    {
        ValidateCommonStructure(
            manifest,
            context.ExpectedArchitecture,
            context.NowUtc);
        var installed = context.State.Installed;
        // Both range bounds are inclusive: an installed version equal to the minimum or the
        // maximum is accepted.
        if (manifest.MinimumInstalledVersion is not null
            && ProductVersionComparer.Compare(
                installed.ProductVersion,
                manifest.MinimumInstalledVersion) < 0)
        {
            throw new InvalidDataException(
                "Installed version is below the update compatibility range.");
        }
        if (manifest.MaximumInstalledVersion is not null
            && ProductVersionComparer.Compare(
                installed.ProductVersion,
                manifest.MaximumInstalledVersion) > 0)
        {
            throw new InvalidDataException(
                "Installed version is above the update compatibility range.");
        }
        // The sequence must exceed the highest applied one, and the identifier must differ from
        // the last applied one (ignoring case). For example, with HighestAppliedSequence 41, a
        // manifest with sequence 41 is a replay. A rollback manifest must pass this too.
        if (manifest.ReleaseSequence <= context.State.HighestAppliedSequence
            || string.Equals(
                manifest.ManifestId,
                context.State.LastManifestId,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Update manifest is a replay.");
        }

        // Either rollback field switches to the rollback rules, and rollback metadata on an
        // upgrade is refused outright.
        var isStrictlyNewer = IsStrictlyNewer(manifest, installed);
        if (manifest.IsRollback || manifest.RollbackFromVersion is not null)
        {
            if (isStrictlyNewer)
            {
                throw new InvalidDataException("Rollback metadata is invalid for an upgrade.");
            }
            // A rollback must be permitted by the context and flagged by IsRollback. It must also
            // start from the installed product version and land exactly on the product and build
            // recorded as the state's rollback target.
            if (!context.AllowDowngrade
                || !manifest.IsRollback
                || context.State.Rollback is null
                || !string.Equals(
                    manifest.RollbackFromVersion,
                    installed.ProductVersion,
                    StringComparison.Ordinal)
                || !string.Equals(
                    manifest.ProductVersion,
                    context.State.Rollback.ProductVersion,
                    StringComparison.Ordinal)
                || !string.Equals(
                    manifest.BuildVersion,
                    context.State.Rollback.BuildVersion,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException("Update downgrade is not authorized.");
            }
        }
        else if (!isStrictlyNewer)
        {
            // The message depends only on the product-version comparison; an equal product version
            // gets the "not newer" message.
            throw new InvalidDataException(
                ProductVersionComparer.Compare(manifest.ProductVersion, installed.ProductVersion) < 0
                    ? "Update downgrade is not authorized."
                    : "Update is not newer than the installed build.");
        }
    }

    /// <summary>
    /// Decides upgrade order: the product version first, then the release sequence and development
    /// build ordinals when product versions are equal.
    /// </summary>
    private static bool IsStrictlyNewer(
        UpdateManifest manifest,
        UpdateVersionIdentity installed)
    {
        var productComparison = ProductVersionComparer.Compare(
            manifest.ProductVersion,
            installed.ProductVersion);
        if (productComparison != 0)
        {
            return productComparison > 0;
        }
        // With equal product versions and a known installed sequence, the manifest must carry a
        // higher sequence.
        if (installed.ReleaseSequence > 0
            && manifest.ReleaseSequence <= installed.ReleaseSequence)
        {
            return false;
        }
        // When both builds yield development ordinals, those decide: with installed ordinal 3 and
        // manifest ordinal 4, the result is newer.
        var manifestOrdinal = UpdateChannelPolicy.DevelopmentOrdinal(manifest.BuildVersion);
        var installedOrdinal = UpdateChannelPolicy.DevelopmentOrdinal(installed.BuildVersion);
        // If either ordinal is missing, the result is true only when the installed sequence is
        // known. Execution gets here only after the manifest sequence has been shown to be higher.
        // For example, installed sequence 5 against manifest sequence 7 gives true, while
        // installed sequence 0 gives false.
        return manifestOrdinal is { } manifestBuild
            && installedOrdinal is { } installedBuild
            ? manifestBuild > installedBuild
            : installed.ReleaseSequence > 0;
    }

    /// <summary>
    /// Rules shared by update and setup verification: required values, schema, identifier and
    /// version formats, architecture, package limits and the validity window.
    /// </summary>
    private static void ValidateCommonStructure(
        UpdateManifest manifest,
        string expectedArchitecture,
        DateTimeOffset nowUtc)
    {
        if (new[]
            {
                manifest.ManifestId,
                manifest.ProductVersion,
                manifest.BuildVersion,
                manifest.Architecture,
                manifest.PackagePath,
                manifest.PackageSha256,
                manifest.SignatureAlgorithm,
                manifest.KeyId,
                manifest.Signature
            }.Any(string.IsNullOrWhiteSpace))
        {
            throw new InvalidDataException("Update manifest contains a missing value.");
        }
        if (manifest.SchemaVersion is not (1 or 2))
        {
            throw new InvalidDataException("Unsupported update manifest schema.");
        }
        // Schema 1 must omit the channel entirely, matching its canonical payload, which has no
        // channel line.
        if (manifest.SchemaVersion == 1)
        {
            if (manifest.Channel is not null)
            {
                throw new InvalidDataException(
                    "A schema 1 update manifest cannot carry a channel.");
            }
        }
        else if (!UpdateChannelPolicy.TryParseSigned(manifest.Channel, out _))
        {
            throw new InvalidDataException(
                "Update manifest channel is invalid.");
        }
        if (!Guid.TryParseExact(manifest.ManifestId, "D", out _))
        {
            throw new InvalidDataException("Update manifest identifier is invalid.");
        }
        if (manifest.ReleaseSequence <= 0)
        {
            throw new InvalidDataException("Update release sequence is invalid.");
        }
        if (!ProductVersionComparer.IsValid(manifest.ProductVersion)
            || !IdentifierPattern.IsMatch(manifest.BuildVersion))
        {
            throw new InvalidDataException("Update version is invalid.");
        }
        if (!IdentifierPattern.IsMatch(manifest.Architecture)
            || !string.Equals(
                manifest.Architecture,
                expectedArchitecture,
                StringComparison.Ordinal))
        {
            throw new InvalidDataException("Update architecture is incompatible.");
        }
        if (manifest.PackagePath.Contains('\\'))
        {
            throw new InvalidDataException("Update package path must use forward slashes.");
        }
        // Called only for its validation; the manifest keeps its original PackagePath string.
        SafePath.NormalizeRelative(manifest.PackagePath);
        if (manifest.PackageSize <= 0 || manifest.PackageSize > MaximumPackageBytes)
        {
            throw new InvalidDataException("Update package size is invalid.");
        }
        if (!HashPattern.IsMatch(manifest.PackageSha256))
        {
            throw new InvalidDataException("Update package SHA-256 is invalid.");
        }
        if (!IdentifierPattern.IsMatch(manifest.KeyId))
        {
            throw new InvalidDataException("Update signing key identifier is invalid.");
        }
        // Keeps oversized signature text out of base64 decoding; a valid 64-byte signature encodes
        // to 88 characters.
        if (manifest.Signature.Length > 256)
        {
            throw new InvalidDataException("Update manifest signature is too large.");
        }
        // Publication may lie up to 5 minutes after nowUtc but not before the Unix epoch.
        if (manifest.PublishedAtUtc < DateTimeOffset.UnixEpoch)
        {
            throw new InvalidDataException("Update manifest publication time is invalid.");
        }
        if (manifest.PublishedAtUtc > nowUtc.AddMinutes(5))
        {
            throw new InvalidDataException("Update manifest publication time is in the future.");
        }
        // A null expiry never expires. A set expiry must fall strictly after nowUtc and strictly
        // after publication.
        if (manifest.ExpiresAtUtc is not null && manifest.ExpiresAtUtc <= nowUtc)
        {
            throw new InvalidDataException("Update manifest has expired.");
        }
        if (manifest.ExpiresAtUtc is not null
            && manifest.ExpiresAtUtc <= manifest.PublishedAtUtc)
        {
            throw new InvalidDataException("Update manifest validity interval is invalid.");
        }
        if (manifest.MinimumInstalledVersion is not null
            && !ProductVersionComparer.IsValid(manifest.MinimumInstalledVersion))
        {
            throw new InvalidDataException("Update minimum installed version is invalid.");
        }
        if (manifest.MaximumInstalledVersion is not null
            && !ProductVersionComparer.IsValid(manifest.MaximumInstalledVersion))
        {
            throw new InvalidDataException("Update maximum installed version is invalid.");
        }
        // A range whose minimum exceeds its maximum could admit no installed version, so it is
        // rejected.
        if (manifest.MinimumInstalledVersion is not null
            && manifest.MaximumInstalledVersion is not null
            && ProductVersionComparer.Compare(
                manifest.MinimumInstalledVersion,
                manifest.MaximumInstalledVersion) > 0)
        {
            throw new InvalidDataException("Update compatibility range is invalid.");
        }
    }
}
