/*
 * Drives SetupInstallRun end to end inside a temporary folder. The constructor sets up product
 * paths, a package that adds an optional Assetto Corsa adapter component, and a detected Assetto
 * Corsa game folder. Run wires one run to in-memory accounts, fixed Windows and running-game
 * checks, and an optional lease, release client and administrator step. The tests cover a
 * signed-in download, a rollback after promotion, the upgrade receipt, refusals before install and
 * the administrator step's exit codes.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using LorriNix.Installation;

namespace LorriNix.Tests.Installation;

public sealed class SetupInstallRunTests : IDisposable
{
    /// <summary>
    /// Keeps the account cache in memory: Saved holds the last cache saved, so a test can read what
    /// the run stored, and DeleteAsync sets it to null.
    /// </summary>
    private sealed class Accounts : IAccountCacheStore
    {
        public AccountCache? Saved { get; private set; }
        public Task<AccountCache?> LoadAsync(CancellationToken cancellationToken) => Task.FromResult(Saved);
        public Task SaveAsync(AccountCache cache, CancellationToken cancellationToken) { Saved = cache; return Task.CompletedTask; }
        public Task DeleteAsync(CancellationToken cancellationToken) { Saved = null; return Task.CompletedTask; }
    }

    /// <summary>Holds the download progress a run posts, as a busy thread pool may deliver it late; runs everything else.</summary>
    private sealed class LateDownloadReports : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state)
        {
            // Callbacks whose target is a download-progress reporter are dropped and never run.
            // Every other post goes to the base context, which queues it to the thread pool.
            if (callback.Target is not IProgress<SetupDownloadProgress>) base.Post(callback, state);
        }
    }

    /// <summary>
    /// The companion's text, "companion", is also hashed into the adapter manifest in the
    /// constructor, so both must change together.
    /// </summary>
    private static readonly (string Path, string Text)[] Companion = [("Adapters/Assetto/files/rcarkit.lua", "companion")];
    private readonly TestFolder _folder = new();
    private readonly ProductPaths _paths;
    private readonly byte[] _package;

    public SetupInstallRunTests()
    {
        _paths = new ProductPaths(_folder["Programs"], _folder["Data"]);
        // Web defaults give camelCase names. The single entry maps files/rcarkit.lua to
        // rcarkit.lua under apps/lua/rcarkit, where the first test expects the companion.
        _package = Package(JsonSerializer.Serialize(new AdapterPackage(1, "assetto-corsa", "2.0.0", "apps/lua/rcarkit",
            [new("files/rcarkit.lua", "rcarkit.lua", ProductPackageFixture.Sha256("companion"))]), new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        // The detected game folder lets the companion step find Assetto Corsa. The tests for
        // running games and for a missing companion depend on it.
        GameFolders.Assetto(_folder, "SteamLibrary/steamapps/common/assettocorsa");
    }

    /// <summary>The product package with the Assetto Corsa companion and its adapter manifest.</summary>
    private static byte[] Package(string adapterManifest)
    {
        (string Path, string Text)[] files = [.. ProductPackageFixture.Files, .. Companion, ("Adapters/Assetto/adapter-manifest.json", adapterManifest)];
        // Starts from a manifest that lists only the three product files, then round-trips its
        // components through JSON into a list of objects so a second component can be appended.
        var manifest = JsonSerializer.Deserialize<Dictionary<string, object>>(ProductPackageFixture.Manifest(files: ProductPackageFixture.Files))!;
        var components = JsonSerializer.Deserialize<List<object>>(JsonSerializer.Serialize(manifest["components"]))!;
        // With three product files, one companion and one adapter manifest, Skip(3) leaves the
        // last two entries, which form the optional component tied to assetto-corsa.
        components.Add(new { id = "assetto-adapter", version = "2.0.0", optional = true, gameDependency = "assetto-corsa",
            files = files.Skip(ProductPackageFixture.Files.Length).Select(file => new { source = file.Path, destination = file.Path, sha256 = ProductPackageFixture.Sha256(file.Text) }) });
        manifest["components"] = components;
        return TestFolder.Zip([.. files, ("Manifests/product-manifest.json", JsonSerializer.Serialize(manifest))]);
    }

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// With the defaults, the Windows check returns null and no games are running; the succeeding
    /// tests show that these pass.
    /// </summary>
    private SetupInstallRun Run(SetupInstallSource source, Accounts? accounts = null, SetupGrantLease? lease = null, SetupReleaseClient? releases = null,
        Func<CancellationToken, Task<int>>? administrator = null, string? windows = null, string[]? running = null,
        Func<CancellationToken, Task<SetupGrantLease>>? renew = null) => new(_paths, source)
    {
        GameOptions = new GameDetectionOptions([GameFolders.Steam(_folder)], LocalAppData: _folder["Local"]),
        ForzaOptions = new ForzaSetupDetectionOptions([], [], []),
        CheckWindows = () => windows,
        RunningGames = () => running ?? [],
        AccountStore = accounts ?? new Accounts(),
        Log = new SetupLog(_paths.InstallationLogsRoot),
        DownloadDirectory = _folder["download"],
        InstallId = WorkerHandler.InstallId,
        Lease = lease,
        RenewLease = renew,
        Releases = releases,
        AdministratorStep = administrator,
    };

    [Fact]
    public async Task A_signed_in_release_is_downloaded_installed_with_its_companion_and_recorded()
    {
        // The package hash is lowercase hex. The same value goes into the release metadata, the
        // signed manifest and the worker's package entry, so every check compares the same bytes.
        using var keys = new UpdateManifestFixture();
        var sha = Convert.ToHexStringLower(SHA256.HashData(_package));
        var release = new SetupPrivateReleaseMetadata(1, "stable", "1.4.0", "sta.4.12", _package.Length, sha, false);
        var manifest = JsonSerializer.SerializeToUtf8Bytes(keys.Sign(UpdateManifestFixture.Manifest(size: _package.Length, sha256: sha)), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        var worker = new WorkerHandler();
        // The current-release route points to the manifest and package routes below and gives the
        // size and hash of exactly the bytes they serve.
        worker.Routes["/api/setup/releases/current"] = _ => WorkerHandler.Json(HttpStatusCode.OK, new
        {
            ok = true, schema_version = 1, status = "available", product_id = "lorrinix-desktop", platform = "windows", architecture = "win-x64",
            channel = "stable", version = "1.4.0", build_version = "sta.4.12", release_sequence = 5, key_id = UpdateManifestFixture.KeyId,
            manifest = new { endpoint = "/api/setup/releases/manifest", size = manifest.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(manifest)) },
            package = new { endpoint = "/api/setup/releases/package", size = _package.Length, sha256 = sha },
            download_ticket = "ticket", download_ticket_expires_in = 60
        });
        worker.Routes["/api/setup/releases/manifest"] = _ => WorkerHandler.Bytes(manifest);
        worker.Routes["/api/setup/releases/package"] = _ => WorkerHandler.Bytes(_package);
        // A JSON round trip turns the worker's session object into SetupDesktopSession.
        var session = JsonSerializer.Deserialize<SetupDesktopSession>(JsonSerializer.Serialize(WorkerHandler.Session(WorkerHandler.InstallId)))!;
        var accounts = new Accounts();
        var administrator = 0;
        var reports = new List<SetupInstallProgress>();
        using var releases = new SetupReleaseClient(WorkerHandler.BaseUri, keys, worker);
        // The renewed lease carries refresh-3. The test later expects that token in the saved
        // accounts, so the run must store the renewed session rather than the original one.
        var renewed = new SetupGrantLease(WorkerHandler.ParsedGrant(), session with { RefreshToken = "refresh-3" }, DateTimeOffset.UtcNow);
        var run = Run(new SetupInstallSource(release, null, new SetupPackageInventory(true, false, false)), accounts,
            new SetupGrantLease(WorkerHandler.ParsedGrant(), session, DateTimeOffset.UtcNow), releases, _ => { administrator++; return Task.FromResult(0); },
            renew: _ => Task.FromResult(renewed));

        var context = SynchronizationContext.Current;
        // The dropping context is installed only while RunAsync runs up to its first yield, so
        // progress objects and continuations created there capture it. The finally block restores
        // the previous context, so the test's own await does not use it.
        SynchronizationContext.SetSynchronizationContext(new LateDownloadReports());
        Task<SetupInstallOutcome> running;
        try { running = run.RunAsync(new SyncProgress<SetupInstallProgress>(reports.Add)); }
        finally { SynchronizationContext.SetSynchronizationContext(context); }
        var outcome = await running;
        var stages = reports.Select(report => report.Stage).ToList();

        Assert.True(outcome.Succeeded, outcome.Failure?.Reason);
        Assert.Equal(("1.4.0 sta 4.12", "Detected game companions are ready."), (outcome.Version, outcome.Guidance));
        Assert.Equal("hub", File.ReadAllText(Path.Combine(_paths.InstallRoot, "Desktop", "LorriNix.Desktop.exe")));
        Assert.Equal("companion", File.ReadAllText(_folder["SteamLibrary/steamapps/common/assettocorsa/apps/lua/rcarkit/rcarkit.lua"]));
        Assert.Equal([("assetto-corsa", true), ("beamng-drive", false)], outcome.Companions.Select(result => (result.GameId, result.Changed)));
        Assert.Equal(new UpdateVersionIdentity("1.4.0", "sta.4.12", 5), (await new JsonUpdateStateStore(_paths).LoadAsync())!.Installed);
        Assert.Equal((1, "refresh-3"), (administrator, accounts.Saved!.RefreshToken));
        // Download must reach 50 percent before extraction starts, even though progress posted to
        // the download reporter is dropped.
        Assert.Contains(reports.TakeWhile(report => report.Stage != SetupStage.Extraction), report => (report.Stage, report.Percent) == (SetupStage.Download, 50));
        // Distinct keeps the order in which stages first appear, so this also checks the order of
        // the stages.
        Assert.Equal([SetupStage.Preparation, SetupStage.Download, SetupStage.Extraction, SetupStage.Verification, SetupStage.Promotion,
            SetupStage.Companions, SetupStage.StateFiles, SetupStage.AdministratorStep, SetupStage.HubSessionHandoff, SetupStage.Report], stages.Distinct());
        Assert.Empty(Directory.EnumerateFiles(_folder["download"]));
        Assert.False(SetupProductPromoter.HasPendingTransaction(_paths));
    }

    [Fact]
    public async Task A_failure_after_promotion_restores_the_previous_version()
    {
        // Sets up an installed 1.3.0 whose hub text is "old hub", to show whether the run put it
        // back.
        _folder.Write("Programs/LorriNix/Manifests/product-manifest.json", ProductPackageFixture.Manifest("1.3.0", "sta.3.1"));
        _folder.Write("Programs/LorriNix/Desktop/LorriNix.Desktop.exe", "old hub");
        // The adapter manifest is cut short and is not valid JSON. The product files still
        // promote, and the run then fails at the companion stage.
        var broken = Package("{\"schemaVersion\":1,");
        // With no release metadata, the run reads the package from the stream factory instead of
        // downloading it.
        var outcome = await Run(new SetupInstallSource(null, () => new MemoryStream(broken), new SetupPackageInventory(true, false, false))).RunAsync();

        Assert.False(outcome.Succeeded);
        Assert.Equal(SetupStage.Companions, outcome.Stage);
        Assert.Equal("old hub", File.ReadAllText(Path.Combine(_paths.InstallRoot, "Desktop", "LorriNix.Desktop.exe")));
        Assert.False(SetupProductPromoter.HasPendingTransaction(_paths));
        Assert.Contains(Directory.GetFiles(_paths.InstallationLogsRoot, "setup-*.json"), receipt => File.ReadAllText(receipt).Contains("\"succeeded\":false"));
    }

    [Fact]
    public async Task An_upgrade_records_the_version_it_replaced()
    {
        _folder.Write("Programs/LorriNix/Manifests/product-manifest.json", ProductPackageFixture.Manifest("1.3.0", "sta.3.1"));
        _folder.Write("Programs/LorriNix/Desktop/LorriNix.Desktop.exe", "old hub");
        // The saved state names 1.3.0, and the receipt's versionBefore is expected to show it.
        await new JsonUpdateStateStore(_paths).SaveAsync(new UpdateInstallationState(new("1.3.0", "sta.3.1", 4), null, 4, null));
        var outcome = await Run(new SetupInstallSource(null, () => new MemoryStream(_package), new SetupPackageInventory(true, false, false))).RunAsync();

        Assert.True(outcome.Succeeded, outcome.Failure?.Reason);
        using var receipt = JsonDocument.Parse(File.ReadAllText(Directory.GetFiles(_paths.InstallationLogsRoot, "setup-*.json").Single()));
        Assert.Equal(("1.3.0", "1.4.0"), (receipt.RootElement.GetProperty("versionBefore").GetString(), receipt.RootElement.GetProperty("versionAfter").GetString()));
    }

    [Fact]
    public async Task Setup_stops_before_changing_anything_when_windows_games_or_companions_are_not_ready()
    {
        var embedded = new SetupInstallSource(null, () => new MemoryStream(_package), new SetupPackageInventory(true, false, false));
        // The Windows check's text becomes the failure reason, and the non-null "x" still gives
        // the category Preparation:UnsupportedWindows.
        Assert.Equal(("LorriNix needs Windows 10.", "Preparation:UnsupportedWindows"),
            ((await Run(embedded, windows: "LorriNix needs Windows 10.").RunAsync()).Failure!.Reason, (await Run(embedded, windows: "x").RunAsync()).Failure!.Category));
        // The running name "acs" is treated as Assetto Corsa being open.
        Assert.Equal("Close Assetto Corsa before installing LorriNix.", (await Run(embedded, running: ["acs"]).RunAsync()).Failure!.Reason);
        // With the inventory's first flag false, the detected game has no companion in the
        // package, so setup refuses.
        Assert.StartsWith("Assetto Corsa is installed, but its companion is absent",
            (await Run(embedded with { Inventory = new SetupPackageInventory(false, false, false) }).RunAsync()).Failure!.Reason);
        // None of the three refusals above creates the install root.
        Assert.False(Directory.Exists(_paths.InstallRoot));

        // The administrator step runs after promotion. Its exit code 13 appears in the category
        // and in AdministratorExitCode, while the installed hub stays in place.
        var administrator = await Run(embedded, administrator: _ => Task.FromResult(13)).RunAsync();
        Assert.Equal(("NetworkConfiguration:exit-13", 13), (administrator.Failure!.Category, administrator.AdministratorExitCode));
        Assert.True(File.Exists(Path.Combine(_paths.InstallRoot, "Desktop", "LorriNix.Desktop.exe")));
        // A second run over the same install reports the companion as unchanged.
        Assert.Equal("The companion is already current.", (await Run(embedded).RunAsync()).Companions[0].Message);
    }

    [Fact]
    public void The_administrator_step_reports_which_Windows_setting_failed()
    {
        // Puts a minimal manifest at the install root so only the policy check can fail there.
        _folder.Write("Programs/LorriNix/Manifests/product-manifest.json", "{}");
        // A folder with no product manifest gives 11.
        Assert.Equal(11, SetupInstallRun.ConfigureWindowsNetwork(_folder["elsewhere"]));
        var log = new SetupLog(_paths.InstallationLogsRoot);
        // The root with a manifest, combined with a policy that reports a platform other than
        // Windows, gives 12, and the code is written to the setup log.
        Assert.Equal(12, SetupInstallRun.ConfigureWindowsNetwork(_paths.InstallRoot, new WindowsMulticastPolicy(isWindows: () => false), log: log));
        Assert.Contains("stopped with code 12", log.ReadRecentLines(1)[0]);
    }
}
