/*
 * Uninstall seams: stopping what is owned under an install root, which reports success as a bool,
 * and removing owned network configuration.
 */
namespace LorriNix.Installation;

public interface IProductUninstallRuntime
{
    Task<bool> StopOwnedAsync(string installRoot, CancellationToken cancellationToken = default);
}

public interface IProductUninstallSystemCleanup
{
    Task RemoveOwnedNetworkConfigurationAsync(CancellationToken cancellationToken = default);
}
