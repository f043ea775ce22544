/*
 * Serializes product maintenance through an exclusively opened lock file under the updates folder,
 * and records which rollback folder setup left behind. Acquire opens the lock once and refuses a
 * reparse-point data root. AcquireAsync retries Acquire while another holder blocks it.
 * QueueSetupRetention saves the installed manifest hash with the rollback folder name.
 */
using System.Diagnostics;
using System.Security.AccessControl;

namespace LorriNix.Installation;

public static class ProductMaintenanceLock
{
    public static FileStream Acquire(ProductPaths paths)
    {
        if (Directory.Exists(paths.DataRoot) && (File.GetAttributes(paths.DataRoot)&FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Maintenance data root cannot be a reparse point.");
        SafePath.RejectReparseEscape(paths.DataRoot, paths.UpdatesRoot);
        Directory.CreateDirectory(paths.UpdatesRoot);
        var path=Path.Combine(paths.UpdatesRoot,"maintenance.lock");
        SafePath.RejectReparseEscape(paths.DataRoot,path);
        // FileShare.None makes this open fail while any other handle exists, so the returned
        // stream is the lock and it is held until disposed.
        return new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
    }

    public static async Task<FileStream> AcquireAsync(ProductPaths paths,TimeSpan wait,CancellationToken cancellationToken)
    {
        var waited=Stopwatch.StartNew();
        while(true)
        {
            // Retries every 250 ms only while the failure is a sharing conflict and the wait has
            // not elapsed; after that the IOException escapes, and cancellation ends the delay by
            // throwing.
            try{return Acquire(paths);}
            catch(IOException exception) when(IsHeldElsewhere(exception)&&waited.Elapsed<wait)
            {await Task.Delay(TimeSpan.FromMilliseconds(250),cancellationToken).ConfigureAwait(false);}
        }
    }

    public static bool IsHeldElsewhere(IOException exception)
    {
        // Missing paths are real failures, not contention. Off Windows, any other IOException
        // counts as held; on Windows the low 16 bits must be 32 or 33, the sharing and lock
        // violation codes.
        if(exception is FileNotFoundException or DirectoryNotFoundException or PathTooLongException) return false;
        if(!OperatingSystem.IsWindows()) return true;
        var hresult=exception.HResult&0xFFFF;
        return hresult is 32 or 33;
    }
}

public sealed record ProductMaintenanceResult(int DeletedFiles,int PreservedEntries,bool Deferred);

internal sealed record PendingProductRetention(string ActiveManifestSha256,string BackupDirectoryName);
internal sealed record OwnedBackupFile(string Path,string Sha256);
internal sealed record CompanionBackupReceipt(int SchemaVersion,string GameId,IReadOnlyList<OwnedBackupFile> Files);
internal sealed record CompanionRetentionReceipt(string ActiveManifestSha256,IReadOnlyList<CompanionRollbackEntry> Entries);

public static class ProductMaintenance
{
    /// <summary>
    /// Queues the rollback folder of the version just replaced for retention, bound to the installed manifest:
    /// <c>&lt;UpdatesRoot&gt;\retention-candidate.json</c>. With no rollback folder, any earlier candidate is dropped.
    /// </summary>
    public static void QueueSetupRetention(ProductPaths paths, string? rollbackPath)
    {
        var candidate = Path.Combine(paths.UpdatesRoot, "retention-candidate.json");
        Directory.CreateDirectory(paths.UpdatesRoot);
        if (rollbackPath is null)
        {
            File.Delete(candidate);
            return;
        }
        // Trimming the trailing separator keeps a path ending in a separator from yielding an
        // empty name.
        var backup = Path.GetFileName(Path.TrimEndingDirectorySeparator(rollbackPath));
        // Rebuilding the path from the root and comparing case-insensitively requires rollbackPath
        // to be a direct child of RollbackRoot.
        if (!SafePath.ResolveChild(paths.RollbackRoot, backup).Equals(Path.GetFullPath(rollbackPath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The rollback folder is not in the rollback root.");
        var manifest = ProductManifestSerializer.HashFile(Path.Combine(paths.InstallRoot, "Manifests", "product-manifest.json"));
        File.WriteAllText(candidate, JsonSerializer.Serialize(new PendingProductRetention(manifest, backup)));
    }
}
