/*
 * Holds what the updater records about the installed product, and the inputs used to check a
 * release. JsonUpdateStateStore keeps the installed version, the rollback copy, the highest
 * applied sequence and the last manifest id in state.json, and UpdateChannelEnrollmentStore keeps
 * the enrolled channel in channel.json. InstalledUpdateState.ResolveAsync pairs the installed
 * product with its saved state and gives null if either is missing or unreadable. Both stores
 * write through JsonFiles, which writes a temporary file and moves it into place.
 */
namespace LorriNix.Installation;

public sealed record UpdateVersionIdentity(string ProductVersion, string BuildVersion, long ReleaseSequence);

/// <summary>The version kept in the rollback folder <see cref="DirectoryName"/>.</summary>
public sealed record UpdateRollbackState(string ProductVersion, string BuildVersion, long ReleaseSequence, string DirectoryName);

/// <summary>What the updater knows is installed: <c>&lt;UpdatesRoot&gt;\state.json</c>.</summary>
public sealed class UpdateInstallationState(
    UpdateVersionIdentity installed,
    UpdateRollbackState? rollback,
    long highestAppliedSequence,
    string? lastManifestId)
{
    public UpdateVersionIdentity Installed { get; } = installed;
    /// <summary>
    /// Null when no rollback copy is recorded.
    /// </summary>
    public UpdateRollbackState? Rollback { get; } = rollback;
    public long HighestAppliedSequence { get; } = highestAppliedSequence;
    public string? LastManifestId { get; } = lastManifestId;
}

public sealed record UpdateVerificationContext(
    UpdateInstallationState State,
    UpdateChannel? ExpectedChannel,
    string ExpectedArchitecture,
    DateTimeOffset NowUtc,
    bool AllowDowngrade = false);

public sealed record SetupManifestVerificationContext(
    string ExpectedArchitecture,
    UpdateChannel ExpectedChannel,
    string ExpectedProductVersion,
    string ExpectedBuildVersion,
    long ExpectedPackageSize,
    string ExpectedPackageSha256,
    DateTimeOffset NowUtc);

public sealed record VerifiedUpdateDelta(UpdateDeltaIndex Delta, UpdateManifest Manifest);

public sealed class JsonUpdateStateStore(ProductPaths paths) : IUpdateStateStore
{
    private string FilePath => Path.Combine(paths.UpdatesRoot, "state.json");

    /// <summary>The saved state; null when there is none, as for a legacy product.</summary>
    public async Task<UpdateInstallationState?> LoadAsync(CancellationToken cancellationToken = default)
    {
        // A missing file means no state; a file that exists but can't be read or parsed throws to
        // the caller.
        if (!File.Exists(FilePath)) return null;
        var bytes = await File.ReadAllBytesAsync(FilePath, cancellationToken).ConfigureAwait(false);
        return UpdateManifestSerializer.Deserialize<UpdateInstallationState>(bytes, "Update state");
    }

    public Task SaveAsync(UpdateInstallationState state, CancellationToken cancellationToken = default)
    {
        // Writes synchronously; the returned task has already completed.
        JsonFiles.Write(FilePath, state);
        return Task.CompletedTask;
    }
}

public sealed record UpdateChannelEnrollment(UpdateChannel Channel, string Source, DateTimeOffset EnrolledAtUtc);

/// <summary>The channel this installation follows and who chose it: <c>&lt;UpdatesRoot&gt;\channel.json</c>.</summary>
public sealed class UpdateChannelEnrollmentStore(string updatesRoot)
{
    private string FilePath => Path.Combine(updatesRoot, "channel.json");

    public void Save(UpdateChannel channel, string source, DateTimeOffset enrolledAtUtc) =>
        JsonFiles.Write(FilePath, new UpdateChannelEnrollment(channel, source, enrolledAtUtc));

    public UpdateChannelEnrollment? Load()
    {
        // A missing file, as a FileNotFoundException is an IOException, or invalid content gives
        // null instead of an error.
        try { return UpdateManifestSerializer.Deserialize<UpdateChannelEnrollment>(File.ReadAllBytes(FilePath), "Channel enrollment"); }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException) { return null; }
    }
}

public sealed record ResolvedInstalledProduct(InstalledProductSnapshot Product, UpdateInstallationState State);

public static class InstalledUpdateState
{
    /// <summary>The installed product and its update state, or null when either is missing or unreadable.</summary>
    public static async Task<ResolvedInstalledProduct?> ResolveAsync(ProductPaths paths, IUpdateStateStore store, CancellationToken cancellationToken, InstalledProductResolver resolver)
    {
        // Without a resolved product the state is not read at all.
        if (resolver.TryResolve(paths) is not { } product) return null;
        // A present but unreadable state gives null, so callers see one answer for missing and
        // broken state.
        try { return await store.LoadAsync(cancellationToken).ConfigureAwait(false) is { } state ? new ResolvedInstalledProduct(product, state) : null; }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException) { return null; }
    }
}

internal static class JsonFiles
{
    /// <summary>Writes beside the destination and moves it over, so a reader never sees a torn file.</summary>
    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A new GUID for each write, such as "state.json.<32 hex digits>.tmp", keeps two writers
        // from sharing a temporary file.
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(value, UpdateManifestSerializer.JsonOptions));
        // Overwrites any existing file; if the move fails, the temporary file is deleted and the
        // error rethrown.
        try { File.Move(temporary, path, overwrite: true); }
        catch { File.Delete(temporary); throw; }
    }
}
