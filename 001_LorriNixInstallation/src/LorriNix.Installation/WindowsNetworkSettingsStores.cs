/*
 * Puts the Windows multicast and network profile settings behind stores and defines their states.
 * The multicast level is read as a nullable int. A category is set on one connected network
 * profile per call.
 */
namespace LorriNix.Installation;

public interface IWindowsMulticastSettingsStore
{
    int? ReadLevel();
    void WriteLevel(int level);
}

public interface IWindowsNetworkProfileStore
{
    IReadOnlyList<WindowsNetworkProfile> ReadConnected();
    void SetCategory(WindowsNetworkProfile network, WindowsNetworkProfileCategory category);
}

public enum WindowsMulticastState
{
    DefaultEnabled,
    ReceiveEnabled,
    SendOnly,
    Disabled,
    Invalid,
    Unavailable,
    Unsupported
}

public enum WindowsNetworkProfileCategory
{
    Public,
    Private,
    DomainAuthenticated
}

public enum WindowsNetworkProfileState
{
    Ready,
    RepairRequired,
    Unavailable,
    Unsupported
}
