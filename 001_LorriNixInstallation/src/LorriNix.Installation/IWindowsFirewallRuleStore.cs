/*
 * Reads, upserts and deletes firewall rules by name; a read can return null. Also defines the
 * protocol and state enums.
 */
namespace LorriNix.Installation;

public interface IWindowsFirewallRuleStore
{
    WindowsFirewallRule? Read(string name);
    void Upsert(WindowsFirewallRule rule);
    void Delete(string name);
}

public enum WindowsFirewallProtocol
{
    /// <summary>
    /// These values are the IP protocol numbers for TCP and UDP.
    /// </summary>
    Tcp = 6,
    Udp = 17
}

public enum WindowsFirewallState
{
    Ready,
    RepairRequired,
    Unavailable,
    Unsupported
}
