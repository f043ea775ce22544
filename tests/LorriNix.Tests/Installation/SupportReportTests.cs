using System.ComponentModel;
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using LorriNix.Contracts;
using LorriNix.Installation;

namespace LorriNix.Tests.Installation;

internal static class Zips
{
    public static Dictionary<string, string> Read(byte[] zip)
    {
        using var archive = new ZipArchive(new MemoryStream(zip));
        return archive.Entries.ToDictionary(entry => entry.FullName, entry => new StreamReader(entry.Open()).ReadToEnd());
    }
}

public sealed class SetupErrorReportTests
{
    [Fact]
    public void A_setup_error_report_holds_its_bounded_redacted_entries()
    {
        using var folder = new TestFolder();
        IOException reset;
        try { throw new IOException("reset"); }
        catch (IOException thrown) { reset = thrown; }
        SetupAttemptReceipts.Write(folder["logs"], new SetupAttemptRecord("setup-install", false, SetupStage.Download, "Download:IOException",
            FailureReason: "racer@example.com could not download", Error: reset));
        folder.Write("data/Updates/setup-transaction.json", "{\"phase\":2}");
        var context = SetupReportContext.From(SetupStage.Download, new SetupAccessException("x", HttpStatusCode.Forbidden, "setup_download_denied"), "signed-in")
            with { ProductDataRoot = folder["data"], RecentLogLines = ["2026 [ERROR] [Download] failed for 10.0.0.7", "2026 [INFO] [Launch] started"] };

        var entries = Zips.Read(SetupErrorReportBuilder.Build("1.4.0-dev.3", "dev.3", folder["logs"], "install", context, " racer\none ", "The download stops at half."));
        Assert.Equal(["manifest.json", "system.json", "updates.json", "records.json", "runtime.json", "events.json"], entries.Keys);
        using var manifest = JsonDocument.Parse(entries["manifest.json"]);
        Assert.Equal(("1.4.0", "racer one"), (manifest.RootElement.GetProperty("productVersion").GetString(), manifest.RootElement.GetProperty("contactDiscord").GetString()));
        using var updates = JsonDocument.Parse(entries["updates.json"]);
        var attempt = updates.RootElement.GetProperty("attempts")[0];
        Assert.Equal(("Download", "[EMAIL] could not download"), (attempt.GetProperty("stage").GetString(), attempt.GetProperty("failureReason").GetString()));
        Assert.StartsWith("LorriNix.Tests.Installation.SetupErrorReportTests", attempt.GetProperty("stackFrames")[0].GetString());
        using var runtime = JsonDocument.Parse(entries["runtime.json"]);
        Assert.Equal("setup_download_denied", runtime.RootElement.GetProperty("setupException").GetProperty("code").GetString());
        Assert.Equal(2, runtime.RootElement.GetProperty("journals").GetProperty("setupTransaction").GetProperty("phase").GetInt32());
        Assert.Contains("[IP]", entries["events.json"]);
        Assert.Contains("\"severity\":\"error\"", entries["events.json"]);
        Assert.Contains("\"state\":\"Unsupported\"", entries["system.json"]);
    }

    [Fact]
    public void Report_identity_and_size_are_checked()
    {
        Assert.Throws<InvalidDataException>(() => SetupErrorReportBuilder.Build("1.4", "dev.3", Path.GetTempPath()));
        Assert.Throws<InvalidDataException>(() => SetupErrorReportBuilder.Build("1.4.0", "dev 3", Path.GetTempPath()));
        Assert.Equal("1.4.0", SetupErrorReportBuilder.NumericVersion("1.4.0+build.5"));
        Assert.Null(SetupErrorReportBuilder.NumericVersion("v1.4.0"));
        Assert.Throws<InvalidDataException>(() => SetupErrorReportBuilder.SaveInDocuments([]));
        Assert.Throws<InvalidDataException>(() => SetupErrorReportBuilder.SaveInDocuments(new byte[SetupErrorReportBuilder.MaximumBytes + 1]));
    }

    [Fact]
    public async Task A_report_is_sent_retrying_without_a_refused_grant()
    {
        var worker = new WorkerHandler();
        var id = Guid.NewGuid().ToString();
        worker.Routes["/api/setup/support-reports"] = request => request.Headers.Authorization is null
            ? WorkerHandler.Json(HttpStatusCode.Created, new { ok = true, id })
            : WorkerHandler.Json(HttpStatusCode.Unauthorized, new { error = "invalid_setup_grant" });
        using var client = new SetupErrorReportClient(WorkerHandler.BaseUri, worker);
        var sent = await client.SendAsync([1, 2, 3], new SetupReportCredentials("grant", WorkerHandler.InstallId));
        Assert.Equal((true, id), (sent.Succeeded, sent.ReportId));
        Assert.Equal(2, worker.Seen.Count);
        Assert.Equal(WorkerHandler.InstallId, worker.Seen[0].Request.Headers.GetValues(SetupErrorReportClient.InstallIdHeader).Single());
        Assert.Equal("Report sent. Reference: " + id, sent.Describe());
    }

    [Fact]
    public async Task Unsent_reports_say_why()
    {
        var worker = new WorkerHandler();
        using var client = new SetupErrorReportClient(WorkerHandler.BaseUri, worker);
        worker.Routes["/api/setup/support-reports"] = _ => new HttpResponseMessage(HttpStatusCode.NotFound);
        Assert.Equal("report_service_unavailable", (await client.SendAsync([1])).ErrorCode);
        Assert.Equal("invalid_report_size", (await client.SendAsync(new byte[1024 * 1024 + 1])).ErrorCode);
        worker.Routes["/api/setup/support-reports"] = _ => new HttpResponseMessage(HttpStatusCode.Found);
        Assert.Equal("untrusted_redirect", (await client.SendAsync([1])).ErrorCode);
        worker.Routes["/api/setup/support-reports"] = _ => WorkerHandler.Json(HttpStatusCode.TooManyRequests, new { error = "Rate Limited!" });
        var limited = await client.SendAsync([1]);
        Assert.Equal(("report_not_accepted", "Too many reports were sent from this PC. Try again later."), (limited.ErrorCode, limited.Describe()));
        worker.Routes["/api/setup/support-reports"] = _ => throw new HttpRequestException("offline");
        var offline = await client.SendAsync([1]);
        Assert.Equal("report_network_unavailable", offline.ErrorCode);
        Assert.StartsWith("LorriNix could not reach the report service.", offline.Describe());
        Assert.Equal("invalid_worker_url", (await new SetupErrorReportClient(new Uri("http://worker.test")).SendAsync([1])).ErrorCode);
    }

    [Fact]
    public void Failures_are_described_for_the_person_and_categorised_for_support()
    {
        var stalled = SetupFailureDescriber.Describe(SetupStage.Download, new SetupAccessException(null, "setup_download_stalled", new TimeoutException(), new SetupDownloadTransfer(0, 10, TimeSpan.FromSeconds(60))));
        Assert.Equal("Download:SetupAccessException:setup_download_stalled", stalled.Category);
        var verification = SetupFailureDescriber.Describe(SetupStage.Hashing, new InvalidDataException("hash of C:\\Users\\Racer\\x differs"));
        Assert.StartsWith("The setup package failed verification.", verification.Reason);
        Assert.DoesNotContain("Racer", verification.Reason);
        Assert.Contains("Move or rename the LorriNix folder", SetupFailureDescriber.Describe(SetupStage.Promotion,
            new InvalidDataException(SetupProductPromoter.UnrecognizedInstallFolder + " (1 item LorriNix does not use).")).NextAction);
        var held = HeldFileRetry.Mark(new IOException("in use"), "new");
        Assert.StartsWith("Security software may still be scanning", SetupFailureDescriber.Describe(SetupStage.Promotion, held).NextAction);
        Assert.Equal("Windows administrator approval was canceled.", SetupFailureDescriber.Describe(SetupStage.AdministratorStep, new Win32Exception(SetupFailureDescriber.ErrorCancelled)).Reason);
        Assert.Equal("Promotion:Win32Exception:5", SetupFailureDescriber.Category(SetupStage.Promotion, new Win32Exception(5)));
        Assert.Equal("NetworkConfiguration:exit-13", SetupFailureDescriber.DescribeAdministratorExit(13).Category);
        Assert.Equal("LorriNix's administrator setup stopped with code 99.", SetupFailureDescriber.DescribeAdministratorExit(99).Reason);

        var context = SetupReportContext.From(SetupStage.Promotion, new Win32Exception(5), administratorExitCode: 3);
        Assert.Equal((SetupStage.Promotion, "Win32Exception", 5, 3), (context.Stage, context.ExceptionType, context.NativeErrorCode, context.AdministratorExitCode));
        Assert.Equal("0x80004005", context.HResult);
        var withEnvironment = context.WithEnvironment(new ProductPaths(Path.GetTempPath(), Path.GetTempPath()), new SetupLog(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
        Assert.Equal("unsupported", withEnvironment.Antivirus!.Status);
    }
}

public sealed class SupportReportTests
{
    private sealed class Crashes : ICrashEvidenceCollector
    {
        public CrashEvidenceSnapshot Capture() => new("collected", "empty",
            [new CrashEvidenceItem("event_log", "2026-12-01T10:00:00Z", "LorriNix.Desktop.exe", "coreclr.dll", "0xc0000005", "Application Error at C:\\Users\\Racer\\x", 1000)]);
    }

    private static string Local(TestFolder folder)
    {
        var paths = new ProductPaths(folder["Programs"], folder["Data"]);
        folder.Write("Data/Logs/Hub/hub.log", "2026-12-01 [ERROR] Hub lost the pipe for racer@example.com\n2026-12-01 [INFO] started\n");
        folder.Write("Extra/one/app.log", "first app");
        folder.Write("Extra/two/app.log", "second app");
        folder.Write("Data/Updates/state.json", JsonSerializer.Serialize(new UpdateInstallationState(new("1.4.0", "sta.4.12", 5), null, 5, null), new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        new UpdateChannelEnrollmentStore(paths.UpdatesRoot).Save(UpdateChannel.Stable, "setup", DateTimeOffset.UnixEpoch);
        SetupAttemptReceipts.Write(paths.InstallationLogsRoot, new SetupAttemptRecord("setup-install", true, TargetVersion: "1.4.0"));
        GameInstallation[] games = [new("assetto-corsa", "Assetto Corsa", folder["AC"], null, "777", AdapterStatus.Installed) { Health = InstallationHealth.InstalledUpToDate }];
        return new SupportReportGenerator(new Crashes()).Generate(folder["out"], "1.4.0", games, [folder["Extra"]], paths.UpdatesRoot, productBuild: "sta.4.12", diagnosticPaths: paths);
    }

    [Fact]
    public void The_local_support_report_collects_state_logs_and_crashes()
    {
        using var folder = new TestFolder();
        var entries = Zips.Read(File.ReadAllBytes(Local(folder)));
        Assert.Contains("system.json", entries.Keys);
        Assert.Contains("crash-evidence.json", entries.Keys);
        Assert.Contains(entries.Keys, name => name.StartsWith("logs/Hub-hub.log"));
        Assert.Equal(2, entries.Count(entry => entry.Key.StartsWith("logs/Extra-app") && entry.Value.EndsWith(" app")));
        Assert.DoesNotContain("racer@example.com", string.Concat(entries.Values));
        using var updates = JsonDocument.Parse(entries["updates.json"]);
        Assert.Equal("1.4.0", updates.RootElement.GetProperty("currentProductVersion").GetString());
        Assert.Equal("setup", updates.RootElement.GetProperty("enrolledChannel").GetProperty("source").GetString());
        Assert.True(updates.RootElement.GetProperty("installation").GetProperty("journal").GetProperty("journalReadable").GetBoolean());
        Assert.DoesNotContain(@"Users\Racer", entries["crash-evidence.json"]);
    }

    [Fact]
    public void The_online_report_is_built_from_the_local_one_within_its_budget()
    {
        using var folder = new TestFolder();
        var local = Local(folder);
        var engine = new EngineSnapshotPayload(EngineType.LegacyPython, EngineDesiredState.Running, EngineActualState.Healthy, 42, null, 1000, null, true, 0, null, null, null,
            null, folder["Data/Logs/Engine"], "1.4.0", MobilePlatform: "iOS");
        var video = new VideoSnapshotPayload(VideoCaptureState.Stopped, null, null, false, null, null, null, 0, 0, 0, 0, 30, null, 0, null, false, false, 0, 0, null, null, "logs");
        var games = new GamesSnapshotPayload([], null, DateTimeOffset.UtcNow);
        var records = new RecordsSnapshotPayload(1, 15, 30, folder["Records"], RecordingLifecycleState.Idle, null, null, null, [], DateTimeOffset.UtcNow);
        var caseId = SupportCase.NewCaseId();

        var online = OnlineSupportReportBuilder.Build(local, engine, video, games, records, "racer", "The hub drops the phone.", new SupportCase(caseId));
        Assert.True(online.Length <= OnlineSupportReportBuilder.MaximumBytes);
        var entries = Zips.Read(online);
        Assert.Equal(["manifest.json", "system.json", "updates.json", "records.json", "runtime.json", "events.json"], entries.Keys);
        Assert.Contains(caseId, entries["manifest.json"]);
        Assert.Contains("Hub lost the pipe", entries["events.json"]);
        Assert.DoesNotContain("racer@example.com", entries["events.json"]);
        Assert.Matches("\"mobilePlatform\":\\s*\"ios\"", entries["manifest.json"]);
        Assert.Matches($"\"maximumInflatedBytes\":\\s*{OnlineSupportReportBuilder.MaximumInflatedBytes}", entries["manifest.json"]);
    }

    [Fact]
    public void Environment_projections_report_ports_devices_and_filtered_bridge_keys()
    {
        var snapshot = SupportEnvironmentSnapshot.NotCollected with
        {
            Status = "collected",
            ListenersStatus = "collected",
            Listeners = [new SupportPortListener("tcp", 9051, 77, "other.exe", "any")],
            ExcludedPorts = new SupportExcludedPorts("collected", [new SupportPortRange(9000, 9060)], []),
        };
        var system = JsonSerializer.SerializeToElement(SupportEnvironmentReport.System(snapshot, null));
        var liveView = system.GetProperty("network").GetProperty("owned_claims").EnumerateArray().Single(claim => claim.GetProperty("port").GetInt32() == 9051);
        Assert.True(liveView.GetProperty("conflicting_listener").GetBoolean());
        Assert.True(liveView.GetProperty("excluded").GetBoolean());
        Assert.Equal("9000-9060", system.GetProperty("network").GetProperty("excluded_tcp_ranges")[0].GetString());

        var devices = JsonSerializer.SerializeToElement(SupportEnvironmentReport.PairedDevices("""[{"platform":"ios","paired_at":"2026-01-01T00:00:00Z","name":"Racer's iPhone"},{"platform":"tv"}]"""));
        Assert.Equal(2, devices.GetProperty("count").GetInt32());
        Assert.DoesNotContain("Racer", devices.ToString());
        Assert.Equal("unknown", devices.GetProperty("devices")[1].GetProperty("platform").GetString());
        var bridge = SupportEnvironmentReport.FilterBridgeObject("""{"fps":30,"device_name":"Racer","client_ip":"10.0.0.2"}""", 10)!;
        Assert.Equal(["fps"], bridge.Keys);
        Assert.Null(SupportEnvironmentReport.FilterBridgeObject("[1]", 10));
    }

    [Fact]
    public void Installation_storage_is_measured_and_setup_receipts_read_back()
    {
        using var folder = new TestFolder();
        var paths = new ProductPaths(folder["Programs"], folder["Data"]);
        folder.Write("Programs/LorriNix/Manifests/product-manifest.json", ProductPackageFixture.Manifest());
        folder.Write("Data/Rollback/product-20261201-101010-abcdef01/Manifests/product-manifest.json", ProductPackageFixture.Manifest("1.3.0", "sta.3.1"));
        folder.Write("Data/Updates/state.json", JsonSerializer.Serialize(new UpdateInstallationState(new("1.4.0", "sta.4.12", 5),
            new UpdateRollbackState("1.3.0", "sta.3.1", 4, "product-20261201-101010-abcdef01"), 5, null), new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        var at = DateTimeOffset.Parse("2026-12-01T10:00:00Z");
        SetupAttemptReceipts.Write(paths.InstallationLogsRoot, new SetupAttemptRecord("setup-install", true, TargetVersion: "1.4.0", VersionBefore: "1.3.0"), at);

        var captured = JsonSerializer.SerializeToElement(ClientInstallationDiagnostics.Capture(paths, at));
        Assert.Equal("1.4.0", captured.GetProperty("Product").GetProperty("ProductVersion").GetString());
        Assert.Equal("1.3.0", captured.GetProperty("PreviousProduct").GetProperty("ProductVersion").GetString());
        Assert.Equal("updater-state", captured.GetProperty("RollbackReferenceSource").GetString());
        var attempt = captured.GetProperty("RecentSetupAttempts")[0];
        Assert.Equal(at, attempt.GetProperty("Timestamp").GetDateTimeOffset());
        Assert.Equal("1.3.0", attempt.GetProperty("VersionBefore").GetString());
    }
}
