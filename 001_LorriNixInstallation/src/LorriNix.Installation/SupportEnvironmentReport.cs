/*
 * Builds diagnostic reports as anonymous objects from a support snapshot plus optional engine and
 * hub state, so a serializer can write them out as JSON. System and Hub are the two report
 * builders, and Hub calls Engine, Account, LiveView, Elevation and PairedDevices for its
 * sub-sections. Free text goes through Safe, which turns blank values into null and otherwise
 * hands them to redaction with a length cap, while version strings go through SafeVersion's
 * whole-string pattern; most lists are cut down with Take. Bridge JSON is parsed by ParseObject
 * into a detached element that Text then reads, or it is passed through FilterBridgeObject's key
 * deny list. The class holds no mutable state, so each call depends only on its arguments.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LorriNix.Installation;

public static partial class SupportEnvironmentReport
{
    public const string PairedDevicesFileName = "paired-devices.v2.json";
    /// <summary>
    /// Key cap for the full bridge health dump in Hub. The Android USB bridge summary in System
    /// passes a smaller cap of 80.
    /// </summary>
    private const int MaximumBridgeKeys = 400;

    /// <summary>
    /// For each owned port claim, reports who is listening and whether the port lies inside an
    /// excluded range. Alongside that it gives antivirus, elevated-component and Android USB state.
    /// A status other than the expected collected value turns the derived flags into null instead
    /// of false.
    /// </summary>
    public static object System(SupportEnvironmentSnapshot snapshot, LorriNix.Contracts.EngineSnapshotPayload? engine)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        SupportExcludedPorts excluded = snapshot.ExcludedPorts;
        return new
        {
            snapshot = new { status = snapshot.Status, elapsed_milliseconds = snapshot.ElapsedMilliseconds },
            network = new
            {
                listeners_status = snapshot.ListenersStatus,
                excluded_ranges_status = excluded.Status,
                owned_claims = LorriNixNetworkPorts.Claims.Select(claim =>
                {
                    // Any transport other than exactly "tcp" is checked against the UDP ranges.
                    IReadOnlyList<SupportPortRange> ranges = claim.Transport == "tcp"
                        ? excluded.Tcp
                        : excluded.Udp;
                    // A listener counts as belonging to the engine when its process id equals the
                    // engine's owned id, or when a snapshot process with that id is flagged as
                    // under the install root. Only the first four matching listeners are kept, so
                    // conflicting_listener below looks only at those four.
                    var owners = snapshot.Listeners
                        .Where(listener => listener.Port == claim.Port
                            && listener.Transport == claim.Transport)
                        .Select(listener => new
                        {
                            process_name = Safe(listener.ProcessName, 64),
                            process_id = listener.ProcessId,
                            local_scope = listener.LocalScope,
                            lorriNixEngine = engine?.OwnedProcessId == listener.ProcessId
                                || snapshot.Processes.Any(process =>
                                    process.ProcessId == listener.ProcessId
                                    && process.UnderInstallRoot == true)
                        })
                        .Take(4)
                        .ToArray();
                    return new
                    {
                        port = claim.Port,
                        transport = claim.Transport,
                        purpose = claim.Purpose,
                        listening = snapshot.ListenersStatus == "collected" ? owners.Length > 0 : (bool?)null,
                        conflicting_listener = snapshot.ListenersStatus == "collected"
                            ? owners.Any(owner => !owner.lorriNixEngine)
                            : (bool?)null,
                        excluded = excluded.Status is "collected" or "partial"
                            ? ranges.Any(range => claim.Port >= range.Start && claim.Port <= range.End)
                            : (bool?)null,
                        owners
                    };
                }).ToArray(),
                excluded_tcp_ranges = excluded.Tcp.Take(64)
                    .Select(range => $"{range.Start}-{range.End}").ToArray(),
                excluded_udp_ranges = excluded.Udp.Take(64)
                    .Select(range => $"{range.Start}-{range.End}").ToArray()
            },
            antivirus = new
            {
                status = snapshot.Antivirus.Status,
                products = snapshot.Antivirus.Products.Take(8).Select(product =>
                {
                    // The product state is split by bytes. For a state of 0x061100, the hex is
                    // "061100". The middle byte is 0x11, so realtime_enabled is true. The low byte
                    // is 0, so definitions_current is true. A state with no value leaves all three
                    // fields null.
                    string? hex = product.ProductState is { } state
                        ? state.ToString("X6", CultureInfo.InvariantCulture)
                        : null;
                    bool? enabled = product.ProductState is { } value
                        ? ((value >> 8) & 0xff) is 0x10 or 0x11
                        : null;
                    return new
                    {
                        name = Safe(product.Name, 80),
                        product_state_hex = hex,
                        realtime_enabled = enabled,
                        definitions_current = product.ProductState is { } definitionState
                            ? (definitionState & 0xff) == 0
                            : (bool?)null
                    };
                }).ToArray()
            },
            elevated_component = new
            {
                status = snapshot.Elevated.Status,
                ready = snapshot.Elevated.Ready,
                problem = Safe(snapshot.Elevated.Problem, 200),
                product_version = SafeVersion(snapshot.Elevated.ProductVersion),
                build_version = SafeVersion(snapshot.Elevated.BuildVersion),
                recent_failures = snapshot.Elevated.RecentFailures.Take(5).Select(failure => new
                {
                    timestamp_utc = failure.TimestampUtc,
                    operation = Safe(failure.Operation, 80),
                    stage = Safe(failure.Stage, 80),
                    error_type = Safe(failure.ErrorType, 120),
                    hresult = Safe(failure.HResult, 16)
                }).ToArray()
            },
            android_usb = new
            {
                status = snapshot.AndroidUsb.Status,
                switch_driver_files_present = snapshot.AndroidUsb.SwitchDriverFilesPresent,
                request_queue_present = snapshot.AndroidUsb.RequestQueuePresent,
                accessory_driver_package_present = snapshot.AndroidUsb.AccessoryDriverPackagePresent,
                switch_driver_package_present = snapshot.AndroidUsb.SwitchDriverPackagePresent,
                switch_task_present = snapshot.AndroidUsb.SwitchTaskPresent,
                recent_results = snapshot.AndroidUsb.RecentResults.Take(3).Select(result => new
                {
                    timestamp_utc = result.TimestampUtc,
                    ok = result.Ok,
                    error = Safe(result.Error, 200)
                }).ToArray(),
                bridge_summary = FilterBridgeObject(snapshot.Bridge.AndroidUsbJson, 80)
            }
        };
    }

    /// <summary>
    /// Assembles the hub-side report. Hub, core, account and video parts fall back to null when the
    /// hub context or its members are absent. Process, bridge and pairing data always come from the
    /// snapshot.
    /// </summary>
    public static object Hub(SupportHubContext? hub, SupportEnvironmentSnapshot snapshot,
        LorriNix.Contracts.EngineSnapshotPayload? engine, string? bridgeRuntimeDirectory, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        LorriNix.Contracts.CoreSnapshot? core = hub?.Core;
        // Parsed once and reused by every Text lookup below. If the health JSON is missing, too
        // large, invalid or not an object, this is null and each of those lookups yields null.
        JsonElement? bridgeObject = ParseObject(snapshot.Bridge.HealthJson);
        return new
        {
            snapshot_schema_version = 1,
            generated_at_utc = now,
            hub = new
            {
                version = SafeVersion(hub?.HubVersion),
                build = SafeVersion(hub?.HubBuild),
                process_id = hub?.HubProcessId,
                started_at_utc = hub?.HubStartedUtc,
                uptime_seconds = hub?.HubStartedUtc is { } start ? (long)(now - start).TotalSeconds : (long?)null
            },
            core = new
            {
                connected = hub?.CoreConnected,
                core_snapshot_at_utc = hub?.CoreSnapshotAtUtc,
                core = core is null ? null : new
                {
                    version = SafeVersion(core.CoreVersion),
                    ipc_protocol_version = core.IpcProtocolVersion,
                    process_id = core.ProcessId,
                    started_at_utc = core.StartedAtUtc,
                    uptime_seconds = core.UptimeMilliseconds / 1000,
                    health = core.Health.ToString(),
                    desktop_sessions = core.ConnectedDesktopClients
                },
                offline_detail = Safe(hub?.CoreOfflineDetail, 300),
                core_offline_at_utc = hub?.CoreOfflineAtUtc,
                mutex_held = snapshot.CoreMutexHeld,
                pipe_present = snapshot.CorePipePresent,
                bridge_mutex_held = snapshot.BridgeMutexHeld
            },
            processes = new
            {
                status = snapshot.Status,
                core_count = snapshot.Processes.Count(process => process.Name == "LorriNix.Core"),
                desktop_count = snapshot.Processes.Count(process => process.Name == "LorriNix.Desktop"),
                elevation = Elevation(snapshot.Processes),
                lorrinix_processes = snapshot.Processes.Take(32).Select(process => new
                {
                    name = Safe(process.Name, 64),
                    kind = process.Kind,
                    process_id = process.ProcessId,
                    started_at_utc = process.StartedUtc,
                    uptime_seconds = process.StartedUtc is { } started ? (long)(now - started).TotalSeconds : (long?)null,
                    under_installation_directory = process.UnderInstallRoot,
                    elevated = process.Elevated,
                    integrity = process.Integrity
                }).ToArray()
            },
            engine = engine is null ? null : Engine(engine),
            account = hub?.Account is null ? null : Account(hub.Account, now),
            video = hub?.Video is null ? null : LiveView(hub.Video),
            bridge = new
            {
                health_status = snapshot.Bridge.Status,
                field = FilterBridgeObject(snapshot.Bridge.HealthJson, MaximumBridgeKeys)
            },
            ios_encoder = new
            {
                initialization = Safe(Text(bridgeObject, "lorrinix_ios_video_encoder"), 64),
                attempts = Safe(Text(bridgeObject, "lorrinix_ios_video_encoder_attempts"), 200),
                properties = Safe(Text(bridgeObject, "lorrinix_ios_video_encoder_options"), 400),
                log = Safe(Text(bridgeObject, "lorrinix_ios_video_encoder_log"), 1500)
            },
            pairing = new
            {
                active_store = bridgeRuntimeDirectory is null ? null : PairingStore(bridgeRuntimeDirectory),
                devices = PairedDevices(snapshot.Bridge.PairedDevicesJson)
            },
            mobile = new
            {
                platform = LorriNix.Contracts.MobilePlatformWording.Normalize(
                    engine?.MobilePlatform ?? Text(bridgeObject, "lorrinix_mobile_platform")),
                app_version = SafeVersion(engine?.MobileAppVersion
                    ?? Text(bridgeObject, "lorrinix_ios_app_version")),
                app_build = SafeVersion(engine?.MobileAppBuild
                    ?? Text(bridgeObject, "lorrinix_ios_app_build")),
                connected = engine?.MobileClientConnected,
                stream_active = engine?.MobileStreamActive,
                last_packet_age_milliseconds = engine?.MobileLastPacketAgeMilliseconds,
                raw_client_metrics = "not_sent_by_phone"
            }
        };
    }

    /// <summary>
    /// The `is "python" or "pythonw"` pattern binds to Name only, so engine processes must have
    /// kind "lorrinix" and one of those two names. Each group is summarized separately, and a group
    /// with no matching processes gives null.
    /// </summary>
    public static object Elevation(IReadOnlyList<SupportProcessInfo> processes) => new
    {
        desktop_context = ElevationSummary(processes.Where(item => item.Name == "LorriNix.Desktop")),
        core_context = ElevationSummary(processes.Where(item => item.Name == "LorriNix.Core")),
        engine_context = ElevationSummary(processes.Where(item =>
            item.Kind == "lorrinix" && item.Name is "python" or "pythonw")),
        game_contexts = ElevationSummary(processes.Where(item => item.Kind == "game")),
        launcher_contexts = ElevationSummary(processes.Where(item => item.Kind == "launcher"))
    };

    /// <summary>
    /// Flattens engine state, turning enums into their names and milliseconds into whole seconds.
    /// </summary>
    public static object Engine(LorriNix.Contracts.EngineSnapshotPayload engine)
    {
        ArgumentNullException.ThrowIfNull(engine);
        return new
        {
            desired_state = engine.DesiredState.ToString(), actual_state = engine.ActualState.ToString(),
            owned_process_id = engine.OwnedProcessId, started_at_utc = engine.StartedAtUtc,
            uptime_seconds = engine.UptimeMilliseconds / 1000,
            last_health_check_at_utc = engine.LastHealthCheckAtUtc,
            last_health_succeeded = engine.LastHealthSucceeded, restart_count = engine.RestartCount,
            next_restart_delay_milliseconds = engine.NextRestartDelayMilliseconds,
            last_exit_code = engine.LastExitCode, last_exit_at_utc = engine.LastExitAtUtc,
            public_error = Safe(engine.PublicError, 400),
            private_version = SafeVersion(engine.EngineVersion)
                ?? Safe(engine.EngineVersion, 40)
        };
    }

    /// <summary>
    /// Flattens account state. The only derived value is the remaining grace time.
    /// </summary>
    public static object Account(LorriNix.Contracts.AccountSnapshotPayload account, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(account);
        DateTimeOffset? grace = account.GraceEndsAtUtc;
        return new
        {
            authentication_state = account.AuthenticationState.ToString(),
            entitlement_state = account.EntitlementState.ToString(),
            access_allowed = account.AccessAllowed, premium = account.Premium, offline = account.Offline,
            access_source = Safe(account.AccessSource, 40),
            valid_until_utc = account.ValidUntilUtc,
            last_validated_at_utc = account.LastValidatedAtUtc,
            grace_ends_at_utc = grace,
            grace_remaining_hours = grace is { } limit && limit > now
                ? Math.Round((limit - now).TotalHours, 1)
                : (double?)null,
            public_message = Safe(account.PublicMessage, 300)
        };
    }

    /// <summary>
    /// Same flattening for update state. Channel and automatic checks are null when Settings is
    /// null.
    /// </summary>
    public static object Update(LorriNix.Contracts.UpdateSnapshotPayload update)
    {
        ArgumentNullException.ThrowIfNull(update);
        return new
        {
            stage = update.Stage.ToString(),
            installed_version = SafeVersion(update.InstalledVersion),
            available_version = SafeVersion(update.AvailableVersion),
            update_available = update.UpdateAvailable, install_enabled = update.InstallEnabled,
            offline = update.Offline, progress_percent = update.ProgressPercent,
            last_checked_at_utc = update.LastCheckedAtUtc,
            last_error_code = Safe(update.LastErrorCode, 80),
            rollback_available = update.RollbackAvailable,
            automatic_checks = update.Settings?.AutomaticChecks,
            channel = update.Settings?.Channel.ToString(),
            public_message = Safe(update.PublicMessage, 300),
            ios_published_version = SafeVersion(update.IosPublishedVersion)
        };
    }

    /// <summary>
    /// Flattens live-view capture state, with process names, errors and notices redacted and
    /// capped.
    /// </summary>
    public static object LiveView(LorriNix.Contracts.VideoSnapshotPayload video)
    {
        ArgumentNullException.ThrowIfNull(video);
        return new
        {
            capture_state = video.CaptureState.ToString(),
            target_process_name = Safe(video.TargetProcessName, 64),
            target_window_found = video.TargetWindowFound,
            capture_helper_process_id = video.CaptureHelperProcessId,
            encoder_process_id = video.EncoderProcessId,
            capture_width = video.CaptureWidth, capture_height = video.CaptureHeight,
            output_width = video.OutputWidth, output_height = video.OutputHeight,
            frames_per_second_requested = video.FramesPerSecondRequested,
            frames_per_second_measured = video.FramesPerSecondMeasured,
            frames_captured = video.FramesCaptured, frames_dropped = video.FramesDropped,
            encoder_running = video.EncoderRunning, streaming_active = video.StreamingActive,
            uptime_seconds = video.UptimeMilliseconds / 1000,
            restart_count = video.RestartCount,
            last_frame_at_utc = video.LastFrameAtUtc,
            last_error = Safe(video.LastError, 400),
            capture_notice = Safe(video.CaptureNotice, 64),
            forza_mod_loaders = Safe(video.ForzaModLoaders, 64)
        };
    }

    /// <summary>
    /// The status is "unavailable" when no JSON was supplied. It is "unreadable" when the JSON is
    /// not an array, is malformed, or is nested deeper than 8 levels, since the depth limit raises
    /// JsonException. Otherwise it is "collected".
    /// </summary>
    public static object PairedDevices(string? json)
    {
        if (json is null) return new { status = "unavailable" };
        try
        {
            using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            if (document.RootElement.ValueKind != JsonValueKind.Array) return new { status = "unreadable" };
            // The count is of the reported devices after truncation and filtering, not the raw
            // array length.
            object[] devices = Devices(document.RootElement);
            return new { status = "collected", count = devices.Length, devices };
        }
        catch (JsonException) { return new { status = "unreadable" }; }
    }

    /// <summary>
    /// Take(32) runs before the object filter, so non-object entries still use up slots among the
    /// first 32. Platform must match "ios" or "android" exactly in case, and anything else,
    /// including a missing value, becomes "unknown".
    /// </summary>
    private static object[] Devices(JsonElement list) => list.EnumerateArray().Take(32)
        .Where(item => item.ValueKind == JsonValueKind.Object)
        .Select(item => new
        {
            platform = Text(item, "platform") is "ios" or "android" ? Text(item, "platform") : "unknown",
            paired_at = Stamp(item, "paired_at"), last_seen = Stamp(item, "last_seen")
        }).ToArray();

    /// <summary>
    /// Copies scalar top-level properties of a bridge JSON object into a dictionary. It drops long
    /// or denied keys, caps strings at 160 characters, and skips arrays and nested objects. It
    /// returns null when the input is not a parsable object.
    /// </summary>
    public static Dictionary<string, object?>? FilterBridgeObject(string? json, int maximumKeys)
    {
        JsonElement? root = ParseObject(json);
        if (root is null) return null;
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (JsonProperty property in root.Value.EnumerateObject())
        {
            // The cap counts only keys that were kept, because skipped properties never add an
            // entry.
            if (result.Count >= maximumKeys) break;
            // Keys over 80 characters are dropped outright, whatever they contain.
            if (property.Name.Length > 80 || DeniedBridgeKey().IsMatch(property.Name)) continue;
            // Whole numbers stay as long and others become double, so 3 stays 3 and 2.5 stays 2.5.
            // A number too large for long also becomes double.
            object? value = property.Value.ValueKind switch
            {
                JsonValueKind.Number when property.Value.TryGetInt64(out long integer) => integer,
                JsonValueKind.Number => property.Value.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null => null,
                JsonValueKind.String => Safe(property.Value.GetString(), 160),
                _ => Skip.Value
            };
            // The Skip sentinel is needed because JSON null is a real value that must be stored. A
            // repeated key overwrites the earlier entry without raising the count.
            if (value is not Skip) result[property.Name] = value;
        }
        return result;
    }

    /// <summary>
    /// Inputs longer than 512 × 1024 characters are refused before parsing.
    /// </summary>
    private static JsonElement? ParseObject(string? json)
    {
        if (string.IsNullOrWhiteSpace(json) || json.Length > 512 * 1024) return null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(json,
                new JsonDocumentOptions { MaxDepth = 16 });
            // Clone is required because the document is disposed when this method returns, and
            // only a cloned element stays usable afterwards.
            return document.RootElement.ValueKind == JsonValueKind.Object
                ? document.RootElement.Clone()
                : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Only string values are returned, so a number, boolean or missing property all give null, as
    /// does a null or non-object element.
    /// </summary>
    private static string? Text(JsonElement? element, string name)
        => element is { ValueKind: JsonValueKind.Object } value &&
           value.TryGetProperty(name, out JsonElement item) &&
           item.ValueKind == JsonValueKind.String
                ? item.GetString() : null;

    /// <summary>
    /// Text without an offset is read as UTC. Anything unparseable, or a value that is not a
    /// string, gives null.
    /// </summary>
    private static DateTimeOffset? Stamp(JsonElement element, string name) =>
        Text(element, name) is { } value &&
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out DateTimeOffset result)
        ? result : null;

    /// <summary>
    /// Blank or whitespace-only text becomes null before redaction, so empty fields serialize as
    /// null.
    /// </summary>
    internal static string? Safe(string? value, int maximum) =>
        string.IsNullOrWhiteSpace(value) ? null : SupportDiagnosticPrivacy.Redact(value, maximum);

    /// <summary>
    /// The whole value must be 1 to 64 characters from the allowed set: "1.4.2+build7" passes,
    /// while "1.4 beta" fails on the space and becomes null.
    /// </summary>
    internal static string? SafeVersion(string? value) =>
        value is not null && VersionPattern().IsMatch(value) ? value : null;

    [GeneratedRegex(@"\A[0-9A-Za-z._+-]{1,64}\z")]
    private static partial Regex VersionPattern();

    /// <summary>
    /// Same shape as the version pattern but without '+'.
    /// </summary>
    [GeneratedRegex(@"\A[0-9A-Za-z._-]{1,64}\z")]
    private static partial Regex RevisionPattern();

    /// <summary>
    /// The match is case-insensitive, and most alternatives match anywhere in the key, so
    /// "path_count" is denied. "ip", "key" and "dir" match only as whole underscore segments, so
    /// "keyboard" and "zip" pass. The lookbehind lets "process_name" through while "window_name" is
    /// denied.
    /// </summary>
    [GeneratedRegex(@"(?i)(title|device_name|^name$|(?<!process)_name$|(?:^|_)ip(?:$|_)|receiver|address|addr|path|director|(?:^|_)dir$|hwnd|handle|uuid|token|secret|(?:^|_)key(?:$|_)|serial|udid|ssid|email|client_metrics$|session_id|device_id|hub_id)")]
    private static partial Regex DeniedBridgeKey();

    /// <summary>
    /// Precedence is elevated, then standard, then denied, then unknown. One elevated and one
    /// standard process give "elevated". "denied" needs every process to lack an elevation answer
    /// and report integrity "denied". An empty group gives null.
    /// </summary>
    internal static string? ElevationSummary(IEnumerable<SupportProcessInfo> items)
    {
        // Materialized once because the checks below enumerate the items several times.
        var list = items.ToList();
        if (list.Count == 0) return null;
        if (list.Any(item => item.Elevated == true)) return "elevated";
        if (list.Any(item => item.Elevated == false)) return "standard";
        return list.All(item => item.Integrity == "denied") ? "denied" : "unknown";
    }

    /// <summary>
    /// A single shared marker instance, compared by type, that marks property values to leave out
    /// of the filtered bridge dictionary.
    /// </summary>
    private sealed class Skip { public static readonly Skip Value = new(); }
}
