/*
 * Enumerates elevated verbs; ConfigureWindowsNetwork is zero, so it is the default value.
 */
namespace LorriNix.Installation;

public enum ElevatedVerb
{
    ConfigureWindowsNetwork,
    PrepareAndroidUsb,
    RemoveAndroidUsb,
    AndroidUsbSwitch,
    Assetto,
    Uninstall
}
