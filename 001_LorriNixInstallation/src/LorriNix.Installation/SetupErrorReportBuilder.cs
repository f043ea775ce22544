/*
 * Builds a zipped setup-error support report from the product identity, local system probes,
 * recent setup attempt files and an optional failure context, and can save that report under
 * Documents. Build validates the version and build strings, runs the policy probes through Inspect
 * so a failing probe becomes an "Unavailable" section, and trims the attempts to a size budget. It
 * then writes JSON entries into an in-memory zip and rejects the finished archive if it exceeds 1
 * MiB. Free text goes through Clean, which masks secret-like pairs, email addresses and paths,
 * applies shared redaction, strips control characters and truncates.
 */
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace LorriNix.Installation;

public static partial class SetupErrorReportBuilder
{
	/// <summary>
	/// Upper bound on the finished zip, checked after Build closes the archive and again by
	/// SaveInDocuments before writing.
	/// </summary>
	public const int MaximumBytes = 1_048_576;
	/// <summary>
	/// UpdatesJson keeps 1 KiB of headroom under this, so the serialized updates text must fit in
	/// 64,512 bytes.
	/// </summary>
	public const int MaximumUpdatesBytes = 65_536;
	private const int MaximumLogBytes = 131_072;
	/// <summary>
	/// RecentEvents considers only this many of the newest log lines, before its byte budget is
	/// applied.
	/// </summary>
	public const int MaximumEventLines = 2_000;
	/// <summary>
	/// Compared with RecentEvents' running estimate, not with the actual serialized size of
	/// events.json.
	/// </summary>
	private const int MaximumEventsBytes = 655_360;
	/// <summary>
	/// Web defaults give every entry the same camel-case property naming.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

	/// <summary>
	/// Throws InvalidDataException on a bad version or build, or when the zip exceeds MaximumBytes;
	/// a null context leaves its sections as not_collected or null.
	/// </summary>
	public static byte[] Build(
		string productVersion,
		string productBuild,
		string installationLogsRoot,
		string? phase = null,
		SetupReportContext? context = null,
		string? contactDiscord = null,
		string? problem = null)
	{
		// The manifest gets only major.minor.patch, so "2.4.1-beta.3" becomes "2.4.1", while
		// system.json keeps the raw string.
		var numericVersion = NumericVersion(productVersion);
		if (numericVersion is null || !BuildPattern().IsMatch(productBuild))
			throw new InvalidDataException("Setup report requires a valid product identity.");

		var network = Inspect(static () => new WindowsMulticastPolicy().Inspect());
		var firewall = Inspect(static () => new WindowsFirewallPolicy().Inspect());
		var networkProfile = Inspect(static () => new WindowsNetworkProfilePolicy().Inspect());
		// Attempts are read before the archive opens because UpdatesJson may serialize several
		// times to fit its budget.
		var attempts = ReadAttempts(installationLogsRoot);
		var updatesJson = UpdatesJson(phase, attempts, context);
		// leaveOpen is true so the buffer stays readable after the archive is disposed; disposal
		// finishes the zip, which is why the size check and ToArray come after this block.
		using var buffer = new MemoryStream();
		using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
		{
			Write(zip, "manifest.json", new
			{
				kind = "lorrinix-online-support-v1",
				productVersion = numericVersion,
				productBuild,
				createdUtc = DateTimeOffset.UtcNow,
				kindName = "setup-error",
				contactDiscord = SupportContact.CleanDiscordName(contactDiscord),
				problem = SupportContact.CleanProblem(problem),
				filesPresent = new[] { "system.json", "updates.json", "runtime.json", "events.json" },
				omitted = new[] { "account tokens and access keys", "raw logs (redacted lines only)", "network names", "IP addresses (class only)", "user paths" }
			}, CompressionLevel.NoCompression);

			Write(zip, "system.json", new
			{
				lorrinixVersion = productVersion,
				lorrinixBuild = productBuild,
				osVersion = Environment.OSVersion.VersionString,
				windowsVersion = WindowsVersion(),
				osArchitecture = RuntimeInformation.OSArchitecture.ToString(),
				processArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
				signInState = Clean(context?.SignInState, 40),
				multicastPolicy = network is null ? new { state = "Unavailable" } : (object)new { state = network.State.ToString(), configuredLevel = network.ConfiguredLevel },
				firewallPolicy = firewall is null ? new { state = "Unavailable" } : (object)new
				{
					state = firewall.State.ToString(),
					compliant = firewall.IsCompliant,
					repairPending = firewall.RequiresRepair,
					issues = firewall.NonCompliantRules.Count,
					ruleNames = firewall.NonCompliantRules.Take(16).Select(static rule => Clean(rule, 120)).ToArray()
				},
				networkProfilePolicy = networkProfile is null ? new { state = "Unavailable" } : (object)new
				{
					state = networkProfile.State.ToString(),
					compliant = networkProfile.IsCompliant,
					repairPending = networkProfile.RequiresRepair,
					publicConnections = networkProfile.PublicConnectedNetworks.Count,
					privateCandidates = networkProfile.NetworksToMakePrivate.Count
				},
				antivirus = context?.Antivirus is { } antivirus ? Antivirus(antivirus) : new { status = "not_collected" },
				elevated = context?.Elevated is { } elevated ? Elevated(elevated) : new { status = "not_collected" },
				diskAvailableBytes = Disk(),
				systemProxy = Proxy()
			}, CompressionLevel.Optimal);
			WriteRaw(zip, "updates.json", updatesJson);
			Write(zip, "records.json", Array.Empty<object>(), CompressionLevel.Optimal);
			Write(zip, "runtime.json", new
			{
				uploadEligible = true,
				privacy = "setup-not-completed",
				setupException = context is null ? null : new
				{
					stage = context.Stage?.ToString(),
					type = Clean(context.ExceptionType, 120),
					code = Clean(context.ErrorCode, 80),
					hresult = Clean(context.HResult, 16),
					nativeErrorCode = context.NativeErrorCode,
					administratorExitCode = context.AdministratorExitCode,
					stackFrames = context.StackFrames?.Take(16).Select(frame => Clean(frame, 300)).ToArray()
				},
				journals = context?.ProductDataRoot is { } productDataRoot ? Journals(productDataRoot) : null
			}, CompressionLevel.Optimal);
			Write(zip, "events.json", RecentEvents(context?.RecentLogLines ?? Array.Empty<string>()), CompressionLevel.Optimal);
		}

		// The limit applies to the compressed archive bytes, not to the sum of the JSON texts.
		if (buffer.Length > MaximumBytes)
			throw new InvalidDataException("Setup report exceeds the 1 MiB limit.");
		return buffer.ToArray();
	}

	/// <summary>
	/// Walks lines newest-first so that, when the budget runs out, the oldest lines are the ones
	/// dropped, then reverses to restore chronological order.
	/// </summary>
	private static object[] RecentEvents(IReadOnlyList<string> lines)
	{
		var result = new List<object>();
		var bytes = 0;
		foreach (var line in lines.TakeLast(MaximumEventLines).Reverse())
		{
			var message = SupportDiagnosticPrivacy.Redact(line, 1200);
			// Estimates cost as twice the UTF-8 length plus 64 bytes; a 100-byte message costs
			// 264, so about 2,482 such lines would fit, but MaximumEventLines stops at 2,000
			// first.
			bytes += Encoding.UTF8.GetByteCount(message) * 2 + 64;
			// Stopping here drops all older lines, even shorter ones that would still fit.
			if (bytes > MaximumEventsBytes)
				break;
			result.Add(new
			{
				source = "setup",
				severity = line.Contains("[ERROR]", StringComparison.Ordinal) ? "error"
					: line.Contains("[WARN]", StringComparison.Ordinal) ? "warning" : "info",
				message
			});
		}

		result.Reverse();
		return result.ToArray();
	}

	public static string SaveInDocuments(byte[] report)
	{
		ArgumentNullException.ThrowIfNull(report);
		// Empty arrays and oversized reports are both rejected before any directory is created.
		if (report.Length <= 0 || report.Length > MaximumBytes)
			throw new InvalidDataException("Setup report has an invalid size.");

		var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
		if (string.IsNullOrWhiteSpace(documents))
			throw new DirectoryNotFoundException("The Documents folder is unavailable.");

		var directory = Path.Combine(documents, "LorriNix Reports");
		Directory.CreateDirectory(directory);

		// The GUID suffix keeps file names distinct even when two reports are saved within the
		// same second.
		var path = Path.Combine(
			directory,
			$"LorriNix-Setup-Error-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.zip");
		File.WriteAllBytes(path, report);
		return path;
	}

	public static string? NumericVersion(string? version)
	{
		if (string.IsNullOrWhiteSpace(version))
			return null;

		var match = NumericVersionPattern().Match(version);
		return match.Success ? match.Groups[1].Value : null;
	}

	/// <summary>
	/// An optional suffix after '-' or '+' may hold 1 to 64 letters, digits, dots, plus or minus
	/// signs.
	/// </summary>
	[GeneratedRegex(@"^(\d+\.\d+\.\d+)(?:[-+][0-9A-Za-z.+-]{1,64})?$", RegexOptions.CultureInvariant)]
	private static partial Regex NumericVersionPattern();

	[GeneratedRegex("^[A-Za-z0-9._-]{1,80}$", RegexOptions.CultureInvariant)]
	private static partial Regex BuildPattern();

	/// <summary>
	/// The attempt dictionaries are changed in place when trimming: stack frames go first, then
	/// whole attempts from the end of the list.
	/// </summary>
	private static string UpdatesJson(string? phase, IReadOnlyList<Dictionary<string, object?>> attempts, SetupReportContext? context)
	{
		string Serialize(IEnumerable<Dictionary<string, object?>> items) => JsonSerializer.Serialize(new
		{
			phase = Clean(phase, 400),
			setup = context?.Stage?.ToString(),
			attempts = items.ToArray()
		}, JsonOptions);

		var compact = Serialize(attempts);
		if (Encoding.UTF8.GetByteCount(compact) <= MaximumUpdatesBytes - 1024)
			return compact;

		// Stack frames are removed from every attempt, including those that end up kept.
		foreach (var attempt in attempts)
			attempt.Remove("stackFrames");

		// ReadAttempts orders newest first, so this loop drops the oldest attempts first.
		for (var count = attempts.Count; count > 0; count--)
		{
			compact = Serialize(attempts.Take(count));
			if (Encoding.UTF8.GetByteCount(compact) <= MaximumUpdatesBytes - 1024)
				return compact;
		}

		// When not even one attempt fits, the output holds only phase and setup with an empty
		// list.
		return Serialize(Array.Empty<Dictionary<string, object?>>());
	}

	/// <summary>
	/// Considers at most 512 matching files in enumeration order, keeps the 10 most recently
	/// written, and skips files that ReadAttempt returns as null.
	/// </summary>
	private static IReadOnlyList<Dictionary<string, object?>> ReadAttempts(string directory)
	{
		try
		{
			if (!Directory.Exists(directory))
				return Array.Empty<Dictionary<string, object?>>();

			return Directory
				.EnumerateFiles(directory, "setup-*.json", SearchOption.TopDirectoryOnly)
				.Take(512)
				.OrderByDescending(File.GetLastWriteTimeUtc)
				.Take(10)
				.Select(ReadAttempt)
				.Where(static value => value is not null)
				.Cast<Dictionary<string, object?>>()
				.ToArray();
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			// A missing or unreadable folder leaves updates.json with an empty attempts list
			// rather than failing the report.
			return Array.Empty<Dictionary<string, object?>>();
		}
	}

	/// <summary>
	/// Reports at most 8 products, with the raw state as six upper-case hex digits.
	/// </summary>
	private static object Antivirus(SupportAntivirus antivirus) => new
	{
		status = antivirus.Status,
		products = antivirus.Products.Take(8).Select(static product =>
		{
			var productName = Clean(product.Name, 80);
			var productState = product.ProductState?.ToString("X6", CultureInfo.InvariantCulture);
			bool? protectionActive = null;
			if (product.ProductState is { } state)
			{
				// Takes the second-lowest byte: for state 0x061100 this gives 0x11, so
				// protectionActive is true, and state prints as "061100".
				var enabled = (state >> 8) & 0xFF;
				protectionActive = enabled is 0x10 or 0x11;
			}
			return new { name = productName, state = productState, protectionActive };
		}).ToArray()
	};

	private static object Elevated(SupportElevatedComponent elevated) => new
	{
		status = elevated.Status,
		ready = elevated.Ready,
		problem = Clean(elevated.Problem, 200),
		install = Clean(elevated.ProductVersion, 64),
		serviceBuild = Clean(elevated.BuildVersion, 80),
		recentFailures = elevated.RecentFailures.Take(5).Select(static failure => new
		{
			timestampUtc = failure.TimestampUtc,
			operation = Clean(failure.Operation, 80),
			stage = Clean(failure.Stage, 80),
			error = Clean(failure.ErrorType, 120),
			hresult = Clean(failure.HResult, 16)
		}).ToArray()
	};

	/// <summary>
	/// Reports the drive that holds local application data; an empty root or a failing drive query
	/// yields null.
	/// </summary>
	private static object? Disk()
	{
		try
		{
			var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
			if (string.IsNullOrWhiteSpace(root))
				return null;
			var drive = new DriveInfo(root);
			return new
			{
				availableFreeSpace = drive.AvailableFreeSpace,
				totalSize = drive.TotalSize,
				fileSystem = drive.DriveFormat
			};
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
		{
			return null;
		}
	}

	private static object? Proxy()
	{
		if (!OperatingSystem.IsWindows())
			return null;
		try
		{
			using var key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings");
			// A missing key gives enabled null and automaticConfiguration false; only the presence
			// of an auto-config URL is reported, not the URL.
			return new
			{
				enabled = key?.GetValue("ProxyEnable") is int enabled ? enabled != 0 : (bool?)null,
				automaticConfiguration = key?.GetValue("AutoConfigURL") is string value && value.Length > 0
			};
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
		{
			return null;
		}
	}

	private static object? WindowsVersion()
	{
		if (!OperatingSystem.IsWindows())
			return null;
		try
		{
			using var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
			string? Value(string name)
			{
				var value = key?.GetValue(name)?.ToString();
				// Missing values and values longer than 64 characters both become null.
				return value is null || value.Length > 64 ? null : value;
			}
			return new
			{
				product = Value("ProductName"),
				displayVersion = Value("DisplayVersion"),
				build = Value("CurrentBuild")
			};
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
		{
			return null;
		}
	}

	/// <summary>
	/// Every exception except OutOfMemoryException becomes null, which Build reports as state
	/// "Unavailable".
	/// </summary>
	private static T? Inspect<T>(Func<T> inspect) where T : class
	{
		try
		{
			return inspect();
		}
		catch (Exception exception) when (exception is not OutOfMemoryException)
		{
			return null;
		}
	}

	private static string? GetText(JsonElement root, string name, int length)
	{
		if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
			return null;
		return Clean(value.GetString(), length);
	}

	/// <summary>
	/// Null when absent, not a number, or outside Int32, for example 3000000000.
	/// </summary>
	private static int? Integer(JsonElement root, string name)
	{
		if (!root.TryGetProperty(name, out var value)
			|| value.ValueKind != JsonValueKind.Number
			|| !value.TryGetInt32(out var number))
		{
			return null;
		}
		return number;
	}

	/// <summary>
	/// Only JSON true or false yield a value; strings such as "true" give null.
	/// </summary>
	private static bool? Flag(JsonElement root, string name) =>
		root.TryGetProperty(name, out var value)
			&& value.ValueKind is JsonValueKind.True or JsonValueKind.False
				? value.GetBoolean()
				: null;

	/// <summary>
	/// "System.IO.IOException: disk full" yields "System.IO.IOException"; text with no
	/// exception-like name yields "UnknownError".
	/// </summary>
	private static string? ExceptionType(string? value)
	{
		if (string.IsNullOrWhiteSpace(value))
			return null;
		var match = ExceptionTypePattern().Match(value);
		return match.Success ? match.Value : "UnknownError";
	}

	[GeneratedRegex(@"(?:[A-Za-z][\w.]*\.)*[A-Za-z][\w.]*Exception", RegexOptions.CultureInvariant)]
	private static partial Regex ExceptionTypePattern();

	/// <summary>
	/// The path patterns run to the end of the string, so "failed at C:\Users\me\setup.log code 5"
	/// becomes "failed at [USER_PATH]"; user paths are matched before drive paths so they keep the
	/// more specific tag.
	/// </summary>
	private static string? Clean(string? value, int length = 400)
	{
		if (string.IsNullOrWhiteSpace(value))
			return null;

		// Keeps the key name, so "password=abc" becomes "password=[REDACTED]".
		var text = SecretPattern().Replace(value, "$1=[REDACTED]");
		text = EmailPattern().Replace(text, "[EMAIL]");
		text = UserPathPattern().Replace(text, "[USER_PATH]");
		text = DrivePathPattern().Replace(text, "[PATH]");
		text = UncPathPattern().Replace(text, "[NETWORK_PATH]");
		text = SupportDiagnosticPrivacy.Redact(text, 4000);
		text = new string(text.Where(character => !char.IsControl(character)).ToArray()).Trim();
		// Truncation happens after redaction and control-character removal, so the cap applies to
		// the cleaned text.
		return text.Length <= length ? text : text[..length];
	}

	[GeneratedRegex("(?i)(token|cookie|authorization|password|secret|credential)\\s*[:=]\\s*[^\\s,;]+")]
	private static partial Regex SecretPattern();

	[GeneratedRegex(@"(?i)[\w.%+-]+@[\w.-]+\.[A-Z]{2,}")]
	private static partial Regex EmailPattern();

	[GeneratedRegex(@"(?i)\b[A-Z]:\\Users\\.*$")]
	private static partial Regex UserPathPattern();

	[GeneratedRegex(@"(?i)\b[A-Z]:\\.*$")]
	private static partial Regex DrivePathPattern();

	[GeneratedRegex(@"\\\\[^\s]+\\.*$")]
	private static partial Regex UncPathPattern();

	private static void Write(ZipArchive zip, string name, object value,
		CompressionLevel compression = CompressionLevel.Optimal) =>
		WriteRaw(zip, name, JsonSerializer.Serialize(value, JsonOptions), compression);

	private static void WriteRaw(ZipArchive zip, string name, string json,
		CompressionLevel compression = CompressionLevel.Optimal)
	{
		using var stream = zip.CreateEntry(name, compression).Open();
		// Entries are written as UTF-8 without a byte-order mark.
		var bytes = new UTF8Encoding(false).GetBytes(json);
		stream.Write(bytes);
	}
}
