/*
 * Builds a read-only diagnostic snapshot of a client installation: the current and rollback
 * product identities, usage of several storage directories, the count of pending transaction
 * files, a journal-bound staging check and recent setup attempts. Capture drives everything; every
 * file read goes through ReadJson and every directory walk through Measure, and both call NoLinks
 * to check the path against an allowed root first. Errors that Unavailable accepts are turned into
 * nulls, counters or incomplete flags instead of being thrown, so one bad file never stops the
 * whole snapshot.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LorriNix.Installation;

public static class ClientInstallationDiagnostics
{
    public static object Capture(ProductPaths paths, DateTimeOffset? observedAt = null)
    {
        // The single timestamp serves both as ObservedAt and as the reference point for the 14-day
        // log age check in Measure.
        var now = observedAt ?? DateTimeOffset.UtcNow;
        var current = Identity(paths.ProgramsRoot, paths.InstallRoot);
        using var state = ReadJson(paths.DataRoot, Path.Combine(paths.UpdatesRoot, "state.json"));
        using var rollback = ReadJson(paths.DataRoot, Path.Combine(paths.UpdatesRoot, "retention-candidate.json"));
        // The rollback directory from updater state is kept only if that state's installed
        // versions equal the current manifest's. For example, state saying 2.1 while the manifest
        // says 2.2 clears it.
        string? directory = Text(state?.RootElement, "rollback", "directoryName");
        string? source = "updater-state";
        if (current is null || Text(state?.RootElement, "installed", "productVersion") != current.ProductVersion ||
            Text(state?.RootElement, "installed", "buildVersion") != current.BuildVersion) directory = null;
        // A retention receipt whose manifest hash equals the current manifest's hash overrides
        // updater state, even when its BackupDirectoryName is missing, which then leaves directory
        // null.
        if (current is not null && Text(rollback?.RootElement, "ActiveManifestSha256") == current.ManifestSha256)
        {
            directory = Text(rollback?.RootElement, "BackupDirectoryName");
            source = "manifest-bound-receipt";
        }
        ProductIdentity? previous = null;
        // The name must be "product-" plus 32 hex digits, or 8 digits, 6 digits and 8 hex digits
        // joined by hyphens. Because separators and dots cannot match, the combined path stays
        // directly under RollbackRoot.
        if (directory is not null && Regex.IsMatch(directory, @"\Aproduct-(?:[0-9a-fA-F]{32}|[0-9]{8}-[0-9]{6}-[0-9a-fA-F]{8})\z"))
            previous = Identity(paths.DataRoot, Path.Combine(paths.RollbackRoot, directory));
        var setup = SetupAttempts(paths);
        // JournalMaximumRecords and JournalDiagnosticRecords repeat the 512 and 10 limits used
        // inside SetupAttempts. The reference source is reported only when a previous product was
        // actually resolved.
        return new { SchemaVersion = 1, ObservedAt = now, Available = true, ClientPresent = current is not null,
            RollbackAvailable = previous is not null, Product = current, PreviousProduct = previous,
            RollbackReferenceSource = previous is null ? null : source, TransactionCount = TransactionCount(paths),
            Rollbacks = Measure(paths.DataRoot, paths.RollbackRoot, now), Backups = Measure(paths.DataRoot, paths.BackupsRoot, now),
            Downloads = Measure(paths.DataRoot, Path.Combine(paths.UpdatesRoot, "bootstrap"), now),
            Prepared = Measure(paths.DataRoot, Path.Combine(paths.UpdatesRoot, "prepared"), now),
            ProgramStaging = Measure(paths.DataRoot, paths.StagingRoot, now), SetupJournalStaging = SetupJournalStaging(paths, now),
            Logs = Measure(paths.DataRoot, paths.LogsRoot, now, true), RecentSetupAttempts = setup.Recent,
            Journal = new { JournalReadable = setup.Exists, JournalComplete = setup.Complete, JournalTruncated = setup.Truncated,
                JournalUnreadableEntries = setup.UnreadableEntries, JournalMaximumRecords = 512, JournalDiagnosticRecords = 10 } };
    }

    private static object SetupJournalStaging(ProductPaths paths, DateTimeOffset now)
    {
        using var transaction = ReadJson(paths.DataRoot, Path.Combine(paths.UpdatesRoot, "setup-transaction.json"));
        string? operation = Text(transaction?.RootElement, "operationId");
        string? staging = Text(transaction?.RootElement, "stagingDirectoryName");
        // Staging is measured only when operationId is a 32-hex-digit "N" GUID and the staging
        // name is exactly "LorriNix.staging-" followed by that id. This means a journal value
        // cannot point Measure at any other directory.
        bool valid = Guid.TryParseExact(operation, "N", out _) && staging == "LorriNix.staging-" + operation;
        return new { Valid = valid, Source = "journal-bound-product-staging-only",
            Observation = valid ? Measure(paths.ProgramsRoot, Path.Combine(paths.ProgramsRoot, staging!), now) : null };
    }

    /// <summary>
    /// Reads root/Manifests/product-manifest.json. Both versions must be 1–64 letters, digits, dots
    /// or hyphens, and the hash is taken from that same file.
    /// </summary>
    private static ProductIdentity? Identity(string allowed, string root)
    {
        string path = Path.Combine(root, "Manifests", "product-manifest.json");
        using var document = ReadJson(allowed, path);
        string? product = Text(document?.RootElement, "productVersion");
        string? build = Text(document?.RootElement, "buildVersion");
        if (product is null || build is null || !Regex.IsMatch(product, @"\A[0-9A-Za-z.-]{1,64}\z") || !Regex.IsMatch(build, @"\A[0-9A-Za-z.-]{1,64}\z")) return null;
        // If hashing fails with an accepted error, the whole identity is null rather than partial.
        try { return new(product, build, ProductManifestSerializer.HashFile(path)); }
        catch (Exception error) when (Unavailable(error)) { return null; }
    }

    public sealed record ProductIdentity(string ProductVersion, string BuildVersion, string ManifestSha256);

    public sealed record StorageObservation(bool Exists, bool Complete, int TopLevelDirectories, int Files,
        long Bytes, int OldLogFiles, int UnreadableEntries, int ReparseEntries, bool Truncated, int ProtectedEntries);

    /// <summary>
    /// Walks the tree iteratively with an explicit stack. Reparse points are counted but never
    /// followed, and entries named "Records" in any case are counted as protected and neither
    /// measured nor descended into. Complete is true only when nothing was unreadable, a reparse
    /// point, protected or cut off.
    /// </summary>
    private static StorageObservation Measure(string allowed, string root, DateTimeOffset now, bool logAge = false)
    {
        int files = 0, directories = 0, unreadable = 0, reparse = 0, old = 0, protectedEntries = 0;
        long bytes = 0; bool truncated = false, exists = false; int entries = 0;
        try
        {
            NoLinks(allowed, root); exists = Directory.Exists(root);
            // A missing root counts as complete and empty.
            if (!exists) return new(false, true, 0, 0, 0, 0, 0, 0, false, 0);
            var pending = new Stack<(string Path, int Depth)>(); pending.Push((root, 0));
            while (pending.TryPop(out var item))
            {
                // Children are pushed at depth + 1, so contents are enumerated down to depth 24. A
                // directory popped at depth 25 is skipped and marks the result truncated.
                if (item.Depth > 24) { truncated = true; continue; }
                try
                {
                    // Each directory is rechecked before enumeration. A failure here counts as one
                    // unreadable entry, and the walk carries on with the remaining stack.
                    NoLinks(allowed, item.Path);
                    foreach (var child in Directory.EnumerateFileSystemEntries(item.Path))
                    {
                        // The 8193rd entry stops the whole walk, and the counts gathered so far
                        // are still returned.
                        if (++entries > 8192) { truncated = true; pending.Clear(); break; }
                        try
                        {
                            var info = new FileInfo(child); var attributes = info.Attributes;
                            if (attributes.HasFlag(FileAttributes.ReparsePoint)) { reparse++; continue; }
                            if (Path.GetFileName(child).Equals("Records", StringComparison.OrdinalIgnoreCase))
                            {
                                protectedEntries++;
                                continue;
                            }
                            // TopLevelDirectories counts only the root's direct subdirectories,
                            // but deeper directories are still walked for files and bytes.
                            if (attributes.HasFlag(FileAttributes.Directory)) { if (item.Depth == 0) directories++; pending.Push((child, item.Depth + 1)); }
                            else
                            {
                                files++; bytes += info.Length;
                                // Old files need logAge, a write time more than 14 days before
                                // now, and a .log, .json, .jsonl or .txt extension.
                                if (logAge && info.LastWriteTimeUtc < now.UtcDateTime.AddDays(-14) &&
                                    Path.GetExtension(child).ToLowerInvariant() is ".log" or ".json" or ".jsonl" or ".txt") old++;
                            }
                        }
                        catch (Exception error) when (Unavailable(error)) { unreadable++; }
                    }
                }
                catch (Exception error) when (Unavailable(error)) { unreadable++; }
            }
        }
        catch (Exception error) when (Unavailable(error)) { unreadable++; }
        return new(exists, unreadable == 0 && reparse == 0 && !truncated && protectedEntries == 0, directories, files, bytes,
            old, unreadable, reparse, truncated, protectedEntries);
    }

    private sealed record SetupObservation(bool Exists, bool Complete, bool Truncated, int UnreadableEntries, object?[] Recent);

    private static SetupObservation SetupAttempts(ProductPaths paths)
    {
        try
        {
            NoLinks(paths.DataRoot, paths.InstallationLogsRoot);
            if (!Directory.Exists(paths.InstallationLogsRoot)) return new(false, true, false, 0, []);
            // Taking 513 entries is enough to detect more than 512 without listing the whole
            // directory.
            var page = Directory.EnumerateFiles(paths.InstallationLogsRoot, "setup-*.json").Take(513).ToArray();
            bool truncated = page.Length > 512;
            int unreadable = 0;
            object?[] recent = page.Take(512).OrderByDescending(File.GetLastWriteTimeUtc).Take(10).Select(path =>
                {
                    using var document = ReadJson(paths.DataRoot, path);
                    // Missing, oversized or non-object documents are dropped from Recent and
                    // counted as unreadable.
                    if (document?.RootElement is not { ValueKind: JsonValueKind.Object })
                    {
                        unreadable++;
                        return null;
                    }
                    // Each field goes through Stamp, Flag or Version, so a malformed value becomes
                    // null instead of rejecting the record.
                    return (object)new { Timestamp = Stamp(Text(document.RootElement, "timestampUtc")),
                        Succeeded = Flag(document.RootElement, "succeeded"), TargetVersion = Version(Text(document.RootElement, "targetVersion")),
                        VersionBefore = Version(Text(document.RootElement, "versionBefore")), VersionAfter = Version(Text(document.RootElement, "versionAfter")),
                        RollbackAttempted = Flag(document.RootElement, "rollbackAttempted"), RollbackVerified = Flag(document.RootElement, "rollbackVerified") };
                }).Where(value => value is not null).ToArray();
            return new(true, !truncated && unreadable == 0, truncated, unreadable, recent);
        }
        catch (Exception error) when (Unavailable(error))
        {
            // A failure before or during listing reports the journal as unreadable and incomplete,
            // with one unreadable entry.
            return new(false, false, false, 1, []);
        }
    }

    private static int? TransactionCount(ProductPaths paths)
    {
        try
        {
            NoLinks(paths.DataRoot, paths.UpdatesRoot);
            // The result ranges from 0 to 3 and is null when the updates root check fails.
            return new[] { "transaction.json", "setup-transaction.json", "companion-transaction.json" }
                .Count(name => File.Exists(Path.Combine(paths.UpdatesRoot, name)));
        }
        catch (Exception error) when (Unavailable(error))
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null for a missing file, an empty file, a file over 256 KiB or any accepted error.
    /// The caller owns and disposes the returned document.
    /// </summary>
    private static JsonDocument? ReadJson(string allowed, string path)
    {
        try
        {
            NoLinks(allowed, path); if (!File.Exists(path)) return null;
            // The share flags let writers and deleters keep the file open while it is read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            // The 262,144-byte cap also keeps the int cast on the next line in range.
            if (stream.Length <= 0 || stream.Length > 262_144) return null;
            var bytes = new byte[(int)stream.Length]; stream.ReadExactly(bytes);
            return JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 16 });
        }
        catch (Exception error) when (Unavailable(error)) { return null; }
    }

    private static void NoLinks(string allowed, string path)
    {
        // An allowed root that is itself a reparse point is rejected before the path check.
        // Callers catch this through Unavailable.
        if (Directory.Exists(allowed) && File.GetAttributes(allowed).HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidDataException("Diagnostic root is a reparse point.");
        SafePath.RejectReparseEscape(allowed, path);
    }

    /// <summary>
    /// Follows keys through nested objects. For example, ("installed", "productVersion") reads
    /// root.installed.productVersion, giving null at any non-object step, missing key, non-string
    /// leaf or string longer than 128 characters.
    /// </summary>
    private static string? Text(JsonElement? value, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (value is not { ValueKind: JsonValueKind.Object } ||
                !value.Value.TryGetProperty(key, out var next)) return null;
            value = next;
        }
        return value is { ValueKind: JsonValueKind.String } text && text.GetString() is { Length: <= 128 } content ? content : null;
    }

    /// <summary>
    /// Null unless the property is a literal JSON true or false, so strings like "true" are
    /// ignored.
    /// </summary>
    private static bool? Flag(JsonElement? value, string key) =>
        value is { ValueKind: JsonValueKind.Object } root &&
        root.TryGetProperty(key, out var inner) &&
        inner.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? inner.GetBoolean() : null;

    /// <summary>
    /// Applies the same 1–64 character version pattern that Identity uses.
    /// </summary>
    private static string? Version(string? value) => value is not null &&
        Regex.IsMatch(value, @"\A[0-9A-Za-z.-]{1,64}\z") ? value : null;

    /// <summary>
    /// Uses the culture-sensitive TryParse overload. Null or unparseable text gives null.
    /// </summary>
    private static DateTimeOffset? Stamp(string? value) =>
        DateTimeOffset.TryParse(value, out var stamped) ? stamped : null;

    /// <summary>
    /// Only these exception types count as expected unavailability, and any other exception
    /// propagates out of Capture.
    /// </summary>
    private static bool Unavailable(Exception error) => error is IOException or InvalidDataException or
        UnauthorizedAccessException or JsonException or ArgumentException;
}
