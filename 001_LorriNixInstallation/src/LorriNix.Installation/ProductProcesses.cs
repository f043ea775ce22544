/*
 * Finds LorriNix's own processes and controls them on Windows. ProductProcessCoordinator judges a
 * process by its name, with or without ".exe", and by whether its executable sits under the
 * install folder. ProcessCurrentFolders reads each process's working folder, from its memory on
 * Windows or from /proc elsewhere, to name programs running inside a folder.
 * WindowsProductProcessControl takes snapshots and closes, waits for or kills processes by id,
 * ignoring processes that have gone. WindowsProductUpdateRuntime puts these together for updates:
 * it stops the product through the uninstall runtime, starts the installed Desktop executable,
 * polls snapshots until the Hub runs from the install folder, and hands file release to
 * ProductFileHolders with the same control.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace LorriNix.Installation;

public sealed record ProductFileHolder(int ProcessId, string ProcessName, string AppName, string? ExecutablePath, int SessionId);

public sealed record ProductFilesRelease(
    ProductFilesReleaseState State,
    IReadOnlyList<ProductFileHolder> Blockers,
    bool BlockedByLorriNix,
    bool StagedFiles)
{
    /// <summary>
    /// Shared instances: Free or Unknown, with no blockers, not blocked by LorriNix and no staged
    /// files.
    /// </summary>
    public static ProductFilesRelease Released { get; } = new(ProductFilesReleaseState.Free, [], false, false);
    public static ProductFilesRelease Unknown { get; } = new(ProductFilesReleaseState.Unknown, [], false, false);
}

public sealed record ProductProcessSnapshot(int ProcessId, string ProcessName, string? ExecutablePath, bool HasMainWindow);

/// <summary>The product's processes: LorriNix Hub and its Core service, by name or by where they run from.</summary>
public static class ProductProcessCoordinator
{
    private static readonly string[] KnownProcessNames = ["LorriNix.Desktop", "LorriNix.Core"];

    /// <summary>
    /// Strips a trailing ".exe" and compares without case, so "LorriNix.Core.exe" and
    /// "lorrinix.desktop" both match, but "LorriNix.CoreHelper" does not.
    /// </summary>
    public static bool IsKnownProcessName(string processName) =>
        KnownProcessNames.Contains(processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? processName[..^4] : processName,
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Appending a separator to the trimmed root keeps a sibling such as "C:\Apps\LorriNix2\x" from
    /// matching root "C:\Apps\LorriNix"; the root itself is not "inside" by this test. A null or
    /// blank path is false.
    /// </summary>
    public static bool IsInsideRoot(string? path, string root) =>
        !string.IsNullOrWhiteSpace(path) && Path.GetFullPath(path).StartsWith(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Programs whose working folder lies inside a folder, as the system reports it: on Windows from each process's
/// own parameters block, elsewhere from <c>/proc/&lt;id&gt;/cwd</c>.
/// </summary>
public static class ProcessCurrentFolders
{
    public static IReadOnlyList<string> FindProgramsInside(string root)
    {
        // Processes are read one at a time; one that has exited or denies access is skipped, not
        // fatal.
        var names = new List<string>();
        foreach (var process in Process.GetProcesses())
            using (process)
            {
                try
                {
                    // Elsewhere the cwd symlink's target is the working folder; a null target, as
                    // for a missing link, adds nothing.
                    var folder = OperatingSystem.IsWindows() ? WindowsCurrentFolder(process) : new DirectoryInfo($"/proc/{process.Id}/cwd").LinkTarget;
                    // Accepts both a folder under the root and the root itself, because
                    // IsInsideRoot leaves out the root.
                    if (folder is not null && (ProductProcessCoordinator.IsInsideRoot(folder, root) ||
                            Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)).Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)), StringComparison.OrdinalIgnoreCase)))
                        names.Add(process.ProcessName);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception) { }
            }
        // Several instances of one program give a single name, compared without case.
        return names.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>The current directory in the process's RTL_USER_PROCESS_PARAMETERS (64-bit layout), or null when unreadable.</summary>
    private static string? WindowsCurrentFolder(Process process)
    {
        var basic = new ProcessBasicInformation();
        // Information class 0 fills the basic-information struct, whose PEB address the reads
        // below start from; any non-zero status gives null.
        if (NtQueryInformationProcess(process.Handle, 0, ref basic, Marshal.SizeOf<ProcessBasicInformation>(), out _) != 0) return null;
        var pointer = new byte[16];
        // Reads the 8-byte pointer to the process parameters; the 16-byte buffer is reused for the
        // next read.
        if (!ReadProcessMemory(process.Handle, basic.PebBaseAddress + 0x20, pointer, 8, out _)) return null;
        var parameters = (IntPtr)BitConverter.ToInt64(pointer, 0);
        // The 16 bytes read here are treated as a byte length in the first two bytes and a string
        // address in bytes 8–15.
        if (parameters == IntPtr.Zero || !ReadProcessMemory(process.Handle, parameters + 0x38, pointer, 16, out _)) return null;
        // The length counts bytes, not characters: 40 bytes decode as UTF-16 into 20 characters.
        var text = new byte[BitConverter.ToUInt16(pointer, 0)];
        return ReadProcessMemory(process.Handle, (IntPtr)BitConverter.ToInt64(pointer, 8), text, text.Length, out _) ? Encoding.Unicode.GetString(text) : null;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessBasicInformation
    {
        public IntPtr ExitStatus;
        public IntPtr PebBaseAddress;
        public IntPtr AffinityMask;
        public IntPtr BasePriority;
        public IntPtr UniqueProcessId;
        public IntPtr InheritedFromUniqueProcessId;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(IntPtr process, int informationClass, ref ProcessBasicInformation information, int length, out int returned);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadProcessMemory(IntPtr process, IntPtr address, byte[] buffer, int size, out IntPtr read);
}

public sealed class WindowsProductProcessControl : IProductProcessControl
{
    public int CurrentProcessId => Environment.ProcessId;

    /// <summary>
    /// Each process is opened again by id for its image path; one that cannot be read is left out,
    /// and ImagePath itself falls back to null.
    /// </summary>
    public IReadOnlyList<ProductProcessSnapshot> Snapshot()
    {
        var snapshots = new List<ProductProcessSnapshot>();
        foreach (var process in Process.GetProcesses())
            using (process)
            {
                try { snapshots.Add(new(process.Id, process.ProcessName, ImagePath(process.Id), process.MainWindowHandle != IntPtr.Zero)); }
                catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or NotSupportedException) { }
            }
        return snapshots;
    }

    /// <summary>
    /// Asks the process to close its main window; a process that is gone or can't be reached is
    /// ignored.
    /// </summary>
    public void RequestClose(int processId) => With(processId, process => process.CloseMainWindow());

    public async Task<bool> WaitForExitAsync(int processId, TimeSpan timeout, CancellationToken cancellationToken)
    {
        Process process;
        // A process that no longer exists has already exited, so the wait reports success.
        try { process = Process.GetProcessById(processId); }
        catch (ArgumentException) { return true; }
        using (process)
        using (var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            // The linked source ends the wait either at the timeout or at the caller's
            // cancellation.
            limit.CancelAfter(timeout);
            try { await process.WaitForExitAsync(limit.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { }
            return process.HasExited;
        }
    }

    public void KillProcess(int processId) => With(processId, process => process.Kill());

    public static string? ImagePath(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            // Null when the main module can't be read, as for a process exiting or one this
            // process may not inspect.
            return process.MainModule?.FileName;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Runs the action on the process with this id, ignoring a missing id and failures to reach it.
    /// </summary>
    private static void With(int processId, Action<Process> action)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            action(process);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception) { }
    }
}

/// <summary>Stops, restarts and health-checks the installed LorriNix Hub on Windows.</summary>
public sealed class WindowsProductUpdateRuntime : IProductUpdateRuntime
{
    private readonly WindowsProductProcessControl _processes = new();

    /// <summary>
    /// Reuses this runtime's process control, so stopping sees the same snapshots as the health
    /// check.
    /// </summary>
    public Task<bool> StopOwnedAsync(string installRoot, CancellationToken cancellationToken = default) =>
        new WindowsProductUninstallRuntime(_processes).StopOwnedAsync(installRoot, cancellationToken);

    public Task RestartAsync(string installRoot, CancellationToken cancellationToken = default)
    {
        // Starts the Hub and returns without waiting; CheckHealthAsync is what confirms it came
        // up.
        new WindowsProductProcessLauncher().Start(Path.Combine(installRoot, "Desktop", "LorriNix.Desktop.exe"));
        return Task.CompletedTask;
    }

    /// <summary>Healthy once LorriNix Hub runs from the installed folder, within 30 seconds.</summary>
    public async Task<UpdateHealthCheckResult> CheckHealthAsync(string installRoot, CancellationToken cancellationToken = default)
    {
        // 60 attempts 500 ms apart give the 30 seconds; cancellation during a delay throws rather
        // than returning unhealthy.
        for (var attempt = 0; attempt < 60; attempt++)
        {
            // Both the known name and an executable under installRoot are required, so a copy
            // running from elsewhere doesn't count.
            if (_processes.Snapshot().Any(process => ProductProcessCoordinator.IsKnownProcessName(process.ProcessName) &&
                    ProductProcessCoordinator.IsInsideRoot(process.ExecutablePath, installRoot)))
                return new UpdateHealthCheckResult(true);
            await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken).ConfigureAwait(false);
        }
        return new UpdateHealthCheckResult(false, "hub_not_running");
    }

    /// <summary>
    /// Each call builds a ProductFileHolders over the shared control; the two calls differ in the
    /// retry window they pass.
    /// </summary>
    public Task<ProductFilesRelease> ReleaseProductFilesAsync(string installRoot, CancellationToken cancellationToken = default) =>
        new ProductFileHolders(control: _processes).ReleaseAsync(installRoot, HeldFileRetry.DefaultWindow, cancellationToken);

    public Task<ProductFilesRelease> WaitForStagedFilesAsync(string payloadRoot, CancellationToken cancellationToken = default) =>
        new ProductFileHolders(control: _processes).WaitForStagedFilesAsync(payloadRoot, HeldFileRetry.PromotionWindow, cancellationToken);
}
