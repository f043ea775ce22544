/*
 * Stops other processes whose executable lies under the install root, first by asking windowed
 * ones to close and then by force. StopOwnedAsync takes a fresh snapshot between phases, waits up
 * to 2 seconds after close requests, then kills in rounds waiting at most 500 ms each until a
 * 5-second deadline. It returns true only if a final snapshot finds no owned process.
 */
namespace LorriNix.Installation;

public sealed class WindowsProductUninstallRuntime : IProductUninstallRuntime
{
    private readonly IProductProcessControl _processes;

    public WindowsProductUninstallRuntime(IProductProcessControl? processes = null) =>
        _processes = processes ?? new WindowsProductProcessControl();

    public async Task<bool> StopOwnedAsync(
        string installRoot,
        CancellationToken cancellationToken = default)
    {
        // Trailing separators are trimmed so IsInside appends exactly one. For example,
        // C:\Apps\LorriNix\ becomes C:\Apps\LorriNix, which matches C:\Apps\LorriNix\x.exe but not
        // C:\Apps\LorriNixOld\x.exe.
        var root = Path.GetFullPath(installRoot)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var owned = Owned(root);
        foreach (var process in owned.Where(process => process.HasMainWindow))
            _processes.RequestClose(process.ProcessId);
        await WaitAllAsync(owned, TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);

        var deadline = DateTimeOffset.UtcNow.AddSeconds(5);
        var remaining = Owned(root);
        while (remaining.Count > 0 && DateTimeOffset.UtcNow < deadline)
        {
            // LorriNix.Desktop is killed first in each round; OrderBy is stable, so other
            // processes keep their snapshot order.
            foreach (var process in remaining.OrderBy(process =>
                process.ProcessName.Equals("LorriNix.Desktop", StringComparison.OrdinalIgnoreCase)
                    ? 0
                    : 1))
                _processes.KillProcess(process.ProcessId);
            // The wait is capped at 500 ms and shrinks near the deadline; a non-positive remainder
            // makes WaitAllAsync return at once.
            var remainingTime = deadline - DateTimeOffset.UtcNow;
            await WaitAllAsync(
                remaining,
                remainingTime < TimeSpan.FromMilliseconds(500)
                    ? remainingTime
                    : TimeSpan.FromMilliseconds(500),
                cancellationToken).ConfigureAwait(false);
            remaining = Owned(root);
        }
        return Owned(root).Count == 0;
    }

    /// <summary>
    /// Excludes this process so the uninstaller does not kill itself, and keeps one snapshot per
    /// process id.
    /// </summary>
    private IReadOnlyList<ProductProcessSnapshot> Owned(string root) =>
        _processes.Snapshot()
            .Where(process => process.ProcessId != _processes.CurrentProcessId &&
                IsInside(process.ExecutablePath, root))
            .GroupBy(process => process.ProcessId)
            .Select(group => group.First())
            .ToArray();

    private static bool IsInside(string? path, string root)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var full = Path.GetFullPath(path);
        return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private async Task WaitAllAsync(
        IReadOnlyList<ProductProcessSnapshot> processes,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        if (timeout <= TimeSpan.Zero) return;
        await Task.WhenAll(processes.Select(process =>
            _processes.WaitForExitAsync(process.ProcessId, timeout, cancellationToken)))
            .ConfigureAwait(false);
    }
}
