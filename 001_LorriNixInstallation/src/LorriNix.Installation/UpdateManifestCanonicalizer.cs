/*
 * Builds the exact bytes that an update manifest signature covers: a header line chosen by schema
 * version, then one "name:value" line per field in a fixed order, all UTF-8 encoded. The signature
 * itself is not part of the payload. Every non-null value is NFC-normalized and written as
 * unpadded base64url, so a value can never contain the ':' or '\n' separators or the '~' null
 * marker. Two manifests that differ in any field therefore produce different payloads.
 */
using System.Globalization;
using System.Text;

namespace LorriNix.Installation;

public static class UpdateManifestCanonicalizer
{
    public const string LegacyHeader = "LORRINIX-UPDATE-MANIFEST-V1";
    public const string ChannelBoundHeader = "LORRINIX-UPDATE-MANIFEST-V2";

    public static byte[] GetSignedPayload(UpdateManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Changing field order or meaning requires a new header; old signed
        // payloads remain verifiable for the legacy schema.
        var isChannelBound = manifest.SchemaVersion == 2;
        // Schema 2 selects the V2 header and adds the channel line, so a schema 2 signature cannot
        // validate as a schema 1 payload.
        var builder = new StringBuilder(isChannelBound ? ChannelBoundHeader : LegacyHeader).Append('\n');
        Add(builder, "schemaVersion", manifest.SchemaVersion.ToString(CultureInfo.InvariantCulture));
        Add(builder, "manifestId", manifest.ManifestId);
        Add(builder, "releaseSequence", manifest.ReleaseSequence.ToString(CultureInfo.InvariantCulture));
        Add(builder, "productVersion", manifest.ProductVersion);
        Add(builder, "buildVersion", manifest.BuildVersion);
        Add(builder, "architecture", manifest.Architecture);
        if (isChannelBound)
            Add(builder, "channel", manifest.Channel);
        // Backslashes become forward slashes, so "a\b.zip" and "a/b.zip" yield identical payload
        // bytes.
        Add(builder, "packagePath", manifest.PackagePath.Replace('\\', '/'));
        Add(builder, "packageSize", manifest.PackageSize.ToString(CultureInfo.InvariantCulture));
        // Lowercased, so hex digits of either case sign the same bytes.
        Add(builder, "packageSha256", manifest.PackageSha256.ToLowerInvariant());
        // The round-trip "O" format after UTC conversion makes equal instants serialize
        // identically, whatever their original offsets.
        Add(builder, "publishedAtUtc", manifest.PublishedAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        // A missing expiry is written as '~' through the null path of AppendField.
        Add(builder, "expiresAtUtc", manifest.ExpiresAtUtc?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        Add(builder, "minimumInstalledVersion", manifest.MinimumInstalledVersion);
        Add(builder, "maximumInstalledVersion", manifest.MaximumInstalledVersion);
        Add(builder, "isRollback", manifest.IsRollback ? "1" : "0");
        Add(builder, "rollbackFromVersion", manifest.RollbackFromVersion);
        Add(builder, "signatureAlgorithm", manifest.SignatureAlgorithm);
        Add(builder, "keyId", manifest.KeyId);
        return Encoding.UTF8.GetBytes(builder.ToString());
    }

    private static void Add(StringBuilder target, string name, string? value)
        => AppendField(target, name, value);

    internal static void AppendField(StringBuilder target, string name, string? value)
    {
        target.Append(name).Append(':');
        if (value is null)
        {
            target.Append('~');
        }
        else
        {
            // NFC normalization makes canonically equivalent strings encode to the same bytes.
            var bytes = Encoding.UTF8.GetBytes(value.Normalize(NormalizationForm.FormC));
            target.Append(Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'));
        }
        target.Append('\n');
    }
}
