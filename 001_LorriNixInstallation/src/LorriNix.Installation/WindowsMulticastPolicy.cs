/*
 * Reports whether Windows is set to receive multicast, by reading one DWORD under the TCP/IP
 * parameters registry key, and can set that value back to the receive level.
 * WindowsMulticastPolicy.Inspect turns the stored level into a snapshot. RestoreReceiveSupport
 * writes RequiredLevel through the store and then calls Inspect again to confirm the value held.
 * Both the store and the platform check can be injected. By default they are the registry store
 * below and OperatingSystem.IsWindows.
 */
namespace LorriNix.Installation;

using Microsoft.Win32;
using System.Security;

public sealed record WindowsMulticastSnapshot(
    WindowsMulticastState State,
    int? ConfiguredLevel,
    bool ReceiveSupported,
    bool RequiresRepair);

public sealed class WindowsMulticastPolicy
{
    /// <summary>
    /// Inspect treats this level as receive-enabled, and it is the only level the registry store
    /// will write.
    /// </summary>
    public const int RequiredLevel = 2;

    private readonly IWindowsMulticastSettingsStore _store;
    private readonly Func<bool> _isWindows;

    public WindowsMulticastPolicy(
        IWindowsMulticastSettingsStore? store = null,
        Func<bool>? isWindows = null)
    {
        _store = store ?? new WindowsRegistryMulticastSettingsStore();
        _isWindows = isWindows ?? OperatingSystem.IsWindows;
    }

    public WindowsMulticastSnapshot Inspect()
    {
        if (!_isWindows())
        {
            return new WindowsMulticastSnapshot(
                WindowsMulticastState.Unsupported,
                null,
                ReceiveSupported: false,
                RequiresRepair: false);
        }

        try
        {
            // A missing value comes back as null and counts as the Windows default with receive
            // on, so it needs no repair.
            var level = _store.ReadLevel();
            // For example, 1 maps to SendOnly and 0 to Disabled, and both need repair. Any other
            // number, such as 3 or -1, maps to Invalid and keeps that level in the snapshot.
            return level switch
            {
                null => new WindowsMulticastSnapshot(
                    WindowsMulticastState.DefaultEnabled,
                    null,
                    ReceiveSupported: true,
                    RequiresRepair: false),
                RequiredLevel => new WindowsMulticastSnapshot(
                    WindowsMulticastState.ReceiveEnabled,
                    level,
                    ReceiveSupported: true,
                    RequiresRepair: false),
                1 => new WindowsMulticastSnapshot(
                    WindowsMulticastState.SendOnly,
                    level,
                    ReceiveSupported: false,
                    RequiresRepair: true),
                0 => new WindowsMulticastSnapshot(
                    WindowsMulticastState.Disabled,
                    level,
                    ReceiveSupported: false,
                    RequiresRepair: true),
                _ => new WindowsMulticastSnapshot(
                    WindowsMulticastState.Invalid,
                    level,
                    ReceiveSupported: false,
                    RequiresRepair: true)
            };
        }
        catch (InvalidDataException)
        {
            // The registry store throws this when the value is not a DWORD. The level is then
            // unknown, but writing a proper DWORD corrects it, so repair is still flagged.
            return new WindowsMulticastSnapshot(
                WindowsMulticastState.Invalid,
                ConfiguredLevel: null,
                ReceiveSupported: false,
                RequiresRepair: true);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            // I/O and permission failures report Unavailable without asking for repair. Any other
            // exception type propagates to the caller.
            return new WindowsMulticastSnapshot(
                WindowsMulticastState.Unavailable,
                ConfiguredLevel: null,
                ReceiveSupported: false,
                RequiresRepair: false);
        }
    }

    public WindowsMulticastSnapshot RestoreReceiveSupport()
    {
        if (!_isWindows())
            throw new PlatformNotSupportedException(
                "Windows multicast policy is only available on Windows.");

        // Re-reading after the write is the check. A result other than ReceiveEnabled throws,
        // including Unavailable if the read fails at this point.
        _store.WriteLevel(RequiredLevel);
        var snapshot = Inspect();
        if (snapshot.State != WindowsMulticastState.ReceiveEnabled)
            throw new InvalidOperationException(
                "Windows did not retain the required multicast setting.");

        return snapshot;
    }
}

/// <summary>
/// Reads and writes the IGMPLevel value under HKLM in the 64-bit registry view.
/// </summary>
internal sealed class WindowsRegistryMulticastSettingsStore : IWindowsMulticastSettingsStore
{
    private const string ParametersKey =
        @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";

    private const string ValueName = "IGMPLevel";

    public int? ReadLevel()
    {
        using var root = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine,
            RegistryView.Registry64);
        using var key = root.OpenSubKey(ParametersKey, writable: false);
        // If the key is missing, value stays null, which ReadLevel reports as unset.
        var value = key?.GetValue(
            ValueName,
            null,
            RegistryValueOptions.DoNotExpandEnvironmentNames);

        // Only a boxed int (a DWORD) is accepted. A string or a QWORD (long) throws
        // InvalidDataException, which Inspect maps to Invalid.
        return value switch
        {
            null => null,
            int dword => dword,
            _ => throw new InvalidDataException("Windows IGMPLevel is not a DWORD value.")
        };
    }

    public void WriteLevel(int level)
    {
        // Any level other than RequiredLevel is refused before the registry is opened.
        if (level != WindowsMulticastPolicy.RequiredLevel)
            throw new InvalidOperationException(
                "Only the Windows multicast receive default can be restored.");

        using var root = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine,
            RegistryView.Registry64);
        // A missing key throws here and is not created.
        using var key = root.OpenSubKey(ParametersKey, writable: true)
            ?? throw new InvalidOperationException(
                "The Windows TCP/IP parameters key is unavailable.");

        key.SetValue(ValueName, level, RegistryValueKind.DWord);
    }
}
