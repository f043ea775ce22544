/*
 * Finds processes that hold program images (.exe, .dll, .pyd) under a folder, and either waits for
 * them to let go or ends the ones recognised as LorriNix. A recursive scan collects up to 4096
 * matching files and passes them to the injected probe. The probe's answer then loses the current
 * process, keeps one entry per process ID and is sorted by name. ReleaseAsync and
 * WaitForStagedFilesAsync poll that query every 500 ms until nothing holds the files, the probe
 * cannot answer, or a deadline passes. Only ReleaseAsync kills matching processes between polls.
 * The Describe helpers turn the blocking holders into the messages shown to the user.
 */
using System.Diagnostics;
using System.Linq;

namespace LorriNix.Installation;

public sealed class ProductFileHolders
{
    public const string HubOpenElsewhereMessage = "LorriNix Hub is also open in another Windows session or user account. Close it there, then install the update again.";
    /// <summary>
    /// Caps the list sent to the probe, so files past the first 4096 matches are never checked.
    /// </summary>
    private const int MaximumFiles = 4096;
    private static readonly string[] ImageExtensions = [".exe", ".dll", ".pyd"];
    private readonly IProductFileHolderProbe _probe;
    private readonly IProductProcessControl _control;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<DateTimeOffset> _utcNow;

    public ProductFileHolders(
        IProductFileHolderProbe? probe = null,
        IProductProcessControl? control = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<DateTimeOffset>? utcNow = null)
    {
        // Each null argument falls back to the real Windows implementation, so tests can swap in
        // the clock, the delay, the probe or the process control.
        _probe = probe ?? new RestartManagerFileHolderProbe();
        _control = control ?? new WindowsProductProcessControl();
        _delay = delay ?? Task.Delay;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    internal IProductFileHolderProbe Probe => _probe;

    /// <summary>
    /// Null means the probe could not tell, while an empty list means no holders or no image files,
    /// and in that case the probe is not called. When a process ID is reported more than once, only
    /// the first report is kept; results are ordered case-insensitively by name, then by ID.
    /// </summary>
    public IReadOnlyList<ProductFileHolder>? FindHolders(string productRoot)
    {
        var files = ProgramFiles(productRoot);
        if (files.Count == 0)
        {
            return [];
        }

        var holders = _probe.FindHolders(files);
        return holders is null
            ? null
            : holders
                .Where(holder => holder.ProcessId != _control.CurrentProcessId)
                .GroupBy(holder => holder.ProcessId)
                .Select(group => group.First())
                .OrderBy(holder => holder.ProcessName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(holder => holder.ProcessId)
                .ToArray();
    }

    public IReadOnlyList<ProductFileHolder> FindLorriNixInOtherSessions(string productRoot)
    {
        // If this process's own session cannot be read, nothing is reported, because other
        // sessions cannot be told apart from this one.
        var session = CurrentSessionId();
        if (session < 0)
        {
            return [];
        }

        // Holders whose session is unknown (negative) are left out, and a null probe result
        // becomes an empty list.
        return FindHolders(productRoot)?.Where(holder => holder.SessionId >= 0 && holder.SessionId != session && IsLorriNix(holder, productRoot)).ToArray() ?? [];
    }

    public async Task<ProductFilesRelease> ReleaseAsync(
        string productRoot,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(productRoot))
        {
            return ProductFilesRelease.Released;
        }

        // The deadline is fixed once from the injected clock; with a 10 s timeout the loop keeps
        // checking, killing and waiting about every half second until 10 s after the start.
        var deadline = _utcNow() + timeout;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var holders = FindHolders(productRoot);
            if (holders is null)
            {
                return ProductFilesRelease.Unknown;
            }

            if (holders.Count == 0)
            {
                return ProductFilesRelease.Released;
            }

            var lorriNix = holders.Where(holder => IsLorriNix(holder, productRoot)).ToArray();
            // The deadline is tested after a fresh lookup, so a Blocked result reports the latest
            // holders and whether any of them is LorriNix.
            if (_utcNow() >= deadline)
            {
                return new ProductFilesRelease(ProductFilesReleaseState.Blocked, holders, lorriNix.Length > 0, false);
            }

            // Only LorriNix processes are killed; any other holder is just waited on.
            foreach (var holder in lorriNix)
            {
                _control.KillProcess(holder.ProcessId);
            }

            await _delay(TimeSpan.FromMilliseconds(500), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Uses the same polling loop as ReleaseAsync but never kills anything, and a Blocked result
    /// sets the fourth flag instead of the third.
    /// </summary>
    public async Task<ProductFilesRelease> WaitForStagedFilesAsync(
        string payloadRoot,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(payloadRoot))
        {
            return ProductFilesRelease.Released;
        }

        var deadline = _utcNow() + timeout;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var holders = FindHolders(payloadRoot);
            if (holders is null)
            {
                return ProductFilesRelease.Unknown;
            }

            if (holders.Count == 0)
            {
                return ProductFilesRelease.Released;
            }

            if (_utcNow() >= deadline)
            {
                return new ProductFilesRelease(ProductFilesReleaseState.Blocked, holders, false, true);
            }

            await _delay(TimeSpan.FromMilliseconds(500), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A holder counts as LorriNix if its process name is a known one or its executable lies inside
    /// the given root.
    /// </summary>
    public static bool IsLorriNix(ProductFileHolder holder, string productRoot)
        => ProductProcessCoordinator.IsKnownProcessName(holder.ProcessName)
            || ProductProcessCoordinator.IsInsideRoot(holder.ExecutablePath, productRoot);

    internal static string Describe(IReadOnlyList<ProductFileHolder> blockers, bool blockedByLorriNix)
    {
        var currentSession = CurrentSessionId();
        var names = blockers
            .Select(holder =>
            {
                var name = string.IsNullOrWhiteSpace(holder.AppName) ? holder.ProcessName : holder.AppName.Trim();
                // The note is added only when the holder's session is known and differs from this
                // one; if the current session is -1, every holder with a known session gets the
                // note.
                return holder.SessionId < 0 || holder.SessionId == currentSession
                    ? name
                    : name + " (another Windows session or user account)";
            })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(4)
            .ToArray();
        // For example, names A, B and C give "A, B and C", one name is used as is, and no names
        // give "another program"; at most four distinct names reach this point.
        var subject = names.Length switch
        {
            0 => "another program",
            1 => names[0],
            _ => $"{string.Join(", ", names[..^1])} and {names[^1]}"
        };
        var close = names.Length > 1 ? "Close them" : "Close it";
        return blockedByLorriNix
            ? $"Still open: {subject}. {close}, then install the update again."
            : $"LorriNix Hub files are in use by {subject}. {close}, then install the update again.";
    }

    /// <summary>
    /// Uses the same naming as Describe (trimmed AppName, else the process name) but without the
    /// session note.
    /// </summary>
    internal static string[] DisplayNames(IEnumerable<ProductFileHolder> holders)
        => holders
            .Select(holder => string.IsNullOrWhiteSpace(holder.AppName) ? holder.ProcessName : holder.AppName.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(4)
            .ToArray();

    internal static string DescribeStaged(IReadOnlyList<ProductFileHolder> blockers)
    {
        var names = DisplayNames(blockers);
        var subject = names.Length switch
        {
            0 => "another program",
            1 => names[0],
            _ => $"{string.Join(", ", names[..^1])} and {names[^1]}"
        };
        return "The new LorriNix files are still being checked by " + subject + ", usually an antivirus. Your LorriNix Hub was not changed. Wait a minute, then install the update again.";
    }

    public static int CurrentSessionId()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            return process.SessionId;
        }
        catch (Exception exception) when (exception is InvalidOperationException or PlatformNotSupportedException)
        {
            // Returns -1 when the session cannot be read, and callers treat -1 as "unknown".
            return -1;
        }
    }

    private static IReadOnlyList<string> ProgramFiles(string productRoot)
    {
        if (!Directory.Exists(productRoot))
        {
            return [];
        }

        try
        {
            // The extension test ignores case, so ".DLL" also matches.
            return Directory.EnumerateFiles(productRoot, "*", SearchOption.AllDirectories)
                .Where(file => ImageExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                .Take(MaximumFiles)
                .ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
