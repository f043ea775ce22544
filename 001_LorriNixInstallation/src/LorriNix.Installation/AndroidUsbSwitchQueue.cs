using System.ComponentModel;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace LorriNix.Installation;

/// <summary>
/// The queue through which the per-user desktop app asks a privileged task to
/// switch an Android phone into USB accessory mode.
///
/// The app drops a request for each phone it wants switched, and the task
/// performs the switch and writes a result beside it. The file name and the
/// request id must match a fixed pattern, and the phone identity is checked
/// before it is used.
/// </summary>
public static partial class AndroidUsbSwitchQueue
{
    /// <summary>
    /// How long a result is kept for the requesting process to read. Anything
    /// older is swept so unanswered results cannot accumulate.
    /// </summary>
    public static readonly TimeSpan ResultLifetime = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Parse rejects a payload larger than this or an empty one. Process also caps its read of a
    /// request file at this size.
    /// </summary>
    public const int MaximumRequestBytes = 4096;

    /// <summary>
    /// The most requests handled in one run.
    /// </summary>
    public const int MaximumRequestsPerRun = 4;

    /// <summary>
    /// S-1-3-4 is the OWNER RIGHTS SID. An entry for it replaces the implicit rights a file's owner
    /// would otherwise have, so the creator of a request file gets only the rights listed below.
    /// </summary>
    private static readonly SecurityIdentifier OwnerRights
        = new("S-1-3-4");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        // Reject fields we never write rather than silently ignoring them, so
        // a request cannot grow a new meaning by carrying an extra property.
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    public static string RequestsRoot(string androidRoot)
        => Path.Combine(Path.GetFullPath(androidRoot), "requests");

    public static string ResultsRoot(string androidRoot)
        => Path.Combine(Path.GetFullPath(androidRoot), "results");

    public static bool IsRequestFileName(string name)
        => RequestFilePattern().IsMatch(name);

    public static AndroidUsbSwitchRequest Parse(byte[] json, string fileName)
    {
        ArgumentNullException.ThrowIfNull(json);

        // An empty file is rejected here, before deserializing.
        if (json.Length > MaximumRequestBytes || json.Length == 0)
        {
            throw new InvalidDataException("The switch request has an invalid size.");
        }

        if (!IsRequestFileName(fileName))
        {
            throw new InvalidDataException("The switch request name is invalid.");
        }

        AndroidUsbSwitchRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<AndroidUsbSwitchRequest>(json, JsonOptions);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("The switch request is malformed.", ex);
        }

        // The id must equal the file name without ".json", compared ordinally. This way the result
        // written as RequestId.json answers the request file of the same name.
        if (request is null
            || request.RequestId is null
            || !RequestIdPattern().IsMatch(request.RequestId)
            || !fileName.Equals(request.RequestId + ".json", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The switch request is invalid.");
        }

        // The phone identity is checked before it ever reaches switchPhone.
        if (!AndroidUsbDriverSetup.IsPhoneInstanceId(request.Phone))
        {
            throw new InvalidDataException("The phone identity is not a USB device instance.");
        }

        return request;
    }

    /// <summary>
    /// The access rules for a request folder: the user may list the folder and
    /// create files in it, files created below it are inherited a limited set
    /// of rights for the user, and the owner of each such file gets the same
    /// limited set through OWNER RIGHTS.
    /// </summary>
    public static IReadOnlyList<FileSystemAccessRule> RequestFolderRules(SecurityIdentifier user)
        =>
        [
            // The folder itself.
            new(
                user,
                FileSystemRights.ListDirectory | FileSystemRights.CreateFiles | FileSystemRights.ReadExtendedAttributes |
                FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions |
                FileSystemRights.Synchronize,
                InheritanceFlags.None,
                PropagationFlags.None,
                AccessControlType.Allow),

            // Files created in the folder.
            new(
                user,
                FileSystemRights.ListDirectory | FileSystemRights.CreateFiles | FileSystemRights.AppendData |
                FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes |
                FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete |
                FileSystemRights.ReadPermissions | FileSystemRights.Synchronize,
                InheritanceFlags.ObjectInherit,
                PropagationFlags.InheritOnly,
                AccessControlType.Allow),

            // The owner of each file created in the folder.
            new(
                OwnerRights,
                FileSystemRights.ListDirectory | FileSystemRights.CreateFiles | FileSystemRights.AppendData |
                FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes |
                FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete |
                FileSystemRights.ReadPermissions | FileSystemRights.Synchronize,
                InheritanceFlags.ObjectInherit,
                PropagationFlags.InheritOnly,
                AccessControlType.Allow),
        ];

    /// <summary>
    /// Drains pending requests, switching each named Android phone into
    /// accessory mode and writing a result for it, and sweeps results that are
    /// past their lifetime.
    ///
    /// <paramref name="switchPhone"/> receives the phone identity and returns
    /// how many drivers it switched; zero means the phone does not support
    /// accessory mode.
    /// </summary>
    public static int Process(string androidRoot, Func<string, int> switchPhone, DateTimeOffset? now = null)
    {
        ArgumentNullException.ThrowIfNull(switchPhone);

        var requests = RequestsRoot(androidRoot);
        var results = ResultsRoot(androidRoot);
        // Both folders must exist. If either is absent the run does nothing, not even pruning.
        if (!Directory.Exists(requests) || !Directory.Exists(results))
        {
            // Nothing has ever been queued.
            return 0;
        }

        var currentTime = now ?? DateTimeOffset.UtcNow;
        // Results older than ResultLifetime (15 minutes) are swept on every run, whether or not
        // any requests are pending.
        PruneResults(results, currentTime);

        var io = new JunctionSafeFileSystem(requests);
        var processed = 0;
        // Entries are taken oldest first. Take(16) bounds the work spent on entries that are
        // skipped or deleted; at most MaximumRequestsPerRun (4) of them are actually read and
        // counted.
        foreach (var path in Directory.EnumerateFileSystemEntries(requests)
            .OrderBy(path => File.GetCreationTimeUtc(path))
            .Take(16)
            .ToArray())
        {
            if (processed >= MaximumRequestsPerRun)
            {
                break;
            }

            var name = Path.GetFileName(path);
            byte[] bytes;
            AndroidUsbSwitchRequest request;
            try
            {
                // Folders and reparse points are removed as links and never followed.
                if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                {
                    io.DeleteLink(path);
                    continue;
                }

                if (!IsRequestFileName(name))
                {
                    // Something else is in the queue. Leave it briefly in
                    // case its writer has not finished, then remove it.
                    if (currentTime.UtcDateTime - File.GetLastWriteTimeUtc(path) > TimeSpan.FromMinutes(1))
                    {
                        io.DeleteFile(path);
                    }

                    continue;
                }

                // The request is deleted right after it is read and before it is parsed. So each
                // file is taken only once, even if parsing or switching fails.
                bytes = io.ReadAllBytes(path, MaximumRequestBytes);
                io.DeleteFile(path);
            }
            catch (Exception ex) when (ex is IOException
                or UnauthorizedAccessException
                or InvalidDataException)
            {
                continue;
            }

            // The count includes requests that fail to parse, so malformed files also use up the
            // per-run budget of 4.
            processed++;

            try
            {
                request = Parse(bytes, name);
            }
            catch (InvalidDataException)
            {
                // An invalid request gets no result, since there is no checked id to name one by.
                continue;
            }

            AndroidUsbSwitchResult result;
            try
            {
                var switched = switchPhone(request.Phone);
                // A return of zero means the phone has no accessory mode. It becomes a failure
                // result with a fixed message, not an exception.
                result = switched > 0
                    ? new AndroidUsbSwitchResult(request.RequestId, true, switched, string.Empty)
                    : new AndroidUsbSwitchResult(
                        request.RequestId,
                        false,
                        0,
                        "This phone does not support USB accessory mode.");
            }
            catch (Exception ex) when (ex is InvalidOperationException
                or IOException
                or UnauthorizedAccessException
                or Win32Exception)
            {
                // Bounded keeps the error text in the result to at most 300 characters.
                result = new AndroidUsbSwitchResult(request.RequestId, false, 0, Bounded(ex.Message));
            }

            WriteResult(results, result);
        }

        return processed;
    }

    public static void WriteResult(string resultsRoot, AndroidUsbSwitchResult result)
    {
        // WriteResult is public, so the id is checked again here. The hex-only pattern keeps the
        // combined path a plain file name inside resultsRoot.
        if (!RequestIdPattern().IsMatch(result.RequestId))
        {
            throw new InvalidDataException("The switch request id is invalid.");
        }

        var path = Path.Combine(Path.GetFullPath(resultsRoot), result.RequestId + ".json");
        // The result is written to a .tmp file and then moved over the final name, so the
        // requesting process never reads a half-written result. A leftover .tmp file is swept by
        // PruneResults once it is past its lifetime.
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(result));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Every file in the results folder is aged by its last write time, including stray .tmp files.
    /// </summary>
    private static void PruneResults(string results, DateTimeOffset now)
    {
        var io = new JunctionSafeFileSystem(results);
        foreach (var path in Directory.EnumerateFiles(results))
        {
            try
            {
                if (now.UtcDateTime - File.GetLastWriteTimeUtc(path) > ResultLifetime)
                {
                    io.DeleteFile(path);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // Already gone, or writing has not finished; either is fine.
            }
        }
    }

    /// <summary>
    /// For example, a 500-character message keeps only its first 300 characters.
    /// </summary>
    private static string Bounded(string text)
        => text.Length <= 300 ? text : text[..300];

    /// <summary>
    /// 16 to 32 lowercase hex digits. Uppercase letters fail the match.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{16,32}$")]
    private static partial Regex RequestIdPattern();

    [GeneratedRegex("^[0-9a-f]{16,32}\\.json$")]
    private static partial Regex RequestFilePattern();
}
