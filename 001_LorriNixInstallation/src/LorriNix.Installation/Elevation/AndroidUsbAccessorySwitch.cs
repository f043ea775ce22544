namespace LorriNix.Installation;

using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

/// <summary>
/// Switches one Android phone into USB accessory mode by installing the switch driver package on that device
/// alone (SetupAPI: the package's compatible driver for this device instance, installed with DiInstallDevice).
/// </summary>
public static partial class AndroidUsbAccessorySwitch
{
	/// <summary>A phone device, not one already in accessory mode (Google's 18D1:2D00–2D05) nor one of its interfaces.</summary>
	public static bool IsSwitchablePhone(string instanceId)
	{
		var match = DevicePattern().Match(instanceId);
		// Only vendor 18D1 with PID 2D00–2D05 is excluded; another vendor with those PIDs still
		// counts as a phone. Interface instances such as USB\VID_xxxx&PID_xxxx&MI_00\... fail the
		// pattern, because a backslash must follow the PID directly.
		return match.Success && !(match.Groups["vid"].Value.Equals("18D1", StringComparison.OrdinalIgnoreCase) &&
			match.Groups["pid"].Value.ToUpperInvariant() is "2D00" or "2D01" or "2D02" or "2D03" or "2D04" or "2D05");
	}

	/// <summary>Installs the switch package on the phone; returns how many drivers it switched, 0 when none fits it.</summary>
	public static int Switch(string phoneInstanceId, string switchInfPath)
	{
		// Checked again here, so Switch refuses any instance ID even when the caller skipped
		// IsSwitchablePhone.
		if (!IsSwitchablePhone(phoneInstanceId)) throw new InvalidOperationException("The device is not a phone that can be switched.");
		var set = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
		// SetupAPI returns INVALID_HANDLE_VALUE (-1) on failure; with SetLastError = true,
		// Win32Exception picks up the error code.
		if (set == new IntPtr(-1)) throw new Win32Exception();
		try
		{
			// SetupAPI validates cbSize. Marshal.SizeOf gives the size for the running process's
			// pointer width.
			var device = new DeviceInfoData { Size = Marshal.SizeOf<DeviceInfoData>() };
			Check(SetupDiOpenDeviceInfoW(set, phoneInstanceId, IntPtr.Zero, 0, ref device));
			var parameters = new DeviceInstallParams { Size = Marshal.SizeOf<DeviceInstallParams>() };
			Check(SetupDiGetDeviceInstallParamsW(set, ref device, ref parameters));
			// EnumSingleInf together with DriverPath limits the driver search to this one INF.
			// Only the switch package can then be built and selected, never another installed
			// driver.
			parameters.Flags |= EnumSingleInf;
			// The marshalled field holds at most 260 characters, terminator included, so the full
			// path must fit in that.
			parameters.DriverPath = Path.GetFullPath(switchInfPath);
			Check(SetupDiSetDeviceInstallParamsW(set, ref device, ref parameters));
			Check(SetupDiBuildDriverInfoList(set, ref device, CompatibleDriver));
			var driver = new DriverInfoData { Size = Marshal.SizeOf<DriverInfoData>() };
			// Index 0 is the first compatible driver. A false result means the package has none
			// for this device, and that is reported as 0 instead of an exception.
			if (!SetupDiEnumDriverInfoW(set, ref device, CompatibleDriver, 0, ref driver)) return 0;
			Check(SetupDiSetSelectedDriverW(set, ref device, ref driver));
			Check(DiInstallDevice(IntPtr.Zero, set, ref device, ref driver, 0, out _));
			return 1;
		}
		finally
		{
			// Runs on every path, including when Check throws partway through.
			SetupDiDestroyDeviceInfoList(set);
		}
	}

	private static void Check(bool succeeded)
	{
		// Must be called right after the P/Invoke, so the last Win32 error still belongs to the
		// failing call.
		if (!succeeded) throw new Win32Exception();
	}

	private const int EnumSingleInf = 0x00010000;
	private const int CompatibleDriver = 2;

	/// <summary>
	/// Field order and types must match the native structure exactly. Any mismatch changes the size
	/// passed in cbSize, and SetupAPI rejects the call.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct DeviceInfoData
	{
		public int Size;
		public Guid ClassGuid;
		public int DevInst;
		public IntPtr Reserved;
	}

	/// <summary>
	/// Unicode to match the W entry points. A path longer than the fixed 260-character buffer
	/// cannot be passed.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct DeviceInstallParams
	{
		public int Size;
		public int Flags;
		public int FlagsEx;
		public IntPtr ParentWindow;
		public IntPtr InstallMessageHandler;
		public IntPtr InstallMessageContext;
		public IntPtr FileQueue;
		public UIntPtr ClassInstallReserved;
		public int Reserved;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string DriverPath;
	}

	/// <summary>
	/// The three 256-character strings sit inline. Reordering or resizing them shifts DriverDate
	/// and DriverVersion and changes cbSize.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct DriverInfoData
	{
		public int Size;
		public int DriverType;
		public UIntPtr Reserved;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Description;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string MfgName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string ProviderName;
		public long DriverDate;
		public ulong DriverVersion;
	}

	[DllImport("setupapi.dll", SetLastError = true)]
	private static extern IntPtr SetupDiCreateDeviceInfoList(IntPtr classGuid, IntPtr parent);

	[DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern bool SetupDiOpenDeviceInfoW(IntPtr set, string instanceId, IntPtr parent, int flags, ref DeviceInfoData device);

	[DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern bool SetupDiGetDeviceInstallParamsW(IntPtr set, ref DeviceInfoData device, ref DeviceInstallParams parameters);

	[DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern bool SetupDiSetDeviceInstallParamsW(IntPtr set, ref DeviceInfoData device, ref DeviceInstallParams parameters);

	[DllImport("setupapi.dll", SetLastError = true)]
	private static extern bool SetupDiBuildDriverInfoList(IntPtr set, ref DeviceInfoData device, int driverType);

	[DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern bool SetupDiEnumDriverInfoW(IntPtr set, ref DeviceInfoData device, int driverType, int index, ref DriverInfoData driver);

	[DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern bool SetupDiSetSelectedDriverW(IntPtr set, ref DeviceInfoData device, ref DriverInfoData driver);

	[DllImport("setupapi.dll", SetLastError = true)]
	private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);

	/// <summary>
	/// DiInstallDevice lives in newdev.dll, not setupapi.dll.
	/// </summary>
	[DllImport("newdev.dll", SetLastError = true)]
	private static extern bool DiInstallDevice(IntPtr parent, IntPtr set, ref DeviceInfoData device, ref DriverInfoData driver, int flags, out bool needReboot);

	/// <summary>
	/// Example match: USB\VID_04E8&amp;PID_6860\R58M12345. The instance part allows only letters,
	/// digits, _ . and -, up to 128 characters.
	/// </summary>
	[GeneratedRegex(@"^USB\\VID_(?<vid>[0-9A-F]{4})&PID_(?<pid>[0-9A-F]{4})\\[A-Z0-9_.\-]{1,128}$", RegexOptions.IgnoreCase)]
	private static partial Regex DevicePattern();
}
