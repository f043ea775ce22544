/*
 * Snapshots processes, asks one to close, waits for its exit within a timeout, or kills it, and
 * exposes the current process id.
 */
namespace LorriNix.Installation;

public interface IProductProcessControl
{
    int CurrentProcessId { get; }
    IReadOnlyList<ProductProcessSnapshot> Snapshot();
    void RequestClose(int processId);
    Task<bool> WaitForExitAsync(int processId, TimeSpan timeout, CancellationToken cancellationToken);
    void KillProcess(int processId);
}
