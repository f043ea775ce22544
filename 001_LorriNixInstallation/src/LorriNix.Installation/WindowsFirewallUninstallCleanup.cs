/*
 * Runs WindowsFirewallPolicy's owned-rule removal as an uninstall cleanup step, synchronously,
 * after a cancellation check.
 */
namespace LorriNix.Installation;

public sealed class WindowsFirewallUninstallCleanup : IProductUninstallSystemCleanup
{
    private readonly WindowsFirewallPolicy _policy;

    public WindowsFirewallUninstallCleanup()
        : this(new WindowsFirewallPolicy()) { }

    public WindowsFirewallUninstallCleanup(string installRoot)
        : this(new WindowsFirewallPolicy(installRoot)) { }

    public WindowsFirewallUninstallCleanup(WindowsFirewallPolicy policy) =>
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));

    public Task RemoveOwnedNetworkConfigurationAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only before starting; once removal begins it completes or
        // throws.
        cancellationToken.ThrowIfCancellationRequested();
        _policy.RemoveOwnedRules();
        return Task.CompletedTask;
    }
}
