using System.IO.Compression;
using System.Text.Json.Serialization;

namespace LorriNix.Installation;

/// <summary>Reads <c>Manifests/product-manifest.json</c>, and hashes files as it lists them.</summary>
public static class ProductManifestSerializer
{
    public const string RelativePath = "Manifests/product-manifest.json";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    public static ProductManifest Read(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<ProductManifest>(File.ReadAllBytes(path), JsonOptions)
                ?? throw new InvalidDataException("The product manifest is empty.");
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("The product manifest is not valid.", error);
        }
    }

    /// <summary>The lower-case hex SHA-256 of a file.</summary>
    public static string HashFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}

public static class ManifestValidator
{
    /// <summary>Checks the product identity and that every listed file is under <paramref name="root"/> with its SHA-256.</summary>
    public static void Validate(ProductManifest manifest, string root)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (manifest.SchemaVersion != 1 || manifest.CompatibilityVersion != "lorrinix-v1" || manifest.Architecture != "win-x64" ||
            !ProductVersionComparer.IsValid(manifest.ProductVersion) || string.IsNullOrWhiteSpace(manifest.BuildVersion) ||
            manifest.Components is not { Count: > 0 })
            throw new InvalidDataException("The product manifest has an invalid product identity.");
        var destinations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Components.SelectMany(component => component.Files ?? throw new InvalidDataException("A product component lists no files.")))
        {
            if (!destinations.Add(SafePath.NormalizeRelative(file.Destination)))
                throw new InvalidDataException("The product manifest installs two files to " + file.Destination + ".");
            var path = SafePath.ResolveChild(root, file.Source);
            SafePath.RejectReparseEscape(root, path);
            if (!File.Exists(path))
                throw new InvalidDataException("A product file is missing: " + file.Source + ".");
            if (!ProductManifestSerializer.HashFile(path).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("A product file does not match its SHA-256: " + file.Source + ".");
        }
    }
}

public static class ProductPackageArchive
{
    private const int MaximumEntries = 100_000;
    private const long MaximumExpandedBytes = 16L * 1024 * 1024 * 1024;

    /// <summary>Refuses any file under <paramref name="root"/> that the manifest does not list, and any link.</summary>
    public static void ValidatePayloadClosure(ProductManifest manifest, string root, string manifestPath)
    {
        var listed = manifest.Components.SelectMany(component => component.Files)
            .Select(file => SafePath.ResolveChild(root, file.Source))
            .Append(Path.GetFullPath(manifestPath))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in new DirectoryInfo(root).EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
        {
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidDataException("The product payload contains a link: " + Path.GetRelativePath(root, entry.FullName) + ".");
            if (entry is FileInfo && !listed.Contains(entry.FullName))
                throw new InvalidDataException("The product payload contains a file its manifest does not list: " + Path.GetRelativePath(root, entry.FullName) + ".");
        }
    }

    /// <summary>Extracts a verified package zip; no entry may leave the destination or appear twice.</summary>
    public static async Task ExtractVerifiedAsync(Stream package, string destinationRoot, CancellationToken cancellationToken)
    {
        using var archive = new ZipArchive(package, ZipArchiveMode.Read, leaveOpen: true);
        if (archive.Entries.Count > MaximumEntries) throw new InvalidDataException("The package has too many entries.");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long expanded = 0;
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var relative = SafePath.NormalizeRelative(entry.FullName);
            if (!names.Add(relative)) throw new InvalidDataException("The package lists " + entry.FullName + " twice.");
            var destination = SafePath.ResolveChild(destinationRoot, relative);
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(destination);
                continue;
            }
            expanded += entry.Length;
            if (expanded > MaximumExpandedBytes) throw new InvalidDataException("The package expands beyond the allowed size.");
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await using var input = entry.Open();
            await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true);
            await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
        }
    }
}
