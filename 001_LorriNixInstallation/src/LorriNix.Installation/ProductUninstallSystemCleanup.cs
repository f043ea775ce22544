/*
 * Chooses the uninstall system cleanup. On Windows it is firewall cleanup for the install root
 * followed by Android USB driver removal under the elevated root; elsewhere it is a no-op that
 * only honours cancellation.
 */
namespace LorriNix.Installation;

public sealed class NullProductUninstallSystemCleanup : IProductUninstallSystemCleanup
{
    public Task RemoveOwnedNetworkConfigurationAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }
}

public static class ProductUninstallSystemCleanupFactory
{
    public static IProductUninstallSystemCleanup CreateDefault(ProductPaths paths, string elevatedRoot)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // Both arguments are checked on every platform, even when the no-op is returned.
        ArgumentException.ThrowIfNullOrWhiteSpace(elevatedRoot);
        return OperatingSystem.IsWindows()
            ? new AndroidUsbUninstallCleanup(
                new WindowsFirewallUninstallCleanup(new WindowsFirewallPolicy(paths.InstallRoot)),
                new AndroidUsbDriverSetup(elevatedRoot))
            : new NullProductUninstallSystemCleanup();
    }
}
