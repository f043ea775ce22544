/*
 * Verifies signed access leases. A lease is a base64url JSON claims payload and a base64url
 * 256-bit ECDSA signature, joined by one dot, and it is checked against public keys looked up by
 * key id. TryVerifySignature does parsing, key lookup, signature verification, install binding and
 * lifetime sanity checks. TryVerify adds a freshness check against a caller-supplied worker time.
 * WorkerClockOffset derives a bounded offset from a verified lease's issue time, and WorkerNow
 * applies a clamped offset to local time, so callers can estimate worker time to pass to
 * TryVerify.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LorriNix.Installation;

/// <summary>
/// Lease payload; IssuedAt and ExpiresAt are Unix seconds.
/// </summary>
public sealed record AccessLeaseClaims(
    [property: System.Text.Json.Serialization.JsonPropertyName("v")] int Version,
    [property: System.Text.Json.Serialization.JsonPropertyName("kind")] string Kind,
    [property: System.Text.Json.Serialization.JsonPropertyName("kid")] string KeyId,
    [property: System.Text.Json.Serialization.JsonPropertyName("install_hash")] string InstallHash,
    [property: System.Text.Json.Serialization.JsonPropertyName("account_id")] string AccountId,
    [property: System.Text.Json.Serialization.JsonPropertyName("premium")] bool Premium,
    [property: System.Text.Json.Serialization.JsonPropertyName("iat")] long IssuedAt,
    [property: System.Text.Json.Serialization.JsonPropertyName("exp")] long ExpiresAt)
{
    /// <summary>
    /// FromUnixTimeSeconds throws for out-of-range values, so these are only safe to read once
    /// TryVerifySignature has bounded IssuedAt and ExpiresAt.
    /// </summary>
    public DateTimeOffset IssuedAtUtc => DateTimeOffset.FromUnixTimeSeconds(IssuedAt);
    public DateTimeOffset ExpiresAtUtc => DateTimeOffset.FromUnixTimeSeconds(ExpiresAt);
}

/// <summary>
/// The key is DER SubjectPublicKeyInfo in standard base64, decoded once by the verifier
/// constructor.
/// </summary>
public sealed record AccessLeaseTrustedKey(string KeyId, string SubjectPublicKeyInfoBase64);

/// <summary>
/// The release-pinned access-verifier keys. These are public material.
/// </summary>
public static class LorriNixAccessLeaseTrust
{
    public static readonly IReadOnlyList<AccessLeaseTrustedKey> Keys =
    [
        new("lorrinix-lease-2026-10", "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZnbj0BUUduK4eNDZ/LAgGLf9E7Uf9eDAFJa9X1toyJ1YdrOoMjpWMj8MbSP9uvjl1igyQTRqQzcNjFUNaj8PYw==")
    ];
}

public sealed class AccessLeaseVerifier
{
    public const string LeaseKind = "lorrinix_access_lease";

    public static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan MaximumClockOffset = TimeSpan.FromHours(24);
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromHours(6);

    public static AccessLeaseVerifier Pinned { get; } = new(LorriNixAccessLeaseTrust.Keys);

    private readonly IReadOnlyDictionary<string, byte[]> _keys;
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    public AccessLeaseVerifier(IEnumerable<AccessLeaseTrustedKey> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // Duplicate key ids make ToDictionary throw, and bad base64 throws FormatException here at
        // construction rather than during verification.
        _keys = keys.ToDictionary(key => key.KeyId, key =>
            Convert.FromBase64String(key.SubjectPublicKeyInfoBase64), StringComparer.Ordinal);
    }

    /// <summary>
    /// Lowercase hex of SHA-256 over the UTF-8 install id, always 64 characters, compared ordinally
    /// against the lease's install_hash.
    /// </summary>
    public static string InstallHash(string installId) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(installId)));

    /// <summary>
    /// Signature, key binding, install binding and lifetime against the Worker clock.
    /// </summary>
    public bool TryVerify(string? lease, string installId, DateTimeOffset workerNow,
        out AccessLeaseClaims? claims, out string failure)
    {
        if (!TryVerifySignature(lease, installId, out claims, out failure)) return false;
        // Issue times up to five minutes ahead of workerNow are tolerated; expiry is exclusive, so
        // exp equal to now already fails.
        if (claims!.IssuedAtUtc > workerNow + ClockSkew || claims.ExpiresAtUtc <= workerNow)
        {
            claims = null;
            failure = "lease_expired";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Signature and binding proof; lease age is not checked here.
    /// </summary>
    public bool TryVerifySignature(string? lease, string installId,
        out AccessLeaseClaims? claims, out string failure)
    {
        claims = null;
        // Whitespace-only counts as missing, and the 4096-character cap bounds work before any
        // decoding.
        if (string.IsNullOrWhiteSpace(lease) || lease.Length > 4096)
        {
            failure = "lease_missing";
            return false;
        }
        // Exactly one dot is required; a third segment is malformed.
        var parts = lease.Split('.');
        if (parts.Length != 2)
        {
            failure = "lease_malformed";
            return false;
        }

        AccessLeaseClaims decoded;
        byte[] signature;
        try
        {
            // A literal JSON null deserializes to null and is rejected just below; a missing kid
            // arrives as null and becomes an unknown key.
            decoded = JsonSerializer.Deserialize<AccessLeaseClaims>(
                          FromBase64Url(parts[0]), JsonOptions)!;
            signature = FromBase64Url(parts[1]);
        }
        catch (Exception error) when (error is FormatException or JsonException)
        {
            failure = "lease_malformed";
            return false;
        }
        if (decoded is null || decoded.Version != 1 || decoded.Kind != LeaseKind)
        {
            failure = "lease_malformed";
            return false;
        }
        if (!_keys.TryGetValue(decoded.KeyId ?? string.Empty, out var key))
        {
            failure = "lease_unknown_key";
            return false;
        }
        // The signature covers the ASCII bytes of the encoded payload text, not the re-serialized
        // claims. It must be 64 bytes, two 32-byte fields r and s.
        using (ECDsa cryptographicKey = ECDsa.Create())
        {
            try
            {
                cryptographicKey.ImportSubjectPublicKeyInfo(key, out _);
                if (cryptographicKey.KeySize != 256 || signature.Length != 64
                    || !cryptographicKey.VerifyData(
                           Encoding.ASCII.GetBytes(parts[0]), signature,
                           HashAlgorithmName.SHA256,
                           DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                {
                    failure = "lease_bad_signature";
                    return false;
                }
            }
            catch (CryptographicException)
            {
                failure = "lease_bad_signature";
                return false;
            }
        }

        // The install binding is only checked after the signature passes.
        if (!string.Equals(decoded.InstallHash, InstallHash(installId), StringComparison.Ordinal))
        {
            failure = "lease_other_install";
            return false;
        }
        // These bounds keep IssuedAtUtc and ExpiresAtUtc from throwing and cap lifetime at 21600
        // seconds. For example, iat 1000 with exp 22600 passes, but exp 22601 fails.
        if (decoded.IssuedAt < 0 || decoded.ExpiresAt > DateTimeOffset.MaxValue.ToUnixTimeSeconds()
            || decoded.ExpiresAt <= decoded.IssuedAt
            || decoded.ExpiresAt - decoded.IssuedAt >
               MaximumLifetime.TotalSeconds)
        {
            failure = "lease_malformed";
            return false;
        }
        claims = decoded;
        failure = string.Empty;
        return true;
    }

    /// <summary>
    /// Offset is accepted only from a validly signed lease and bounded.
    /// </summary>
    public long? WorkerClockOffset(string? lease, string installId,
        DateTimeOffset receivedAtUtc)
    {
        if (!TryVerifySignature(lease, installId, out var claims, out _))
            return null;
        // A positive result means the worker is ahead. For example, iat 12:00:30 received at
        // 12:00:00 gives +30; anything beyond ±86400 seconds yields null.
        var offset = claims!.IssuedAtUtc - receivedAtUtc;
        return offset.Duration() <= MaximumClockOffset
            ? (long)Math.Round(offset.TotalSeconds)
            : null;
    }

    /// <summary>
    /// Falls back to zero when the lease fails verification or its offset is out of bounds.
    /// </summary>
    public static long WorkerClockOffsetSeconds(string? lease, string installId,
        DateTimeOffset receivedAtUtc) =>
        Pinned.WorkerClockOffset(lease, installId, receivedAtUtc) ?? 0;

    /// <summary>
    /// The clamp re-applies the ±24-hour limit, since offsetSeconds may come from anywhere.
    /// </summary>
    public static DateTimeOffset WorkerNow(DateTimeOffset localNow, long offsetSeconds) =>
        localNow.AddSeconds(Math.Clamp(offsetSeconds,
            -(long)MaximumClockOffset.TotalSeconds, (long)MaximumClockOffset.TotalSeconds));

    private static byte[] FromBase64Url(string value)
    {
        var text = value.Replace('-', '+').Replace('_', '/');
        // Restores stripped padding. For example, "abc" becomes "abc=". A remainder of 1 can never
        // be valid base64.
        text += (text.Length % 4) switch { 2 => "==", 3 => "=", 0 => "", _ => throw new FormatException() };
        return Convert.FromBase64String(text);
    }
}
