/*
 * Turns a local support report zip into a smaller online support zip that must fit in 1 MiB
 * compressed. Build reads the source JSON entries, scored log events and Forza log tails from the
 * input archive once. It then walks Budgets from the most generous level to the sparsest,
 * rebuilding runtime.json, events.json and the manifest at each step, and returns the first
 * archive that meets both the inflated and the compressed targets. Copied values pass through
 * Scrub, SafeText or the Forza filters, which drop sensitive keys, redact text and keep only
 * diagnostic JSON keys. A notes list is filled by the per-level helpers and written into the
 * manifest last, so the manifest records what each level cut.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using LorriNix.Contracts;

namespace LorriNix.Installation;

public static partial class OnlineSupportReportBuilder
{
    /// <summary>
    /// Public ceilings of the online archive: MaximumBytes compressed, MaximumManifestBytes for
    /// manifest.json, and the inflated limits per entry and in total.
    /// </summary>
    public const int MaximumBytes = 1024 * 1024;
    public const int MaximumManifestBytes = 4096;
    public const int MaximumEntryInflatedBytes = 1024 * 1024;
    public const int MaximumInflatedBytes = 2 * 1024 * 1024;
    /// <summary>
    /// The private targets sit below the public ceilings: 1000 KiB under 1024 KiB compressed, 992
    /// KiB under 1 MiB per entry, and 1920 KiB under 2 MiB inflated. An archive that Build returns
    /// therefore stays within all three.
    /// </summary>
    private const int TargetCompressedBytes = 1000 * 1024;
    private const int TargetInflatedBytes = 1920 * 1024;
    private const int TargetEntryInflatedBytes = 992 * 1024;
    /// <summary>
    /// Largest source JSON entry read by SafeSourceJson, and also the size of the tail buffer
    /// ReadTail keeps; hub.json alone may be twice as large.
    /// </summary>
    private const int MaximumInputEntryBytes = 256 * 1024;
    private const int MaximumHubEntryBytes = 512 * 1024;
    /// <summary>
    /// Number of log files CollectEvents examines across all sources, and the number of candidates
    /// one source may contribute before its lower-severity lines are dropped.
    /// </summary>
    private const int MaximumLogFiles = 96;
    private const int MaximumEventCandidatesPerSource = 12000;
    /// <summary>
    /// Ordinary severity-0 lines kept per log file; these are the last ones read.
    /// </summary>
    private const int PlainLinesPerFile = 300;
    /// <summary>
    /// Web defaults write camelCase member names, so File and Length in the Forza summaries become
    /// file and length. The indentation counts toward the size checks too.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Listed as includedEntries in the manifest; manifest.json itself is not in the list.
    /// </summary>
    private static readonly string[] Included =
    [
        "system.json", "updates.json", "records.json", "runtime.json", "events.json"
    ];
    /// <summary>
    /// Levels are tried in order by Build. Each row gives the level, the maximum events, the
    /// characters for error or warning messages, the characters for other messages, and whether
    /// bridge health, crash details and updates.installation are kept. The first six rows share
    /// level 0 and only lower the event count. Bridge health goes from level 2, crash details from
    /// level 3 and installation from level 4. The last row keeps no events and, through
    /// ForzaLogBudgets, no Forza lines.
    /// </summary>
    private static readonly Budget[] Budgets =
    [
        new(0, 6000, 1200, 400, true, true, true),
        new(0, 4000, 1200, 400, true, true, true),
        new(0, 2500, 1200, 400, true, true, true),
        new(0, 1500, 1200, 400, true, true, true),
        new(0, 800, 1200, 400, true, true, true),
        new(0, 400, 1200, 400, true, true, true),
        new(1, 200, 800, 300, true, true, true),
        new(2, 100, 400, 200, false, true, true),
        new(3, 50, 300, 160, false, false, true),
        new(4, 20, 200, 120, false, false, false),
        new(5, 0, 0, 0, false, false, false)
    ];
    // Per level: files per kind, watcher lines, companion lines, capture lines,
    // registry lines, launcher lines and characters per line.
    private static readonly (int Files, int Watcher, int Companion, int Captures, int Registry, int Launcher, int PerLine)[] ForzaLogBudgets =
    [
        (2, 200, 120, 40, 40, 200, 1200),
        (2, 200, 120, 40, 40, 200, 600),
        (1, 200, 120, 30, 40, 120, 400),
        (1, 100, 60, 20, 34, 80, 300),
        (1, 40, 30, 10, 34, 40, 240),
        (0, 0, 0, 0, 0, 0, 0)
    ];
    // Keys a Forza diagnostic JSON may keep in a support tail; all others are dropped.
    private static readonly HashSet<string> ForzaJsonKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "event", "status", "error", "profile", "name", "distribution", "timestamp",
        "image_size", "fingerprint", "game_modified", "selected_profile", "read_only",
        "source", "candidates", "candidates_validated", "budget", "scanned_bytes",
        "regions_scanned", "elapsed_seconds", "read_bytes", "image_read_bytes",
        "target_read_bytes", "target_pages", "validated_objects", "startup_mode",
        "phase", "pid", "attempt", "reason", "matches", "target_count",
        "game_elevated", "companion_elevated", "garage_left", "registry_seen", "drive_camera",
        "selector_graph", "stable_seconds", "waited_seconds",
        "active_camera", "road_meters", "registry_count",
        "current_wait", "currentWait", "exit", "exit_code", "companions", "loaded",
        "stuck", "elevated", "integrity", "count", "idle", "load_block",
        "file_present", "file_size", "smart_app_control", "load_test", "last_error"
    };

    /// <summary>
    /// Returns the zipped online report for the local report at localReportPath. Reading the
    /// archive happens once; only the per-level serialisation repeats. Throws InvalidDataException
    /// when even the last level is over a target, and Manifest can throw the same when its own
    /// 4096-byte limit cannot be met.
    /// </summary>
    public static byte[] Build(
        string localReportPath,
        EngineSnapshotPayload engine,
        VideoSnapshotPayload video,
        GamesSnapshotPayload games,
        RecordsSnapshotPayload records,
        string? contactDiscord = null,
        string? problem = null,
        SupportCase? supportCase = null)
    {
        // Both values reach only the manifest, and they are cleaned before any use.
        contactDiscord = SupportContact.CleanDiscordName(contactDiscord);
        problem = SupportContact.CleanProblem(problem);

        // The archive stays open for the whole method because every collector below reads its
        // entries.
        using var input = ZipFile.OpenRead(localReportPath);
        // Each source entry is parsed on its own. A missing, empty, oversized or malformed one
        // becomes null and is later written as an unavailable placeholder.
        var systemDoc = SafeSourceJson(input, "system.json", MaximumInputEntryBytes);
        var updates = SafeSourceJson(input, "updates.json", MaximumInputEntryBytes);
        var recordsDoc = SafeSourceJson(input, "records.json", MaximumInputEntryBytes);
        var crashEvidence = SafeSourceJson(input, "crash-evidence.json", MaximumInputEntryBytes);
        var hub = SafeSourceJson(input, "hub.json", MaximumHubEntryBytes);
        var gameAccess = SafeSourceJson(input, "game-access.json", MaximumInputEntryBytes);
        var liveViewSessions = SafeSourceJson(input, "live-view-sessions.json", MaximumInputEntryBytes);
        var recordSessions = SafeSourceJson(input, "record-sessions.json", MaximumInputEntryBytes);
        // Version and build are read only from an object root; any other shape, or a missing
        // property, gives "unknown".
        var productVersion = systemDoc?.ValueKind == JsonValueKind.Object && systemDoc.Value.TryGetProperty("productVersion", out var version)
            ? SafeText(version.ToString()) : "unknown";
        var productBuild = systemDoc?.ValueKind == JsonValueKind.Object && systemDoc.Value.TryGetProperty("productBuild", out var build)
            ? SafeText(build.ToString()) : "unknown";
        // Event candidates are gathered once for all levels. logFiles receives the number of files
        // examined, which the manifest reports under budget.
        var all = CollectEvents(input, out var logFiles);
        // Forza logs are collected once; each budget level below keeps fewer files
        // and lines of them.
        var forza = CollectForzaLogs(input);

        // Levels only get stricter, so the first archive that passes both checks is the most
        // detailed level tried that fits.
        foreach (var budget in Budgets)
        {
            // Runtime, Without and ForzaLogs append to notes what this level cut, and Manifest
            // reads the list last.
            var notes = new List<string>();
            // Source JSON is scrubbed afresh at every level because Runtime and Without edit the
            // dictionaries Scrub returns. Reusing them would carry one level's cuts into the next.
            var entries = new List<(string Name, string Content, CompressionLevel Level)>
            {
                ("system.json", Serialize(systemDoc is null ? new { unavailable = true } : Scrub(systemDoc.Value)), CompressionLevel.Optimal),
                ("updates.json", Serialize(updates is null ? new { unavailable = true } :
                    budget.InstallationDetails ? Scrub(updates.Value) : Without(Scrub(updates.Value), "installation", notes, "updates.installation")), CompressionLevel.Optimal),
                ("records.json", Serialize(recordsDoc is null ? new { unavailable = true } : Scrub(recordsDoc.Value)), CompressionLevel.Optimal),
                ("runtime.json", Serialize(Runtime(engine, video, games, records, crashEvidence, hub, gameAccess,
                    liveViewSessions, recordSessions, forza, budget, notes)), CompressionLevel.Optimal)
            };
            // Example: 9000 candidates at the 6000-event level keep 6000 and add a note; at the
            // last level SelectEvents returns none and the note reports 0 kept.
            var selected = SelectEvents(all, budget.MaximumEvents);
            if (selected.Count < all.Count)
            {
                notes.Add($"events: {selected.Count} of {all.Count} kept (errors and warnings first, then Forza and lifecycle lines, then the newest other lines)");
            }

            // Severity 3 is written as error, 2 as warning, and 1 or 0 as info. Warnings and
            // errors get the larger character budget of the level.
            entries.Add(("events.json", Serialize(selected.Select(candidate => new
            {
                component = candidate.Component,
                source = candidate.Source,
                severity = candidate.Severity switch { 3 => "error", 2 => "warning", _ => "info" },
                message = Truncate(candidate.Message, candidate.Severity >= 2 ? budget.ErrorMessageChars : budget.OtherMessageChars)
            }).ToArray()), CompressionLevel.Optimal));

            // The manifest is built after every other entry so the notes from runtime.json and
            // events.json are already in the list.
            var manifest = Manifest(productVersion, productBuild, engine, budget, notes, all.Count, selected.Count, logFiles, contactDiscord, problem, supportCase);
            // Inserted first and stored uncompressed; Manifest itself keeps it within
            // MaximumManifestBytes.
            entries.Insert(0, ("manifest.json", manifest, CompressionLevel.NoCompression));
            // A level whose text is too large before compression is skipped without zipping. Zip
            // writes no byte order mark, so these UTF-8 counts match the stored bytes.
            if (entries.Sum(entry => Encoding.UTF8.GetByteCount(entry.Content)) > TargetInflatedBytes ||
                entries.Any(entry => Encoding.UTF8.GetByteCount(entry.Content) > TargetEntryInflatedBytes))
            {
                continue;
            }
            // The compression ratio is known only after zipping, so an entry set that passes the
            // inflated checks can still miss the 1000 KiB target and fall to the next level.
            var bytes = Zip(entries);
            if (bytes.Length <= TargetCompressedBytes)
            {
                return bytes;
            }
        }
        // Reached only when every level, including the one without events or Forza lines, is still
        // over a target.
        throw new InvalidDataException("Online support report exceeds the 1 MiB limit.");
    }

    /// <summary>
    /// Builds the runtime.json object from the live snapshots and the scrubbed crash, hub, access
    /// and session JSON. It appends to truncated when the level shortens crash details, replaces
    /// bridge health or cuts Forza logs. Absent inputs become objects with unavailable set and a
    /// reason.
    /// </summary>
    private static object Runtime(EngineSnapshotPayload engine, VideoSnapshotPayload video, GamesSnapshotPayload games,
        RecordsSnapshotPayload records, JsonElement? crashEvidence, JsonElement? hub, JsonElement? gameAccess,
        JsonElement? liveViewSessions, JsonElement? recordSessions, ForzaLogSource forzaLogs,
        Budget budget, List<string> truncated)
    {
        // Missing crash evidence becomes a fixed explanation instead of null, so runtime.json
        // always has a crashEvidence object.
        var crash = crashEvidence is null
            ? (object)new { state = "unavailable", reason = "unavailable", error = "This local report does not contain Windows crash evidence. Generate a fresh report after the incident." }
            : Scrub(crashEvidence.Value);
        // From level 3 on, crash evidence keeps its entries but each detail string is cut to 300
        // characters. The note is added whenever an evidence key exists, whether or not any detail
        // was that long.
        if (!budget.CrashDetails && crash is Dictionary<string, object?> trimmedCrash && trimmedCrash.ContainsKey("evidence"))
        {
            trimmedCrash["evidence"] = TrimCrashDetails(trimmedCrash["evidence"]);
            truncated.Add("runtime.crashEvidence: details shortened to 300 characters");
        }
        object? hubRuntime = null;
        // Only an object root is used; a hub.json of any other shape is reported as missing.
        if (hub is { ValueKind: JsonValueKind.Object })
        {
            hubRuntime = Scrub(hub.Value);
            // From level 2 on, bridge.health is replaced by a fixed string rather than removed, so
            // the key stays present.
            if (!budget.BridgeHealth && hubRuntime is Dictionary<string, object?> map && map.TryGetValue("bridge", out var bridgeNode) && bridgeNode is Dictionary<string, object?> bridge)
            {
                bridge["health"] = "omitted: online size budget";
                truncated.Add("runtime.hub.bridge.health");
            }
        }
        // The collection block is fixed explanatory text, not derived from the inputs. Games are
        // limited to the first 8 adapters, and uptime is whole seconds by integer division, so
        // 1999 ms reports 1.
        return new
        {
            crashEvidence = crash,
            collection = new
            {
                eventLogStatus = "collected: relevant Windows events; empty: none among the recent events scanned; denied: access refused; timeout: query did not finish; bounded: output limit reached; unavailable: source could not be read.",
                wer = "collected: relevant Report.wer metadata; empty: no recent relevant report found; partial_denied/partial_unavailable: some evidence was read but other folders could not be read.",
                displayDriver = "System log graphics driver events, same values as eventLogStatus. Display 4101: the driver stopped responding and Windows reset it (TDR); nvlddmkm, amdkmdag: the NVIDIA or AMD driver's own errors.",
                absence = "Absence of evidence does not prove absence of a crash. EXIT/FAILED log lines can describe controlled failures and are not Windows crash proof. A LiveKernelEvent 0x117/0x141 or a Display 4101 is a graphics hang Windows recovered from: the game's frames and the encoder freeze without any process crashing. A LiveKernelEvent's event time can be a later WER retry: its dump name (WATCHDOG-yyyyMMdd-HHmm) dates the hang. A Windows Error Reporting entry's detail names the report type: APPCRASH or BEX64 is a crash, AppHangB1 the game no longer responding. A WER crash report that repeats an Application Error crash (same process, module and code within a minute) is left out.",
                limit = "Read-only, last 7 days, up to 256 Application Error and .NET Runtime events, 128 Windows Error Reporting reports and 64 live kernel events scanned; 32 relevant crash and report records, up to 4 live kernel reports and up to 8 of the 64 newest System log graphics driver events; 64 newest folders among up to 256 enumerated per WER root; no memory dumps. .NET stacks are truncated to 4096 characters locally and 1200 online. Log symptoms: up to 96 files, 256 KiB tails, up to 6000 lines (fewer when the 1 MiB report is full: see manifest.truncated)."
            },
            engine = new
            {
                desired = engine.DesiredState.ToString(),
                actual = engine.ActualState.ToString(),
                version = engine.EngineVersion,
                pid = engine.OwnedProcessId,
                startedAtUtc = engine.StartedAtUtc,
                uptimeSeconds = engine.UptimeMilliseconds / 1000,
                lastHealthCheckAtUtc = engine.LastHealthCheckAtUtc,
                lastHealthSucceeded = engine.LastHealthSucceeded,
                restartCount = engine.RestartCount,
                nextRestartDelayMilliseconds = engine.NextRestartDelayMilliseconds,
                exitCode = engine.LastExitCode,
                exitedAtUtc = engine.LastExitAtUtc,
                mobileClientConnected = engine.MobileClientConnected,
                mobileStreamActive = engine.MobileStreamActive,
                mobilePacketAgeMilliseconds = engine.MobileLastPacketAgeMilliseconds,
                mobilePlatform = MobilePlatformWording.Normalize(engine.MobilePlatform),
                mobileAppVersion = SafeText(engine.MobileAppVersion),
                mobileAppBuild = SafeText(engine.MobileAppBuild),
                publicError = SafeText(engine.PublicError)
            },
            video = new
            {
                state = video.CaptureState.ToString(),
                target = SafeText(video.TargetProcessName),
                targetFound = video.TargetWindowFound,
                captureWidth = video.CaptureWidth,
                captureHeight = video.CaptureHeight,
                outputWidth = video.OutputWidth,
                outputHeight = video.OutputHeight,
                requestedFramesPerSecond = video.FramesPerSecondRequested,
                measuredFramesPerSecond = video.FramesPerSecondMeasured,
                framesCaptured = video.FramesCaptured,
                framesDropped = video.FramesDropped,
                encoderRunning = video.EncoderRunning,
                streamingActive = video.StreamingActive,
                restartCount = video.RestartCount,
                lastFrameAtUtc = video.LastFrameAtUtc,
                lastError = SafeText(video.LastError)
            },
            games = games.Adapters.Take(8).Select(adapter => new
            {
                id = adapter.GameId,
                adapter = adapter.AdapterState,
                gameProcess = adapter.GameProcessState,
                gameSession = adapter.GameSessionState,
                vehicle = adapter.VehicleState,
                poseHz = adapter.PoseRateHz,
                telemetryHz = adapter.TelemetryRateHz,
                targetReady = adapter.CaptureTargetReady,
                camera = adapter.CameraState,
                replay = adapter.ReplayState,
                error = SafeText(adapter.PublicError)
            }).ToArray(),
            records = new
            {
                state = records.State.ToString(),
                framesPerSecond = records.RecordingFramesPerSecond,
                activeRecordId = records.ActiveRecordId,
                latestRecordId = records.LatestRecordId,
                lastError = SafeText(records.LastError)
            },
            hub = hubRuntime ?? new { unavailable = true, reason = "This local report has no hub.json (older Hub)." },
            gameAccess = gameAccess is { ValueKind: JsonValueKind.Object } ? Scrub(gameAccess.Value) : new { unavailable = true, reason = "This local report has no game-access.json (older Hub)." },
            liveViewSessions = liveViewSessions is { ValueKind: JsonValueKind.Object } ? Scrub(liveViewSessions.Value) : new { unavailable = true, reason = "This local report has no live-view-sessions.json (older Hub)." },
            recordSessions = recordSessions is { ValueKind: JsonValueKind.Object } ? Scrub(recordSessions.Value) : new { unavailable = true, reason = "This local report has no record-sessions.json (older Hub)." },
            forzaLogs = ForzaLogs(forzaLogs, budget, truncated)
        };
    }

    /// <summary>
    /// Serialises manifest.json and keeps it within 4096 UTF-8 bytes. It first collapses the tail
    /// of the notes, then shortens a long problem text, and throws InvalidDataException if neither
    /// is enough.
    /// </summary>
    private static string Manifest(string productVersion, string productBuild, EngineSnapshotPayload engine,
        Budget budget, List<string> truncated, int candidates, int kept, int logFiles,
        string? contactDiscord, string? problem, SupportCase? supportCase)
    {
        // Body captures problem, so the shortened value assigned below is what later calls
        // serialise; createdAtUtc is taken again on each call.
        string Body(IReadOnlyList<string> notes) => JsonSerializer.Serialize(new
        {
            format = "lorrinix-online-support-v1",
            product = "hub",
            createdAtUtc = DateTimeOffset.UtcNow,
            productVersion,
            productBuild,
            mobilePlatform = MobilePlatformWording.Normalize(engine.MobilePlatform),
            contactDiscord,
            problem,
            caseId = supportCase?.CaseId,
            partner = supportCase is { PartnerMissing: true } ? "missing" : null,
            includedEntries = Included,
            excluded = new[] { "raw logs", "video", "audio", "account credentials", "unbounded Record journals", "names of people, phones and networks", "IP addresses (class only)", "user paths" },
            budget = new { level = budget.Level, maximumInflatedBytes = MaximumInflatedBytes, logFiles, candidates, events = kept },
            truncated = notes
        }, JsonOptions);

        var manifest = Body(truncated);
        // Each pass keeps one note fewer and counts the rest. With 5 notes, trim 4 keeps 4 plus "1
        // more trimmed notes", and trim 0 keeps only "5 more trimmed notes".
        for (var trim = truncated.Count - 1; Encoding.UTF8.GetByteCount(manifest) > MaximumManifestBytes && trim >= 0; trim--)
        {
            manifest = Body([.. truncated.Take(trim), $"{truncated.Count - trim} more trimmed notes"]);
        }
        // Only a problem longer than 160 characters is shortened, to 160 characters plus an
        // ellipsis. The notes are then reduced to two fixed strings.
        if (Encoding.UTF8.GetByteCount(manifest) > MaximumManifestBytes && problem is { Length: > 160 })
        {
            problem = problem[..160].TrimEnd() + "…";
            manifest = Body([$"{truncated.Count} trimmed notes", "problem description shortened"]);
        }
        // Contact name, case id and the other fields are never shortened, so a manifest still too
        // large here fails the whole build.
        if (Encoding.UTF8.GetByteCount(manifest) > MaximumManifestBytes)
        {
            throw new InvalidDataException("The online report manifest exceeds 4096 bytes.");
        }
        return manifest;
    }

    /// <summary>
    /// Writes each entry as UTF-8 text with its own compression level, in list order, so
    /// manifest.json is the first entry.
    /// </summary>
    private static byte[] Zip(IEnumerable<(string Name, string Content, CompressionLevel Level)> entries)
    {
        using var output = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed. The archive
        // writes its central directory on disposal, so ToArray must come after this block.
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, content, level) in entries)
            {
                using var stream = archive.CreateEntry(name, level).Open();
                // No byte order mark, so each stored entry is exactly the bytes counted by
                // Encoding.UTF8.GetByteCount in Build.
                using var writer = new StreamWriter(stream, new UTF8Encoding(false));
                writer.Write(content);
            }
        }
        return output.ToArray();
    }

    private static string Serialize(object value) =>
        JsonSerializer.Serialize(value, JsonOptions);

    /// <summary>
    /// Returns the root of a JSON entry, or null when the entry is missing, empty or over
    /// maximumBytes, or when reading fails with JsonException or IOException.
    /// </summary>
    private static JsonElement? SafeSourceJson(ZipArchive zip, string name, int maximumBytes)
    {
        var entry = zip.GetEntry(name);
        // Length is the declared uncompressed size, so oversized entries are refused before any
        // inflation.
        if (entry is null || entry.Length <= 0 || entry.Length > maximumBytes) return null;
        try
        {
            using var stream = entry.Open();
            // Nesting deeper than 32 levels fails as a JsonException and therefore also yields
            // null.
            using var document = JsonDocument.Parse(stream, new JsonDocumentOptions { MaxDepth = 32 });
            // The clone outlives the document disposed at the end of this block.
            return document.RootElement.Clone();
        }
        catch (Exception exception) when (exception is JsonException or IOException) { return null; }
    }

    /// <summary>
    /// Collects scored lines from log files under logs/ whose names end in .log, .out or .err in
    /// any case. Files are picked round-robin across sources, then read source by source, newest
    /// file first. Errors and trace lines get severity 3, warnings and every line of an .err file
    /// get 2, Forza, video worker or lifecycle evidence gets 1, and anything else gets 0.
    /// </summary>
    private static List<EventCandidate> CollectEvents(ZipArchive zip, out int logFiles)
    {
        var all = new List<EventCandidate>();
        // Within each source, newest file first; sources take turns so a verbose
        // hub cannot exhaust its quota before the others are examined.
        var bySource = zip.Entries
            .Where(item => item.FullName.StartsWith("logs/", StringComparison.Ordinal) &&
                           item.FullName.ToLowerInvariant() is var name &&
                           (name.EndsWith(".log", StringComparison.Ordinal) ||
                            name.EndsWith(".out", StringComparison.Ordinal) ||
                            name.EndsWith(".err", StringComparison.Ordinal)))
            .Select(item => (Entry: item, Source: SourceOf(item.FullName)))
            .GroupBy(item => item.Source, StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => group.OrderByDescending(item => NewestFirstKey(item.Entry), StringComparer.Ordinal).ToArray())
            .ToArray();
        // Round-robin over the groups: with forza (3 files) and hub (100 files), the picks run
        // forza, hub three times, then hub only. The 96 taken are 3 forza and 93 hub files, and
        // they are then regrouped by source, newest first.
        var logs = Enumerable.Range(0, bySource.Length == 0 ? 0 : bySource.Max(group => group.Length))
            .SelectMany(index => bySource
                .Where(group => index < group.Length)
                .Select(group => group[index]))
            .Take(MaximumLogFiles)
            .OrderBy(item => item.Source, StringComparer.Ordinal)
            .ThenByDescending(item => NewestFirstKey(item.Entry), StringComparer.Ordinal)
            .ToArray();
        // Counts files examined, including any later skipped for size.
        logFiles = logs.Length;
        var totalBySource = new Dictionary<string, int>(StringComparer.Ordinal);
        var retainedBySource = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (entry, source) in logs)
        {
            // order is the file's position within its source, 0 for the newest. It is assigned
            // before the size check, so a skipped file still uses up a position.
            var order = totalBySource[source] = totalBySource.GetValueOrDefault(source, -1) + 1;
            // Files whose declared length exceeds 2 MiB are not read.
            if (entry.Length > MaximumInflatedBytes) continue;
            var content = ReadTail(entry);
            var file = SafeText(Path.GetFileName(entry.FullName));
            var errorFile = entry.FullName.EndsWith(".err", StringComparison.OrdinalIgnoreCase);
            var isWorker = entry.FullName.Contains("video_worker", StringComparison.OrdinalIgnoreCase);
            var isForza = source == "forza";
            var isLifecycle = source is "hub" or "core" or "engine";
            // A line mentioning Traceback or Exception opens a window of 8 lines. Inside that
            // window, indented lines and stack headers count as trace lines.
            var traceDepth = 0;
            var traceCountdown = 0;
            // Evidence lines are kept for every captured file; ordinary plain text
            // only as a bounded per-file queue of its last lines.
            var localPlain = new Queue<EventCandidate>();
            // Lines of severity 1 to 3 go straight into retained; plain lines join only after the
            // file is read, taken from the last 300 in localPlain.
            var retained = new List<EventCandidate>();
            using var reader = new StringReader(content);
            // Line numbers start at 1 and become each candidate's Order.
            for (var lineNumber = 1; reader.ReadLine() is { } rawLine; lineNumber++)
            {
                // Blank lines and lines over 16384 characters are skipped but still advance
                // lineNumber, so kept lines report their true position.
                if (rawLine.Length > 16 * 1024 || string.IsNullOrWhiteSpace(rawLine)) continue;
                var forzaEvidence = isForza && ForzaEvidence().IsMatch(rawLine);
                var isError = ErrorLine().IsMatch(rawLine);
                var isWarning = !isError && WarningLine().IsMatch(rawLine);
                // A line is judged against the window opened by earlier lines; the window then
                // shrinks by one for every line read, evidence or not.
                var isTraceLine = traceDepth > 0 && (rawLine.StartsWith(' ') || rawLine.StartsWith('\t') || StackHeader().IsMatch(rawLine));
                traceDepth = Math.Max(0, traceDepth - 1);
                // Either word, in any case and anywhere in the line, resets the window to a full 8
                // lines.
                if (rawLine.Contains("Traceback", StringComparison.OrdinalIgnoreCase) ||
                    rawLine.Contains("Exception", StringComparison.OrdinalIgnoreCase))
                {
                    traceDepth = 8;
                    traceCountdown = 3;
                }
                var workerEvidence = isWorker && VideoWorkerEvidence().IsMatch(rawLine);
                var lifecycleEvidence = isLifecycle && LifecycleLine().IsMatch(rawLine);
                // Trace lines take traceCountdown, which is 3 once any window has opened, so they
                // rank and print with errors.
                var severity = isError ? 3 : isWarning || errorFile ? 2 : isTraceLine ? traceCountdown : forzaEvidence || workerEvidence || lifecycleEvidence ? 1 : 0;
                if (severity == 0)
                {
                    localPlain.Enqueue(new EventCandidate(file, source, order, lineNumber, 0, rawLine));
                    // After 300 plain lines, each new one pushes out the oldest.
                    if (localPlain.Count > PlainLinesPerFile) localPlain.Dequeue();
                    continue;
                }
                // Forza evidence has its JSON filtered or its hex literals redacted before
                // SafeText runs.
                retained.Add(new EventCandidate(file, source, order, lineNumber, severity, SafeText(ForzaEvidenceLine(rawLine, forzaEvidence))));
            }
            // Plain lines are redacted only here, so lines pushed out of the queue never pass
            // through SafeText.
            retained.AddRange(localPlain.Select(item => item with { Message = SafeText(ForzaEvidenceLine(item.Message, false)) }));
            // The cap of 12000 applies per source across all its files; once it is reached, that
            // source's older files add nothing.
            var remaining = MaximumEventCandidatesPerSource - retainedBySource.GetValueOrDefault(source);
            if (remaining <= 0) continue;
            // When a file has more candidates than remain, higher severities win and, among
            // equals, later lines. The kept ones are then put back into line order.
            var kept = retained.Count <= remaining ? retained :
                retained.OrderByDescending(item => item.Severity).ThenByDescending(item => item.Order).Take(remaining).ToList();
            all.AddRange(kept.OrderBy(item => item.Order));
            retainedBySource[source] = retainedBySource.GetValueOrDefault(source) + kept.Count;
        }
        return all;
    }

    /// <summary>
    /// Chooses up to maximum candidates. Each source first gets an equal quota of its best-ranked
    /// lines, then the places left are filled by global rank, and the result keeps the candidates'
    /// original order. Rank puts higher severity first, then newer files (lower FileRank), then
    /// later lines.
    /// </summary>
    private static List<EventCandidate> SelectEvents(List<EventCandidate> candidates, int maximum)
    {
        if (maximum <= 0) return [];
        // When everything fits, the input list itself is returned.
        if (candidates.Count <= maximum) return candidates;
        IOrderedEnumerable<EventCandidate> Rank(IEnumerable<EventCandidate> items) =>
            items.OrderByDescending(item => item.Severity)
                .ThenBy(item => item.FileRank)
                .ThenByDescending(item => item.Order);

        var sources = candidates.Select(item => item.Source).Distinct(StringComparer.Ordinal).ToArray();
        // Example: maximum 400 over 5 sources gives a quota of 80 each; a source with only 30
        // candidates leaves 50 places for the fill pass.
        var quota = Math.Max(1, maximum / Math.Max(1, sources.Length));
        // Reference equality keeps two records with equal values as separate choices.
        var chosen = new HashSet<EventCandidate>(ReferenceEqualityComparer.Instance);
        foreach (var source in sources)
        {
            foreach (var candidate in Rank(candidates.Where(candidate => candidate.Source == source)).Take(quota))
            {
                chosen.Add(candidate);
            }
        }
        foreach (var candidate in Rank(candidates.Where(candidate => !chosen.Contains(candidate))))
        {
            if (chosen.Count >= maximum) break;
            chosen.Add(candidate);
        }
        // Take matters when sources outnumber maximum. At maximum 20 with 30 sources the quota is
        // 1, so 30 are chosen and the first 20 in original order stay.
        return candidates.Where(chosen.Contains).Take(maximum).ToList();
    }

    // Log names carry a yyyyMMdd date and optionally a -HHmmss time; names without
    // one fall back to the entry's write time. Equal stamps order by file name.
    [GeneratedRegex(@"(20[0-9]{6})(?:-([0-9]{6}))?")]
    private static partial Regex LogNameStamp();
    /// <summary>
    /// Builds an ordinal sort key "stamp|name" with a 14-digit stamp. A name carrying only a date
    /// gets 235959, so it sorts after every timed file of that day; a name without a date uses the
    /// entry's UTC last write time.
    /// </summary>
    private static string NewestFirstKey(ZipArchiveEntry entry)
    {
        var name = Path.GetFileName(entry.FullName);
        var match = LogNameStamp().Match(name);
        var stamp = match.Success
            ? match.Groups[1].Value + (match.Groups[2].Success ? match.Groups[2].Value : "235959")
            : entry.LastWriteTime.UtcDateTime.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
        return $"{stamp}|{name}";
    }

    /// <summary>
    /// The checks run in this order and the first match wins. A name containing both hub- and forza
    /// counts as hub, and one containing video and core counts as video. Unmatched names fall into
    /// other.
    /// </summary>
    private static string SourceOf(string name)
    {
        var file = Path.GetFileName(name);
        if (file.StartsWith("Hub-", StringComparison.OrdinalIgnoreCase) || file.Contains("hub-", StringComparison.OrdinalIgnoreCase)) return "hub";
        if (file.Contains("forza", StringComparison.OrdinalIgnoreCase)) return "forza";
        if (file.Contains("video", StringComparison.OrdinalIgnoreCase) || file.StartsWith("Video-", StringComparison.OrdinalIgnoreCase)) return "video";
        if (file.StartsWith("Core-", StringComparison.OrdinalIgnoreCase) || file.Contains("core", StringComparison.OrdinalIgnoreCase)) return "core";
        if (file.StartsWith("Engine-", StringComparison.OrdinalIgnoreCase) || file.Contains("engine", StringComparison.OrdinalIgnoreCase) || file.Contains("bridge", StringComparison.OrdinalIgnoreCase)) return "engine";
        if (file.Contains("setup", StringComparison.OrdinalIgnoreCase) || file.Contains("install", StringComparison.OrdinalIgnoreCase)) return "setup";
        return "other";
    }

    /// <summary>
    /// Returns the text of the last 256 KiB of at most the first 2 MiB of inflated data. The data
    /// is read in 8 KiB chunks into a fixed buffer that slides when full.
    /// </summary>
    private static string ReadTail(ZipArchiveEntry entry)
    {
        using var raw = entry.Open();
        var bytes = new byte[MaximumInputEntryBytes];
        var buffer = new byte[8192];
        var count = 0;
        var inflated = 0L;
        while (true)
        {
            var read = raw.Read(buffer, 0, buffer.Length);
            if (read <= 0) break;
            inflated += read;
            // The count is taken from the bytes actually inflated, so reading stops after 2 MiB
            // even when the declared length says less.
            if (inflated > MaximumInflatedBytes) break;
            // Example: with the buffer full at 262144 bytes and 8192 new bytes, the newest 253952
            // bytes move to the front and the chunk is appended. count stays at the buffer size.
            if (count + read > bytes.Length)
            {
                var keep = bytes.Length - read;
                Buffer.BlockCopy(bytes, count - keep, bytes, 0, keep);
                count = keep;
            }
            Buffer.BlockCopy(buffer, 0, bytes, count, read);
            count += read;
        }
        using var text = new StreamReader(new MemoryStream(bytes, 0, count));
        // A tail of an entry longer than 256 KiB by its declared length drops its first line,
        // which can start mid-line.
        if (entry.Length > MaximumInputEntryBytes) text.ReadLine();
        return text.ReadToEnd();
    }

    /// <summary>
    /// For Forza evidence, the line is replaced by its filtered JSON from the first brace on,
    /// dropping the text before it. A fixed message replaces it when that text is not a single JSON
    /// value, and lines without a brace keep their text with 0x literals redacted. Other lines are
    /// returned unchanged.
    /// </summary>
    private static string ForzaEvidenceLine(string line, bool forzaEvidence)
    {
        if (!forzaEvidence) return line;
        var index = line.IndexOf('{');
        string bounded;
        if (index >= 0)
        {
            try
            {
                using var document = JsonDocument.Parse(line[index..], new JsonDocumentOptions { MaxDepth = 12 });
                bounded = JsonSerializer.Serialize(FilterForzaJson(document.RootElement));
            }
            catch (JsonException) { bounded = "Forza diagnostic JSON could not be parsed."; }
        }
        else bounded = HexAddress().Replace(line, "[address redacted]");
        return bounded;
    }

    /// <summary>
    /// Converts a JsonElement into plain objects for reserialisation. Objects become
    /// Dictionary&lt;string, object?&gt; without keys matching SensitiveKey, arrays keep their
    /// first 100 items, strings pass through SafeText, numbers stay as cloned elements, and null
    /// becomes null. A manifestSha256 of 64 lowercase hex digits and any version string of 1 to 64
    /// version characters are copied unredacted.
    /// </summary>
    private static object? Scrub(JsonElement element) => element.ValueKind switch
    {
        // Booleans are operational evidence (`"sessionStarted": true`), not secrets,
        // and are kept.
        JsonValueKind.Object => element.EnumerateObject()
            .Where(property => !SensitiveKey().IsMatch(property.Name))
            .ToDictionary(property => property.Name, property => property.Name == "manifestSha256" &&
                property.Value.ValueKind == JsonValueKind.String && Regex.IsMatch(property.Value.GetString() ?? "", @"\A[0-9a-f]{64}\z")
                    ? property.Value.GetString() : property.Name.Contains("version", StringComparison.OrdinalIgnoreCase) &&
                    property.Value.ValueKind == JsonValueKind.String && Regex.IsMatch(property.Value.GetString() ?? "", @"\A[0-9A-Za-z._+-]{1,64}\z")
                        ? property.Value.GetString() : Scrub(property.Value)),
        JsonValueKind.Array => element.EnumerateArray().Take(100).Select(Scrub).ToArray(),
        JsonValueKind.String => SafeText(element.GetString()),
        JsonValueKind.Number => element.Clone(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null
    };

    /// <summary>
    /// Removes key from a scrubbed dictionary and adds the note only when the key was present;
    /// other values come back untouched.
    /// </summary>
    private static object Without(object value, string key, List<string> truncated, string note)
    {
        if (value is Dictionary<string, object?> map && map.Remove(key)) truncated.Add(note + " omitted");
        return value;
    }

    /// <summary>
    /// Cuts the detail string of each dictionary in an evidence array to 300 characters, editing
    /// the dictionaries in place; a non-array value is returned as is.
    /// </summary>
    private static object TrimCrashDetails(object evidence)
    {
        if (evidence is not object?[] items) return evidence;
        return items.Select(item =>
        {
            if (item is Dictionary<string, object?> map && map.TryGetValue("detail", out var detailValue) && detailValue is string detail)
                map["detail"] = Truncate(detail, 300);
            return item;
        }).ToArray();
    }

    /// <summary>
    /// Cuts by UTF-16 characters; a maximum of zero or less yields an empty string.
    /// </summary>
    private static string Truncate(string value, int maximum) =>
        maximum <= 0 ? string.Empty : value.Length <= maximum ? value : value[..maximum];

    /// <summary>
    /// Every free text copied into the report goes through SupportDiagnosticPrivacy.Redact with a
    /// limit of 1200.
    /// </summary>
    private static string SafeText(string? value) => SupportDiagnosticPrivacy.Redact(value, 1200);

    /// <summary>
    /// Matched anywhere in a property name, in any case, so names such as apiToken, userEmail or
    /// pairing_code are all dropped by Scrub.
    /// </summary>
    [GeneratedRegex("(?i)(token|cookie|password|secret|credential|authorization|license.?key|email|patreon.?id|install.?id|device.?key|pairing.?(?:code|secret|key))")]
    private static partial Regex SensitiveKey();
    /// <summary>
    /// Case-insensitive except the bare words ERROR and FAILED, which count only in capitals; a
    /// bracketed [error] still matches in any case.
    /// </summary>
    [GeneratedRegex(@"(?i)(\[ERROR\]|(?-i:\bERROR\b)|(?-i:\bFAILED\b)|\bcrash(?:ed)?\b|\bexception\b|\btraceback\b|\bfatal\b|unhandled)")]
    private static partial Regex ErrorLine();
    /// <summary>
    /// Same scheme as ErrorLine, with WARN, WARNING and EXIT counted only in capitals. Phrases such
    /// as timed out, refused or offline also mark a warning.
    /// </summary>
    [GeneratedRegex("(?i)(\\[WARN(?:ING)?\\]|(?-i:\\bWARN(?:ING)?\\b)|(?-i:\\bEXIT\\b)|\\bencoder\\b|capture.*(?:error|fail)|Bring the game window|timed? ?out|refused|denied|unavailable|offline)")]
    private static partial Regex WarningLine();
    // Lifecycle markers in hub, core and engine logs are kept as evidence rather
    // than as plain text.
    [GeneratedRegex(@"(?i)\b(start(?:ed|ing)?|stop(?:ped|ping)?|exit(?:ed)?|restart(?:ed|ing)?|connect(?:ed|ing)?|disconnect(?:ed)?|handshake|pipe|offline|online|mutex|instance|PID \d+|health|port|listen(?:ing)?|bind|paired|pairing|bonjour|mdns|entitlement|signed (?:in|out)|update|rollback|FX defaults)\b")]
    private static partial Regex LifecycleLine();
    // "SomeTypeNameException: message" / "... Error: message": the throw is kept with
    // the frames that follow it.
    [GeneratedRegex(@"(?i)^\w*(?:Error|Exception):")]
    private static partial Regex StackHeader();

    // Forza-relevant evidence in Forza logs; matching lines are kept as evidence
    // and their JSON and hex values are redacted.
    [GeneratedRegex(@"(?i)(FORZA_DIAGNOSTIC|camera_manager_data_scan|unsupported_profile|fingerprint|profile_resolution_stopped|FORZA_CAMERA|Waiting for (?:the )?(?:Forza )?driving camera|driving camera is ready|""status""\s*:\s*""(?:stopped|waiting[^""]*|connected|access_denied|game_elevated|companion_stuck|companion_load_blocked|camera_registry_unsupported)""|COMPANION_STUCK|COMPANION_LOAD_BLOCKED|CAMERA_REGISTRY_UNSUPPORTED|FORZA_WAIT|FORZA_PROFILE|FORZA_LOADED_COMPANIONS|FORZA_GAME_MODULES|FORZA_GAME_PROXIES|GAME_ACCESS|\bRUN\b)")]
    private static partial Regex ForzaEvidence();
    // Prefixes of the evidence lines the video worker writes to its own log.
    [GeneratedRegex(@"^(?:LorriNix H264 error:|LorriNix Live View timing |LorriNix record capture:|LorriNix record started |LorriNix record ready |LorriNix direct capture: LORRINIX_FORZA_VIDEO_MEMORY )")]
    private static partial Regex VideoWorkerEvidence();

    /// <summary>
    /// Reads up to two of the newest companion, watcher and launcher logs under logs/, matched by
    /// file name and limited to 2 MiB declared length, plus forza-connection.json up to 64 KiB.
    /// Files are ordered by the ForzaStamp text compared ordinally, so a name without a stamp sorts
    /// last. Each tail is split on line feeds, and trailing carriage returns and empty lines are
    /// removed.
    /// </summary>
    private static ForzaLogSource CollectForzaLogs(ZipArchive zip)
    {
        ForzaLogFile[] Newest(Regex pattern, string kind) => zip.Entries
            .Where(entry => entry.FullName.StartsWith("logs/", StringComparison.Ordinal) &&
                            pattern.IsMatch(Path.GetFileName(entry.FullName)) && entry.Length <= 2 * 1024 * 1024)
            .OrderByDescending(entry => ForzaStamp().Match(Path.GetFileName(entry.FullName)).Value, StringComparer.Ordinal)
            .Take(ForzaLogBudgets[0].Files)
            .Select(entry => new ForzaLogFile(kind, SafeText(Path.GetFileName(entry.FullName)),
                ReadTail(entry).Split('\n').Select(line => line.TrimEnd('\r')).Where(line => line.Length > 0).ToArray()))
            .ToArray();
        // Per kind, the newest logs up to the largest budget: companion session logs,
        // watcher logs and the daily launcher logs; plus the connection status.
        return new ForzaLogSource(
            Newest(ForzaCompanionLog(), "companion"),
            Newest(ForzaWatcherLog(), "watcher"),
            Newest(ForzaLauncherLog(), "launcher"),
            SafeSourceJson(zip, "forza-connection.json", 64 * 1024));
    }

    /// <summary>
    /// Companion session logs: date, time, six lowercase hex digits, then the fixed suffix.
    /// </summary>
    [GeneratedRegex(@"\Aforza-session-[0-9]{8}-[0-9]{6}-[0-9a-f]{6}-LorriNixForza6\.log\z")]
    private static partial Regex ForzaCompanionLog();
    /// <summary>
    /// Watcher logs: an optional letters-and-hyphens prefix, then date and time.
    /// </summary>
    [GeneratedRegex(@"\A(?:[A-Za-z-]+-)?forza-[0-9]{8}-[0-9]{6}\.log\z")]
    private static partial Regex ForzaWatcherLog();
    /// <summary>
    /// Launcher logs carry a date only.
    /// </summary>
    [GeneratedRegex(@"\A(?:[A-Za-z-]+-)?forza-launch-[0-9]{8}\.log\z")]
    private static partial Regex ForzaLauncherLog();

    /// <summary>
    /// Shapes the Forza tails for the current level. The level's row of ForzaLogBudgets sets how
    /// many files per kind and lines per list survive, and how long each line may be.
    /// </summary>
    private static object ForzaLogs(ForzaLogSource source, Budget budget, List<string> truncated)
    {
        // Levels past the table use its last row, whose zero files leave every list empty.
        var limit = ForzaLogBudgets[Math.Min(budget.Level, ForzaLogBudgets.Length - 1)];
        // A note is added only when the level keeps fewer files than the first row and some kind
        // had more; a shorter line length at the same file count adds none.
        if (limit.Files < ForzaLogBudgets[0].Files &&
            (source.Companion.Count > limit.Files || source.Watcher.Count > limit.Files ||
             source.Launcher.Count > limit.Files))
            truncated.Add($"runtime.forzaLogs: newest {limit.Files} log(s) per kind, {limit.Watcher} watcher, {limit.Companion} companion and {limit.Launcher} launcher lines");
        // Fixed text written at every level, even when all lists are empty, and counted in the
        // size checks.
        const string note =
            "Tails of the newest Forza companion DLL logs (LorriNixForza6.log of each session) and watcher logs (RUN, FORZA_WAIT, FORZA_PROFILE, GAME_ACCESS, status JSON) at every level, newest file first. captureLines repeats the companion's last DIRECT_CAPTURE_* and FRAME_GENERATION_* lines (swap chain format, colour space, resizes) from anywhere in its tail; registryLines its camera registry lines: the newest STEAM_CAMERA_GRAPH_LEARNED (the Steam classes it learned as it loaded), the newest whole CAMERA_REGISTRY_ENTRY dump (names of a list larger than 26, as Photo Mode leaves it) with its CAMERA_REGISTRY_COUNT line, then the newest other ones. launcher: the Hub's attach requests and the launcher's exit code, output and error (runner_result), kept even when no watcher started. Memory addresses and key material are redacted; JSON keeps diagnostic keys only.";

        // The last count lines, each redacted by ForzaLogLine and then cut to the level's
        // characters per line.
        string[] TailLines(IEnumerable<string> lines, int count) =>
            lines.TakeLast(count).Select(line => Truncate(ForzaLogLine(line), limit.PerLine)).ToArray();

        object FileSummary(ForzaLogFile file, int lines)
        {
            var tail = TailLines(file.Lines, lines);
            // Length is the file's full count of non-empty lines, not the number returned.
            return new { file.File, file.Lines.Length, returnedLines = tail.Length, lines = tail };
        }

        object CompanionSummary(ForzaLogFile file)
        {
            var lines = TailLines(file.Lines, limit.Companion);
            // Capture lines are picked from the whole tail, not only from the returned lines; the
            // newest limit.Captures of them are kept.
            var captureLines = TailLines(file.Lines.Where(line => ForzaCaptureLine().IsMatch(line)), limit.Captures);
            var registryLines = ForzaRegistryLines(file.Lines, limit.Registry)
                .Select(line => Truncate(ForzaLogLine(line), limit.PerLine)).ToArray();
            return new { file.File, file.Lines.Length, returnedLines = lines.Length, lines, captureLines, registryLines };
        }

        object WatcherSummary(ForzaLogFile file) => FileSummary(file, limit.Watcher);

        object LauncherSummary(ForzaLogFile file) => FileSummary(file, limit.Launcher);

        return new
        {
            note,
            companion = source.Companion.Take(limit.Files).Select(CompanionSummary).ToArray(),
            watcher = source.Watcher.Take(limit.Files).Select(WatcherSummary).ToArray(),
            launcher = source.Launcher.Take(limit.Files).Select(LauncherSummary).ToArray(),
            connection = source.Connection is { ValueKind: JsonValueKind.Object } connection ? ForzaConnection(connection) : null
        };
    }

    // The newest learned camera graph, the newest whole entry dump with its count
    // line, then the newest other registry lines, up to the count; in log order.
    private static IEnumerable<string> ForzaRegistryLines(IEnumerable<string> lines, int count)
    {
        // Only registry lines are considered here, so entry lines stay consecutive even when other
        // log lines separate them in the file.
        var registry = lines.Where(line => ForzaRegistryLine().IsMatch(line)).ToArray();
        var keep = new bool[registry.Length];
        var budget = count;

        // MarkKept ignores repeats and stops once budget is spent, so later passes cannot displace
        // earlier priorities.
        void MarkKept(int index)
        {
            if (budget <= 0 || keep[index]) return;
            keep[index] = true;
            budget--;
        }

        bool IsKept(string line, int index) => keep[index];

        // Only the newest learned graph line gets priority; older ones compete in the backward
        // fill.
        var learned = Array.FindLastIndex(registry, line => line.Contains("STEAM_CAMERA_GRAPH_LEARNED", StringComparison.Ordinal));
        if (learned >= 0) MarkKept(learned);
        var dump = Array.FindLastIndex(registry, line => ForzaRegistryDumpStart().IsMatch(line));
        // The count line is kept first only when it is the registry line directly before the
        // newest dump start.
        if (dump > 0 && registry[dump - 1].Contains("CAMERA_REGISTRY_COUNT", StringComparison.Ordinal)) MarkKept(dump - 1);
        if (dump >= 0)
        {
            // The dump runs from its index 0 line through each following entry line, ending at the
            // first registry line of another kind.
            for (var index = dump; index < registry.Length && registry[index].Contains("CAMERA_REGISTRY_ENTRY", StringComparison.Ordinal); index++)
                MarkKept(index);
        }
        // Example with count 40 and 60 registry lines: the learned line at 5, the count at 30 and
        // entries 31 to 56 take 28. The backward fill adds 59, 58, 57 and then 29 down to 21,
        // reaching 40.
        for (var index = registry.Length - 1; index >= 0 && budget > 0; index--) MarkKept(index);
        // Returned in log order, whatever the priority that kept each line.
        return registry.Where(IsKept);
    }

    // DIRECT_CAPTURE_* and FRAME_GENERATION_* lines report the swap chain format,
    // colour space and resizes.
    [GeneratedRegex(@"\b(?:DIRECT_CAPTURE_|FRAME_GENERATION_)[A-Z_]+")]
    private static partial Regex ForzaCaptureLine();
    // The companion log's camera registry lines: the registry count, the learned
    // classes and the entry dumps.
    [GeneratedRegex(@"\b(?:CAMERA_REGISTRY_COUNT|CAMERA_REGISTRY_ENTRY|STEAM_CAMERA_GRAPH_LEARNED)\b")]
    internal static partial Regex ForzaRegistryLine();
    /// <summary>
    /// Marks the start of a whole registry dump: the entry with index 0.
    /// </summary>
    [GeneratedRegex(@"\bCAMERA_REGISTRY_ENTRY index=0 ")]
    private static partial Regex ForzaRegistryDumpStart();
    // Key values written as "key: …" or "key=…".
    [GeneratedRegex(@"(?i)((?:session[_ -]?key|hmac|key)\s*[:=]\s*)[^\s,;}\]""]+")]
    private static partial Regex SessionKeyValue();
    /// <summary>
    /// Runs of 32 or more hex digits standing as a whole word.
    /// </summary>
    [GeneratedRegex(@"\b[0-9A-Fa-f]{32,}\b")]
    private static partial Regex LongHex();

    /// <summary>
    /// FileRank is the file's position within its source, 0 for the newest, and Order is the line
    /// number in that file; CollectEvents and SelectEvents sort on both.
    /// </summary>
    private sealed record EventCandidate(string Component, string Source, int FileRank, int Order, int Severity, string Message);
    /// <summary>
    /// One row of Budgets, as described there.
    /// </summary>
    private sealed record Budget(int Level, int MaximumEvents, int ErrorMessageChars, int OtherMessageChars,
        bool BridgeHealth, bool CrashDetails, bool InstallationDetails);
    /// <summary>
    /// Kind is companion, watcher or launcher; Lines holds the non-empty tail lines without
    /// carriage returns.
    /// </summary>
    private sealed record ForzaLogFile(string Kind, string File, string[] Lines);
    private sealed record ForzaLogSource(IReadOnlyList<ForzaLogFile> Companion,
        IReadOnlyList<ForzaLogFile> Watcher, IReadOnlyList<ForzaLogFile> Launcher, JsonElement? Connection);

    /// <summary>
    /// Redacts one Forza log line. SafeText runs first, then any JSON from the first brace is
    /// filtered to ForzaJsonKeys while the text before it stays. Key values, long hex runs and 0x
    /// literals are redacted last. When the text from the brace is not a single JSON value, it
    /// stays as is and only the pattern redactions apply.
    /// </summary>
    private static string ForzaLogLine(string line)
    {
        var text = SafeText(line);
        var index = text.IndexOf('{');
        if (index >= 0)
        {
            try
            {
                using var document = JsonDocument.Parse(text[index..], new JsonDocumentOptions { MaxDepth = 12 });
                text = text[..index] + JsonSerializer.Serialize(FilterForzaJson(document.RootElement));
            }
            catch (JsonException) { }
        }
        // Key values go first, so session_key=… becomes session_key=[redacted] before the hex
        // patterns run. The value ends at whitespace, a comma, semicolon, brace, bracket or quote.
        text = SessionKeyValue().Replace(text, "$1[redacted]");
        text = LongHex().Replace(text, "[hex redacted]");
        return HexAddress().Replace(text, "[address redacted]");
    }

    // Hexadecimal literals, such as process addresses in Forza diagnostics.
    [GeneratedRegex(@"(?i)\b0x[0-9a-f]+\b")]
    private static partial Regex HexAddress();

    // Objects keep the diagnostic keys only, arrays at most 8 items; other values
    // are scrubbed.
    private static object? FilterForzaJson(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => value.EnumerateObject()
            .Where(property => ForzaJsonKeys.Contains(property.Name))
            .ToDictionary(property => property.Name, property => FilterForzaJson(property.Value)),
        JsonValueKind.Array => value.EnumerateArray().Take(8).Select(FilterForzaJson).ToArray(),
        _ => Scrub(value)
    };

    /// <summary>
    /// Copies only seven scalar fields of forza-connection.json, with strings redacted and 0x
    /// literals hidden; object or array values of those fields, and absent keys, are skipped.
    /// camera_candidates is reduced to its count, and heap to its source, read_bytes and
    /// bounded_stop.
    /// </summary>
    private static object ForzaConnection(JsonElement connection)
    {
        var output = new Dictionary<string, object?>();
        foreach (var name in new[] { "pid", "game_profile", "selection_scope", "dll_loaded", "camera_behavior_verified", "thread_exit_code", "next" })
        {
            if (!connection.TryGetProperty(name, out var value) || value.ValueKind is JsonValueKind.Object or JsonValueKind.Array) continue;
            output[name] = value.ValueKind == JsonValueKind.String
                ? HexAddress().Replace(SafeText(value.GetString()), "[address redacted]")
                : Scrub(value);
        }
        if (connection.TryGetProperty("camera_candidates", out var candidates) && candidates.ValueKind == JsonValueKind.Array)
            output["camera_candidate_count"] = candidates.GetArrayLength();
        if (connection.TryGetProperty("heap", out var heap) && heap.ValueKind == JsonValueKind.Object)
        {
            var summary = new Dictionary<string, object?>();
            foreach (var name in new[] { "source", "read_bytes", "bounded_stop" })
            {
                if (heap.TryGetProperty(name, out var value)) summary[name] = Scrub(value);
            }
            output["heap"] = summary;
        }
        return output;
    }

    // The yyyyMMdd date and optional -HHmmss time in a Forza log name.
    [GeneratedRegex(@"[0-9]{8}(?:-[0-9]{6})?")]
    private static partial Regex ForzaStamp();
}
