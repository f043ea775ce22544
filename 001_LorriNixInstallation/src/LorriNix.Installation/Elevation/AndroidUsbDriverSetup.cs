/*
 * Installs the administrator-owned Android USB pieces and later runs and removes them. Prepare
 * checks each packaged driver file against the elevated component manifest, copies it into an
 * administrator-only folder, and checks it again. It then signs both catalogs with a fresh
 * certificate, trusts that certificate machine-wide, adds the accessory driver with pnputil and
 * registers a scheduled task that runs the helper as SYSTEM. RunSwitchQueue is what that task
 * runs: it checks the folder and the switch INF, then processes queued phone requests. RemoveOwned
 * undoes the same steps in reverse order, and each step is best-effort.
 */
namespace LorriNix.Installation;

using System.Diagnostics;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Installs the administrator-owned pieces of phone switching once:
/// the Android accessory driver and the elevated background switcher.
/// </summary>
public sealed partial class AndroidUsbDriverSetup
{
	public const string AccessoryInfName = "lorrinix_android_accessory.inf";
	public const string AccessoryCatalogName = "lorrinix_android_accessory.cat";
	public const string SwitchInfName = "lorrinix_android_switch.inf";
	public const string SwitchCatalogName = "lorrinix_android_switch.cat";
	public const string LegacySwitchScriptName = "lorrinix_android_switch.ps1";
	public const string SwitchTaskName = @"\RealCam\Android USB switch";
	public const string SigningSubject = "CN=LorriNix Android USB driver (this PC only)";

	/// <summary>
	/// The four files that Prepare copies and verifies; the legacy script is not among them and is
	/// only deleted.
	/// </summary>
	private static readonly string[] DriverFiles =
	[
		AccessoryInfName,
		AccessoryCatalogName,
		SwitchInfName,
		SwitchCatalogName,
	];

	private readonly string _elevatedRoot;
	private readonly string _protectedRoot;
	/// <summary>
	/// Takes an executable path and an argument string and returns the exit code; it defaults to
	/// RunHidden, and every pnputil and schtasks call made by an instance goes through it.
	/// </summary>
	private readonly Func<string, string, int> _run;

	public AndroidUsbDriverSetup(
		string? elevatedRoot = null,
		Func<string, string, int>? run = null,
		string? protectedRoot = null)
	{
		// Resolving to a full path makes the manifest, driver and helper paths absolute whatever
		// the current directory is.
		_elevatedRoot = Path.GetFullPath(elevatedRoot ?? ElevatedComponentLayout.Root);
		_protectedRoot = protectedRoot ?? ProtectedRoot;
		_run = run ?? RunHidden;
	}

	public static string ProtectedRoot => Path.Combine(
		ElevatedComponentLayout.MachineDataRoot,
		"AndroidUsb");

	public static string SystemTool(string name) =>
		Path.Combine(Environment.SystemDirectory, name);

	/// <summary>
	/// For example, USB\VID_1234&amp;PID_ABCD\SERIAL01 matches: four hex digits each for VID and
	/// PID, then 1 to 128 letters, digits or &amp; _ . -, ignoring case.
	/// </summary>
	public static bool IsPhoneInstanceId(string? value) =>
		value is not null && PhoneInstancePattern().IsMatch(value);

	public static bool IsSwitchablePhone(string? value) =>
		value is not null &&
		AndroidUsbAccessorySwitch.IsSwitchablePhone(value);

	/// <summary>
	/// This is a plain substring test on the pnputil listing, so any mention of the INF name
	/// counts.
	/// </summary>
	public static bool AccessoryDriverInstalled(string pnputilDriverList) =>
		pnputilDriverList.Contains(AccessoryInfName, StringComparison.OrdinalIgnoreCase);

	public void Prepare(string userSid)
	{
		// The SecurityIdentifier constructor rejects a malformed SID here, before any folder or
		// file is touched.
		var user = new SecurityIdentifier(WindowsUserProfileResolver.NormalizeUserSid(userSid));
		var manifest = ElevatedComponentManifest.Read(_elevatedRoot);
		PrepareProtectedRoot(user);
		var files = new JunctionSafeFileSystem(_protectedRoot);
		// Only the obsolete script is deleted; the other files in the folder are overwritten
		// below.
		files.DeleteFile(Path.Combine(_protectedRoot, LegacySwitchScriptName));
		foreach (var name in DriverFiles)
		{
			var packaged = manifest.Entry("Drivers/AndroidUsb/" + name);
			var source = Path.Combine(
				ElevatedComponentLayout.DriversRoot(_elevatedRoot),
				name);
			// Checking the source before copying and the destination after means a file replaced
			// in between makes the whole install fail.
			if (!ElevatedComponentInstaller.Matches(source, packaged))
				throw new InvalidDataException("An Android USB driver file does not match the administrator component list.");
			var destination = Path.Combine(_protectedRoot, name);
			File.Copy(source, destination, overwrite: true);
			if (!ElevatedComponentInstaller.Matches(destination, packaged))
				throw new InvalidDataException("An Android USB driver file changed while it was copied.");
		}

		// The catalogs are signed only after every copy has passed its manifest check.
		using var certificate = CatalogSigner.SignWithEphemeralKey(
			SigningSubject,
			[Path.Combine(_protectedRoot, AccessoryCatalogName), Path.Combine(_protectedRoot, SwitchCatalogName)]);
		Trust(certificate); // before the driver package may publish an accessory
		var result = _run(
			SystemTool("pnputil.exe"),
			$"/add-driver \"{Path.Combine(_protectedRoot, AccessoryInfName)}\" /install");
		// Exit codes 0, 259 and 3010 count as success; any other code throws, and the task is then
		// not registered.
		if (result is not (0 or 259 or 3010))
			throw new InvalidOperationException($"The accessory driver was not added ({result}).");
		// The task is registered last, so it only exists once the driver has been added.
		RegisterSwitchTask(user);
	}

	private void PrepareProtectedRoot(SecurityIdentifier user)
	{
		// The parent folder is secured before the root, and the root before its subfolders.
		AdministratorOnlyDirectory.Ensure(Path.GetDirectoryName(_protectedRoot)!);
		AdministratorOnlyDirectory.Ensure(_protectedRoot);
		// Deleting and recreating the requests folder on each Prepare drops old requests; unlike
		// the results folder, it gets the per-user rules from RequestFolderRules.
		new JunctionSafeFileSystem(_protectedRoot).DeleteDirectoryTree(
			AndroidUsbSwitchQueue.RequestsRoot(_protectedRoot),
			ignoreMissing: true);
		AdministratorOnlyDirectory.Ensure(
			AndroidUsbSwitchQueue.RequestsRoot(_protectedRoot),
			AndroidUsbSwitchQueue.RequestFolderRules(user));
		AdministratorOnlyDirectory.Ensure(AndroidUsbSwitchQueue.ResultsRoot(_protectedRoot));
	}

	/// <summary>
	/// The task runs as SYSTEM (S-1-5-18), queues overlapping starts and stops after two minutes.
	/// Its descriptor gives SYSTEM and Administrators full access and the given user only generic
	/// read and execute. The raw string uses $$, so single braces stay literal and only {{ }} are
	/// interpolated. The helper path is XML-escaped.
	/// </summary>
	public static string SwitchTaskXml(SecurityIdentifier user, string helperExecutable) => $$"""
		<?xml version="1.0" encoding="UTF-16"?>
		<Task version="1.4" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
		  <RegistrationInfo>
		    <Author>LorriNix Hub</Author>
		    <Description>Switches the Android phone you connect in LorriNix Hub to USB accessory mode (LorriNix Hub &gt; Settings &gt; Input).</Description>
		    <SecurityDescriptor>D:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;GRGX;;;{{user.Value}})</SecurityDescriptor>
		  </RegistrationInfo>
		  <Principals>
		    <Principal id="Author">
		      <UserId>S-1-5-18</UserId>
		      <RunLevel>HighestAvailable</RunLevel>
		    </Principal>
		  </Principals>
		  <Settings>
		    <MultipleInstancesPolicy>Queue</MultipleInstancesPolicy>
		    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
		    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
		    <AllowHardTerminate>true</AllowHardTerminate>
		    <StartWhenAvailable>false</StartWhenAvailable>
		    <AllowStartOnDemand>true</AllowStartOnDemand>
		    <Enabled>true</Enabled>
		    <Hidden>true</Hidden>
		    <ExecutionTimeLimit>PT2M</ExecutionTimeLimit>
		    <Priority>5</Priority>
		  </Settings>
		  <Actions Context="Author">
		    <Exec>
		      <Command>{{SecurityElement.Escape(helperExecutable)}}</Command>
		      <Arguments>--android-usb-switch</Arguments>
		      <WorkingDirectory>{{SecurityElement.Escape(Path.GetDirectoryName(helperExecutable)!)}}</WorkingDirectory>
		    </Exec>
		  </Actions>
		</Task>
		""";

	private void RegisterSwitchTask(SecurityIdentifier user)
	{
		// The XML is written as UTF-16 to match its declaration, inside the administrator-only
		// folder.
		var taskFile = Path.Combine(_protectedRoot, "switch-task.xml");
		File.WriteAllText(
			taskFile,
			SwitchTaskXml(user, ElevatedComponentLayout.HelperExecutable(_elevatedRoot)),
			Encoding.Unicode);
		try
		{
			var result = _run(
				SystemTool("schtasks.exe"),
				$"/create /tn \"{SwitchTaskName}\" /xml \"{taskFile}\" /f");
			if (result != 0)
				throw new InvalidOperationException($"The Android USB switch task was not created ({result}).");
		}
		finally
		{
			// The temporary XML is deleted whether or not schtasks succeeded.
			File.Delete(taskFile);
		}
	}

	public int RunSwitchQueue()
	{
		var protectedDirectory = new DirectoryInfo(_protectedRoot);
		// The queue is refused if the folder is missing or MustRecreate flags its protection.
		if (!protectedDirectory.Exists || AdministratorOnlyDirectory.MustRecreate(protectedDirectory))
			throw new InvalidDataException("The Android USB driver folder is not protected.");
		var inf = Path.Combine(_protectedRoot, SwitchInfName);
		if (!File.Exists(inf))
			throw new FileNotFoundException("The Android USB switch package is missing.", inf);
		return AndroidUsbSwitchQueue.Process(
			_protectedRoot,
			phone => AndroidUsbAccessorySwitch.Switch(phone, inf));
	}

	public void RemoveOwned()
	{
		// Every step is wrapped in Attempt, so one failure does not stop the later removals.
		Attempt(() => _run(SystemTool("schtasks.exe"), $"/delete /tn \"{SwitchTaskName}\" /f"));
		// If enumeration fails, this stays empty, PublishedPackages finds no blocks with the INF
		// names, and no driver deletions run.
		var drivers = string.Empty;
		Attempt(() =>
		{
			drivers = EnumerateDrivers();
			return 0;
		});
		foreach (var published in PublishedPackages(drivers, AccessoryInfName))
			Attempt(() => _run(SystemTool("pnputil.exe"), $"/delete-driver {published} /uninstall /force"));
		foreach (var published in PublishedPackages(drivers, SwitchInfName))
			Attempt(() => _run(SystemTool("pnputil.exe"), $"/delete-driver {published} /uninstall /force"));
		// Remove the private signing authority only after every signed package
		// that depended on it has gone.
		StoreName[] stores = [StoreName.Root, StoreName.TrustedPublisher];
		foreach (var storeName in stores)
		{
			Attempt(() =>
			{
				using var store = new X509Store(storeName, StoreLocation.LocalMachine);
				store.Open(OpenFlags.ReadWrite);
				// Only certificates whose subject matches SigningSubject exactly and ordinally are
				// removed.
				foreach (var certificate in store.Certificates
					.Where(item => string.Equals(item.Subject, SigningSubject, StringComparison.Ordinal))
					.ToArray())
					store.Remove(certificate);
				return 0;
			});
		}
		Attempt(() =>
		{
			// Rooting the junction-safe file system at the parent lets it delete the protected
			// root itself.
			var parent = Path.GetDirectoryName(Path.GetFullPath(_protectedRoot))!;
			if (Directory.Exists(_protectedRoot))
				new JunctionSafeFileSystem(parent).DeleteDirectoryTree(_protectedRoot, ignoreMissing: true);
			return 0;
		});
	}

	/// <summary>
	/// Turns CRLF into LF, splits the listing on blank lines and keeps the blocks that mention
	/// infName. It takes the first oemN.inf in each block. For example, a block with "Published
	/// Name: oem42.inf" and "Original Name: lorrinix_android_switch.inf" yields oem42.inf.
	/// Duplicates are dropped, ignoring case.
	/// </summary>
	public static IReadOnlyList<string> PublishedPackages(
		string pnputilDriverList,
		string infName) =>
		Regex.Split(pnputilDriverList.Replace("\r\n", "\n", StringComparison.Ordinal), @"\n\s*\n")
			.Where(block => block.Contains(infName, StringComparison.OrdinalIgnoreCase))
			.Select(block => PublishedNamePattern().Match(block))
			.Where(match => match.Success)
			.Select(match => match.Value)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToArray();

	/// <summary>
	/// Only the listed exception types are swallowed; any other exception still propagates to the
	/// caller.
	/// </summary>
	private static void Attempt(Func<int> action)
	{
		try
		{
			_ = action();
		}
		catch (Exception exception) when (
			exception is IOException or UnauthorizedAccessException or
			InvalidOperationException or InvalidDataException or
			System.Security.Cryptography.CryptographicException or
			System.ComponentModel.Win32Exception)
		{
			// Removal is resumable: the next repair retries this exact step.
		}
	}

	private static void Trust(X509Certificate2 certificate)
	{
		// The certificate goes into both LocalMachine Root and TrustedPublisher; a failure here
		// propagates out of Prepare before pnputil runs.
		foreach (var storeName in new[] { StoreName.Root, StoreName.TrustedPublisher })
		{
			using var store = new X509Store(storeName, StoreLocation.LocalMachine);
			store.Open(OpenFlags.ReadWrite);
			store.Add(certificate);
		}
	}

	/// <summary>
	/// Uses the static ProtectedRoot rather than an instance root. The checks short-circuit in
	/// order, so the cheap file checks run before pnputil and schtasks, and the listed exceptions
	/// turn into false.
	/// </summary>
	public static bool DriversInstalled()
	{
		try
		{
			return File.Exists(Path.Combine(ProtectedRoot, SwitchInfName)) &&
				Directory.Exists(AndroidUsbSwitchQueue.RequestsRoot(ProtectedRoot)) &&
				AccessoryDriverInstalled(EnumerateDrivers()) &&
				RunHidden(SystemTool("schtasks.exe"), $"/query /tn \"{SwitchTaskName}\"") == 0;
		}
		catch (Exception exception) when (
			exception is InvalidOperationException or IOException or
			System.ComponentModel.Win32Exception)
		{
			return false;
		}
	}

	public static string EnumerateDrivers()
	{
		var start = new ProcessStartInfo(SystemTool("pnputil.exe"), "/enum-drivers")
		{
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardOutput = true,
			WorkingDirectory = Environment.SystemDirectory,
		};
		using var process = Process.Start(start) ?? throw new InvalidOperationException("pnputil did not start.");
		// Standard output is read to the end before WaitForExit, so a large listing cannot block
		// the process on a full pipe.
		var output = process.StandardOutput.ReadToEnd();
		process.WaitForExit();
		return output;
	}

	public static int RunHidden(string file, string arguments)
	{
		var start = new ProcessStartInfo(file, arguments)
		{
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			WorkingDirectory = Environment.SystemDirectory,
		};
		using var process = Process.Start(start) ?? throw new InvalidOperationException(file + " did not start.");
		_ = process.StandardOutput.ReadToEnd();
		process.WaitForExit();
		// The result is the process exit code; the output that was read is discarded.
		return process.ExitCode;
	}

	[GeneratedRegex(@"^USB\\VID_[0-9A-F]{4}&PID_[0-9A-F]{4}\\[A-Z0-9&_.\-]{1,128}$", RegexOptions.IgnoreCase)]
	private static partial Regex PhoneInstancePattern();

	/// <summary>
	/// Word boundaries match whole names such as oem7.inf but not a longer word containing one.
	/// </summary>
	[GeneratedRegex(@"\boem\d+\.inf\b", RegexOptions.IgnoreCase)]
	private static partial Regex PublishedNamePattern();
}
