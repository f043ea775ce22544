/*
 * Signs update manifests and delta indexes with a P-256 key made per instance, and acts as the
 * store that pins that key under one key ID. Tests build a manifest with Manifest, change its
 * fields, then call Sign so the signature covers the final values. AllowedChannels can be narrowed
 * between calls to test channel limits.
 */
using System.Security.Cryptography;
using LorriNix.Installation;
using LorriNix.PackageContract;

namespace LorriNix.Tests.Installation;

/// <summary>Release manifests signed with a P-256 key made for the test, and the trust store that pins it.</summary>
public sealed class UpdateManifestFixture : IUpdateTrustStore, IDisposable
{
    public const string KeyId = "test-release-key";
    public ECDsa Key { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public IReadOnlySet<UpdateChannel>? AllowedChannels { get; set; } = new HashSet<UpdateChannel> { UpdateChannel.Stable, UpdateChannel.Beta, UpdateChannel.Dev };

    public bool TryGet(string keyId, out UpdateTrustedKey key)
    {
        // The key record is filled before the ID check, so callers must go by the return value.
        // AllowedChannels is read at call time, so later changes take effect.
        key = new UpdateTrustedKey(Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo()), UpdateManifestVerifier.SignatureAlgorithm, AllowedChannels);
        return keyId == KeyId;
    }

    public static UpdateManifest Manifest(string version = "1.4.0", string build = "sta.4.12", long sequence = 5, string channel = "stable",
        long size = 100, string? sha256 = null) => new(
        2, Guid.NewGuid().ToString("D"), sequence, version, build, "win-x64", channel, "package.zip", size, sha256 ?? new string('a', 64),
        DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddDays(1), null, null, false, null,
        UpdateManifestVerifier.SignatureAlgorithm, KeyId, Convert.ToBase64String(new byte[64]));

    /// <summary>
    /// Signs the canonical payload with SHA-256 in fixed-width r||s form, which is 64 bytes for
    /// P-256.
    /// </summary>
    public UpdateManifest Sign(UpdateManifest manifest) => manifest with
    {
        Signature = Convert.ToBase64String(Key.SignData(UpdateManifestCanonicalizer.GetSignedPayload(manifest), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
    };

    public UpdateDeltaIndex Sign(UpdateDeltaIndex delta) => delta with
    {
        Signature = Convert.ToBase64String(Key.SignData(UpdateDeltaCanonicalizer.GetSignedPayload(delta), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
    };

    public void Dispose() => Key.Dispose();
}
