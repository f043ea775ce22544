/*
 * Immutable records hold support diagnostics: port listeners, antivirus products, Android USB
 * state and failures of elevated operations.
 */
namespace LorriNix.Installation;

public sealed record SupportPortListener(string Transport, int Port, int ProcessId, string ProcessName, string LocalScope);
public sealed record SupportAntivirusProduct(string Name, int? ProductState);
public sealed record SupportAntivirus(string Status, IReadOnlyList<SupportAntivirusProduct> Products)
{
    /// <summary>
    /// Shared placeholder for uncollected antivirus data, with status "not_collected" and an empty
    /// product list instead of null.
    /// </summary>
    public static SupportAntivirus NotCollected { get; } = new("not_collected", []);
}

public sealed record SupportAndroidUsbResult(DateTimeOffset? TimestampUtc, bool? Ok, string? Error);
public sealed record SupportAndroidUsb(string Status, bool? SwitchDriverFilesPresent, bool? RequestQueuePresent, bool? AccessoryDriverPackagePresent, bool? SwitchDriverPackagePresent, bool? SwitchTaskPresent, IReadOnlyList<SupportAndroidUsbResult> RecentResults)
{
    /// <summary>
    /// Every presence flag is null, not false, so "not collected" stays distinct from "absent".
    /// </summary>
    public static SupportAndroidUsb NotCollected { get; } = new("not_collected", null, null, null, null, null, []);
}
public sealed record SupportElevatedFailure(DateTimeOffset? TimestampUtc, string Operation, string Stage, string ErrorType, string HResult);
