/*
 * Reads a setup update offer out of a JSON error body, verifies it, and tracks which releases were
 * already applied. ReadOffer extracts the unverified "setup_update" object. TryVerifyOffer checks
 * the offer's shape and has TryReadSigned check the ECDSA P-256 signature of the embedded token
 * against a key list. It then requires the signed claims to match this install, fit a short time
 * window, pass strict formats, agree with every outer field and not be older than the running
 * version. HighestSequence and RecordSequence keep the highest release sequence per channel in a
 * small JSON file that never moves backwards, and RestartInfo builds the two-argument command line
 * that StartedBySelfUpdate parses in the restarted process.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorriNix.Installation;

/// <summary>
/// Self-update for the setup application.
///
/// The worker signs the complete release identity: install, channel, version,
/// build, release sequence, size and SHA-256. Setup accepts an offer only if the
/// signature comes from a trusted key and every field in the offer matches the
/// signed body. The SHA-256 is normalized to lowercase.
/// </summary>
public static partial class SetupSelfUpdate
{
    /// <summary>
    /// Must equal the kind claim inside the signed body; TryReadSigned rejects any other value as
    /// update_wrong_kind.
    /// </summary>
    public const string Kind = "lorrinix_setup_update";
    public const string Endpoint = "/api/setup/setup-exe";
    public const string RestartArgument = "--self-updated-from";
    /// <summary>
    /// 1 GiB (1,073,741,824 bytes), the upper bound for the signed SetupSize; zero or negative
    /// sizes are rejected separately.
    /// </summary>
    public const long MaximumSetupBytes = 1024L * 1024L * 1024L;
    public const string StateFileName = "setup-self-update.json";
    /// <summary>
    /// Caps both the size of the state file that HighestSequence will read and the length of the
    /// signed token in an offer.
    /// </summary>
    private const int MaximumStateBytes = 4096;

    /// <summary>
    /// Tolerance applied in both directions by TryVerifyOffer: with now at 12:00, an IssuedAt of
    /// 12:05 still passes and 12:05:01 fails, while an ExpiresAt of 11:55 fails and 11:55:01
    /// passes.
    /// </summary>
    public static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Web defaults give case-insensitive property matching and camelCase naming; the same options
    /// serve the offer, the signed claims and the state file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// On-disk shape of the state file: a schema number, which must be 1 for the file to be read
    /// back, and the highest recorded release sequence per channel name.
    /// </summary>
    private sealed record SelfUpdateState(
        [property: JsonPropertyName("schema_version")] int SchemaVersion,
        [property: JsonPropertyName("channels")] Dictionary<string, long> Channels);

    /// <summary>
    /// Returns null instead of throwing when the body is not an object, has no object-valued
    /// "setup_update" property or does not deserialize; a non-null result is still unverified and
    /// must go through TryVerifyOffer.
    /// </summary>
    public static SetupUpdateOffer? ReadOffer(JsonElement errorBody)
    {
        if (errorBody.ValueKind != JsonValueKind.Object ||
            !errorBody.TryGetProperty("setup_update", out var offer) ||
            offer.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<SetupUpdateOffer>(offer.GetRawText(), JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Validates exactly what Setup will restart into. The outer error is still
    /// untrusted: every field of the offer must match the signed body.
    /// </summary>
    public static bool TryVerifyOffer(
        SetupUpdateOffer? offer,
        string installId,
        string runningVersion,
        string runningBuild,
        DateTimeOffset now,
        out SetupUpdateClaims? claims,
        out string failure,
        IEnumerable<AccessLeaseTrustedKey>? trustedKeys = null,
        long minimumReleaseSequence = 0)
    {
        claims = null;
        // Cheap shape checks run before any decoding or signature work: schema 1, a non-blank
        // signed token of at most 4096 characters, the exact Endpoint, a non-blank DownloadTicket
        // of at most 8192 characters and a DownloadTicketExpiresIn from 1 to 600.
        if (offer is null || offer.SchemaVersion != 1 || string.IsNullOrWhiteSpace(offer.Signed) ||
            offer.Signed.Length > MaximumStateBytes || offer.Endpoint != Endpoint ||
            string.IsNullOrWhiteSpace(offer.DownloadTicket) || offer.DownloadTicket.Length > 8192 ||
            offer.DownloadTicketExpiresIn is <= 0 or > 600)
        {
            failure = "update_offer_malformed";
            return false;
        }

        // A null key list falls back to LorriNixAccessLeaseTrust.Keys; on failure the code set by
        // TryReadSigned is returned unchanged.
        if (!TryReadSigned(offer.Signed, trustedKeys ?? LorriNixAccessLeaseTrust.Keys,
                out var parsed, out failure))
        {
            return false;
        }

        // Binds the offer to this installation: the signed install hash must equal, ordinally, the
        // hash AccessLeaseVerifier computes from installId.
        if (!string.Equals(parsed!.InstallHash, AccessLeaseVerifier.InstallHash(installId),
                StringComparison.Ordinal))
        {
            failure = "update_other_install";
            return false;
        }

        // The signed lifetime must be positive and at most 600 seconds, so IssuedAt 1000 with
        // ExpiresAt 1600 passes but ExpiresAt 1601 fails; the window is then checked against now
        // with ClockSkew on both ends.
        if (parsed.ExpiresAt <= parsed.IssuedAt || parsed.ExpiresAt - parsed.IssuedAt > 600 ||
            DateTimeOffset.FromUnixTimeSeconds(parsed.IssuedAt) > now + ClockSkew ||
            DateTimeOffset.FromUnixTimeSeconds(parsed.ExpiresAt) <= now - ClockSkew)
        {
            failure = "update_expired";
            return false;
        }

        // Format checks on the signed claims alone: the channel is dev, beta or stable; the build
        // starts with a letter or digit and has at most 128 characters; the sequence is positive;
        // the size runs from 1 byte to 1 GiB; the hash is 64 hex digits in either case. A null
        // build or hash fails its pattern instead of throwing.
        if (parsed.Channel is not ("dev" or "beta" or "stable") ||
            !ProductVersionComparer.IsValid(parsed.ProductVersion) ||
            !BuildPattern().IsMatch(parsed.BuildVersion ?? string.Empty) ||
            parsed.ReleaseSequence <= 0 ||
            parsed.SetupSize is <= 0 or > MaximumSetupBytes ||
            !HashPattern().IsMatch(parsed.SetupSha256 ?? string.Empty))
        {
            failure = "update_offer_malformed";
            return false;
        }

        // Every outer field must equal its signed counterpart; only the hash ignores case, so an
        // offer with uppercase hex still matches a lowercase signed hash.
        if (offer.Channel != parsed.Channel || offer.Version != parsed.ProductVersion ||
            offer.BuildVersion != parsed.BuildVersion ||
            offer.ReleaseSequence != parsed.ReleaseSequence ||
            offer.SetupSize != parsed.SetupSize ||
            !string.Equals(offer.SetupSha256, parsed.SetupSha256, StringComparison.OrdinalIgnoreCase))
        {
            failure = "update_offer_mismatch";
            return false;
        }

        // Compare the product version only, not the build.
        if (ProductVersionComparer.Compare(parsed.ProductVersion, runningVersion) < 0)
        {
            failure = "update_older_version";
            return false;
        }

        // The same product version with the same build is not an update.
        if (string.Equals(parsed.ProductVersion, runningVersion, StringComparison.Ordinal) &&
            string.Equals(parsed.BuildVersion, runningBuild, StringComparison.Ordinal))
        {
            failure = "update_same_build";
            return false;
        }

        // Equal sequences pass: with minimumReleaseSequence 7, an offer with sequence 7 is
        // accepted and 6 is refused; the default 0 accepts every positive sequence.
        if (parsed.ReleaseSequence < minimumReleaseSequence)
        {
            failure = "update_older_sequence";
            return false;
        }

        // The returned claims are a copy with the hash lowercased, whatever case the signed body
        // used.
        claims = parsed with { SetupSha256 = parsed.SetupSha256!.ToLowerInvariant() };
        failure = string.Empty;
        return true;
    }

    /// <summary>
    /// An empty or null running publisher accepts any candidate; otherwise the two must match
    /// exactly, case included.
    /// </summary>
    public static bool PublisherAllows(string runningPublisher, string candidatePublisher)
    {
        return string.IsNullOrEmpty(runningPublisher) ||
               string.Equals(runningPublisher, candidatePublisher, StringComparison.Ordinal);
    }

    /// <summary>
    /// Matches only a list of exactly two arguments: RestartArgument followed by "1234" gives 1234,
    /// while "0", "-5", a non-number or any extra argument gives null.
    /// </summary>
    public static int? StartedBySelfUpdate(IReadOnlyList<string> args)
    {
        return args is [RestartArgument, { } raw] && int.TryParse(raw, out var id) && id > 0
            ? id
            : null;
    }

    /// <summary>
    /// Produces the arguments StartedBySelfUpdate expects, with the process id written in invariant
    /// culture so it parses back as a plain integer; the working directory is the setup file's
    /// folder, or empty when the path has none.
    /// </summary>
    public static ProcessStartInfo RestartInfo(string setupPath, int currentProcessId)
    {
        var info = new ProcessStartInfo
        {
            FileName = setupPath,
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(setupPath) ?? string.Empty
        };
        info.ArgumentList.Add(RestartArgument);
        info.ArgumentList.Add(currentProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return info;
    }

    /// <summary>
    /// Returns 0 when the file is missing or over 4096 bytes, has another schema, lacks the channel
    /// or holds a non-positive value, and also on I/O, access or JSON errors; any other exception
    /// propagates.
    /// </summary>
    public static long HighestSequence(string path, string channel)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length > MaximumStateBytes)
            {
                return 0;
            }
            var state = JsonSerializer.Deserialize<SelfUpdateState>(File.ReadAllBytes(path), JsonOptions);
            return state?.SchemaVersion == 1 && state.Channels is not null &&
                   state.Channels.TryGetValue(channel, out var sequence) && sequence > 0
                ? sequence
                : 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            JsonException)
        {
            return 0;
        }
    }

    public static void RecordSequence(string path, string channel, long sequence)
    {
        // Only the three known channels and positive sequences can be written, so every stored
        // value is one HighestSequence accepts back.
        if (channel is not ("dev" or "beta" or "stable"))
        {
            throw new ArgumentOutOfRangeException(nameof(channel));
        }
        if (sequence <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sequence));
        }
        // Rebuilds the map from the three known channels through HighestSequence, so an unreadable
        // file starts from empty and any other key in the file is dropped on rewrite.
        var channels = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var item in new[] { "dev", "beta", "stable" })
        {
            var value = HighestSequence(path, item);
            if (value > 0)
            {
                channels[item] = value;
            }
        }
        // The stored value never decreases: with 12 stored, recording 9 or 12 returns without
        // writing, while 13 replaces it.
        if (channels.TryGetValue(channel, out var current) && current >= sequence)
        {
            return;
        }
        channels[channel] = sequence;
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        // Writing to a side file and then moving it over the target means a write that fails
        // part-way leaves the stored state as it was.
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(
            new SelfUpdateState(1, channels), JsonOptions));
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// Returns &lt;temp&gt;/LorriNixSetup/update, or the same subpath under temporaryRoot when one
    /// is given; the directory is not created here.
    /// </summary>
    public static string DownloadDirectory(string? temporaryRoot = null)
    {
        return Path.Combine(temporaryRoot ?? Path.GetTempPath(), "LorriNixSetup", "update");
    }

    /// <summary>
    /// The token is base64url(JSON claims), a dot, then base64url(signature). The signature covers
    /// the ASCII bytes of the first segment exactly as received, so the claims are verified in the
    /// form that was signed, not after re-encoding.
    /// </summary>
    private static bool TryReadSigned(string token, IEnumerable<AccessLeaseTrustedKey> keys,
        out SetupUpdateClaims? claims, out string failure)
    {
        claims = null;
        var parts = token.Split('.');
        if (parts.Length != 2)
        {
            failure = "update_signature_malformed";
            return false;
        }
        SetupUpdateClaims? parsed;
        byte[] signature;
        try
        {
            parsed = JsonSerializer.Deserialize<SetupUpdateClaims>(FromBase64Url(parts[0]), JsonOptions);
            signature = FromBase64Url(parts[1]);
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            failure = "update_signature_malformed";
            return false;
        }
        // Checked before the key lookup: the claims version must be 1 and the kind must equal
        // Kind.
        if (parsed is null || parsed.Version != 1 || parsed.Kind != Kind)
        {
            failure = "update_wrong_kind";
            return false;
        }
        // The key is picked by the KeyId read from the not yet verified claims; the first exact
        // match is used.
        var key = keys.FirstOrDefault(candidate =>
            string.Equals(candidate.KeyId, parsed.KeyId, StringComparison.Ordinal));
        if (key is null)
        {
            failure = "update_unknown_key";
            return false;
        }
        using var ecdsa = System.Security.Cryptography.ECDsa.Create();
        try
        {
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.SubjectPublicKeyInfoBase64), out _);
            // Accepts only a 256-bit key and a 64-byte signature laid out as r then s, 32 bytes
            // each, over a SHA-256 digest; a key import or verification error also becomes
            // update_bad_signature.
            if (ecdsa.KeySize != 256 || signature.Length != 64 || !ecdsa.VerifyData(System.Text.Encoding.ASCII.GetBytes(parts[0]),
                    signature, System.Security.Cryptography.HashAlgorithmName.SHA256,
                    System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                failure = "update_bad_signature";
                return false;
            }
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            failure = "update_bad_signature";
            return false;
        }
        claims = parsed;
        failure = string.Empty;
        return true;
    }

    /// <summary>
    /// Undoes base64url: maps - and _ back to + and /, then restores padding from the length, so 10
    /// characters get "==" and 11 get "="; a length with remainder 1, such as 5, throws
    /// FormatException, which TryReadSigned catches.
    /// </summary>
    private static byte[] FromBase64Url(string value)
    {
        var text = value.Replace('-', '+').Replace('_', '/');
        var padding = (text.Length % 4) switch
        {
            2 => "==",
            3 => "=",
            0 => string.Empty,
            _ => throw new FormatException()
        };
        return Convert.FromBase64String(text + padding);
    }

    /// <summary>
    /// Build label: one letter or digit, then up to 127 more letters, digits, dots, underscores or
    /// hyphens.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]{0,127}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex BuildPattern();

    [System.Text.RegularExpressions.GeneratedRegex("^[0-9a-fA-F]{64}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex HashPattern();
}
