/*
 * Checks whether the connected Windows networks that matter are set to the Public category, and
 * can switch them to Private, undoing the changes if that fails. Inspect reads the connected
 * profiles once, lists every Public name for reporting, and counts only the Public ones chosen by
 * RequiredNetworks as blocking. MakeLorriNixNetworkPrivate inspects first, re-reads the profiles,
 * sets each required Public network to Private, and inspects again to confirm. On any failure it
 * puts the changed networks back to Public. The store and the platform check can be injected and
 * default to the COM store and OperatingSystem.IsWindows.
 */
namespace LorriNix.Installation;

using System.Runtime.InteropServices;
using System.Security;

public sealed record WindowsNetworkProfile(
    string Name,
    WindowsNetworkProfileCategory Category,
    bool CarriesDefaultRoute = false);

public sealed record WindowsNetworkProfileSnapshot(
    WindowsNetworkProfileState State,
    bool IsCompliant,
    bool RequiresRepair,
    IReadOnlyList<string> PublicConnectedNetworks,
    IReadOnlyList<string> NetworksToMakePrivate);

public sealed class WindowsNetworkProfilePolicy
{
    private readonly IWindowsNetworkProfileStore _store;
    private readonly Func<bool> _isWindows;

    public WindowsNetworkProfilePolicy(
        IWindowsNetworkProfileStore? store = null,
        Func<bool>? isWindows = null)
    {
        _store = store ?? new WindowsComNetworkProfileStore();
        _isWindows = isWindows ?? OperatingSystem.IsWindows;
    }

    public WindowsNetworkProfileSnapshot Inspect()
    {
        if (!_isWindows())
        {
            return new WindowsNetworkProfileSnapshot(
                WindowsNetworkProfileState.Unsupported,
                IsCompliant: false,
                RequiresRepair: false,
                Array.Empty<string>(),
                Array.Empty<string>());
        }

        try
        {
            var connected = _store.ReadConnected();
            // Only blocking decides compliance. For example, a Public network named Cafe with no
            // default route, next to a Private network that carries the route, gives Ready with
            // Cafe still listed here.
            var publicNetworks = Names(connected.Where(IsPublic));
            var blocking = Names(RequiredNetworks(connected).Where(IsPublic));

            return blocking.Length == 0
                ? new WindowsNetworkProfileSnapshot(
                    WindowsNetworkProfileState.Ready,
                    IsCompliant: true,
                    RequiresRepair: false,
                    publicNetworks,
                    Array.Empty<string>())
                : new WindowsNetworkProfileSnapshot(
                    WindowsNetworkProfileState.RepairRequired,
                    IsCompliant: false,
                    RequiresRepair: true,
                    publicNetworks,
                    blocking);
        }
        catch (Exception ex) when (
            ex is IOException or InvalidDataException or UnauthorizedAccessException
                or SecurityException or COMException or InvalidOperationException)
        {
            return new WindowsNetworkProfileSnapshot(
                WindowsNetworkProfileState.Unavailable,
                IsCompliant: false,
                RequiresRepair: true,
                Array.Empty<string>(),
                Array.Empty<string>());
        }
    }

    public WindowsNetworkProfileSnapshot MakeLorriNixNetworkPrivate()
    {
        if (!_isWindows())
            throw new PlatformNotSupportedException(
                "Windows network profiles are only available on Windows.");

        var initial = Inspect();
        if (initial.State == WindowsNetworkProfileState.Unavailable)
            throw new InvalidOperationException(
                "Windows connected network profiles could not be inspected.");
        if (!initial.RequiresRepair)
            return initial;

        // The profiles are read again because SetCategory needs the profile records, not the names
        // kept in the snapshot.
        var required = RequiredNetworks(_store.ReadConnected()).Where(IsPublic).ToArray();
        var changed = new List<WindowsNetworkProfile>();

        try
        {
            foreach (var network in required)
            {
                _store.SetCategory(network, WindowsNetworkProfileCategory.Private);
                // A network is recorded only after its change succeeds, so the rollback touches
                // only networks that were actually changed.
                changed.Add(network);
            }

            var final = Inspect();
            if (!final.IsCompliant)
                throw new InvalidOperationException(
                    "Windows did not retain the required Private network profile.");

            return final;
        }
        catch
        {
            // Every network in changed was Public before, so Public is its earlier category.
            foreach (var network in changed)
            {
                try
                {
                    _store.SetCategory(network, WindowsNetworkProfileCategory.Public);
                }
                catch
                {
                    // Preserve the original profile change failure.
                }
            }

            // Rethrows the first failure, either from SetCategory or from the final compliance
            // check.
            throw;
        }
    }

    /// <summary>
    /// Networks that carry the default route are the required set. If there are none, a single
    /// connected network is required. Two or more networks with no default route give an empty set,
    /// so nothing blocks and Inspect reports Ready.
    /// </summary>
    private static IReadOnlyList<WindowsNetworkProfile> RequiredNetworks(
        IReadOnlyList<WindowsNetworkProfile> connected)
    {
        var defaultRoutes = connected
            .Where(network => network.CarriesDefaultRoute)
            .ToArray();
        if (defaultRoutes.Length > 0)
            return defaultRoutes;

        return connected.Count == 1
            ? connected
            : Array.Empty<WindowsNetworkProfile>();
    }

    private static bool IsPublic(WindowsNetworkProfile network) =>
        network.Category == WindowsNetworkProfileCategory.Public;

    /// <summary>
    /// Names that differ only in case collapse to one entry. The result is sorted
    /// case-insensitively, so Home and HOME yield a single name.
    /// </summary>
    private static string[] Names(IEnumerable<WindowsNetworkProfile> networks) =>
        networks
            .Select(network => network.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
}
