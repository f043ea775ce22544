namespace LorriNix.Installation;

public static partial class SetupErrorReportBuilder
{
	/// <summary>One attempt receipt reduced to its cleaned fields; null when it is not a readable receipt.</summary>
	private static Dictionary<string, object?>? ReadAttempt(string path)
	{
		try
		{
			// Receipts over 262,144 bytes are treated as unreadable without being read.
			if (new FileInfo(path).Length > 262_144)
				return null;
			using var document = JsonDocument.Parse(File.ReadAllBytes(path));
			var root = document.RootElement;
			if (root.ValueKind != JsonValueKind.Object)
				return null;
			string? Raw(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
			string? Text(string name, int length = 80) => Clean(Raw(name), length);
			// Numbers are read as Int64; a fraction or an out-of-range value throws
			// FormatException, and the whole receipt is then dropped as null.
			object? Value(string name) =>
				root.TryGetProperty(name, out var value) ? value.ValueKind switch
				{
					JsonValueKind.True => true,
					JsonValueKind.False => false,
					JsonValueKind.Number => value.GetInt64(),
					_ => null
				} : null;
			return new Dictionary<string, object?>
			{
				["timestampUtc"] = Text("timestampUtc", 40),
				["operation"] = Text("operation"),
				["succeeded"] = Value("succeeded"),
				["stage"] = Text("stage"),
				["category"] = Text("category"),
				["targetVersion"] = Text("targetVersion"),
				["versionBefore"] = Text("versionBefore"),
				["versionAfter"] = Text("versionAfter"),
				["rollbackAttempted"] = Value("rollbackAttempted"),
				["rollbackVerified"] = Value("rollbackVerified"),
				["failureReason"] = Text("failureReason", 400),
				["errorHResult"] = Text("errorHResult", 16),
				["errorWin32"] = Value("errorWin32"),
				["administratorExitCode"] = Value("administratorExitCode"),
				["stackFrames"] = SetupLog.StackFrames(Raw("errorSummary"), 16).Select(frame => Clean(frame, 300)).ToArray()
			};
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or FormatException)
		{
			return null;
		}
	}

	/// <summary>Which transaction journals the product data root holds and their phase; never their paths.</summary>
	private static object? Journals(string productDataRoot)
	{
		var updates = Path.Combine(productDataRoot, "Updates");
		// A journal is reported only by presence and phase; its path and content stay out of the
		// report.
		object Journal(string name)
		{
			var path = Path.Combine(updates, name);
			if (!File.Exists(path))
				return new { present = false };
			var phase = ReadJournalPhase(path);
			return new { present = true, readable = phase is not null, phase };
		}
		return new
		{
			setupTransaction = Journal("setup-transaction.json"),
			updateTransaction = Journal("transaction.json"),
			companionTransaction = Journal("companion-transaction.json")
		};
	}

	private static int? ReadJournalPhase(string path)
	{
		try
		{
			using var document = JsonDocument.Parse(File.ReadAllBytes(path));
			// -1 means the JSON parsed but has no integer phase; null means the file could not be
			// read or parsed.
			return document.RootElement.TryGetProperty("phase", out var phase) && phase.TryGetInt32(out var value) ? value : -1;
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
		{
			return null;
		}
	}
}
