using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace LorriNix.Installation;

/// <summary>
/// The durable setup diagnostic log the UX's diagnostic export bundles. It holds stage markers and a
/// bounded history, and passes every message through the support redaction before anything is written.
/// </summary>
/// <remarks>
/// Best-effort by contract: a missing log directory or an unwritable disk never obstructs the setup step
/// being recorded — every write failure is swallowed and the step's own outcome stands.
/// </remarks>
public sealed partial class SetupLog
{
    /// <summary>The diagnostic file's stable name prefix ("setup-").</summary>
    public const string FilePrefix = "setup-";

    /// <summary>
    /// A day's file rolls to a numbered part once it exceeds this size. The check runs before the
    /// append, so one file can overshoot by a single line.
    /// </summary>
    const long MaximumFileBytes = 1024 * 1024;
    /// <summary>
    /// Both pruning and ReadRecentLines use this limit, so an excerpt never reaches past the files
    /// pruning keeps.
    /// </summary>
    const int KeptFiles = 5;

    static SetupLog? _current;

    readonly string _directory;
    readonly Func<DateTimeOffset> _now;
    readonly Lock _gate = new();

    /// <summary>
    /// Initializes a log over an explicit installation-logs root; the clock is injectable so rotation is
    /// testable against a fixed instant instead of the wall clock.
    /// </summary>
    public SetupLog(string installationLogsRoot, Func<DateTimeOffset>? now = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installationLogsRoot);
        _directory = installationLogsRoot;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>The process-wide log every setup step reports to.</summary>
    public static SetupLog Current => _current ??= new SetupLog(ProductPaths.ForCurrentUser().InstallationLogsRoot);

    /// <summary>The furthest stage any event in this process has entered.</summary>
    public SetupStage Stage { get; private set; }

    /// <summary>Records the start of a named stage — the marker a support bundle correlates a failure to.</summary>
    public void Enter(SetupStage stage, string? detail = null)
    {
        // Stage is set before Write, so the STAGE line carries the stage it announces in its
        // bracketed field.
        Stage = stage;
        Write("STAGE", detail is null ? stage.ToString() : $"{stage}: {detail}");
    }

    /// <summary>Records an ordinary informational event.</summary>
    public void Info(string message) => Write("INFO", message);

    /// <summary>Records a warning — a problem that did not obstruct success.</summary>
    public void Warning(string message) => Write("WARN", message);

    /// <summary>
    /// Records a failure, with the exception's type, native code, and a bounded path-free stack when one is
    /// supplied.
    /// </summary>
    public void Error(string message, Exception? exception = null) =>
        Write("ERROR", exception is null ? message : $"{message} {Describe(exception)}");

    /// <summary>
    /// A support-safe, single-line description of an exception: its type, its native error code when one
    /// exists, and at most six stack frames with their source paths stripped — symbol names survive (they
    /// identify a failure site), absolute file paths never do.
    /// </summary>
    public static string Describe(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // FullName can be null for some types, so Name is the fallback.
        var parts = new List<string> { exception.GetType().FullName ?? exception.GetType().Name };
        // A zero HResult is omitted rather than printed as 0x00000000.
        if (exception.HResult != 0)
        {
            parts.Add($"hresult=0x{exception.HResult:X8}");
        }

        if (exception is System.ComponentModel.Win32Exception win32)
        {
            parts.Add($"win32={win32.NativeErrorCode}");
        }

        if (exception is SetupAccessException access)
        {
            parts.Add($"code={access.Code}");
            if (access.StatusCode is { } status)
            {
                parts.Add($"http={(int)status}");
            }
        }

        if (exception is System.Net.Http.HttpRequestException http && http.StatusCode is { } statusCode)
        {
            parts.Add($"http={(int)statusCode}");
        }

        var frames = StackFrames(exception, 6);
        if (frames.Count > 0)
        {
            parts.Add("at " + string.Join(" < ", frames));
        }

        // Newlines are flattened so one exception always stays one log line. Only the first inner
        // exception is described, by its short type name.
        parts.Add($"message={exception.Message.Replace('\r', ' ').Replace('\n', ' ')}");
        var cause = exception.InnerException;
        if (cause is not null)
        {
            parts.Add($"inner={cause.GetType().Name}: {cause.Message.Replace('\r', ' ').Replace('\n', ' ')}");
        }

        return string.Join(" ", parts);
    }

    /// <summary>
    /// At most <paramref name="maximum"/> method-and-line stack frames of an exception's trace with every
    /// source path stripped, so a bundle's log never carries one.
    /// </summary>
    public static IReadOnlyList<string> StackFrames(Exception exception, int maximum) =>
        StackFrames(exception.StackTrace, maximum);

    /// <summary>The path-stripped frames of a captured stack trace.</summary>
    public static IReadOnlyList<string> StackFrames(string? stackTrace, int maximum)
    {
        if (string.IsNullOrWhiteSpace(stackTrace))
        {
            return Array.Empty<string>();
        }

        // Splitting on '\n' and trimming also drops the '\r' of CRLF traces. Only "at " lines
        // count, so separator lines such as "--- End of ..." are skipped. line[3..] removes the
        // "at " prefix.
        return stackTrace
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.StartsWith("at ", StringComparison.Ordinal))
            .Select(line => FramePath().Replace(line[3..], string.Empty).Trim())
            .Where(frame => frame.Length > 0)
            .Take(maximum)
            .Select(frame => frame.Length <= 160 ? frame : frame[..160])
            .ToArray();
    }

    /// <summary>
    /// The most recent persisted log lines across the bounded history, oldest kept first, capped at
    /// <paramref name="maximum"/> — the cap evicts oldest-first across files, so a support excerpt always
    /// carries the latest stage marker and latest failure rather than the first lines ever written.
    /// </summary>
    public IReadOnlyList<string> ReadRecentLines(int maximum)
    {
        try
        {
            if (!Directory.Exists(_directory))
            {
                return Array.Empty<string>();
            }

            var lines = new List<string>();
            // The first 64 names enumerated are sorted newest-first by write time. The loop then
            // stops at KeptFiles.
            foreach (var file in Directory.EnumerateFiles(_directory, FilePrefix + "*.log")
                         .Take(64)
                         .OrderByDescending(System.IO.File.GetLastWriteTimeUtc)
                         .Take(KeptFiles))
            {
                // Only the last 256 KiB of each file is read, so an oversized part costs a bounded
                // read.
                var tailLines = SupportDiagnosticPrivacy.ReadTail(file, 256 * 1024)
                    .Split('\n')
                    .Select(line => line.TrimEnd('\r'))
                    .Where(line => line.Length > 0)
                    .ToList();
                // Files arrive newest first, so each older file's lines are prepended and the list
                // stays chronological.
                lines.InsertRange(0, tailLines);
                if (lines.Count >= maximum)
                {
                    break;
                }
            }

            // This keeps the newest lines. For example, 250 collected with maximum 100 skips the
            // first 150. A maximum of zero or less returns nothing.
            return lines.Skip(Math.Max(0, lines.Count - maximum)).ToArray();
        }
        catch (Exception exception) when (exception is IOException
                                                     or UnauthorizedAccessException
                                                     or ArgumentException)
        {
            return Array.Empty<string>();
        }
    }

    void Write(string level, string message)
    {
        try
        {
            var now = _now();
            // Invariant culture keeps the timestamp digits and separators fixed whatever the
            // process culture is.
            var line = string.Create(
                CultureInfo.InvariantCulture,
                $"{now:yyyy-MM-ddTHH:mm:ss.fffZ} [{level}] [{Stage}] {SupportDiagnosticPrivacy.Redact(message, 4000)}{Environment.NewLine}");

            // The lock serializes part selection, append and prune within this process only.
            lock (_gate)
            {
                Directory.CreateDirectory(_directory);
                // The file name is derived from the same instant as the line's timestamp, so a
                // line always lands in its own day's file.
                var file = Path.Combine(_directory, $"{FilePrefix}{now:yyyyMMdd}.log");
                // Parts are probed in order: the base name, then -1, -2, and so on. The first one
                // not over the limit receives the line.
                for (var part = 1; System.IO.File.Exists(file) && new FileInfo(file).Length > MaximumFileBytes; part++)
                {
                    file = Path.Combine(_directory, $"{FilePrefix}{now:yyyyMMdd}-{part}.log");
                }

                // Append creates the file if it is missing. Sharing read, write and delete lets
                // exporters read the file and pruning delete it while it is open.
                using (var stream = new FileStream(
                           file,
                           FileMode.Append,
                           FileAccess.Write,
                           FileShare.ReadWrite | FileShare.Delete))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
                {
                    writer.Write(line);
                }

                // Pruning counts the file just written among the five kept, since it is now the
                // newest.
                Prune();
            }
        }
        catch (Exception exception) when (exception is IOException
                                                     or UnauthorizedAccessException
                                                     or System.Security.SecurityException
                                                     or ArgumentException
                                                     or NotSupportedException)
        {
            // Diagnostics never obstruct the setup step being recorded.
        }
    }

    void Prune()
    {
        var directory = new DirectoryInfo(_directory);
        foreach (var file in directory.EnumerateFiles(FilePrefix + "*.log")
                     .OrderByDescending(file => file.LastWriteTimeUtc)
                     .Skip(KeptFiles))
        {
            try
            {
                file.Delete();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A still-open file is pruned by a later write.
            }
        }
    }

    [GeneratedRegex(@"\s+in\s+.*?:line\s+\d+\s*$|\s+in\s+[A-Za-z]:\\.*$|\s+in\s+/.*$")]
    private static partial Regex FramePath();
}

/// <summary>
/// One setup attempt's structured outcome — the machine-parseable counterpart to the freeform last-action
/// text, so a support bundle explains a failed attempt in durable fields.
/// </summary>
public sealed record SetupAttemptRecord(
    string Operation,
    bool Succeeded,
    SetupStage? Stage = null,
    string? Category = null,
    string? TargetVersion = null,
    string? VersionBefore = null,
    string? VersionAfter = null,
    string? RollbackPath = null,
    bool RollbackAttempted = false,
    bool? RollbackVerified = null,
    string? RollbackVersion = null,
    string? RollbackVerificationIssue = null,
    string? FailureReason = null,
    Exception? Error = null,
    int? AdministratorExitCode = null);

/// <summary>
/// Writes one <see cref="SetupAttemptRecord"/> as a timestamped JSON file in the installation log root,
/// one complete write per file.
/// </summary>
public static class SetupAttemptReceipts
{
    /// <summary>Writes the record; returns the written file's path, or <see langword="null"/> on failure.</summary>
    public static string? Write(
        string installationLogsRoot,
        SetupAttemptRecord record,
        DateTimeOffset? now = null)
    {
        // A null record throws here, outside the try, so it is not swallowed.
        ArgumentNullException.ThrowIfNull(record);
        try
        {
            var stamp = now ?? DateTimeOffset.UtcNow;
            // A null or invalid root raises an ArgumentException subtype, which is caught and
            // returns null.
            Directory.CreateDirectory(installationLogsRoot);
            var json = System.Text.Json.JsonSerializer.Serialize(new
            {
                timestampUtc = stamp,
                operation = record.Operation,
                succeeded = record.Succeeded,
                stage = record.Stage?.ToString(),
                category = record.Category,
                targetVersion = record.TargetVersion,
                versionBefore = record.VersionBefore,
                versionAfter = record.VersionAfter,
                rollbackPath = record.RollbackPath,
                rollbackAttempted = record.RollbackAttempted,
                rollbackVerified = record.RollbackVerified,
                rollbackVersion = record.RollbackVersion,
                rollbackVerificationIssue = record.RollbackVerificationIssue,
                failureReason = record.FailureReason,
                errorHResult = record.Error is null || record.Error.HResult == 0
                    ? (string?)null
                    : $"0x{record.Error.HResult:X8}",
                errorWin32 = record.Error is System.ComponentModel.Win32Exception win32
                    ? win32.NativeErrorCode
                    : (int?)null,
                administratorExitCode = record.AdministratorExitCode,
                unattendedRestart = false,
                errorSummary = record.Error?.ToString(),
            });
            // Millisecond resolution plus six GUID hex characters keep same-instant receipts from
            // overwriting each other. The .json extension keeps receipts out of SetupLog's "*.log"
            // pruning and reads.
            var path = Path.Combine(
                installationLogsRoot,
                $"setup-{stamp:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid().ToString("N")[..6]}.json");
            System.IO.File.WriteAllText(path, json);
            return path;
        }
        catch (Exception exception) when (exception is IOException
                                                     or UnauthorizedAccessException
                                                     or System.Security.SecurityException
                                                     or ArgumentException
                                                     or NotSupportedException)
        {
            // An unrecorded attempt is not worth failing the mutation it recorded.
            return null;
        }
    }
}

/// <summary>One failed setup step's public description: its reason, the next action, and its category.</summary>
public sealed record SetupFailureDescription(string Reason, string NextAction, string Category);
