/*
 * Turns typed IPC payloads into UTF-8 JSON envelopes and back, and rejects any message whose
 * envelope or payload breaks the contract by throwing IpcProtocolException. Encode and Decode both
 * run the same two checks: ValidateEnvelope for the header fields, then ValidatePayload.
 * ValidatePayload picks the payload's DTO from the message type, deserializes the payload into it,
 * and applies that type's range, length and consistency rules through the Validate overloads.
 * ReadPayload is the consumer's step after Decode: it checks the type and deserializes the payload
 * again into the caller's DTO. The class is static and keeps no state, so calls don't depend on
 * each other.
 */
using System.Text.Json;

namespace LorriNix.Contracts;

public static class IpcMessageCodec
{
    /// <summary>
    /// The payload is first turned into a JsonElement so the envelope can be checked exactly as a
    /// received message would be. Encode then runs the same validation as Decode, so it throws
    /// instead of producing bytes that Decode would refuse.
    /// </summary>
    public static byte[] Encode<TPayload>(IpcMessageType messageType, TPayload payload, Guid? requestId = null, int protocolVersion = IpcProtocol.CurrentVersion)
    {
        // A null payload is a caller error, so it raises ArgumentNullException rather than a
        // protocol exception.
        ArgumentNullException.ThrowIfNull(payload);
        var envelope = new IpcEnvelope
        {
            ProtocolVersion = protocolVersion,
            MessageType = messageType,
            RequestId = requestId,
            Payload = JsonSerializer.SerializeToElement(payload, IpcJson.Options)
        };
        // The envelope must pass before the payload is checked, because ValidatePayload selects
        // its DTO from MessageType.
        ValidateEnvelope(envelope);
        ValidatePayload(envelope);
        return JsonSerializer.SerializeToUtf8Bytes(envelope, IpcJson.Options);
    }

    /// <summary>
    /// Every failure surfaces as IpcProtocolException: an empty input, a JSON null, malformed JSON,
    /// a payload that doesn't fit its DTO, or a rule violation.
    /// </summary>
    public static IpcEnvelope Decode(ReadOnlySpan<byte> utf8Json)
    {
        // An empty span is caught here so it gets its own message rather than a generic JSON
        // error.
        if (utf8Json.IsEmpty)
            throw new IpcProtocolException("The IPC message is empty.");

        try
        {
            // A message that is the JSON literal null deserializes to null, so the ?? turns that
            // case into a protocol error.
            var envelope = JsonSerializer.Deserialize<IpcEnvelope>(utf8Json, IpcJson.Options)
                ?? throw new IpcProtocolException("The IPC message is null.");
            ValidateEnvelope(envelope);
            ValidatePayload(envelope);
            return envelope;
        }
        catch (IpcProtocolException)
        {
            // Protocol exceptions from validation are rethrown unchanged. This comes before the
            // JSON handler so their specific messages are not replaced by the generic one below.
            throw;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // Parser and serializer failures are wrapped, with the original exception kept as the
            // inner exception.
            throw new IpcProtocolException("The IPC message is not valid JSON for the V1 contract.", ex);
        }
    }

    /// <summary>
    /// Only the type check and typed deserialization happen here; the field rules are not run
    /// again. The envelope is expected to have come from Decode. Asking for Pong when the envelope
    /// holds Ping throws before any deserialization takes place.
    /// </summary>
    public static TPayload ReadPayload<TPayload>(IpcEnvelope envelope, IpcMessageType expectedType)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        if (envelope.MessageType != expectedType)
            throw new IpcProtocolException($"Expected message type {expectedType}, received {envelope.MessageType}.");
        return DeserializePayload<TPayload>(envelope);
    }

    /// <summary>
    /// Checks the header fields that every message shares; the payload's content is left to
    /// ValidatePayload.
    /// </summary>
    private static void ValidateEnvelope(IpcEnvelope envelope)
    {
        // Only positive versions are accepted, with no upper bound here. For example, 0 and -1 are
        // rejected and 7 passes.
        if (envelope.ProtocolVersion <= 0)
            throw new IpcProtocolException("protocolVersion must be a positive integer.");
        // Enum.IsDefined rejects numeric message types that match no declared member. Without this
        // check, such values would reach the default branch of ValidatePayload with the same
        // message.
        if (!Enum.IsDefined(envelope.MessageType))
            throw new IpcProtocolException("messageType is unknown.");
        // A missing payload property leaves the JsonElement Undefined, and "payload": null gives
        // Null. Both are treated as absent.
        if (envelope.Payload.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            throw new IpcProtocolException("payload is required.");
        if (RequiresRequestId(envelope.MessageType) && envelope.RequestId is null)
            throw new IpcProtocolException($"requestId is required for {envelope.MessageType}.");
    }

    /// <summary>
    /// The listed types are state-change notifications plus Error, and these may have no requestId.
    /// Every other message type needs one, so a Ping with a null requestId fails while a
    /// CoreStateChanged without one passes.
    /// </summary>
    private static bool RequiresRequestId(IpcMessageType messageType) => messageType is not (
        IpcMessageType.CoreStateChanged or
        IpcMessageType.EngineStateChanged or
        IpcMessageType.Error or
        IpcMessageType.VideoStateChanged or
        IpcMessageType.GameAdapterStateChanged or
        IpcMessageType.ActiveGameChanged or
        IpcMessageType.AccountStateChanged or
        IpcMessageType.UpdateStateChanged);

    /// <summary>
    /// Each message type maps to one payload DTO. Deserializing into it checks the JSON shape, and
    /// the Validate overloads check the values. Cases that only deserialize have no value rules
    /// beyond fitting the DTO. When a new IpcMessageType member is added, it needs a case here, or
    /// it falls into the default branch and every message of that type is rejected.
    /// </summary>
    private static void ValidatePayload(IpcEnvelope envelope)
    {
        switch (envelope.MessageType)
        {
            case IpcMessageType.Hello:
                Validate(DeserializePayload<HelloPayload>(envelope));
                break;
            case IpcMessageType.HelloAck:
                Validate(DeserializePayload<HelloAckPayload>(envelope));
                break;
            case IpcMessageType.GetSnapshot:
                DeserializePayload<GetSnapshotPayload>(envelope);
                break;
            case IpcMessageType.Snapshot:
                Validate(DeserializePayload<CoreSnapshot>(envelope));
                break;
            case IpcMessageType.Ping:
                DeserializePayload<PingPayload>(envelope);
                break;
            case IpcMessageType.Pong:
                DeserializePayload<PongPayload>(envelope);
                break;
            // For a state-change notification, only the embedded snapshot is validated, using the
            // same rules as the matching snapshot response.
            case IpcMessageType.CoreStateChanged:
                Validate(DeserializePayload<CoreStateChangedPayload>(envelope).Snapshot);
                break;
            case IpcMessageType.ShutdownRequest:
                Validate(DeserializePayload<ShutdownRequestPayload>(envelope));
                break;
            case IpcMessageType.ShutdownResult:
                Validate(DeserializePayload<ShutdownResultPayload>(envelope));
                break;
            case IpcMessageType.GetEngineSnapshot:
                DeserializePayload<GetEngineSnapshotPayload>(envelope);
                break;
            case IpcMessageType.EngineSnapshot:
                Validate(DeserializePayload<EngineSnapshotPayload>(envelope));
                break;
            case IpcMessageType.StartEngine:
            // The three engine commands share one payload DTO, so they share a single case.
            case IpcMessageType.StopEngine:
            case IpcMessageType.RestartEngine:
                DeserializePayload<EngineCommandPayload>(envelope);
                break;
            case IpcMessageType.EngineCommandResult:
                Validate(DeserializePayload<EngineCommandResultPayload>(envelope));
                break;
            case IpcMessageType.EngineStateChanged:
                Validate(DeserializePayload<EngineStateChangedPayload>(envelope).Snapshot);
                break;
            case IpcMessageType.GetVideoSnapshot:
                DeserializePayload<GetVideoSnapshotPayload>(envelope);
                break;
            case IpcMessageType.VideoSnapshot:
                Validate(DeserializePayload<VideoSnapshotPayload>(envelope));
                break;
            case IpcMessageType.StartVideo:
            case IpcMessageType.StopVideo:
            case IpcMessageType.RestartVideo:
                DeserializePayload<VideoCommandPayload>(envelope);
                break;
            case IpcMessageType.VideoCommandResult:
                Validate(DeserializePayload<VideoCommandResultPayload>(envelope));
                break;
            case IpcMessageType.VideoStateChanged:
                Validate(DeserializePayload<VideoStateChangedPayload>(envelope).Snapshot);
                break;
            case IpcMessageType.GetGamesSnapshot:
                DeserializePayload<GetGamesSnapshotPayload>(envelope);
                break;
            case IpcMessageType.ActivateGameSession:
                // Guid.Empty counts as missing, because a session ID that was left out
                // deserializes to the default GUID.
                if (DeserializePayload<ActivateGameSessionPayload>(envelope).SessionId == Guid.Empty)
                    throw new IpcProtocolException("sessionId is required.");
                break;
            case IpcMessageType.ActivateGameSessionResult:
                DeserializePayload<ActivateGameSessionResultPayload>(envelope);
                break;
            case IpcMessageType.GamesSnapshot:
                Validate(DeserializePayload<GamesSnapshotPayload>(envelope));
                break;
            case IpcMessageType.GameAdapterStateChanged:
                Validate(DeserializePayload<GameAdapterStateChangedPayload>(envelope).Adapter);
                break;
            case IpcMessageType.ActiveGameChanged:
                Validate(DeserializePayload<ActiveGameChangedPayload>(envelope));
                break;
            case IpcMessageType.GetMotionPipelineSnapshot:
                DeserializePayload<GetMotionPipelineSnapshotPayload>(envelope);
                break;
            case IpcMessageType.MotionPipelineSnapshot:
                Validate(DeserializePayload<MotionPipelineSnapshotPayload>(envelope));
                break;
            case IpcMessageType.UpdateMotionSettings:
                // The tracking and manual-input parts are checked directly here; the rest of this
                // payload gets no value rules in this case.
                var settingsCommand = DeserializePayload<UpdateMotionSettingsPayload>(envelope);
                Validate(settingsCommand.Tracking);
                Validate(settingsCommand.ManualInput);
                break;
            case IpcMessageType.UpdateMotionSettingsResult:
                var settingsResult = DeserializePayload<UpdateMotionSettingsResultPayload>(envelope);
                RequireText(settingsResult.Code, 64, "code");
                RequireText(settingsResult.Message, 512, "message");
                Validate(settingsResult.Snapshot);
                break;
            case IpcMessageType.GetAccountSnapshot:
                DeserializePayload<GetAccountSnapshotPayload>(envelope);
                break;
            case IpcMessageType.AccountSnapshot:
                Validate(DeserializePayload<AccountSnapshotPayload>(envelope));
                break;
            case IpcMessageType.BeginAccountSignIn:
                DeserializePayload<BeginAccountSignInPayload>(envelope);
                break;
            case IpcMessageType.SignInWithAccessCode:
                Validate(DeserializePayload<SignInWithAccessCodePayload>(envelope));
                break;
            case IpcMessageType.RefreshAccount:
                DeserializePayload<RefreshAccountPayload>(envelope);
                break;
            case IpcMessageType.LogoutAccount:
                DeserializePayload<LogoutAccountPayload>(envelope);
                break;
            case IpcMessageType.AccountCommandResult:
                Validate(DeserializePayload<AccountCommandResultPayload>(envelope));
                break;
            case IpcMessageType.AccountStateChanged:
                Validate(DeserializePayload<AccountStateChangedPayload>(envelope).Snapshot);
                break;
            case IpcMessageType.SendSupportReport:
                var supportCommand = DeserializePayload<SendSupportReportPayload>(envelope);
                RequireText(supportCommand.LocalReportPath, 1024, "localReportPath");
                // These optional fields only have length limits. Null passes, and so does an empty
                // string.
                if (supportCommand.DiscordName?.Length > 64)
                    throw new IpcProtocolException("discordName must contain at most 64 characters.");
                if (supportCommand.Problem?.Length > 1024)
                    throw new IpcProtocolException("problem must contain at most 1024 characters.");
                // caseId is optional, but when present it must pass SupportCase.IsCaseId.
                if (supportCommand.CaseId is not null && !SupportCase.IsCaseId(supportCommand.CaseId))
                    throw new IpcProtocolException("caseId must be a lowercase UUID.");
                break;
            case IpcMessageType.SupportReportResult:
                var supportResult = DeserializePayload<SupportReportResultPayload>(envelope);
                RequireText(supportResult.Code, 64, "code");
                RequireText(supportResult.Message, 512, "message");
                if (supportResult.ReportId?.Length > 64)
                    throw new IpcProtocolException("Support report ID is oversized.");
                break;
            case IpcMessageType.GetUpdateSnapshot:
                DeserializePayload<GetUpdateSnapshotPayload>(envelope);
                break;
            case IpcMessageType.UpdateSnapshot:
                Validate(DeserializePayload<UpdateSnapshotPayload>(envelope));
                break;
            case IpcMessageType.CheckForUpdates:
                DeserializePayload<CheckForUpdatesPayload>(envelope);
                break;
            case IpcMessageType.InstallUpdate:
                DeserializePayload<InstallUpdatePayload>(envelope);
                break;
            case IpcMessageType.UpdateUpdateSettings:
                Validate(DeserializePayload<UpdateUpdateSettingsPayload>(envelope).Settings);
                break;
            case IpcMessageType.UpdateCommandResult:
                Validate(DeserializePayload<UpdateCommandResultPayload>(envelope));
                break;
            case IpcMessageType.UpdateStateChanged:
                Validate(DeserializePayload<UpdateStateChangedPayload>(envelope).Snapshot);
                break;
            case IpcMessageType.GetGameFxProfile:
                RequireText(DeserializePayload<GetGameFxProfilePayload>(envelope).GameId, 64, "gameId");
                break;
            case IpcMessageType.GameFxProfile:
                Validate(DeserializePayload<GameFxProfilePayload>(envelope));
                break;
            case IpcMessageType.UpdateGameMotionFxProfile:
                var motionProfile = DeserializePayload<UpdateGameMotionFxProfilePayload>(envelope);
                RequireText(motionProfile.GameId, 64, "gameId");
                Validate(motionProfile.Settings);
                break;
            case IpcMessageType.UpdateGameCameraFxProfile:
                var cameraProfile = DeserializePayload<UpdateGameCameraFxProfilePayload>(envelope);
                RequireText(cameraProfile.GameId, 64, "gameId");
                Validate(cameraProfile.Settings);
                break;
            case IpcMessageType.ResetGameFxProfile:
                RequireText(DeserializePayload<ResetGameFxProfilePayload>(envelope).GameId, 64, "gameId");
                break;
            case IpcMessageType.ResetFxSettings:
                DeserializePayload<ResetFxSettingsPayload>(envelope);
                break;
            case IpcMessageType.ResetFxSettingsResult:
                var resetFxResult = DeserializePayload<ResetFxSettingsResultPayload>(envelope);
                RequireText(resetFxResult.Code, 64, "code");
                RequireText(resetFxResult.Message, 512, "message");
                Validate(resetFxResult.Motion);
                break;
            case IpcMessageType.GetRecordsSnapshot:
                DeserializePayload<GetRecordsSnapshotPayload>(envelope);
                break;
            case IpcMessageType.RecordsSnapshot:
                Validate(DeserializePayload<RecordsSnapshotPayload>(envelope));
                break;
            case IpcMessageType.DeleteRecording:
                Validate(DeserializePayload<DeleteRecordingPayload>(envelope));
                break;
            case IpcMessageType.SetRecordFavorite:
                Validate(DeserializePayload<SetRecordFavoritePayload>(envelope));
                break;
            case IpcMessageType.DeleteRecordingResult:
                var recordResult = DeserializePayload<DeleteRecordingResultPayload>(envelope);
                RequireText(recordResult.Code, 64, "code");
                RequireText(recordResult.Message, 512, "message");
                Validate(recordResult.Snapshot);
                break;
            case IpcMessageType.SetRecordsRetention:
                Validate(DeserializePayload<SetRecordsRetentionPayload>(envelope));
                break;
            case IpcMessageType.SetRecordsFrameRate:
                Validate(DeserializePayload<SetRecordsFrameRatePayload>(envelope));
                break;
            case IpcMessageType.SetRecordsStorage:
                var storageSettings = DeserializePayload<SetRecordsStoragePayload>(envelope);
                // The directory rule comes from RecordsStoragePreferences.IsValidDirectory; the
                // message here only describes it.
                if (storageSettings is null || !RecordsStoragePreferences.IsValidDirectory(storageSettings.Directory))
                    throw new IpcProtocolException("records storage directory must be a non-root absolute path.");
                break;
            case IpcMessageType.CinemaRequest:
                var cinemaRequest = DeserializePayload<CinemaRequest>(envelope);
                // All the cinema checks are combined into one condition, so any single violation
                // gives the same message. Ranges are inclusive. LeadSeconds of 0.3 passes and 0.35
                // fails, Framing of -0.5 passes, and TransitionSeconds of 0.05 fails. Non-finite
                // doubles are rejected before the range tests because NaN fails every comparison.
                // Target text must be non-null, at most 256 characters and free of control
                // characters, though an empty string is allowed.
                if (!Enum.IsDefined(cinemaRequest.Action) ||
                    cinemaRequest.Settings is null ||
                    cinemaRequest.Settings.Rig is < 0 or > 5 ||
                    cinemaRequest.Settings.Gimbal is < 0 or > 3 ||
                    cinemaRequest.Settings.TargetCar is < 0 or > 255 ||
                    !double.IsFinite(cinemaRequest.Settings.LeadSeconds) || cinemaRequest.Settings.LeadSeconds is < 0 or > 0.3 ||
                    !double.IsFinite(cinemaRequest.Settings.Framing) || cinemaRequest.Settings.Framing is < -0.5 or > 0.5 ||
                    !double.IsFinite(cinemaRequest.Settings.FollowStrength) || cinemaRequest.Settings.FollowStrength is < 0 or > 1 ||
                    !double.IsFinite(cinemaRequest.Settings.TransitionSeconds) || cinemaRequest.Settings.TransitionSeconds is < 0.1 or > 2 ||
                    cinemaRequest.Settings.TargetModel is null || cinemaRequest.Settings.TargetDriver is null ||
                    cinemaRequest.Settings.TargetModel.Length > 256 || cinemaRequest.Settings.TargetDriver.Length > 256 ||
                    cinemaRequest.Settings.TargetModel.Any(char.IsControl) || cinemaRequest.Settings.TargetDriver.Any(char.IsControl) ||
                    cinemaRequest.Settings.FollowMode is < 0 or > 1 ||
                    !double.IsFinite(cinemaRequest.Value) || cinemaRequest.Value is < 0 or > 1)
                    throw new IpcProtocolException("Cinema settings are invalid.");
                break;
            case IpcMessageType.CinemaSnapshot:
                DeserializePayload<CinemaSnapshot>(envelope);
                break;
            case IpcMessageType.AssettoSceneRequest:
                var assettoRequest = DeserializePayload<AssettoSceneRequest>(envelope);
                // DriverIndex may go as low as -1; the upper bound is 255. Model and driver text
                // follow the same 256-character, no-control-character rule as the cinema request.
                if (!Enum.IsDefined(assettoRequest.Action) ||
                    !Enum.IsDefined(assettoRequest.Profile) ||
                    assettoRequest.DriverIndex is < -1 or > 255 ||
                    assettoRequest.ModelId is null || assettoRequest.DriverName is null ||
                    assettoRequest.ModelId.Length > 256 || assettoRequest.DriverName.Length > 256 ||
                    assettoRequest.ModelId.Any(char.IsControl) || assettoRequest.DriverName.Any(char.IsControl))
                    throw new IpcProtocolException("Assetto scene request is invalid.");
                break;
            case IpcMessageType.AssettoSceneSnapshot:
                var assettoSnapshot = DeserializePayload<AssettoSceneSnapshot>(envelope);
                // The driver list is required and limited to 256 entries. The entries themselves
                // get no per-item checks in this case.
                if (!Enum.IsDefined(assettoSnapshot.Profile) ||
                    assettoSnapshot.SelectedDriverIndex is < -1 or > 255 ||
                    assettoSnapshot.Drivers is null || assettoSnapshot.Drivers.Count > 256)
                    throw new IpcProtocolException("Assetto scene snapshot is invalid.");
                RequireText(assettoSnapshot.Message, 512, "message");
                break;
            case IpcMessageType.GetExperimentalSettings:
                DeserializePayload<GetExperimentalSettingsPayload>(envelope);
                break;
            case IpcMessageType.UpdateExperimentalSettings:
                var experimentalCommand = DeserializePayload<UpdateExperimentalSettingsPayload>(envelope);
                if (experimentalCommand.Settings is null)
                    throw new IpcProtocolException("settings is required.");
                break;
            case IpcMessageType.ExperimentalSettings:
                DeserializePayload<ExperimentalSettingsPayload>(envelope);
                break;
            case IpcMessageType.ResetGameFramePresets:
                RequireText(DeserializePayload<ResetGameFramePresetsPayload>(envelope).GameId, 64, "gameId");
                break;
            case IpcMessageType.GameFramePresetsReset:
                RequireText(DeserializePayload<GameFramePresetsResetPayload>(envelope).GameId, 64, "gameId");
                break;
            case IpcMessageType.StartRecording:
                RequireText(DeserializePayload<StartRecordingPayload>(envelope).GameId, 64, "gameId");
                break;
            case IpcMessageType.StopRecording:
                // recordId is optional on StopRecording. When it is given, it must have the same
                // 16-character lowercase hex form as other record IDs.
                var recordId = DeserializePayload<StopRecordingPayload>(envelope).RecordId;
                if (recordId is not null && !ValidRecordId(recordId))
                    throw new IpcProtocolException("recordId is invalid.");
                break;
            case IpcMessageType.RecordingCommandResult:
                Validate(DeserializePayload<RecordingCommandResultPayload>(envelope));
                break;
            case IpcMessageType.GetStudio:
                Validate(DeserializePayload<GetStudioPayload>(envelope));
                break;
            case IpcMessageType.StudioRequest:
                Validate(DeserializePayload<StudioRequestPayload>(envelope));
                break;
            case IpcMessageType.StudioSnapshot:
                Validate(DeserializePayload<StudioSnapshotPayload>(envelope));
                break;
            case IpcMessageType.Error:
                Validate(DeserializePayload<ErrorPayload>(envelope));
                break;
            default:
                throw new IpcProtocolException("messageType is unknown.");
        }
    }

    /// <summary>
    /// Shared by ValidatePayload and ReadPayload. A JSON null payload becomes a protocol error
    /// here, so the Validate overloads never receive a null top-level payload.
    /// </summary>
    private static TPayload DeserializePayload<TPayload>(IpcEnvelope envelope)
    {
        try
        {
            return JsonSerializer.Deserialize<TPayload>(envelope.Payload, IpcJson.Options)
                ?? throw new IpcProtocolException($"Payload for {envelope.MessageType} is null.");
        }
        catch (IpcProtocolException)
        {
            throw;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // The message names the message type so a shape mismatch can be traced to its DTO.
            throw new IpcProtocolException($"Payload for {envelope.MessageType} does not match its typed DTO.", ex);
        }
    }

    private static void Validate(HelloPayload payload)
    {
        // The client's protocol range must be positive and not inverted. For example, 1..1 passes,
        // 2..1 fails, and 0..3 fails.
        if (payload.MinimumProtocolVersion <= 0 || payload.MaximumProtocolVersion < payload.MinimumProtocolVersion)
            throw new IpcProtocolException("Hello protocol range is invalid.");
        RequireText(payload.ClientName, 128, "clientName");
        RequireText(payload.ClientVersion, 64, "clientVersion");
    }

    private static void Validate(HelloAckPayload payload)
    {
        if (payload.SelectedProtocolVersion <= 0)
            throw new IpcProtocolException("selectedProtocolVersion is invalid.");
        RequireText(payload.CoreVersion, 64, "coreVersion");
    }

    private static void Validate(CoreSnapshot payload)
    {
        RequireText(payload.CoreVersion, 64, "coreVersion");
        RequireText(payload.LogsDirectory, 1024, "logsDirectory");
        // ProcessId must be strictly positive. Uptime and the client count only need to be
        // non-negative, so 0 is valid for both.
        if (payload.IpcProtocolVersion <= 0 || payload.ProcessId <= 0 ||
            payload.UptimeMilliseconds < 0 || payload.ConnectedDesktopClients < 0)
            throw new IpcProtocolException("Core snapshot contains an invalid numeric value.");
    }

    private static void Validate(ShutdownRequestPayload payload) =>
        RequireText(payload.Reason, 256, "reason");

    private static void Validate(ShutdownResultPayload payload) =>
        RequireText(payload.Message, 256, "message");

    private static void Validate(EngineSnapshotPayload payload)
    {
        RequireText(payload.LogsDirectory, 1024, "logsDirectory");
        // The `is <= 0` and `is < 0` patterns on nullable numbers don't match null. Missing values
        // therefore pass, while OwnedProcessId = 0 is rejected.
        if (payload.OwnedProcessId is <= 0 || payload.UptimeMilliseconds < 0 ||
            payload.RestartCount < 0 || payload.NextRestartDelayMilliseconds is < 0 ||
            payload.MobileLastPacketAgeMilliseconds is < 0)
            throw new IpcProtocolException("Engine snapshot contains an invalid numeric value.");
        // Optional texts pass when null. When present, each one only needs to stay within its own
        // length limit.
        if (payload.PublicError?.Length > 512 ||
            payload.EngineVersion?.Length > 128 ||
            payload.MobileAppVersion?.Length > 32 ||
            payload.MobileAppBuild?.Length > 32 ||
            payload.MobilePlatform?.Length > 16)
            throw new IpcProtocolException("Engine snapshot contains an oversized text value.");
    }

    private static void Validate(EngineCommandResultPayload payload)
    {
        RequireText(payload.Code, 64, "code");
        RequireText(payload.Message, 512, "message");
        // A command result is accepted only if the snapshot embedded in it also passes the full
        // snapshot rules.
        Validate(payload.Snapshot);
    }

    private static void Validate(VideoSnapshotPayload payload)
    {
        RequireText(payload.LogsDirectory, 1024, "logsDirectory");
        // Process IDs are optional but must be positive when present. Sizes and counters may be
        // zero, so an idle capture reporting 0×0 at 0 fps passes.
        if (payload.TargetProcessId is <= 0 ||
            payload.CaptureHelperProcessId is <= 0 ||
            payload.EncoderProcessId is <= 0 ||
            payload.CaptureWidth < 0 || payload.CaptureHeight < 0 ||
            payload.OutputWidth < 0 || payload.OutputHeight < 0 ||
            payload.FramesPerSecondRequested < 0 || payload.FramesPerSecondMeasured is < 0 ||
            payload.FramesCaptured < 0 || payload.FramesDropped is < 0 ||
            payload.UptimeMilliseconds < 0 || payload.RestartCount < 0)
            throw new IpcProtocolException("Video snapshot contains an invalid numeric value.");
        if (payload.TargetProcessName?.Length > 128 ||
            payload.TargetWindowId?.Length > 64 ||
            payload.LastError?.Length > 512 ||
            payload.CaptureNotice?.Length > 64 ||
            payload.ForzaModLoaders?.Length > 64)
            throw new IpcProtocolException("Video snapshot contains an oversized text value.");
    }

    private static void Validate(VideoCommandResultPayload payload)
    {
        RequireText(payload.Code, 64, "code");
        RequireText(payload.Message, 512, "message");
        Validate(payload.Snapshot);
    }

    private static void Validate(GamesSnapshotPayload payload)
    {
        // GeneratedAtUtc at its default value means the timestamp was missing. The adapter list is
        // capped at 32 entries.
        if (payload.Adapters.Count > 32 || payload.GeneratedAtUtc == default)
            throw new IpcProtocolException("Games snapshot is invalid or oversized.");
        foreach (var adapter in payload.Adapters)
            Validate(adapter);
        // The active session has to belong to one of the listed adapters. With an empty adapter
        // list, All returns true, so any ActiveSessionId is rejected.
        if (payload.ActiveSessionId is { } active &&
            payload.Adapters.All(adapter => adapter.SessionId != active))
            throw new IpcProtocolException("Active game session is not present in the snapshot.");
    }

    private static void Validate(GameAdapterSummaryPayload payload)
    {
        RequireText(payload.AdapterId, 64, "adapterId");
        RequireText(payload.AdapterVersion, 64, "adapterVersion");
        RequireText(payload.GameId, 64, "gameId");
        RequireText(payload.GameDisplayName, 128, "gameDisplayName");
        RequireText(payload.AdapterState, 32, "adapterState");
        RequireText(payload.GameProcessState, 32, "gameProcessState");
        RequireText(payload.GameSessionState, 32, "gameSessionState");
        // Each capability must be non-blank and at most 96 characters, and there can be at most 64
        // of them. Guid.Empty is not a valid session ID.
        if (payload.SessionId == Guid.Empty || payload.Capabilities.Count > 64 ||
            payload.Capabilities.Any(capability =>
                string.IsNullOrWhiteSpace(capability) || capability.Length > 96) ||
            payload.PublicError?.Length > 512)
            throw new IpcProtocolException("Game adapter summary is invalid or oversized.");
    }

    private static void Validate(ActiveGameChangedPayload payload)
    {
        if (payload.GameId?.Length > 64)
            throw new IpcProtocolException("Active game identifier is oversized.");
        // A session ID with no game is allowed, but a game ID with no session is not.
        if (!payload.ActiveSessionId.HasValue && payload.GameId is not null)
            throw new IpcProtocolException("An inactive Games snapshot cannot name a game.");
    }

    /// <summary>
    /// Runs the full motion settings rules, then applies the same session/game pairing rule as
    /// ActiveGameChanged, then checks diagnostics. Diagnostics are required even though the other
    /// sub-objects use their own null handling.
    /// </summary>
    private static void Validate(MotionPipelineSnapshotPayload payload)
    {
        Validate(payload.Settings);
        RequireText(payload.SettingsPath, 1024, "settingsPath");
        if (payload.ActiveGameId?.Length > 64 ||
            (!payload.ActiveSessionId.HasValue && payload.ActiveGameId is not null))
            throw new IpcProtocolException("Motion pipeline active session is invalid.");
        var diagnostics = payload.Diagnostics ??
                          throw new IpcProtocolException("Motion diagnostics are required.");
        RequireText(diagnostics.TrackingState, 32, "trackingState");
        RequireText(diagnostics.InputState, 32, "inputState");
        // The raw and filtered joystick input must each hold exactly three values, all finite. A
        // list of two or four values fails. Rates and ages may be null but never negative or
        // non-finite, and the maximum offsets must be present and non-negative.
        if (diagnostics.RawManualInput.Count != 3 ||
            diagnostics.FilteredManualInput.Count != 3 ||
            diagnostics.RawManualInput.Concat(diagnostics.FilteredManualInput).Any(static value => !double.IsFinite(value)) ||
            diagnostics.ActiveEffects.Count > 16 ||
            diagnostics.ActiveEffects.Any(static value => value.Length > 64) ||
            !FiniteNonNegative(diagnostics.TrackingRateHz) ||
            !FiniteNonNegative(diagnostics.LastTrackingGapMilliseconds) ||
            !FiniteNonNegative(diagnostics.TelemetryRateHz) ||
            !FiniteNonNegative(diagnostics.InputAgeMilliseconds) ||
            !double.IsFinite(diagnostics.MaximumTranslationOffsetMeters) || diagnostics.MaximumTranslationOffsetMeters < 0 ||
            !double.IsFinite(diagnostics.MaximumRotationOffsetDegrees) || diagnostics.MaximumRotationOffsetDegrees < 0 ||
            !FiniteNonNegative(diagnostics.LastHitchMilliseconds) ||
            diagnostics.RejectedSamples < 0 || diagnostics.StaleInputs < 0 ||
            diagnostics.LastResetReason?.Length > 128)
            throw new IpcProtocolException("Motion diagnostics are invalid or oversized.");
    }

    private static void Validate(MotionSettingsPayload payload)
    {
        // The property pattern checks for null, Version 1 and a present MotionFx in one step.
        // Version 2 is rejected outright.
        if (payload is not { Version: 1, MotionFx: not null })
            throw new IpcProtocolException("Motion settings are invalid.");
        Validate(payload.Tracking);
        Validate(payload.ManualInput);
        if (!Unit(payload.MotionFx.Smoothing))
            throw new IpcProtocolException("Game effect smoothing is invalid.");
        if (!MotionFxTuning.IsValid(payload.MotionFx.Tuning))
            throw new IpcProtocolException("Motion FX Pro settings are invalid.");
        // Each effect's intensity may go up to 2, except Walking, which uses the limit defined by
        // MotionFxTuning.
        ValidateEffect(payload.MotionFx.GForce, 2);
        ValidateEffect(payload.MotionFx.Impacts, 2);
        ValidateEffect(payload.MotionFx.Road, 2);
        ValidateEffect(payload.MotionFx.Engine, 2);
        ValidateEffect(payload.MotionFx.Breathing, 2);
        ValidateEffect(payload.MotionFx.Tremor, 2);
        ValidateEffect(payload.MotionFx.Sway, 2);
        ValidateEffect(payload.MotionFx.Walking, MotionFxTuning.MaximumWalkingIntensity);
    }

    private static void ValidateEffect(MotionEffectSettingsPayload? effect, double maximumIntensity)
    {
        // Intensity must lie between 0 and the given maximum, and speed between 0.25 and 3, both
        // inclusive. A missing effect is invalid, so all eight effects must be present.
        if (effect is null || !double.IsFinite(effect.Intensity) ||
            effect.Intensity < 0 || effect.Intensity > maximumIntensity ||
            !double.IsFinite(effect.Speed) || effect.Speed is < 0.25 or > 3)
            throw new IpcProtocolException("Motion effect settings are invalid.");
    }

    private static void Validate(TrackingSettingsPayload? payload)
    {
        // Both smoothing values must fall in [0,1]. PositionGain is bounded by the constants on
        // TrackingSettingsPayload.
        if (payload is null || !Unit(payload.PositionSmoothing) ||
            !Unit(payload.RotationSmoothing) || !double.IsFinite(payload.PositionGain) ||
            payload.PositionGain is < TrackingSettingsPayload.MinimumPositionGain or > TrackingSettingsPayload.MaximumPositionGain)
            throw new IpcProtocolException("Tracking settings are invalid.");
    }

    private static void Validate(ManualInputSettingsPayload? payload)
    {
        // Deadzone ranges from 0 to 0.35 and Response from 0.5 to 3. For example, a deadzone of
        // 0.4 or a response of 0.4 is rejected.
        if (payload is null || !double.IsFinite(payload.Deadzone) ||
            payload.Deadzone is < 0 or > 0.35 || !Unit(payload.Smoothing) ||
            !double.IsFinite(payload.Response) || payload.Response is < 0.5 or > 3)
            throw new IpcProtocolException("Joystick input settings are invalid.");
    }

    private static void Validate(CameraFxSettingsPayload? payload)
    {
        var depth = payload?.DepthOfField;
        var beamNg = payload?.BeamNgDepthOfField;
        // Both focus distances must lie in [0.1, 500] metres, and the minimum must be strictly
        // below the maximum, so min 5 with max 5 fails. Because && binds tighter than ||, the
        // BeamNg block is only checked when it is present. When present, its focus width must be
        // 0–10 and its falloff 1–100.
        if (payload is not { Version: 1 } || depth is null ||
            !Unit(depth.BlurStrength) ||
            !double.IsFinite(depth.MinimumFocusDistanceMeters) ||
            !double.IsFinite(depth.MaximumFocusDistanceMeters) ||
            depth.MinimumFocusDistanceMeters is < 0.1 or > 500 ||
            depth.MaximumFocusDistanceMeters is < 0.1 or > 500 ||
            depth.MinimumFocusDistanceMeters >= depth.MaximumFocusDistanceMeters ||
            beamNg is not null &&
            (!Unit(beamNg.NearBlurStrength) || !Unit(beamNg.FarBlurStrength) ||
             !double.IsFinite(beamNg.FocusWidthMeters) || beamNg.FocusWidthMeters is < 0 or > 10 ||
             !double.IsFinite(beamNg.FalloffSharpness) || beamNg.FalloffSharpness is < 1 or > 100))
            throw new IpcProtocolException("Camera FX settings are invalid.");
    }

    private static void Validate(GameFxProfilePayload? payload)
    {
        if (payload is null)
            throw new IpcProtocolException("Game FX profile is invalid.");
        RequireText(payload.GameId, 64, "gameId");
        // A profile is valid only when the game ID, the motion settings and the camera settings
        // all pass.
        Validate(payload.Motion);
        Validate(payload.Camera);
    }

    private static void Validate(RecordsSnapshotPayload payload)
    {
        // The number of records may not exceed the retention limit in the same snapshot. For
        // example, 12 records with MaximumRecords 10 is rejected. A missing Records list is also
        // rejected.
        if (payload is not { Version: 1 } ||
            !ValidRecordsRetention(payload.MaximumRecords) ||
            !RecordingFrameRateOptions.IsSupported(payload.RecordingFramesPerSecond) ||
            payload.Records is null || payload.Records.Count > payload.MaximumRecords ||
            payload.GeneratedAtUtc == default ||
            !Enum.IsDefined(payload.State))
            throw new IpcProtocolException("Records snapshot is invalid or oversized.");
        RequireText(payload.RecordsDirectory, 1024, "recordsDirectory");
        // The active and latest record IDs are optional. When present, they must use the record ID
        // format.
        if (payload.ActiveRecordId is not null && !ValidRecordId(payload.ActiveRecordId) ||
            payload.LatestRecordId is not null && !ValidRecordId(payload.LatestRecordId) ||
            payload.LastError?.Length > 512)
            throw new IpcProtocolException("Records snapshot state is invalid or oversized.");
        // Ordinal comparison is enough because valid IDs are already restricted to lowercase hex.
        // A repeated ID fails on its second occurrence.
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in payload.Records)
        {
            Validate(item);
            if (!identifiers.Add(item.Id))
                throw new IpcProtocolException("Record identifiers must be unique.");
        }
    }

    private static void Validate(RecordingItemPayload? payload)
    {
        // Frame rate is capped at 120 and source dimensions at 16384 each. Output width and height
        // only need to be non-negative.
        if (payload is null || !ValidRecordId(payload.Id) ||
            payload.CreatedAtUtc == default || payload.DurationMilliseconds < 0 ||
            payload.SizeBytes < 0 || payload.Width < 0 || payload.Height < 0 ||
            payload.FramesPerSecond is < 0 or > 120 ||
            payload.SourceWidth is < 0 or > 16384 ||
            payload.SourceHeight is < 0 or > 16384)
            throw new IpcProtocolException("Record item is invalid.");
        RequireText(payload.FileName, 260, "fileName");
        RequireText(payload.VideoPath, 1024, "videoPath");
        RequireText(payload.GameId, 64, "gameId");
        if (payload.ThumbnailPath?.Length > 1024)
            throw new IpcProtocolException("Record thumbnail path is oversized.");
        // A take is optional. When present, it needs a non-blank group, a count of 1–100, an index
        // from 1 to the count and a non-null title of at most 48 characters. Count 3 with index 4
        // fails, and index 0 fails.
        if (payload.Take is { } take &&
            (string.IsNullOrWhiteSpace(take.Group) || take.Group.Length > 64 ||
             take.Count is < 1 or > 100 ||
             take.Index < 1 || take.Index > take.Count ||
             take.Title is null || take.Title.Length > 48))
            throw new IpcProtocolException("Record take is invalid.");
    }

    private static void Validate(DeleteRecordingPayload? payload)
    {
        if (payload is null || !ValidRecordId(payload.RecordId))
            throw new IpcProtocolException("recordId is invalid.");
    }

    private static void Validate(SetRecordFavoritePayload? payload)
    {
        if (payload is null || !ValidRecordId(payload.RecordId))
            throw new IpcProtocolException("recordId is invalid.");
    }

    private static void Validate(SetRecordsRetentionPayload? payload)
    {
        // The set of allowed retention values belongs to RecordsRetentionOptions; the message here
        // only describes it.
        if (payload is null || !ValidRecordsRetention(payload.MaximumRecords))
            throw new IpcProtocolException("maximumRecords must be 10, 15, 30, or unlimited.");
    }

    private static void Validate(SetRecordsFrameRatePayload? payload)
    {
        // The supported frame rates are defined by RecordingFrameRateOptions.
        if (payload is null || !RecordingFrameRateOptions.IsSupported(payload.FramesPerSecond))
            throw new IpcProtocolException("framesPerSecond must be 30 or 60.");
    }

    private static void Validate(RecordingCommandResultPayload payload)
    {
        RequireText(payload.Code, 64, "code");
        RequireText(payload.Message, 512, "message");
        if (payload.RecordId is not null && !ValidRecordId(payload.RecordId))
            throw new IpcProtocolException("recordId is invalid.");
        Validate(payload.Snapshot);
    }

    private static void Validate(GetStudioPayload payload)
    {
        RequireText(payload.GameId, 64, "gameId");
        if (payload.MoveId is not null && !ValidStudioMoveId(payload.MoveId))
            throw new IpcProtocolException("moveId is invalid.");
    }

    private static void Validate(StudioRequestPayload payload)
    {
        RequireText(payload.GameId, 64, "gameId");
        if (!ValidStudioCommand(payload.Command))
            throw new IpcProtocolException("command is invalid.");
        // Optional indices pass when null; when present, they must be between 0 and MaximumIndex.
        // Values, if present, must be a JSON object whose raw text length stays within
        // MaximumValuesBytes, so an array or a string is rejected.
        if (payload.Arg is < 0 or > StudioLimits.MaximumArg || payload.Move is not null && !ValidStudioMoveId(payload.Move) ||
            !ValidStudioIndex(payload.Key) || !ValidStudioIndex(payload.Segment) ||
            !ValidStudioIndex(payload.Via) || !ValidStudioIndex(payload.Target) ||
            payload.Revision is < 0 ||
            payload.Values.HasValue &&
            (payload.Values.Value.ValueKind != JsonValueKind.Object || payload.Values.Value.GetRawText().Length > StudioLimits.MaximumValuesBytes))
            throw new IpcProtocolException("Studio request is invalid.");
    }

    private static void Validate(StudioSnapshotPayload payload)
    {
        var settings = payload.Settings;
        // Pre-roll and post-roll must be finite and between 0 and MaximumRollSeconds. A library or
        // view document counts only if it comes with a stamp and is not flagged too large. The
        // live document needs no stamp.
        if (settings is null || !InRange(settings.PreRollS, 0, StudioLimits.MaximumRollSeconds) || !InRange(settings.AfterRollS, 0, StudioLimits.MaximumRollSeconds) ||
            !ValidStudioDocument(payload.Live, StudioLimits.MaximumLiveBytes) ||
            !ValidStudioDocument(payload.Library, StudioLimits.MaximumLibraryBytes) ||
            payload.Library.HasValue && (!payload.LibraryStamp.HasValue || payload.LibraryTooLarge) ||
            !ValidStudioDocument(payload.View, StudioLimits.MaximumViewBytes) ||
            payload.View.HasValue && (!payload.ViewStamp.HasValue || payload.ViewTooLarge) ||
            payload.RequestId is not null && !ValidStudioRequestId(payload.RequestId) ||
            payload.GeneratedAtUtc == default)
            throw new IpcProtocolException("Studio snapshot is invalid.");
    }

    /// <summary>
    /// A command must start with a lowercase letter, followed by lowercase letters, digits or
    /// underscores. For example, "set_key2" passes, while "2set", "Set" and "" fail.
    /// </summary>
    private static bool ValidStudioCommand(string? command) =>
        command is { Length: > 0 and <= StudioLimits.MaximumCommandLength } &&
        command.All(static character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_') &&
        command[0] is >= 'a' and <= 'z';

    /// <summary>
    /// A move ID may contain only printable ASCII from '!' to '~'. Spaces, control characters and
    /// non-ASCII text are rejected, so "a b" fails.
    /// </summary>
    private static bool ValidStudioMoveId(string moveId) =>
        moveId is { Length: > 0 and <= StudioLimits.MaximumMoveIdLength } &&
        moveId.All(static character => character is > ' ' and < '\u007f');

    /// <summary>
    /// A null index means the field was not given, and it passes.
    /// </summary>
    private static bool ValidStudioIndex(int? index) => index is null || index is >= 0 and <= StudioLimits.MaximumIndex;
    /// <summary>
    /// The request ID must be exactly 32 lowercase hex characters. Uppercase hex or a hyphenated
    /// GUID fails.
    /// </summary>
    private static bool ValidStudioRequestId(string value) =>
        value.Length == 32 && value.All(static character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// A missing document passes. A present one must be a JSON object, and the length of its raw
    /// JSON text is compared against the limit.
    /// </summary>
    private static bool ValidStudioDocument(JsonElement? document, int maximumBytes) =>
        document is null || document.Value.ValueKind == JsonValueKind.Object &&
        document.Value.GetRawText().Length <= maximumBytes;

    /// <summary>
    /// double.IsFinite is needed because NaN fails every comparison and infinity would otherwise be
    /// measured against the bounds.
    /// </summary>
    private static bool InRange(double value, double minimum, double maximum) =>
        double.IsFinite(value) && value >= minimum && value <= maximum;

    private static bool ValidRecordsRetention(int value) => RecordsRetentionOptions.IsSupported(value);

    /// <summary>
    /// A record ID must be exactly 16 characters of 0–9 or a–f. "0123456789abcdef" passes;
    /// "0123456789ABCDEF" and any 15-character value fail.
    /// </summary>
    private static bool ValidRecordId(string value) =>
        value.Length == 16 &&
        value.All(static character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static void Validate(AccountSnapshotPayload payload)
    {
        RequireText(payload.PublicMessage, 512, "publicMessage");
        // Access may be allowed only when the user is signed in. Grace entitlement is valid only
        // when offline. A grace end time requires an earlier validation time.
        if (payload.DisplayName?.Length > 160 ||
            payload.AccessAllowed && payload.AuthenticationState != AccountAuthenticationState.SignedIn ||
            payload.EntitlementState == EntitlementState.Grace && !payload.Offline ||
            payload.GraceEndsAtUtc.HasValue && !payload.LastValidatedAtUtc.HasValue)
            throw new IpcProtocolException("Account snapshot is invalid or oversized.");
    }

    private static void Validate(SignInWithAccessCodePayload payload)
    {
        // A blank or whitespace-only code is rejected, and codes are capped at 128 characters.
        if (string.IsNullOrWhiteSpace(payload.AccessCode) || payload.AccessCode.Length > 128)
            throw new IpcProtocolException("Access code is invalid or oversized.");
    }

    private static void Validate(AccountCommandResultPayload payload)
    {
        RequireText(payload.Code, 64, "code");
        RequireText(payload.Message, 512, "message");
        if (payload.AuthorizationUrl?.Length > 4096)
            throw new IpcProtocolException("Account authorization URL is oversized.");
        Validate(payload.Snapshot);
    }

    private static void Validate(UpdateSettingsPayload? payload)
    {
        // A channel value that matches no declared enum member is rejected, just like a missing
        // settings object.
        if (payload is null || !Enum.IsDefined(payload.Channel))
            throw new IpcProtocolException("Update settings are invalid.");
    }

    private static void Validate(UpdateSnapshotPayload payload)
    {
        Validate(payload.Settings);
        RequireText(payload.InstalledVersion, UpdateSnapshotLimits.VersionLength, "installedVersion");
        RequireText(payload.PublicMessage, 512, "publicMessage");
        // Version strings share the limit from UpdateSnapshotLimits. Progress must be within
        // 0–100. When an update is reported as available, it must name the available version. A
        // followed channel, if set, must be Stable or Dev.
        if (!Enum.IsDefined(payload.Stage) ||
            payload.AvailableVersion?.Length > UpdateSnapshotLimits.VersionLength ||
            payload.InstalledBuildVersion?.Length > UpdateSnapshotLimits.VersionLength ||
            payload.AvailableBuildVersion?.Length > UpdateSnapshotLimits.VersionLength ||
            payload.ReleaseNotes.Length > UpdateSnapshotLimits.ReleaseNotesLength ||
            payload.LastErrorCode?.Length > 128 ||
            payload.ProgressPercent is < 0 or > 100 ||
            payload.BytesReceived < 0 || payload.TotalBytes < 0 ||
            payload.UpdateAvailable && string.IsNullOrWhiteSpace(payload.AvailableVersion) ||
            payload.FollowedChannel is { } followedChannel &&
            followedChannel is not (ProductUpdateChannel.Stable or ProductUpdateChannel.Dev) ||
            !ValidWhatsNew(payload))
            throw new IpcProtocolException("Update snapshot is invalid or oversized.");
    }

    /// <summary>
    /// The "what's new" fields must be all present or all absent. With notes present, the version
    /// must be non-blank and the build version may be null. With notes null, a version of "1.2" on
    /// its own fails.
    /// </summary>
    private static bool ValidWhatsNew(UpdateSnapshotPayload payload)
    {
        if (payload.WhatsNewNotes is not null)
            return !string.IsNullOrWhiteSpace(payload.WhatsNewNotes) &&
                   payload.WhatsNewNotes.Length <= UpdateSnapshotLimits.ReleaseNotesLength &&
                   !string.IsNullOrWhiteSpace(payload.WhatsNewVersion) &&
                   payload.WhatsNewVersion.Length <= UpdateSnapshotLimits.VersionLength &&
                   (payload.WhatsNewBuildVersion is null ||
                    !string.IsNullOrWhiteSpace(payload.WhatsNewBuildVersion) &&
                    payload.WhatsNewBuildVersion.Length <= UpdateSnapshotLimits.VersionLength);
        return payload.WhatsNewVersion is null &&
               payload.WhatsNewBuildVersion is null;
    }

    private static void Validate(UpdateCommandResultPayload payload)
    {
        // The update result code allows 128 characters, while other command results allow 64.
        RequireText(payload.Code, 128, "code");
        RequireText(payload.Message, 512, "message");
        Validate(payload.Snapshot);
    }

    /// <summary>
    /// Returns true only for finite values in the closed range [0,1]. Both 0 and 1 pass.
    /// </summary>
    private static bool Unit(double value) =>
        double.IsFinite(value) && value is >= 0 and <= 1;

    /// <summary>
    /// A missing value is accepted. Otherwise the value must be finite and at least 0, so NaN and
    /// -0.5 fail.
    /// </summary>
    private static bool FiniteNonNegative(double? value) =>
        value is null || double.IsFinite(value.Value) && value >= 0;

    private static void Validate(ErrorPayload payload)
    {
        RequireText(payload.Code, 64, "code");
        RequireText(payload.Message, 512, "message");
    }

    private static void RequireText(string? value, int maximumLength, string field)
    {
        // Rejects null, empty and whitespace-only text as well as text over the limit, counting
        // UTF-16 characters. With a limit of 64, a 65-character code and a value of "   " both
        // fail.
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximumLength)
            throw new IpcProtocolException($"{field} must contain 1 to {maximumLength} characters.");
    }
}
