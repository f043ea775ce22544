/*
 * Persists and checks a record that a specific license text was accepted, identified by the
 * SHA-256 hash of that text with its line endings normalized. Record checks where acceptance
 * happened, builds a schema-1 record, writes it to a temporary file and then moves that file over
 * the target. Read returns null for a file that is missing, oversized, unreadable, malformed or
 * not schema 1. IsAccepted compares the stored hash with the current text's hash ignoring case, so
 * any change to the text other than its line endings voids an earlier acceptance.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorriNix.Installation;

public sealed record LicenseAcceptanceRecord(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("license_sha256")] string LicenseSha256,
    [property: JsonPropertyName("accepted_at_utc")] DateTimeOffset AcceptedAtUtc,
    [property: JsonPropertyName("product_version")] string ProductVersion,
    [property: JsonPropertyName("accepted_in")] string AcceptedIn);

public static class LicenseAcceptance
{
    public const string FileName = "license-acceptance.json";
    public const string AcceptedInSetup = "setup";
    public const string AcceptedInHub = "hub";
    private const int MaximumFileBytes = 16 * 1024;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string Hash(string licenseText)
    {
        ArgumentNullException.ThrowIfNull(licenseText);
        // Normalizing to "\n" makes CRLF and LF copies of the same license hash to the same value.
        var normalized = licenseText.ReplaceLineEndings("\n");
        var bytes = Encoding.UTF8.GetBytes(normalized);
        // Convert.ToHexString yields 64 uppercase hex characters, which IsHash accepts and
        // IsAccepted compares ignoring case.
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    public static string PathFor(ProductPaths paths) =>
        Path.Combine(paths.DataRoot, FileName);

    public static LicenseAcceptanceRecord? Read(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // Files larger than 16 KiB are treated as absent instead of being read into memory.
            if (!info.Exists || info.Length > MaximumFileBytes)
            {
                return null;
            }

            var record = JsonSerializer.Deserialize<LicenseAcceptanceRecord>(
                File.ReadAllBytes(path),
                JsonOptions);
            // A wrong schema version or a malformed hash returns null, just as a missing file
            // does, and a JSON null body also ends up null.
            return record is { SchemaVersion: 1 } && IsHash(record.LicenseSha256) ? record : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static bool IsAccepted(string path, string licenseText)
    {
        var record = Read(path);
        return record is not null &&
            string.Equals(record.LicenseSha256, Hash(licenseText), StringComparison.OrdinalIgnoreCase);
    }

    public static LicenseAcceptanceRecord Record(
        string path,
        string licenseText,
        string productVersion,
        string acceptedIn,
        DateTimeOffset acceptedAtUtc)
    {
        // Only the two source constants pass; any other value, null included, throws before any
        // file is touched.
        if (acceptedIn is not (AcceptedInSetup or AcceptedInHub))
        {
            throw new ArgumentOutOfRangeException(nameof(acceptedIn));
        }

        var record = new LicenseAcceptanceRecord(
            1,
            Hash(licenseText),
            acceptedAtUtc.ToUniversalTime(),
            productVersion ?? string.Empty,
            acceptedIn);

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The record goes to a sibling .tmp file first and is then moved over the target with
        // overwrite, so the target is replaced in one step instead of being written in place.
        var temporaryPath = path + ".tmp";
        File.WriteAllBytes(temporaryPath, JsonSerializer.SerializeToUtf8Bytes(record, JsonOptions));
        File.Move(temporaryPath, path, overwrite: true);
        return record;
    }

    /// <summary>
    /// Requires exactly 64 hex digits in either case; null fails.
    /// </summary>
    private static bool IsHash(string value) =>
        value is not null &&
        value.Length == 64 &&
        value.All(Uri.IsHexDigit);
}
