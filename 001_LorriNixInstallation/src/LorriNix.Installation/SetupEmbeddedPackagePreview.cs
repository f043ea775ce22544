/*
 * Builds a SetupEmbeddedPackagePreview from a package archive stream by finding exactly one
 * manifest entry, reading it under a size cap and validating it as JSON. Read works in a fixed
 * order: entry count, manifest lookup, bounded read, product identity, versions, then one pass
 * over the components that records which companion ids appear. Every rejected check throws
 * InvalidDataException. The caller keeps ownership of the stream because the archive is opened
 * with leaveOpen.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace LorriNix.Installation;

/// <summary>
/// Read-only inventory of the installer's embedded package: its versions and
/// which game companions it includes. Nothing is downloaded, decrypted or
/// extracted.
/// </summary>
public sealed record SetupEmbeddedPackagePreview(
    string ProductVersion,
    string BuildVersion,
    bool IncludesAssettoCompanion,
    bool IncludesBeamNgCompanion,
    bool IncludesForzaCompanion,
    bool IncludesCarXCompanion = false);

/// <summary>
/// Parses the manifest inside an embedded package archive: the archive is
/// enumerated and the JSON manifest checked, but no payload is extracted or
/// opened.
/// </summary>
public static class SetupEmbeddedPackagePreviewReader
{
    private const string ManifestPath = "Manifests/product-manifest.json";
    private const int MaximumManifestBytes = 256 * 1024;
    private const int MaximumArchiveEntries = 20_000;
    private const int MaximumComponents = 32;
    private const int MaximumFilesPerComponent = 10_000;

    public static SetupEmbeddedPackagePreview Read(Stream package)
    {
        ArgumentNullException.ThrowIfNull(package);

        using var archive = new ZipArchive(package, ZipArchiveMode.Read, leaveOpen: true);
        // Rejects both an empty archive and one with more than 20,000 entries.
        if (archive.Entries.Count is > MaximumArchiveEntries or 0)
        {
            throw new InvalidDataException("The embedded package has an invalid entry count.");
        }

        // Backslashes are turned into slashes, so a manifest stored with Windows separators still
        // matches. The match is ordinal and case-sensitive. Take(2) is enough to tell a single
        // manifest from a duplicated one.
        ZipArchiveEntry[] manifests = archive.Entries
            .Where(entry => entry.FullName.Replace('\\', '/').Equals(ManifestPath, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        // Length is the size the entry declares. The read loop below applies the same limit again
        // to the bytes the entry actually yields.
        if (manifests.Length != 1 || manifests[0].Length is <= 0 or > MaximumManifestBytes)
        {
            throw new InvalidDataException("The embedded product manifest is missing, duplicated or too large.");
        }

        using Stream stream = manifests[0].Open();
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int count;
        while ((count = stream.Read(chunk)) != 0)
        {
            // Checked before writing, so a buffer 100 bytes under the limit plus an 8192-byte
            // chunk throws rather than growing past 256 KiB.
            if (buffer.Length + count > MaximumManifestBytes)
            {
                throw new InvalidDataException("The embedded product manifest exceeds its size limit.");
            }

            buffer.Write(chunk, 0, count);
        }

        byte[] bytes = buffer.ToArray();
        // A leading three-byte marker is dropped, so only the JSON text reaches the parser.
        if (bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
        {
            bytes = bytes[3..];
        }

        using JsonDocument document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 16 });
        JsonElement root = document.RootElement;
        // schemaVersion must be a number that reads as the Int32 value 1. compatibilityVersion and
        // architecture must equal their expected strings exactly.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("schemaVersion", out JsonElement schemaVersion)
            || schemaVersion.ValueKind != JsonValueKind.Number
            || !schemaVersion.TryGetInt32(out int schema)
            || schema != 1
            || !root.TryGetProperty("compatibilityVersion", out JsonElement compatibility)
            || compatibility.ValueKind != JsonValueKind.String
            || compatibility.GetString() != "lorrinix-v1"
            || !root.TryGetProperty("architecture", out JsonElement architecture)
            || architecture.ValueKind != JsonValueKind.String
            || architecture.GetString() != "win-x64")
        {
            throw new InvalidDataException("The embedded product manifest has an invalid product identity.");
        }

        string productVersion = RequiredString(root, "productVersion");
        string buildVersion = RequiredString(root, "buildVersion");
        // Both versions are limited to 80 characters. The build version may contain only ASCII
        // letters, digits, '-', '.' and '_'.
        if (!ProductVersionComparer.IsValid(productVersion) || productVersion.Length > 80 || buildVersion.Length > 80
            || !buildVersion.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_'))
        {
            throw new InvalidDataException("The embedded product version is invalid.");
        }

        // The components array must hold between 1 and 32 entries.
        if (!root.TryGetProperty("components", out JsonElement components)
            || components.ValueKind is not JsonValueKind.Array
            || components.GetArrayLength() is > MaximumComponents or 0)
        {
            throw new InvalidDataException("The embedded component inventory is invalid.");
        }

        // Collects ids so a repeated component id fails the inventory check.
        var identities = new HashSet<string>(StringComparer.Ordinal);
        bool assetto = false;
        bool beam = false;
        bool forza = false;
        bool carx = false;
        foreach (JsonElement component in components.EnumerateArray())
        {
            if (component.ValueKind is not JsonValueKind.Object)
            {
                throw new InvalidDataException("The embedded component inventory is invalid.");
            }

            string id = RequiredString(component, "id");
            // Each component needs an id of at most 80 characters that no earlier component used,
            // and a files array of 1 to 10,000 entries. The individual file entries are not
            // inspected.
            if (id.Length is > 80
                || !identities.Add(id)
                || !component.TryGetProperty("files", out JsonElement files)
                || files.ValueKind is not JsonValueKind.Array
                || files.GetArrayLength() is > MaximumFilesPerComponent or 0)
            {
                throw new InvalidDataException("The embedded component inventory is invalid.");
            }

            // Flags are set only on an exact ordinal id match. Components with other ids pass
            // validation without setting any flag.
            if (id == "assetto-adapter")
            {
                assetto = true;
            }

            if (id == "beamng-adapter")
            {
                beam = true;
            }

            if (id == WindowsPrerequisites.ForzaComponentId)
            {
                forza = true;
            }

            if (id == SetupPackageInventory.CarXComponentId)
            {
                carx = true;
            }
        }

        return new SetupEmbeddedPackagePreview(productVersion, buildVersion, assetto, beam, forza, carx);
    }

    private static string RequiredString(JsonElement element, string name)
    {
        // A missing property, a non-string value, or an empty or whitespace-only string all fail.
        if (!element.TryGetProperty(name, out JsonElement value)
            || value.ValueKind is not JsonValueKind.String
            || string.IsNullOrWhiteSpace(value.GetString()))
        {
            throw new InvalidDataException("The embedded product manifest has an invalid " + name + ".");
        }

        // The value is returned as stored, without trimming.
        return value.GetString()!;
    }
}
