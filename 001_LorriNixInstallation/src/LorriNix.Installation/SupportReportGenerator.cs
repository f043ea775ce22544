/*
 * Packages a support bundle: Generate creates a uniquely named staging folder under outputRoot,
 * writes JSON sections and bounded, redacted log copies into it, zips that folder to a sibling
 * .zip, deletes the folder and returns the archive path. Most section writers catch the IO and
 * access errors of their own sources and then write a placeholder or nothing, so one unreadable
 * file does not cost the whole report. Any other exception escapes to Generate, which removes the
 * staging folder and rethrows. Log copying shares one case-insensitive set of already-copied full
 * paths, so the order of the log sources decides which label a file gets, and later sources never
 * copy it again. Paths, strings and JSON values that go into the bundle pass through the redaction
 * helpers at the bottom, and JSON reads go through size caps and reparse-point checks.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using LorriNix.Contracts;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace LorriNix.Installation;

public sealed partial class SupportReportGenerator
{
    /// <summary>
    /// Per-file cap for copied logs: 256 * 1024 = 262,144 bytes. It is the tail length read from a
    /// log, the bound passed to redaction, and the budget that a Forza session log's head lines are
    /// subtracted from.
    /// </summary>
    private const int LogTailBytes = 256 * 1024;
    /// <summary>
    /// Number of bytes at the start of a long Forza session log that are scanned for camera
    /// registry lines. The scan never reaches into the part of the file the tail already covers.
    /// </summary>
    private const int ForzaRegistryHeadBytes = 64 * 1024;
    /// <summary>
    /// At most this many matching head lines are kept above the tail.
    /// </summary>
    private const int ForzaRegistryHeadLines = 40;
    /// <summary>
    /// Web defaults write property names in camelCase, so the anonymous objects below come out as
    /// e.g. "productVersion". Indentation keeps the files in the ZIP readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions ReportJson = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Produces crash-evidence.json. A failure of one of the caught exception types degrades to a
    /// placeholder snapshot.
    /// </summary>
    private readonly ICrashEvidenceCollector _crashEvidenceCollector;
    /// <summary>
    /// Supplies the environment snapshot that feeds both the video performance part of system.json
    /// and hub.json.
    /// </summary>
    private readonly ISupportEnvironmentProbe _environmentProbe;

    /// <summary>
    /// Both collaborators are optional: null picks the Windows crash collector and the no-op
    /// environment probe, so callers pass them only to substitute behavior.
    /// </summary>
    public SupportReportGenerator(
        ICrashEvidenceCollector crashEvidenceCollector = null,
        ISupportEnvironmentProbe environmentProbe = null)
    {
        _crashEvidenceCollector = crashEvidenceCollector ?? new WindowsCrashEvidenceCollector();
        _environmentProbe = environmentProbe ?? NoSupportEnvironmentProbe.Instance;
    }

    /// <summary>
    /// The optional arguments switch parts of the bundle on. forza and carX add their sections to
    /// system.json. diagnosticPaths enables the canonical logs and the game access, Live View and
    /// Record session files. updatesRoot and the hub's update snapshot feed updates.json,
    /// recordsDataRoot feeds records.json, and mobile fills the mobile fields. games and logRoots
    /// are enumerated directly.
    /// </summary>
    public string Generate(string outputRoot, string productVersion, IEnumerable<GameInstallation> games, IEnumerable<string> logRoots,
        string updatesRoot = null, SupportGameDetails forza = null, string recordsDataRoot = null, string productBuild = null,
        EngineSnapshotPayload mobile = null, ProductPaths diagnosticPaths = null, SupportHubContext hub = null, SupportCarXDetails carX = null)
    {
        SupportEnvironmentSnapshot environment;
        // UTC time to the millisecond plus a dashless GUID, so two exports started in the same
        // millisecond still get distinct folder and archive names.
        var baseName = $"LorriNix-Support-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}";
        // Creating a directory that already exists does not fail, so repeated exports can share
        // one output root.
        Directory.CreateDirectory(outputRoot);
        var stage = Path.Combine(outputRoot, baseName);
        Directory.CreateDirectory(stage);
        try
        {
            // The three Windows policy inspections run first and outside the probe's catch. An
            // exception from any of them reaches the outer catch and aborts the export.
            var captureMulticast = new WindowsMulticastPolicy().Inspect();
            var captureFirewall = new WindowsFirewallPolicy().Inspect();
            var captureNetworkProfile = new WindowsNetworkProfilePolicy().Inspect();
            try
            {
                // Probe failures other than out-of-memory become the "not collected" snapshot
                // marked failed, and the report carries on with it.
                environment = _environmentProbe.Capture();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                environment = SupportEnvironmentSnapshot.NotCollected with { Status = "failed" };
            }
            // One timestamp is taken after all the captures above. It is reused as CapturedAtUtc
            // here and passed as the capture time for hub.json, so the two files agree.
            var completedAtUtc = DateTimeOffset.UtcNow;
            // Firewall rules are capped at 16, each redacted to 120 characters, while
            // NonCompliantRuleCount keeps the full count. For example, 40 offending rules report
            // 40 with 16 listed. User paths are rewritten to %USERPROFILE%, and the video section
            // goes through Section, so a failure there becomes a type-name marker.
            File.WriteAllText(Path.Combine(stage, "system.json"), JsonSerializer.Serialize(new
            {
                ProductVersion = productVersion,
                ProductBuild = productBuild,
                OperatingSystem = Environment.OSVersion.VersionString,
                Windows = WindowsVersion(),
                DisplayAdapters = DisplayAdapters(),
                Architecture = RuntimeInformation.OSArchitecture.ToString(),
                CapturedAtUtc = completedAtUtc,
                // The mobile client's last reported state (privacy-safe fields only); every field
                // is null when no engine snapshot is available.
                Mobile = new
                {
                    Connected = mobile?.MobileClientConnected,
                    Streaming = mobile?.MobileStreamActive,
                    Platform = MobilePlatformWording.Normalize(mobile?.MobilePlatform),
                    AppVersion = SafeAppIdentity(mobile?.MobileAppVersion),
                    AppBuild = SafeAppIdentity(mobile?.MobileAppBuild),
                    LastPacketAgeMs = mobile?.MobileLastPacketAgeMilliseconds
                },
                Multicast = new
                {
                    State = captureMulticast.State.ToString(),
                    ConfiguredLevel = captureMulticast.ConfiguredLevel,
                    ReceiveSupported = captureMulticast.ReceiveSupported,
                    RequiresRepair = captureMulticast.RequiresRepair
                },
                NetworkProfile = new
                {
                    State = captureNetworkProfile.State.ToString(),
                    IsCompliant = captureNetworkProfile.IsCompliant,
                    RequiresRepair = captureNetworkProfile.RequiresRepair,
                    PublicConnectedNetworks = captureNetworkProfile.PublicConnectedNetworks.Count,
                    NetworksToMakePrivate = captureNetworkProfile.NetworksToMakePrivate.Count
                },
                Firewall = new
                {
                    State = captureFirewall.State.ToString(),
                    IsCompliant = captureFirewall.IsCompliant,
                    RequiresRepair = captureFirewall.RequiresRepair,
                    NonCompliantRuleCount = captureFirewall.NonCompliantRules.Count,
                    NonCompliantRules = captureFirewall.NonCompliantRules
                        .Take(16).Select(rule => SupportDiagnosticPrivacy.Redact(rule, 120)).ToArray()
                },
                VideoPerformance = Section(() => SupportEnvironmentReport.System(environment, mobile)),
                // Every directly detected game (any title), so we can help without a screenshot.
                Games = games.Select(g => new
                {
                    g.GameId,
                    g.DisplayName,
                    InstallPath = RedactUserPath(g.InstallPath),
                    UserDataPath = RedactUserPath(g.UserDataPath),
                    CompanionPath = RedactUserPath(g.CompanionPath),
                    g.DetectedVersion,
                    Adapter = g.AdapterStatus.ToString(),
                    InstalledAdapterVersion = g.InstalledAdapterVersion,
                    Health = g.Health.ToString(),
                    DetectionDiagnostic = RedactText(g.DetectionDiagnostic),
                    UserDataDiagnostic = RedactText(g.UserDataDiagnostic)
                }),
                // The Forza companion's state: detected editions, the companion's liveness
                // signals, and the game process as the OS sees it now.
                ForzaCompanion = forza is null ? null : new
                {
                    forza.GameId,
                    forza.DisplayName,
                    InstallPath = RedactUserPath(forza.InstallPath),
                    forza.DetectedVersion,
                    forza.Running,
                    CompanionPath = RedactUserPath(forza.CompanionPath),
                    forza.CompanionAvailable,
                    forza.CompanionVersion,
                    forza.CompanionRunning,
                    forza.CompanionPhase,
                    forza.CompanionDetail,
                    forza.ActiveEdition,
                    forza.StartupMode,
                    forza.StartedUtc,
                    forza.UpdatedUtc,
                    forza.WatcherGamePid,
                    forza.ProcessId,
                    ProcessPath = RedactUserPath(forza.ProcessPath),
                    // Distinguish "game not running" and "exists but OS path is unavailable"
                    // (commonly protected/elevated) without relying on Windows' ambiguous null.
                    ProcessInspection = !forza.ProcessId.HasValue ? "not_running_or_ambiguous"
                        : forza.ProcessPath is null ? "unavailable_or_protected" : "readable",
                    Editions = forza.Editions?.Select(e => new
                    {
                        e.Id, e.Name, e.DetectedVersion, InstallPath = RedactUserPath(e.InstallPath)
                    })
                },
                // Car X detection, relay and adapter state, with privacy-safe paths and
                // redacted text.
                CarX = carX is null ? null : new
                {
                    InstallPath = RedactUserPath(carX.InstallPath),
                    carX.DetectedVersion,
                    carX.Running,
                    carX.CardState,
                    carX.CompanionState,
                    carX.CompanionStatus,
                    carX.InstalledVersion,
                    carX.BundledVersion,
                    carX.InstalledByLorriNix,
                    carX.RelayRunning,
                    carX.RelayPhase,
                    RelayDetail = RedactText(carX.RelayDetail),
                    RelayProblem = RedactText(carX.RelayProblem),
                    UpdateProblem = RedactText(carX.UpdateProblem),
                    carX.Loader,
                    carX.LoaderVersion,
                    carX.LoaderFiles
                }
            }, ReportJson));

            // The remaining sections are written in sequence into the same stage. Each writer
            // handles its own expected IO errors, so only unexpected exceptions reach the outer
            // catch.
            WriteSafeUpdateDiagnostics(stage, updatesRoot, diagnosticPaths, hub?.Update);
            WriteSafeRecordDiagnostics(stage, recordsDataRoot);
            WriteCrashEvidence(stage);
            WriteGameAccess(stage, diagnosticPaths);
            WriteLiveViewSessions(stage, diagnosticPaths);
            WriteRecordSessions(stage, diagnosticPaths);
            // hub.json is always written. Without diagnostic paths the bridge runtime folder is
            // passed as null, and a failure while building the section is reduced to its exception
            // type name.
            File.WriteAllText(Path.Combine(stage, "hub.json"), JsonSerializer.Serialize(Section(
                () => SupportEnvironmentReport.Hub(hub, environment, mobile,
                    diagnosticPaths is null ? null : SupportLogLocations.BridgeRuntime(diagnosticPaths.DataRoot), completedAtUtc)), ReportJson));

            var logs = Path.Combine(stage, "logs");
            Directory.CreateDirectory(logs);
            // Full paths are compared case-insensitively, matching Windows path semantics. CopyLog
            // adds a path only after writing it, so a file that failed to copy can still be tried
            // by a later source.
            var copied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Canonical, stable-per-installation log directories (independent of where updates live).
            if (diagnosticPaths is not null)
            {
                // The canonical folders go first, six newest files each, top level only. Their
                // files therefore keep the Hub, Core, Engine and Video labels even when a caller
                // root below also contains them.
                CopyLogs(logs, copied, "Hub", SupportLogLocations.HubLogs(diagnosticPaths.DataRoot), 6, false);
                CopyLogs(logs, copied, "Core", SupportLogLocations.CoreLogs(diagnosticPaths.DataRoot), 6, false);
                CopyLogs(logs, copied, "Engine", SupportLogLocations.EngineLogs(diagnosticPaths.DataRoot), 6, false);
                CopyLogs(logs, copied, "Video", SupportLogLocations.VideoLogs(diagnosticPaths.DataRoot), 6, false);
            }
            // Session logs use the head-plus-tail reader. Their full paths join the copied set, so
            // a caller root pointing at the companion folder does not copy them again under
            // another label.
            CopyForzaSessionLogs(logs, copied, forza?.CompanionPath);
            // Only the newest session's connection.json is kept, and no file is written when none
            // is usable.
            WriteForzaConnection(stage, forza?.CompanionPath);
            // The caller's additional log roots, searched recursively, newest files first.
            foreach (var root in logRoots.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).Take(8))
            {
                // Up to eight existing, distinct roots, each giving up to twenty newest logs from
                // up to four folders deep. The root's last path segment becomes the file-name
                // prefix.
                CopyLogs(logs, copied, Path.GetFileName(root), root, 20, true);
            }
            // The archive sits beside the stage in outputRoot, under the same base name.
            var destination = Path.Combine(outputRoot, baseName + ".zip");
            // includeBaseDirectory false puts the section files at the archive root, not under a
            // folder named after the stage.
            ZipFile.CreateFromDirectory(stage, destination, CompressionLevel.Optimal, false);
            // Once the archive exists the stage is no longer needed, and only the archive path is
            // handed back.
            Directory.Delete(stage, true);
            return destination;
        }
        catch
        {
            // Cleanup runs for any exception, not only IO ones, and the bare throw keeps the
            // original stack for the caller.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            throw;
        }
    }

    /// <summary>
    /// Copies up to maximumFiles newest logs from root. Only the first 1024 enumerated entries are
    /// considered, and this cut happens before the extension filter. Extensions are compared
    /// lowercased, so ".LOG" qualifies. Files already in copied are excluded before the
    /// newest-first sort.
    /// </summary>
    private static void CopyLogs(string logs, HashSet<string> copied, string label, string root, int maximumFiles, bool recurse)
    {
        IReadOnlyList<string> files;
        try
        {
            // A root that is itself a reparse point is skipped, and reparse points below it are
            // skipped by the enumeration options, so links are not followed out of the folder.
            if (!Directory.Exists(root) || File.GetAttributes(root).HasFlag(FileAttributes.ReparsePoint)) return;
            // The collection expression runs the whole query here, inside the try, so errors from
            // the lazy enumeration are caught instead of surfacing in the copy loop.
            files = [.. Directory.EnumerateFiles(root, "*", new EnumerationOptions
            {
                RecurseSubdirectories = recurse,
                AttributesToSkip = FileAttributes.ReparsePoint,
                IgnoreInaccessible = true,
                MaxRecursionDepth = 4
            }).Take(1024)
                .Where(path => Path.GetExtension(path).ToLowerInvariant() is ".log" or ".out" or ".err")
                .Where(path => !copied.Contains(Path.GetFullPath(path)))
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .Take(maximumFiles)];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A user-selected folder can disappear or lose access between refresh and export.
            // Skip that file/root rather than turning the whole diagnostics ZIP into an error.
            return;
        }
        foreach (var source in files)
        {
            // The label prefixes the file name, e.g. "Core" and "app.log" give "Core-app.log".
            // CopyLog resolves clashes with a numeric suffix.
            CopyLog(logs, copied, source, label + "-" + Path.GetFileName(source));
        }
    }

    // The companion's own log for each game session (<dir>/sessions/<id>/LorriNixForza6.log),
    // newest three sessions first; the standard head+tail truncation applies per file.
    // Best-effort like the rest of the report.
    private static readonly Regex ForzaSessionName = new(@"\A[0-9]{8}-[0-9]{6}-[0-9a-f]{6}\z",
        RegexOptions.Compiled);

    /// <summary>
    /// Only the first 512 enumerated session folders are considered. Folders whose names fail the
    /// pattern, and folders without the log, are dropped before the newest-first sort.
    /// </summary>
    private static void CopyForzaSessionLogs(string logs, HashSet<string> copied, string companionPath)
    {
        if (string.IsNullOrWhiteSpace(companionPath)) return;
        string[] sessionLogs;
        try
        {
            var sessions = Path.Combine(companionPath, "sessions");
            if (!Directory.Exists(sessions) || File.GetAttributes(sessions).HasFlag(FileAttributes.ReparsePoint)) return;
            sessionLogs = [.. Directory.EnumerateDirectories(sessions)
                .Take(512)
                .Where(directory => ForzaSessionName.IsMatch(Path.GetFileName(directory)))
                .Select(directory => Path.Combine(directory, "LorriNixForza6.log"))
                .Where(File.Exists)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .Take(3)];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A damaged or inaccessible generation folder must not discard the complete report.
            return;
        }

        foreach (var source in sessionLogs)
        {
            // The session id goes into the target name, so logs from different sessions never
            // share a base name.
            CopyLog(logs, copied, source,
                "forza-session-" + Path.GetFileName(Path.GetDirectoryName(source)) + "-LorriNixForza6.log",
                ReadForzaSessionLog);
        }
    }

    // The companion's connection evidence (<companion-path>/sessions/<id>/connection.json)
    // for the newest session that has one, bounded and redacted. Best-effort.
    private static void WriteForzaConnection(string stage, string companionPath)
    {
        // A blank companion path, or a sessions folder that is missing or a reparse point, ends
        // quietly without writing forza-connection.json.
        if (string.IsNullOrWhiteSpace(companionPath)) return;
        try
        {
            var sessions = Path.Combine(companionPath, "sessions");
            if (!Directory.Exists(sessions) || File.GetAttributes(sessions).HasFlag(FileAttributes.ReparsePoint)) return;
            // Newest session first, like the log copies above.
            var document = Directory.EnumerateDirectories(sessions)
                .Take(512)
                .Where(directory => ForzaSessionName.IsMatch(Path.GetFileName(directory)))
                .Select(directory => Path.Combine(directory, "connection.json"))
                .Where(File.Exists)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
            // SafeJson returns null for a file over 64 KiB, a reparse point or invalid JSON. In
            // that case nothing is written, and it does not fall back to an older session.
            var node = document is null ? null : SafeJson(document, 64 * 1024);
            if (node is not null)
            {
                File.WriteAllText(Path.Combine(stage, "forza-connection.json"), node.ToJsonString(ReportJson));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Reads one log with the given reader (the plain tail by default), redacts it and writes it
    /// under name in the logs folder. IO and access failures for this one file are swallowed so the
    /// other files still copy.
    /// </summary>
    private static void CopyLog(string logs, HashSet<string> copied, string source, string name, Func<string, string> read = null)
    {
        try
        {
            // The reparse check applies to the file itself, so links are never read through.
            if (File.GetAttributes(source).HasFlag(FileAttributes.ReparsePoint)) return;
            // Redaction runs on whatever the reader returns, bounded by LogTailBytes. For Forza
            // session logs that is the prefix plus the shortened tail.
            var contents = SupportDiagnosticPrivacy.Redact((read ?? ReadLogSnapshot)(source),
                LogTailBytes);
            var target = Path.Combine(logs, name);
            // Existing targets get -2, -3 and so on before the extension, always built from the
            // original name: "Core-app.log" becomes "Core-app-2.log", then "Core-app-3.log", never
            // "Core-app-2-3.log".
            for (var copy = 2; File.Exists(target); copy++) target = Path.Combine(logs, $"{Path.GetFileNameWithoutExtension(name)}-{copy}{Path.GetExtension(name)}");
            File.WriteAllText(target, contents);
            // Recorded only after a successful write, and as a full path so that different
            // spellings of the same file match.
            copied.Add(Path.GetFullPath(source));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Reads a few identity values from the CurrentVersion key. A missing key gives an object whose
    /// fields are all null. Non-Windows, or a registry access failure of the caught types, gives
    /// null.
    /// </summary>
    private static object WindowsVersion()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // Strings longer than 64 characters are dropped rather than truncated.
            string Value(string name) => key?.GetValue(name)?.ToString() is { Length: <=64 } value ? value : null;
            // UBR is kept only when stored as a DWORD, which arrives as a boxed int. Any other
            // value type leaves it null.
            return new
            {
                ProductName = Value("ProductName"),
                DisplayVersion = Value("DisplayVersion"),
                CurrentBuild = Value("CurrentBuild"),
                Ubr = key?.GetValue("UBR") is int ubr ? ubr : (int?)null,
                Edition = Value("EditionID")
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    // Software identity only (driver strings); never addresses or account data.
    private static object DisplayAdapters()
    {
        // Lists up to eight adapter entries from the fixed class key. Non-Windows or a missing key
        // returns null, and an access error of the caught types discards the whole list.
        if (!OperatingSystem.IsWindows()) return null;
        const string classKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(classKey);
            if (root is null) return null;
            var adapters = new List<object>();
            // Ordinal sorting makes the output order, and which eight entries survive the cap,
            // repeatable between runs.
            foreach (var name in root.GetSubKeyNames().Order(StringComparer.Ordinal))
            {
                // The cap counts only adapters actually added, and it is checked before each
                // subkey is opened.
                if (adapters.Count == 8) break;
                // Only four-digit subkey names such as "0000" are read; any other subkey under the
                // class key is skipped.
                if (name.Length != 4 || !name.All(char.IsAsciiDigit)) continue;
                using var key = root.OpenSubKey(name);
                string Value(string valueName)
                {
                    var value = key?.GetValue(valueName)?.ToString();
                    return value is { Length: > 0 and <= 128 } ? value : null;
                }
                var adapterName = Value("DriverDesc");
                // Entries without a usable DriverDesc (absent, empty or over 128 characters) are
                // skipped and do not count toward the eight.
                if (adapterName is null) continue;
                // Installed VRAM only (never live headroom). The qword matters: 6 GiB cards
                // exceed int32, and the legacy MemorySize dword saturates at 4 GiB.
                long? dedicatedMemoryBytes = null;
                // The order of preference is the 64-bit value as a QWORD, the 64-bit value as 8
                // raw bytes, the legacy value as a DWORD, then the legacy value as 4 raw bytes.
                // The DWORD arrives as a signed int, so 3 GiB reads as -1,073,741,824, and the
                // cast through uint restores 3,221,225,472. BitConverter uses the machine's byte
                // order.
                if (key?.GetValue("HardwareInformation.qwMemorySize") is long qword)
                    dedicatedMemoryBytes = qword;
                else if (key?.GetValue("HardwareInformation.qwMemorySize") is byte[] qwordBytes
                         && qwordBytes.Length == 8) dedicatedMemoryBytes = BitConverter.ToInt64(qwordBytes);
                else if (key?.GetValue("HardwareInformation.MemorySize") is int memory)
                    dedicatedMemoryBytes = (uint)memory;
                else if (key?.GetValue("HardwareInformation.MemorySize") is byte[] bytes && bytes.Length == 4)
                    dedicatedMemoryBytes = BitConverter.ToUInt32(bytes);
                // The MiB figure uses integer division, e.g. 6,442,450,944 bytes gives 6144. A
                // missing or zero size leaves the field null.
                adapters.Add(new
                {
                    Name = adapterName,
                    Provider = Value("ProviderName"),
                    DriverVersion = Value("DriverVersion"),
                    DriverDate = Value("DriverDate"),
                    MatchingDeviceId = Value("MatchingDeviceId"),
                    DedicatedMemoryMiB = dedicatedMemoryBytes is > 0 ? dedicatedMemoryBytes / (1024 * 1024) : null
                });
            }
            // May be an empty list when no subkey qualifies, which is distinct from null.
            return adapters;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// Runs one section builder and turns any exception except out-of-memory into a marker object,
    /// so a failing section does not abort the export.
    /// </summary>
    private static object Section(Func<object> build)
    {
        try { return build(); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Same privacy stance as the update section: counts and the exception type,
            // never the file path inside its message (can carry a user profile).
            return new { Unavailable = true, Exception = exception.GetType().Name };
        }
    }

    // The crash evidence the collector gathers; when it fails, only a status class is written.
    private void WriteCrashEvidence(string stage)
    {
        // Only the listed exception types fall back to the placeholder. Anything else thrown by
        // the collector propagates and aborts the whole export.
        CrashEvidenceSnapshot evidence;
        try
        {
            evidence = _crashEvidenceCollector.Capture();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidOperationException or System.Security.SecurityException
            or System.ComponentModel.Win32Exception or System.Xml.XmlException)
        {
            // Counts and a failure class only, never the exception text (can carry paths).
            evidence = new CrashEvidenceSnapshot(
                exception is UnauthorizedAccessException ? "denied" : "unavailable",
                "unavailable", Array.Empty<CrashEvidenceItem>(), 7, true, false,
                "unavailable");
        }
        // crash-evidence.json is always written: either the captured snapshot or the placeholder,
        // whose first value separates access denied from other failures.
        File.WriteAllText(Path.Combine(stage, "crash-evidence.json"),
            JsonSerializer.Serialize(evidence, ReportJson));
    }

    // The most recent Forza attach status from the forza and game-lab log folders, plus the
    // launcher state files kept beside the product data.
    private static void WriteGameAccess(string stage, ProductPaths diagnosticPaths)
    {
        // Without diagnostic paths, game-access.json is not written at all.
        if (diagnosticPaths is null) return;
        // Of the two candidate status files, the one written last wins. If neither exists, status
        // is null and the "no history" message is used.
        var status = new[] { "forza", "game-lab" }.Select(folder =>
                Path.Combine(diagnosticPaths.LogsRoot, folder, "forza-attach-status.json"))
            .Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
        object document;
        try
        {
            // The bounded reader: ReadAllText on status.json would load it unbounded.
            document = status is null ? null : SafeJson(status, 32 * 1024);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { document = null; }
        // Status holds the redacted JSON or a marker. The marker tells "never recorded" apart from
        // "present but over 32 KiB, a reparse point, invalid JSON or unreadable".
        File.WriteAllText(Path.Combine(stage, "game-access.json"), JsonSerializer.Serialize(new
        {
            Schema = 1,
            Status = document ?? new { Unavailable = true, Exception = status is null ? "No Forza attach history (Forza not started with this Hub version)." : "Unreadable or too large." },
            // Launcher state per folder: lock files and inlined state markers.
            Heartbeat = new[] { "forza", "game-lab" }.Select(folder =>
                    LauncherState(Path.Combine(diagnosticPaths.DataRoot, folder)))
                .Where(state => state is not null).ToArray()
        }, ReportJson));
    }

    /// <summary>
    /// Describes one launcher folder: the newest eight of the first 32 enumerated files, skipping
    /// reparse points. Files ending in .lock get a lock probe, and the rest are parsed as state
    /// markers. A missing or reparse-point folder returns null and is then left out of Heartbeat.
    /// </summary>
    private static object LauncherState(string root)
    {
        try
        {
            if (!Directory.Exists(root) || File.GetAttributes(root).HasFlag(FileAttributes.ReparsePoint)) return null;
            var files = Directory.EnumerateFiles(root).Take(32).Select(path => new FileInfo(path))
                .Where(info => !info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                .OrderByDescending(info => info.LastWriteTimeUtc).Take(8).ToArray();
            return new
            {
                Directory = Path.GetFileName(root),
                Files = files.Select(info => info.Name.EndsWith(".lock", StringComparison.OrdinalIgnoreCase)
                    ? (object)new { Name = RedactText(info.Name), Bytes = info.Length, ModifiedUtc = info.LastWriteTimeUtc,
                        HeldNow = LockHeld(info.FullName) }
                    : new { Name = RedactText(info.Name), Bytes = info.Length, ModifiedUtc = info.LastWriteTimeUtc,
                        State = StateFile(info) }).ToArray()
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only the folder name and the exception type are kept, not the message.
            return new { Directory = Path.GetFileName(root), Exception = exception.GetType().Name };
        }
    }

    /// <summary>
    /// Parses a small JSON state marker and reports selected fields, redacting their text. Files
    /// over 64 KiB are never opened.
    /// </summary>
    private static object StateFile(FileInfo info)
    {
        // Writer-bounded (pid/phase markers); a larger file is itself the finding.
        if (info.Length > 64 * 1024) return new { Inline = false, Reason = "too large" };
        try
        {
            // Sharing Write and Delete lets the read succeed while the launcher still holds the
            // file open for writing.
            using var stream = new FileStream(info.FullName, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // Nesting deeper than 8 raises JsonException, which is reported as invalid JSON with a
            // redacted message.
            using var document = JsonDocument.Parse(stream, new JsonDocumentOptions { MaxDepth = 8 });
            var root = document.RootElement;
            // pid is taken only from an object root whose value is a number that fits in Int32. A
            // string "42" or 4.5 gives null.
            int? pid = root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("pid", out var value) && value.ValueKind == JsonValueKind.Number
                && value.TryGetInt32(out var parsed) ? parsed : null;
            // Privacy: these markers normally carry only code-authored literals; redaction is
            // free, and a future message text that ever names a profile path still exits as
            // the redacted form instead of being the thing that leaks.
            string Text(string name) => root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
                ? RedactText(element.GetString()) : null;
            // When pid is null, PidRunning and Process both stay null rather than false. GamePid
            // follows the same rule as pid.
            return new
            {
                Inline = true,
                Phase = Text("phase"),
                Detail = Text("detail"),
                StartupMode = Text("startupMode"),
                StartedUtc = Text("startedUtc"),
                UpdatedUtc = Text("updatedUtc"),
                Pid = pid,
                // "Would this heartbeat still be rising right now?" without a process listing.
                PidRunning = pid is null ? (bool?)null : ProcessName(pid.Value) is not null,
                Process = pid is null ? null : ProcessName(pid.Value),
                // The game process id the watcher recorded, when present.
                GamePid = root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("gamePid", out var gamePid)
                    && gamePid.ValueKind == JsonValueKind.Number
                    && gamePid.TryGetInt32(out var parsedGamePid) ? parsedGamePid : (int?)null,
            };
        }
        catch (JsonException exception) { return new { Inline = false, Reason = "invalid JSON: " + RedactText(exception.Message) }; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new { Inline = false, Reason = exception.GetType().Name };
        }
    }

    /// <summary>
    /// Returns the process name only for a live process. A missing id (ArgumentException) and a
    /// process that cannot be queried (Win32Exception or InvalidOperationException) both give null,
    /// so PidRunning reads false for them too.
    /// </summary>
    private static string ProcessName(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.HasExited ? null : process.ProcessName;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    // true = held by another process, false = free, null = access denied: never guess.
    private static bool? LockHeld(string path)
    {
        // Opening for read while allowing others to read, write and delete fails only if another
        // handle denies that sharing. Any IOException, including the file having vanished since
        // enumeration, therefore reports true.
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // The probe stream is closed at once, so the check does not itself hold the lock.
            return false;
        }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return null; }
    }

    // Bridge-owned Live View state at capture time (`live-view-sessions.json`), bounded and
    // privacy-redacted.
    private static void WriteLiveViewSessions(string stage, ProductPaths diagnosticPaths)
    {
        // Reads live-view-sessions.json from the bridge runtime folder, up to 64 KiB, via
        // SafeJson. With diagnostic paths, a file of the same name is always written: either the
        // redacted document or a marker.
        if (diagnosticPaths is null) return;
        var document = Path.Combine(SupportLogLocations.BridgeRuntime(diagnosticPaths.DataRoot), "live-view-sessions.json");
        object node;
        try { node = File.Exists(document) ? SafeJson(document, 64 * 1024) : null; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { node = null; }
        // File.Exists is checked again to pick the message: present but unusable, versus never
        // written.
        File.WriteAllText(Path.Combine(stage, "live-view-sessions.json"), JsonSerializer.Serialize(node ?? new
        {
            Unavailable = true,
            // Counts and an error class only: the OS exception message routinely names the
            // full source path, and that path can sit under the user's profile.
            Exception = File.Exists(document) ? "Unreadable or too large." : "No Live View session recorded yet (none since this Hub version was installed)."
        }, ReportJson));
    }

    // Bridge-owned Record session state (`record-sessions.json`), bounded and privacy-redacted.
    // The clips themselves stay out of the report.
    private static void WriteRecordSessions(string stage, ProductPaths diagnosticPaths)
    {
        // Same flow as the Live View file, with a 128 KiB cap.
        if (diagnosticPaths is null) return;
        var document = Path.Combine(SupportLogLocations.BridgeRuntime(diagnosticPaths.DataRoot), "record-sessions.json");
        object node;
        try { node = File.Exists(document) ? SafeJson(document, 128 * 1024) : null; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { node = null; }
        File.WriteAllText(Path.Combine(stage, "record-sessions.json"), JsonSerializer.Serialize(node ?? new
        {
            Unavailable = true,
            // Counts and an error class only: not the exception text (paths, account).
            Exception = File.Exists(document) ? "Unreadable or too large." : "No Record made yet (none since this Hub version was installed)."
        }, ReportJson));
    }

    // Bounded, reparse-point-safe JSON read; every string value in the result is redacted.
    private static JsonNode SafeJson(string path, int maximumBytes)
    {
        // The size and reparse checks use file metadata before the file is opened, so an oversized
        // file is rejected without reading it. Only JsonException is caught here; IO and access
        // errors propagate to the callers, which catch them.
        var info = new FileInfo(path);
        if (!info.Exists || info.Length > maximumBytes || info.Attributes.HasFlag(FileAttributes.ReparsePoint)) return null;
        try
        {
            // The share flags let the read proceed while another process is still writing the
            // file.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // Defense in depth for the report: reduce path-shaped strings found anywhere in the
            // object, not only in one known field. Values remain intentionally unstructured.
            return Redacted(JsonNode.Parse(stream, documentOptions: new JsonDocumentOptions { MaxDepth = 8 }));
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Builds a new tree instead of editing in place, because a JsonNode can belong to only one
    /// parent. String values are passed through the redactor with a bound of 600, other leaves are
    /// deep-cloned, and a JSON null stays null.
    /// </summary>
    private static JsonNode Redacted(JsonNode node) => node switch
    {
        JsonObject values => new JsonObject(values.Select(pair =>
            KeyValuePair.Create(pair.Key, Redacted(pair.Value)))),
        JsonArray values => new JsonArray([.. values.Select(Redacted)]),
        JsonValue value when value.TryGetValue<string>(out var text) =>
            JsonValue.Create(SupportDiagnosticPrivacy.Redact(text, 600)),
        _ => node?.DeepClone()
    };

    /// <summary>
    /// Default reader for copied logs: the last LogTailBytes of the file.
    /// </summary>
    private static string ReadLogSnapshot(string source) => SupportDiagnosticPrivacy.ReadTail(source, LogTailBytes);

    /// <summary>
    /// Accepts a whole line that starts with one of the two timing prefixes and continues with 1 to
    /// 300 characters drawn only from letters, digits, underscore, dot, equals, slash, space and
    /// hyphen.
    /// </summary>
    private static readonly Regex NativeTimingLine = new(
        @"^LORRINIX_(?:FORZA_NVENC|WGC_RECORD)_TIMING [A-Za-z0-9_.=/ -]{1,300}$",
        RegexOptions.Compiled);

    // For a session log longer than the tail cap, the camera registry lines from its head are
    // kept above its tail, so both fit into one copied file without raising the per-file cap.
    private static string ReadForzaSessionLog(string source)
    {
        // The stream is opened only to learn the length and read the head. A file no longer than
        // the tail cap takes the plain tail path.
        using var stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        var length = stream.Length;
        if (length <= LogTailBytes) return ReadLogSnapshot(source);
        // The head is bounded by the bytes the tail will not cover, so the two never overlap: a
        // 300 KiB log reads 300 - 256 = 44 KiB of head, and a 1 MiB log reads the full 64 KiB.
        var head = new byte[(int)Math.Min(ForzaRegistryHeadBytes, length - LogTailBytes)];
        var used = 0;
        // Read may return fewer bytes than requested, so it loops until the buffer is full or the
        // stream ends; only the bytes actually read are decoded.
        while (used < head.Length)
        {
            var read = stream.Read(head, used, head.Length - used);
            if (read <= 0) break;
            used += read;
        }
        // First whole lines only (the byte cut can land mid-line or mid multi-byte char).
        var lines = Encoding.UTF8.GetString(head, 0, used).Split('\n')[..^1]
            .Select(line => line.TrimEnd('\r'))
            .Where(line => OnlineSupportReportBuilder.ForzaRegistryLine().IsMatch(line))
            .Take(ForzaRegistryHeadLines).ToArray();
        // With no matching registry line in the head, the file is treated like any other log.
        if (lines.Length == 0) return ReadLogSnapshot(source);
        var notice = $"[support report] {lines.Length} camera registry line(s) from the start of this log above, its tail below\n";
        var prefix = string.Join("\n", lines) + "\n" + notice;
        // The tail is shortened by the prefix's UTF-8 byte count, so prefix plus tail stay near
        // LogTailBytes: a 2,000-byte prefix leaves a 260,144-byte tail.
        return prefix
            + SupportDiagnosticPrivacy.ReadTail(source, LogTailBytes - Encoding.UTF8.GetByteCount(prefix));
    }

    // The updater's on-disk state, serialized to our fixed schema (never copied raw: state.json
    // carries update errors, and the enrolled channel is sensitive).
    private static void WriteSafeUpdateDiagnostics(
        string stage, string updatesRoot, ProductPaths diagnosticPaths, UpdateSnapshotPayload updater)
    {
        // hasFolder guards every read under updatesRoot.
        var hasFolder = !string.IsNullOrWhiteSpace(updatesRoot) && Directory.Exists(updatesRoot);
        // updates.json is skipped only when there is no updates folder, no updater snapshot and no
        // diagnostic paths.
        if (!hasFolder && updater is null && diagnosticPaths is null) return;

        // state and settings are parsed documents. They are disposed in the finally below,
        // together with the last result.
        var state = hasFolder ? TryReadJson(Path.Combine(updatesRoot, "state.json")) : null;
        var settings = hasFolder ? TryReadJson(Path.Combine(updatesRoot, "settings.json")) : null;
        JsonDocument lastResult = null;
        try
        {
            string lastPath = null;
            try
            {
                lastPath = hasFolder && Directory.Exists(Path.Combine(updatesRoot, "results"))
                    ? Directory.EnumerateFiles(Path.Combine(updatesRoot, "results"), "*.json")
                        .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
                    : null;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // results/ can disappear or lose ACLs between existence check and enumeration.
                lastPath = null;
            }
            lastResult = lastPath is null ? null : TryReadJson(lastPath);
            // Enrollment is loaded only from an existing updates folder.
            var enrollment = hasFolder ? new UpdateChannelEnrollmentStore(updatesRoot).Load() : null;

            // Each field is read with the typed accessors, so a wrong type, an absent property or
            // a string over 128 characters comes out as null. LastCheckedAtUtc is the result
            // file's write time, not a value inside it. RollbackAvailable is true whenever state
            // records a rollback product version.
            File.WriteAllText(Path.Combine(stage, "updates.json"), JsonSerializer.Serialize(new
            {
                CurrentProductVersion = Text(state, "installed", "productVersion"),
                CurrentBuildVersion = Text(state, "installed", "buildVersion"),
                RolledBackProductVersion = Text(state, "rollback", "productVersion"),
                RolledBackBuildVersion = Text(state, "rollback", "buildVersion"),
                HighestAppliedSequence = Number(state, "highestAppliedSequence"),
                AutomaticChecksEnabled = Boolean(settings, "automaticChecks"),
                RequestedChannel = Text(settings, "channel"),
                EnrolledChannel = enrollment is null ? null : new
                {
                    enrollment.Channel,
                    enrollment.Source,
                    enrollment.EnrolledAtUtc
                },
                LastStatus = Text(lastResult, "status"),
                LastErrorCode = Text(lastResult, "errorCode"),
                LastCheckedAtUtc = lastPath is null ? (DateTimeOffset?)null : new DateTimeOffset(File.GetLastWriteTimeUtc(lastPath), TimeSpan.Zero),
                RollbackAvailable = Text(state, "rollback", "productVersion") is not null,
                // The updater's own snapshot, present only when the Hub supplies it.
                SelectedChannelDiagnostics = updater is null ? null : SupportEnvironmentReport.Update(updater),
                FxDefaults = diagnosticPaths is null ? null : SupportEnvironmentReport.FxDefaults(diagnosticPaths.DataRoot),
                Installation = diagnosticPaths is null ? null
                    : ClientInstallationDiagnostics.Capture(diagnosticPaths)
            }, ReportJson));
        }
        finally
        {
            // Disposal runs even if writing updates.json throws.
            state?.Dispose();
            settings?.Dispose();
            lastResult?.Dispose();
        }
    }

    // Metadata-only: the clip itself is a user creative file and does not go in the support report.
    private static readonly Regex RecordId = new(@"^[0-9a-f]{16}\.json$", RegexOptions.Compiled);

    // The five newest record sidecars, reduced to fixed metadata fields.
    private static void WriteSafeRecordDiagnostics(string stage, string recordsDataRoot)
    {
        // Collects metadata for the newest record sidecars and always writes records.json, as an
        // empty array when the folder is missing or nothing qualifies.
        var items = new List<object>();
        if (!string.IsNullOrWhiteSpace(recordsDataRoot) && Directory.Exists(recordsDataRoot))
        {
            // An IO or access error during enumeration or sorting ends the scan, but items already
            // collected are still written.
            try
            {
                // Only names of exactly sixteen lowercase hex digits plus .json are considered.
                // The five are chosen before parsing, so a skipped one lowers the count rather
                // than pulling in a sixth.
                foreach (var path in Directory.EnumerateFiles(recordsDataRoot, "*.json")
                    .Where(path => RecordId.IsMatch(Path.GetFileName(path)))
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .Take(5))
                {
                    using var document = TryReadJson(path);
                    // A sidecar for which TryReadJson returns null is skipped.
                    if (document is null)
                    {
                        continue;
                    }
                    var id = Path.GetFileNameWithoutExtension(path);
                    // The sidecar's own "id" must equal its file name without the extension.
                    if (Text(document, "id") != id) continue; // armed/config junk next to clips
                    // Sizes, durations, dimensions and counts appear only as whole numbers.
                    // source_capture_fps alone is read as a double, so a value such as 59.94
                    // survives there.
                    items.Add(new
                    {
                        Id = id,
                        GameId = Text(document, "game_id"),
                        CreatedUtc = Text(document, "created_utc"),
                        DurationMilliseconds = Number(document, "duration_ms"),
                        RequestedDurationMilliseconds = Number(document, "requested_duration_ms"),
                        TimelineDriftMilliseconds = Number(document, "timeline_drift_ms"),
                        SizeBytes = Number(document, "size_bytes"),
                        Width = Number(document, "width"),
                        Height = Number(document, "height"),
                        PlaybackFps = Number(document, "fps"),
                        RequestedFps = Number(document, "requested_fps"),
                        Fps = Decimal(document, "source_capture_fps"),
                        Frames = Number(document, "source_frame_count"),
                        TimelineTail = SafeTiming(document),
                        VideoCapture = Text(document, "video_capture"),
                        VideoEncoder = Text(document, "video_encoder"),
                        HasAudio = Boolean(document, "has_audio"),
                        AudioCapture = Text(document, "audio_capture"),
                        AudioError = Text(document, "audio_error"),
                        VideoError = Text(document, "video_error"),
                    });
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Support export must never fail because this best-effort diagnostic folder changed.
            }
        }
        File.WriteAllText(Path.Combine(stage, "records.json"), JsonSerializer.Serialize(items, ReportJson));
    }

    /// <summary>
    /// Returns at most the last 12 string entries of source_timing that match NativeTimingLine. A
    /// missing or non-array field gives an empty array.
    /// </summary>
    private static string[] SafeTiming(JsonDocument document)
    {
        if (!TryElement(document, ["source_timing"], out var timing) || timing.ValueKind != JsonValueKind.Array) return [];
        return [.. timing.EnumerateArray()
            .Where(value => value.ValueKind == JsonValueKind.String)
            .Select(value => value.GetString() ?? "")
            .Where(line => NativeTimingLine.IsMatch(line))
            .TakeLast(12)];
    }

    /// <summary>
    /// Strings longer than 128 characters become null rather than being truncated.
    /// </summary>
    private static string Text(JsonDocument document, params string[] path)
    {
        return TryElement(document, path, out var element) && element.ValueKind == JsonValueKind.String
            && element.GetString() is { Length: <=128 } value ? value : null;
    }
    /// <summary>
    /// Only numbers that fit Int64 as integers are kept; 1.5 gives null.
    /// </summary>
    private static long? Number(JsonDocument document, params string[] path)
    {
        return TryElement(document, path, out var element) && element.ValueKind == JsonValueKind.Number
            && element.TryGetInt64(out var value) ? value : null;
    }
    /// <summary>
    /// System.Text.Json refuses to write NaN or infinity by default, so a non-finite value would
    /// make serializing the report throw; such values become null instead.
    /// </summary>
    private static double? Decimal(JsonDocument document, params string[] path)
    {
        return TryElement(document, path, out var element) && element.ValueKind == JsonValueKind.Number
            && element.TryGetDouble(out var value) && double.IsFinite(value)
            ? value : null;
    }
    /// <summary>
    /// Only literal true or false is kept; the string "true" or the number 1 gives null.
    /// </summary>
    private static bool? Boolean(JsonDocument document, params string[] path)
    {
        return TryElement(document, path, out var element)
            && element.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? element.GetBoolean() : null;
    }
    /// <summary>
    /// Walks the property names from the root; an empty path yields the root itself. A null
    /// document, a missing name or any step through a non-object fails. For example, ["installed",
    /// "productVersion"] needs "installed" to be an object.
    /// </summary>
    private static bool TryElement(JsonDocument document, string[] path, out JsonElement element)
    {
        if (document is null)
        {
            element = default;
            return false;
        }
        element = document.RootElement;
        foreach (var property in path)
        {
            // TryGetProperty overwrites element at each step, so on success it ends on the last
            // named property.
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(property, out element)) return false;
        }
        return true;
    }

    private static string RedactUserPath(string path) =>
        path is { } && path.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.OrdinalIgnoreCase)
            ? "%USERPROFILE%" + path[Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).Length..] : path;

    // Update failures persist raw exception messages (which can carry a user home path) and
    // registry value text (which can carry IPs, WiFi names, account names); the support ZIP
    // must never expose either.
    private static string RedactText(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : SupportDiagnosticPrivacy.Redact(value, 400);

    // Mobile-reported build/version identity passes through only when it is plainly a
    // version-like token (bounded length, safe charset); anything else is dropped.
    private static string SafeAppIdentity(string value) =>
        value is { } && Regex.IsMatch(value, @"^[0-9A-Za-z._+-]{1,32}$") ? value : null;
}
