/*
 * Reads and changes the category of connected Windows network profiles through the Network List
 * Manager COM object. ReadConnected and SetCategory both walk connected networks through
 * EnumerateConnected, which creates the manager, hands each network to a callback and releases the
 * COM objects it obtained. Each call builds one set of gateway adapters, and CarriesDefaultRoute
 * checks a network's connections against that set. SetCategory finds its target by sanitized name
 * plus that default-route flag, so a profile read earlier is matched again under the same rules.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace LorriNix.Installation;

internal sealed class WindowsComNetworkProfileStore : IWindowsNetworkProfileStore
{
    private static readonly Guid NetworkListManagerClassId = new("DCB00C01-570F-4A9B-8D69-199FDBA5723B");
    const int ConnectedNetworks = 1;
    /// <summary>
    /// Bit mask tested against GetConnectivity only in the fallback path of CarriesDefaultRoute.
    /// </summary>
    const int InternetConnectivity = 1088;

    [ComImport]
    [Guid("DCB00005-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    interface INetworkConnection
    {
        [return: MarshalAs(UnmanagedType.IDispatch)] object GetNetwork();
        bool IsConnectedToInternet { [return: MarshalAs(UnmanagedType.VariantBool)] get; }
        bool IsConnected { [return: MarshalAs(UnmanagedType.VariantBool)] get; }
        int GetConnectivity();
        Guid GetConnectionId();
        Guid GetAdapterId();
    }

    public IReadOnlyList<WindowsNetworkProfile> ReadConnected()
    {
        var result = new List<WindowsNetworkProfile>();
        var gatewayAdapters = GatewayAdapters();
        EnumerateConnected(network =>
        {
            if (!Convert.ToBoolean(network.IsConnected)) return;
            int category = Convert.ToInt32(network.GetCategory());
            // The range check keeps the cast below to defined enum members, but a single unknown
            // category aborts the whole read.
            if (!Enum.IsDefined(typeof(WindowsNetworkProfileCategory), category)) throw new InvalidDataException("Windows returned an invalid network category.");
            result.Add(new WindowsNetworkProfile(SafeName(Convert.ToString(network.GetName())), (WindowsNetworkProfileCategory)category,
                CarriesDefaultRoute(network, gatewayAdapters)));
        });
        return result;
    }

    public void SetCategory(WindowsNetworkProfile target, WindowsNetworkProfileCategory category)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentException.ThrowIfNullOrWhiteSpace(target.Name);
        int changed = 0;
        var gatewayAdapters = GatewayAdapters();
        EnumerateConnected(network =>
        {
            if (!Convert.ToBoolean(network.IsConnected)) return;
            var name = SafeName(Convert.ToString(network.GetName()));
            // Every network matching both name and route flag is changed, so duplicate names with
            // the same flag are all updated.
            if (!(name.Equals(target.Name, StringComparison.OrdinalIgnoreCase) &&
                CarriesDefaultRoute(network, gatewayAdapters) == target.CarriesDefaultRoute)) return;
            // SetCategory is called late-bound through reflection with the enum's integer value.
            network.GetType().InvokeMember("SetCategory", System.Reflection.BindingFlags.InvokeMethod, null, network, new object[] { (int)category });
            ++changed;
        });
        // Zero matches means the profile disappeared or changed since it was read.
        if (changed == 0) throw new InvalidOperationException("The approved connected Windows network profile is no longer available.");
    }

    static void EnumerateConnected(Action<dynamic> action)
    {
        // Starting at null lets the finally block release whichever objects were actually created.
        object manager = null!, enumerator = null!;
        try
        {
            var type = Type.GetTypeFromCLSID(NetworkListManagerClassId, true)
                ?? throw new InvalidOperationException("Windows Network List Manager is unavailable.");
            manager = Activator.CreateInstance(type)
                ?? throw new InvalidOperationException("Windows Network List Manager could not be created.");
            dynamic dynamicManager = manager;
            enumerator = dynamicManager.GetNetworks(ConnectedNetworks);
            foreach (object network in (System.Collections.IEnumerable)enumerator)
            {
                if (network is null) continue;
                // Each network is released even when the callback throws, and the exception still
                // ends the enumeration.
                try { action(network); }
                finally { Release(network); }
            }
        }
        finally
        {
            Release(enumerator);
            Release(manager);
        }
    }

    static HashSet<Guid> GatewayAdapters()
    {
        var result = new HashSet<Guid>();
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces()
            .Where(candidate => candidate.OperationalStatus == OperationalStatus.Up &&
                candidate.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)))
        {
            // Interfaces whose Id does not parse as a GUID cannot match a COM adapter id and are
            // skipped.
            if (!Guid.TryParse(adapter.Id, out var guid)) continue;
            if (adapter.GetIPProperties().GatewayAddresses
                .Any(gateway => !gateway.Address.Equals(IPAddress.Any) && !gateway.Address.Equals(IPAddress.IPv6Any)))
                result.Add(guid);
        }
        return result;
    }

    static bool CarriesDefaultRoute(dynamic network, IReadOnlySet<Guid> gatewayAdapters)
    {
        object connections = null!;
        try
        {
            connections = network.GetNetworkConnections();
            bool result = false;
            foreach (object connection in (System.Collections.IEnumerable)connections)
            {
                if (connection is null) continue;
                // Results are OR-ed, so one matching adapter among several connections makes the
                // network a default-route carrier.
                try { result |= gatewayAdapters.Contains(((INetworkConnection)connection).GetAdapterId()); }
                finally { Release(connection); }
            }
            return result;
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException)
        {
            // If connections cannot be read or cast, this falls back to testing the connectivity
            // flags.
            return (Convert.ToInt32(network.GetConnectivity()) & InternetConnectivity) != 0;
        }
        finally
        {
            Release(connections);
        }
    }

    static string SafeName(string value)
    {
        // Control characters are removed before trimming, so " Home\tNet " becomes "HomeNet".
        string result = new((value ?? string.Empty).Where(character => !char.IsControl(character)).ToArray());
        result = result.Trim();
        if (result.Length == 0) return "Connected network";
        // Names longer than 96 characters are cut to their first 96.
        return result.Length > 96 ? result[..96] : result;
    }

    static void Release(object value)
    {
        // FinalReleaseComObject drops every runtime reference, so the object must not be used
        // afterwards; non-COM values are ignored.
        if (value is not null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
    }
}
