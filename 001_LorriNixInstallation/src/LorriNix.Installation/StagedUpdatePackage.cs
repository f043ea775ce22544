/*
 * Stages a verified update into its own folder under the staging root, either by downloading a
 * whole package or by assembling a prepared payload from delta files. StageAsync copies the
 * package stream to a part file while checking its size and SHA-256 against the signed manifest,
 * renames it, then extracts it into a payload folder. StagePayloadAsync instead writes each delta
 * file through a verifying writer. Both paths get their folder from CreateOperationRoot, finish
 * through Validated, which checks the payload's product manifest against the signed identity, and
 * delete the whole folder if any step throws.
 */
namespace LorriNix.Installation;

/// <summary>
/// PackagePath holds null for payload-staged updates, despite its non-nullable type, because
/// StagePayloadAsync passes null and Validated forwards it with the null-forgiving operator.
/// </summary>
public sealed record StagedUpdatePackage(string OperationId, string OperationRoot, string PackagePath, string PayloadRoot, ProductManifest ProductManifest);

public sealed class PreparedPayloadUpdateSource : IUpdateSource
{
    private readonly LocalUpdateSource _manifest;
    private readonly string _root;
    public PreparedPayloadUpdateSource(string manifestPath, string deltaPath, string payloadRoot)
    {
        _manifest = new LocalUpdateSource(manifestPath);
        // The manifest's directory becomes _root, and every later path and reparse check is taken
        // against it.
        _root = Path.GetDirectoryName(Path.GetFullPath(manifestPath)) ?? throw new InvalidDataException("Update manifest has no parent directory.");
        // Making the path relative to _root and resolving it again through SafePath.ResolveChild
        // ties DeltaPath and PayloadRoot to the manifest's directory.
        DeltaPath = SafePath.ResolveChild(_root, Path.GetRelativePath(_root, deltaPath));
        PayloadRoot = SafePath.ResolveChild(_root, Path.GetRelativePath(_root, payloadRoot));
    }
    public string DeltaPath { get; }
    public string PayloadRoot { get; }
    public Task<UpdateManifest> GetAvailableAsync(CancellationToken cancellationToken = default) => _manifest.GetAvailableAsync(cancellationToken);
    /// <summary>
    /// This method always throws, so this source can only be staged through StagePayloadAsync and
    /// OpenFile, never through StageAsync.
    /// </summary>
    public Task<Stream> OpenPackageAsync(UpdateManifest manifest, CancellationToken cancellationToken = default)
        => throw new InvalidOperationException("This prepared update has no package: it is staged from its assembled files.");
    public UpdateDeltaIndex ReadDelta()
    {
        // The reparse check runs on each read rather than in the constructor, so it sees the file
        // system as it is when the index is opened.
        SafePath.RejectReparseEscape(_root, DeltaPath);
        return UpdateDeltaSerializer.Read(DeltaPath);
    }
    internal Stream OpenFile(UpdateDeltaFile file)
    {
        var path = SafePath.ResolveChild(PayloadRoot, file.Path);
        SafePath.RejectReparseEscape(_root, path);
        // FileShare.Read lets other readers in but refuses writers while the stream is open.
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
    }
}

public sealed class UpdateStagingManager(ProductPaths paths)
{
    private readonly ProductPaths _paths = paths ?? throw new ArgumentNullException(nameof(paths));
    public async Task<StagedUpdatePackage> StageAsync(IUpdateSource source, VerifiedUpdateManifest verified, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(verified);
        // Any folder left by an earlier attempt with the same manifest id is deleted here, so
        // staging always starts empty.
        var (operationId, operationRoot) = CreateOperationRoot(verified.Manifest);
        // The download lands in package.part and is renamed only after its size and hash match, so
        // package.zip exists only in verified form.
        var packagePart = Path.Combine(operationRoot, "package.part");
        var packagePath = Path.Combine(operationRoot, "package.zip");
        var payloadRoot = Path.Combine(operationRoot, "payload");
        try
        {
            // The using block disposes the input stream before the move and extraction begin.
            await using (var input = await source.OpenPackageAsync(verified.Manifest, cancellationToken).ConfigureAwait(false))
            {
                await CopyAndVerifyAsync(input, packagePart, verified.Manifest, cancellationToken).ConfigureAwait(false);
            }
            File.Move(packagePart, packagePath);
            Directory.CreateDirectory(payloadRoot);
            await using (var package = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                await ProductPackageArchive.ExtractVerifiedAsync(package, payloadRoot, cancellationToken).ConfigureAwait(false);
            }
            return Validated(operationId, operationRoot, packagePath, payloadRoot, verified.Manifest);
        }
        catch
        {
            // The bare catch also covers cancellation; the partial folder is removed and the
            // original exception is rethrown unchanged.
            if (Directory.Exists(operationRoot))
            {
                Directory.Delete(operationRoot, recursive: true);
            }
            throw;
        }
    }

    /// <summary>Stages a prepared update from its assembled delta files rather than from a package.</summary>
    public async Task<StagedUpdatePackage> StagePayloadAsync(PreparedPayloadUpdateSource source, VerifiedUpdateDelta delta, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(delta);
        // The same id derivation as StageAsync means whole and payload staging for one manifest
        // share, and replace, the same folder.
        var (operationId, operationRoot) = CreateOperationRoot(delta.Manifest);
        var payloadRoot = Path.Combine(operationRoot, "payload");
        try
        {
            Directory.CreateDirectory(payloadRoot);
            // Directories listed in the delta are created first, so empty ones exist in the
            // payload too.
            foreach (var directory in delta.Delta.Directories)
            {
                Directory.CreateDirectory(SafePath.ResolveChild(payloadRoot, directory));
            }

            foreach (var file in delta.Delta.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var destination = SafePath.ResolveChild(payloadRoot, file.Path);
                // The destination is resolved beneath payloadRoot, so it always has a parent
                // directory.
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                await using var input = source.OpenFile(file);
                // A false result means the written file did not match its signed hash; the
                // exception then removes the whole operation folder.
                if (!await UpdateDeltaFileWriter.WriteVerifiedAsync(input, destination, file, cancellationToken).ConfigureAwait(false))
                {
                    throw new InvalidDataException("A prepared update file does not match its signed SHA-256: " + file.Path);
                }
            }
            return Validated(operationId, operationRoot, null, payloadRoot, delta.Manifest);
        }
        catch
        {
            if (Directory.Exists(operationRoot))
            {
                Directory.Delete(operationRoot, recursive: true);
            }
            throw;
        }
    }

    private (string OperationId, string OperationRoot) CreateOperationRoot(UpdateManifest manifest)
    {
        // ManifestId must be a hyphenated GUID, or this throws before any folder exists; for
        // example "0f8fad5b-d9cb-469f-a165-70867728950e" becomes the folder name
        // "0f8fad5bd9cb469fa16570867728950e".
        var operationId = Guid.ParseExact(manifest.ManifestId, "D").ToString("N");
        Directory.CreateDirectory(_paths.StagingRoot);
        var operationRoot = SafePath.ResolveChild(_paths.StagingRoot, operationId);
        if (Directory.Exists(operationRoot))
        {
            // The reparse check against DataRoot runs before the recursive delete of a leftover
            // folder.
            SafePath.RejectReparseEscape(_paths.DataRoot, operationRoot);
            Directory.Delete(operationRoot, recursive: true);
        }
        Directory.CreateDirectory(operationRoot);
        return (operationId, operationRoot);
    }

    private static StagedUpdatePackage Validated(string operationId, string operationRoot, string? packagePath, string payloadRoot, UpdateManifest manifest)
    {
        var productManifestPath = Path.Combine(payloadRoot, "Manifests", "product-manifest.json");
        var productManifest = ProductManifestSerializer.Read(productManifestPath);
        ManifestValidator.Validate(productManifest, payloadRoot);
        if (!string.Equals(productManifest.ProductVersion, manifest.ProductVersion, StringComparison.Ordinal)
            || !string.Equals(productManifest.BuildVersion, manifest.BuildVersion, StringComparison.Ordinal)
            || !string.Equals(productManifest.Architecture, manifest.Architecture, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Update package identity does not match its signed manifest.");
        }
        // Closure validation runs only after the identity checks pass.
        ProductPackageArchive.ValidatePayloadClosure(productManifest, payloadRoot, productManifestPath);
        return new StagedUpdatePackage(operationId, operationRoot, packagePath!, payloadRoot, productManifest);
    }

    public void Cleanup(StagedUpdatePackage staged)
    {
        ArgumentNullException.ThrowIfNull(staged);
        var root = SafePath.ResolveChild(_paths.StagingRoot, staged.OperationId);
        // The root is recomputed from the id and compared case-insensitively with the stored path,
        // so a record whose root points elsewhere throws instead of deleting.
        if (!string.Equals(root, Path.GetFullPath(staged.OperationRoot), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Update staging cleanup path is invalid.");
        }
        if (Directory.Exists(root))
        {
            Directory.Delete(root, recursive: true);
        }
    }

    private static async Task CopyAndVerifyAsync(Stream input, string destination, UpdateManifest manifest, CancellationToken cancellationToken)
    {
        if (!input.CanRead)
        {
            throw new InvalidDataException("Update package stream is not readable.");
        }
        // CreateNew fails if the part file already exists, and WriteThrough sends each write to
        // disk without waiting on the cache.
        await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, bufferSize: 128 * 1024, FileOptions.WriteThrough | FileOptions.SequentialScan | FileOptions.Asynchronous);
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var buffer = new byte[128 * 1024];
        long total = 0;
        while (true)
        {
            var read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            // The checked addition throws on overflow rather than wrapping to a small total that
            // would pass the limit.
            total = checked(total + read);
            // The limit is enforced while streaming, so an oversized stream stops early; with
            // PackageSize 1000, a read bringing the total to 1100 throws before that chunk is
            // written.
            if (total > manifest.PackageSize || total > UpdateManifestVerifier.MaximumPackageBytes)
            {
                throw new InvalidDataException("Update package is larger than its signed size.");
            }
            hash.AppendData(buffer.AsSpan(0, read));
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
        // A stream shorter than the signed size is caught here, after the flush.
        if (total != manifest.PackageSize)
        {
            throw new InvalidDataException("Update package size does not match its manifest.");
        }
        // FromHexString throws if the signed hash is not valid hexadecimal.
        var expected = Convert.FromHexString(manifest.PackageSha256);
        var actual = hash.GetHashAndReset();
        // FixedTimeEquals returns false when the two lengths differ, so a hash of the wrong length
        // fails here too.
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(expected, actual))
        {
            throw new InvalidDataException("Update package SHA-256 does not match its manifest.");
        }
    }
}

public sealed record UpdateHealthCheckResult(bool IsHealthy, string? ErrorCode = null);

/// <summary>
/// Implementers must supply the first three members; the two wait methods have default bodies that
/// report Unknown.
/// </summary>
public interface IProductUpdateRuntime
{
    Task<bool> StopOwnedAsync(string installRoot, CancellationToken cancellationToken = default);
    Task RestartAsync(string installRoot, CancellationToken cancellationToken = default);
    Task<UpdateHealthCheckResult> CheckHealthAsync(string installRoot, CancellationToken cancellationToken = default);

    /// <summary>
    /// Waits until the installed product's files are released. The default reports
    /// <see cref="ProductFilesRelease.Unknown"/> for runtimes that have nothing to wait on.
    /// </summary>
    Task<ProductFilesRelease> ReleaseProductFilesAsync(string installRoot, CancellationToken cancellationToken = default)
        => Task.FromResult(ProductFilesRelease.Unknown);

    /// <summary>
    /// Waits until the staged payload's files are free. The default reports
    /// <see cref="ProductFilesRelease.Unknown"/>.
    /// </summary>
    Task<ProductFilesRelease> WaitForStagedFilesAsync(string payloadRoot, CancellationToken cancellationToken = default)
        => Task.FromResult(ProductFilesRelease.Unknown);
}

public sealed class WindowsProductProcessLauncher : IProductProcessLauncher
{
    /// <summary>
    /// The executable is started through the shell with the system directory as its working
    /// directory. The returned Process is disposed at once, so the launcher does not track it, and
    /// the null check covers starts that return no process.
    /// </summary>
    public void Start(string executablePath)
        => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(executablePath)
        {
            UseShellExecute = true,
            WorkingDirectory = Environment.SystemDirectory,
        })?.Dispose();
}
