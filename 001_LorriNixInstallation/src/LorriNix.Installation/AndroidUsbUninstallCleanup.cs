/*
 * Wraps another uninstall cleanup. The wrapped network cleanup is awaited first, then the owned
 * Android USB driver setup is removed, so cancellation or a network failure leaves the driver in
 * place.
 */
namespace LorriNix.Installation;

public sealed class AndroidUsbUninstallCleanup : IProductUninstallSystemCleanup
{
    private readonly IProductUninstallSystemCleanup network;
    private readonly AndroidUsbDriverSetup androidUsb;

    public AndroidUsbUninstallCleanup(
        IProductUninstallSystemCleanup network,
        AndroidUsbDriverSetup androidUsb)
    {
        this.network = network;
        this.androidUsb = androidUsb;
    }

    public async Task RemoveOwnedNetworkConfigurationAsync(CancellationToken cancellationToken = default)
    {
        await network.RemoveOwnedNetworkConfigurationAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        androidUsb.RemoveOwned();
    }
}
