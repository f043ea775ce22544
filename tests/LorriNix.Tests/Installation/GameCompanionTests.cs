using System.IO.Compression;
using System.Text.Json;
using LorriNix.Installation;

namespace LorriNix.Tests.Installation;

/// <summary>Game folders as Steam, BeamNG and the Microsoft Store lay them out, built under a test folder.</summary>
internal static class GameFolders
{
    public static string Steam(TestFolder folder, string library = "SteamLibrary")
    {
        folder.Write("Steam/steamapps/libraryfolders.vdf",
            $$"""
            "libraryfolders"
            {
                "0" { "path" "{{folder["Steam"].Replace("\\", "\\\\")}}" "apps" { "244210" "123" } }
                "1" { "path" "{{folder[library].Replace("\\", "\\\\")}}" }
            }
            """);
        Directory.CreateDirectory(folder[library + "/steamapps"]);
        return folder["Steam"];
    }

    public static string Assetto(TestFolder folder, string root)
    {
        folder.Write(root + "/acs.exe", "game");
        Directory.CreateDirectory(folder[root + "/content"]);
        Directory.CreateDirectory(folder[root + "/apps"]);
        return folder[root];
    }

    public static string BeamNg(TestFolder folder, string root)
    {
        folder.Write(root + "/BeamNG.drive.exe", "game");
        folder.Write(root + "/gameengine.zip", "zip");
        Directory.CreateDirectory(folder[root + "/Bin64"]);
        return folder[root];
    }

    public static void AppManifest(TestFolder folder, string library, string appId, string installDir, string build = "1234") =>
        folder.Write($"{library}/steamapps/appmanifest_{appId}.acf", $"\"AppState\"\n{{\n \"appid\" \"{appId}\"\n \"installdir\" \"{installDir}\"\n \"buildid\" \"{build}\"\n}}");
}

public sealed class GameDetectionTests
{
    [Fact]
    public void Steam_libraries_and_apps_are_found_in_both_vdf_forms()
    {
        using var folder = new TestFolder();
        var steam = GameFolders.Steam(folder);
        Assert.Equal([folder["Steam"], folder["SteamLibrary"]], SteamVdfParser.ReadLibraryPaths(steam));
        folder.Write("Old/steamapps/libraryfolders.vdf", $"\"LibraryFolders\"\n{{\n \"TimeNextStatsReport\" \"1\"\n \"1\" \"{folder["Lib2"]}\"\n}}");
        Assert.Equal([folder["Old"], folder["Lib2"]], SteamVdfParser.ReadLibraryPaths(folder["Old"]));
        folder.Write("Broken/steamapps/libraryfolders.vdf", "\"libraryfolders\" { \"0\" { \"path\" \"unterminated");
        Assert.Equal([folder["Broken"]], SteamVdfParser.ReadLibraryPaths(folder["Broken"]));

        GameFolders.AppManifest(folder, "SteamLibrary", CarXGame.SteamAppId, "CarX Drift Racing Online", "555");
        folder.Write("SteamLibrary/steamapps/common/CarX Drift Racing Online/Drift Racing Online.exe", "game");
        Assert.Equal(new SteamAppInstallation(folder["SteamLibrary/steamapps/common/CarX Drift Racing Online"], "555"),
            CarXGame.Find(SteamVdfParser.ReadLibraryPaths(steam)));
        GameFolders.AppManifest(folder, "SteamLibrary", CarXGame.SteamAppId, "..");
        Assert.Null(CarXGame.Find(SteamVdfParser.ReadLibraryPaths(steam)));
    }

    [Fact]
    public void Assetto_and_BeamNG_are_detected_with_the_BeamNG_user_folder()
    {
        using var folder = new TestFolder();
        var steam = GameFolders.Steam(folder);
        GameFolders.AppManifest(folder, "SteamLibrary", "244210", "assettocorsa", "777");
        GameFolders.Assetto(folder, "SteamLibrary/steamapps/common/assettocorsa");
        GameFolders.BeamNg(folder, "SteamLibrary/steamapps/common/BeamNG.drive");
        Directory.CreateDirectory(folder["Local/BeamNG/BeamNG.drive/0.31"]);
        Directory.CreateDirectory(folder["Local/BeamNG/BeamNG.drive/0.32"]);

        var games = new GameInstallationDetector().Detect(new GameDetectionOptions([steam], LocalAppData: folder["Local"]));
        var assetto = games.Single(game => game.GameId == GameIds.AssettoCorsa);
        var beamNg = games.Single(game => game.GameId == GameIds.BeamNgDrive);
        Assert.Equal((folder["SteamLibrary/steamapps/common/assettocorsa"], "777", AdapterStatus.NotInstalled), (assetto.InstallPath, assetto.DetectedVersion, assetto.AdapterStatus));
        Assert.Equal(folder["Local/BeamNG/BeamNG.drive/0.32"], beamNg.UserDataPath);

        folder.Write("Local/BeamNG/BeamNG.drive.ini", "userFolder = \"" + folder["Missing"] + "\"");
        Assert.Contains("unavailable user folder", new GameInstallationDetector().Detect(new GameDetectionOptions([steam], LocalAppData: folder["Local"]))[1].UserDataDiagnostic);
    }

    [Fact]
    public void Missing_games_explain_themselves_and_chosen_folders_are_used()
    {
        using var folder = new TestFolder();
        var steam = GameFolders.Steam(folder);
        GameFolders.AppManifest(folder, "SteamLibrary", "244210", "assettocorsa");
        Directory.CreateDirectory(folder["SteamLibrary/steamapps/common/assettocorsa"]);
        var options = new GameDetectionOptions([steam], LocalAppData: folder["Local"]);
        var missing = new GameInstallationDetector().Detect(options);
        Assert.False(missing[0].IsDetected);
        Assert.Contains("is incomplete", missing[0].DetectionDiagnostic);
        Assert.EndsWith("None lists Steam app 284160.", missing[1].DetectionDiagnostic);

        var chosen = GameFolders.Assetto(folder, "Games/AC");
        var store = new GamePathOverridesStore(folder["Data"]);
        store.Save(GameIds.AssettoCorsa, Path.Combine(chosen, "content"));
        store.Save(GameIds.BeamNgDrive, folder["Games"]);
        var overridden = new GameInstallationDetector().Detect(options with { GamePathOverrides = store.Load() });
        Assert.Equal(chosen, overridden[0].InstallPath);
        Assert.StartsWith($"The folder chosen in LorriNix ({folder["Games"]}) is not a valid game folder.", overridden[1].DetectionDiagnostic);
        File.WriteAllText(folder["Data/game-paths.v1.json"], "{broken");
        Assert.Empty(store.Load());
    }

    [Fact]
    public void Forza_editions_are_told_apart_by_their_folders()
    {
        using var folder = new TestFolder();
        var steam = GameFolders.Steam(folder);
        folder.Write("SteamLibrary/steamapps/common/ForzaHorizon6/forzahorizon6.exe", "game");
        folder.Write("XboxGames/Forza Horizon 6/Content/forzahorizon6.exe", "game");
        folder.Write("XboxGames/Forza Horizon 6/Content/MicrosoftGame.Config", "<Game><Identity Name=\"Microsoft.ForteBaseGame\" /></Game>");
        Assert.Equal(new ForzaSetupEditions(true, true), ForzaSetupDetector.Detect(new([steam], [folder["XboxGames"]], [])));

        File.WriteAllText(folder["XboxGames/Forza Horizon 6/Content/MicrosoftGame.Config"], "<Game><Identity Name=\"Someone.Else\" /></Game>");
        Assert.Equal(new ForzaSetupEditions(true, false), ForzaSetupDetector.Detect(new([steam], [folder["XboxGames"]], [])));
        Assert.Equal(new ForzaSetupEditions(false, false), ForzaSetupDetector.Detect(new([folder["Nowhere"]], [folder["SteamLibrary/steamapps/common"]], [])));
    }
}

public sealed class BeamNgModsTests
{
    [Fact]
    public void The_mods_state_is_read_from_the_game_settings_and_mod_database()
    {
        const string mods = """{"mods":{"lorrinix_beamng":{"active":true},"other":{}}}""";
        Assert.Equal(BeamNgModsState.OffAfterUpdate, BeamNgModsInspector.Evaluate("""{"disableModsAfterUpdate":true}""", mods, "0.32.1").State);
        Assert.Equal(BeamNgModsState.OffAtNextStart, BeamNgModsInspector.Evaluate("""{"lastVersion":"0.31.3.0"} // saved""", mods, "0.32.1.0").State);
        Assert.Equal(BeamNgModsState.On, BeamNgModsInspector.Evaluate("""{"lastVersion":"0.32.0","disableModsAfterUpdate":false,}""", mods, "0.32.1").State);
        Assert.Equal(BeamNgModsState.LorriNixModOff, BeamNgModsInspector.Evaluate("{}", """{"mods":{"LORRINIX_BEAMNG":{"active":false}}}""", null).State);
        Assert.Equal(BeamNgModsState.Unknown, BeamNgModsInspector.Evaluate("{\"lastVersion\":", mods, null).State);
        Assert.True(BeamNgModsInspector.Evaluate("""{"disableModsAfterUpdate":true}""", mods, null).KeepsLorriNixOff);
    }

    [Fact]
    public void The_watch_reads_the_game_files_and_follows_their_changes()
    {
        using var folder = new TestFolder();
        folder.Write("user/settings/settings.json", """{"lastVersion":"0.31.3"}""");
        folder.Write("user/mods/db.json", """{"mods":{"lorrinix_beamng":{"active":true}}}""");
        folder.Write("game/integrity.json", """{"version":"0.32.0.1","files":[]}""");
        var watch = new BeamNgModsWatch();
        Assert.Equal(BeamNgModsState.OffAtNextStart, watch.Inspect(folder["user"], folder["game"]).State);
        File.WriteAllText(folder["user/settings/settings.json"], """{"lastVersion":"0.32.0", "disableModsAfterUpdate": true }""");
        Assert.Equal(BeamNgModsState.OffAfterUpdate, watch.Inspect(folder["user"], folder["game"]).State);
        File.WriteAllText(folder["user/settings/settings.json"], """{"lastVersion":"0.32.0"}""");
        Assert.Equal(BeamNgModsState.On, watch.Inspect(folder["user"], folder["game"]).State);
        Assert.Equal(BeamNgModsState.Unknown, watch.Inspect("", null).State);
    }
}

public sealed class CarXCompanionTests : IDisposable
{
    private readonly TestFolder _folder = new();
    private string Product => _folder["Product"];
    private string Game => _folder["CarX"];
    private string Data => _folder["Data"];

    public CarXCompanionTests()
    {
        var loader = _folder["Product/Adapters/CarX/loader.zip"];
        Directory.CreateDirectory(Path.GetDirectoryName(loader)!);
        File.WriteAllBytes(loader, TestFolder.Zip(("BepInEx/core/BepInEx.dll", "bepinex 5.4.23"), ("winhttp.dll", "doorstop"), ("doorstop_config.ini", "target_assembly=BepInEx/core/BepInEx.Preloader.dll")));
        _folder.Write("Product/Adapters/CarX/LorriNix.CarX.Companion.dll", "companion");
        _folder.Write("Product/Adapters/CarX/relay.lua", "relay");
        _folder.Write("Product/Adapters/CarX/companion-manifest.json", JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["schema"] = CarXCompanionBundle.Schema, ["gameId"] = "carx-drift-racing-online", ["productVersion"] = "1.4.0", ["relay"] = "relay.lua",
            ["companion"] = new { version = "2.1.0", file = "LorriNix.CarX.Companion.dll", sha256 = ProductPackageFixture.Sha256("companion") },
            ["loader"] = new { version = "5.4.23", file = "loader.zip", sha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(loader))) },
        }));
        _folder.Write("CarX/Drift Racing Online.exe", "game");
        _folder.Write("CarX/" + CarXCompanionInstaller.ModdableMarkerRelative, "assembly");
    }

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void The_companion_is_installed_with_a_receipt_and_removed_restoring_what_it_replaced()
    {
        var bundle = CarXCompanionBundle.TryLoad(Product)!;
        Assert.Equal(("2.1.0", "5.4.23"), (bundle.CompanionVersion, bundle.LoaderVersion));
        var installer = new CarXCompanionInstaller(bundle, Data, () => false);
        _folder.Write("CarX/doorstop_config.ini", "mine");
        Assert.Equal(CarXCompanionState.NotInstalled, installer.Inspect(Game).State);

        var installed = installer.Install(Game);
        Assert.True(installed.Succeeded, installed.Message);
        Assert.Equal((CarXCompanionState.Installed, true), (installer.Inspect(Game).State, installer.Inspect(Game).InstalledByLorriNix));
        Assert.True(File.Exists(Path.Combine(Game, CarXCompanionInstaller.PluginRelative)));
        Assert.True(File.Exists(installer.ReceiptPath));
        Assert.Equal("The LorriNix CarX companion is already installed.", installer.Install(Game).Message);

        var removed = installer.Uninstall(Game);
        Assert.True(removed.Succeeded, removed.Message);
        Assert.Equal("mine", File.ReadAllText(Path.Combine(Game, "doorstop_config.ini")));
        Assert.False(File.Exists(Path.Combine(Game, CarXCompanionInstaller.PluginRelative)));
        Assert.False(Directory.Exists(Path.Combine(Game, "BepInEx")));
        Assert.False(installer.Uninstall(Game).Succeeded);
    }

    [Fact]
    public void The_companion_needs_the_moddable_branch_a_closed_game_and_no_foreign_loader()
    {
        var bundle = CarXCompanionBundle.TryLoad(Product)!;
        Assert.False(new CarXCompanionInstaller(bundle, Data, () => true).Install(Game).Succeeded);
        Assert.Equal(CarXCompanionState.GameNotDetected, new CarXCompanionInstaller(bundle, Data).Inspect(_folder["Nowhere"]).State);

        _folder.Write("CarX/BepInEx/core/BepInEx.Unity.IL2CPP.dll", "v6");
        var installer = new CarXCompanionInstaller(bundle, Data, () => false);
        Assert.Equal((CarXCompanionState.LoaderConflict, CarXLoaderKind.BepInEx6), (installer.Inspect(Game).State, installer.Inspect(Game).Loader));
        Assert.StartsWith("BepInEx 6 is installed in CarX.", installer.Install(Game).Message);

        File.Delete(Path.Combine(Game, CarXCompanionInstaller.ModdableMarkerRelative));
        Assert.Equal(CarXCompanionState.ModdableBranchRequired, installer.Inspect(Game).State);
        File.WriteAllText(_folder["Product/Adapters/CarX/companion-manifest.json"], "{}");
        Assert.Null(CarXCompanionBundle.TryLoad(Product));
    }

    [Fact]
    public void Setup_synchronizes_the_companion_and_never_blocks_on_it()
    {
        var first = SetupCarXCompanion.Synchronize(Product, Data, Game, () => false);
        Assert.Equal((true, true, true, false), (first.Detected, first.Changed, first.Succeeded, first.Skipped));
        Assert.Equal("The companion is already current.", SetupCarXCompanion.Synchronize(Product, Data, Game, () => false).Message);
        Assert.False(SetupCarXCompanion.Synchronize(Product, Data, null).Detected);

        new CarXCompanionInstaller(CarXCompanionBundle.TryLoad(Product)!, Data, () => false).Uninstall(Game);
        var running = SetupCarXCompanion.Synchronize(Product, Data, Game, () => true);
        Assert.True(running.Skipped);
        Assert.StartsWith("CarX is running.", running.Message);
        Assert.True(SetupCarXCompanion.Synchronize(_folder["Empty"], Data, Game, () => false).Skipped);
    }
}

public sealed class CompanionPlanTests
{
    private static readonly SetupPackageInventory Package = new(true, true, false, true);

    [Fact]
    public void The_scan_guides_the_install_and_names_each_card()
    {
        using var folder = new TestFolder();
        var steam = GameFolders.Steam(folder);
        GameFolders.Assetto(folder, "SteamLibrary/steamapps/common/assettocorsa");
        GameFolders.BeamNg(folder, "SteamLibrary/steamapps/common/BeamNG.drive");
        GameFolders.AppManifest(folder, "SteamLibrary", CarXGame.SteamAppId, "CarX");
        folder.Write("SteamLibrary/steamapps/common/CarX/Drift Racing Online.exe", "game");

        var scan = SetupCompanionPlan.Scan(new GameDetectionOptions([steam], LocalAppData: folder["Local"]), new ForzaSetupDetectionOptions([steam], [], []), includeCarX: true);
        Assert.Equal((true, true, true, false), (scan.Completed, scan.Assetto, scan.BeamNg, scan.BeamNgTargetReady));
        Assert.Equal(new SetupCarXScan(folder["SteamLibrary/steamapps/common/CarX"], false), scan.CarX);
        Assert.Null(SetupCompanionPlan.BlockingIssue(Package, scan));
        Assert.Equal("Assetto Corsa is installed, but its companion is absent from this package.", SetupCompanionPlan.BlockingIssue(Package with { Assetto = false }, scan));
        Assert.Equal("Game scan unavailable. Scan again before installing.", SetupCompanionPlan.BlockingIssue(Package, SetupGameScanResult.Unavailable));
        var guidance = SetupCompanionPlan.InstallGuidance(scan);
        Assert.Contains("add the BeamNG companion later in Hub", guidance);
        Assert.Contains("moddable branch", guidance);
        Assert.Equal("Game detected — BeamNG companion will be skipped", SetupCompanionPlan.CardStatus("beamng-drive", Package, scan));
        Assert.Equal("Game detected — select the moddable branch in Steam", SetupCompanionPlan.CardStatus("carx-drift-racing-online", Package, scan));
        Assert.Contains("CarX Drift Racing Online found, public branch", SetupCompanionPlan.DescribeScan(scan));
    }

    [Fact]
    public void Inventory_and_results_are_checked_and_described()
    {
        var manifest = new ProductManifest(1, "1.4.0", "b", "lorrinix-v1", "win-x64", "Windows 10 19041",
            [new("assetto-adapter", "1", false, "", []), new("beamng-adapter", "1", false, "", [])]);
        SetupCompanionPlan.ValidateInventory(manifest, Package with { CarX = false });
        Assert.Throws<InvalidDataException>(() => SetupCompanionPlan.ValidateInventory(manifest, Package with { CarX = false, Forza = true }));
        Assert.Throws<InvalidDataException>(() => SetupCompanionPlan.ValidateInventory(manifest, Package));

        CompanionSynchronizationResult[] results =
        [
            new("assetto-corsa", true, true, true, "Installed."),
            new("beamng-drive", true, false, false, "The user folder is locked."),
            new("carx-drift-racing-online", true, false, false, "CarX is running.", Skipped: true),
        ];
        Assert.Equal("Companion BeamNG.drive: failed. The user folder is locked.", SetupCompanionPlan.DescribeResult(results[1]));
        Assert.Equal("BeamNG.drive companion not installed: The user folder is locked. LorriNix is installed; the game card in Hub finishes the companion. CarX Drift Racing Online companion skipped: CarX is running.",
            SetupCompanionPlan.CompletionGuidance(results));
        Assert.Equal("Detected game companions are ready.", SetupCompanionPlan.CompletionGuidance([results[0]]));
    }
}

public sealed class GameAdapterServiceTests : IDisposable
{
    private sealed class Games(bool running) : IProcessProbe
    {
        public bool IsAnyRunning(IEnumerable<string> processNames) => running;
    }

    private sealed class FailingCopies(string failOn) : PhysicalInstallationFileSystem
    {
        public override void CopyFile(string source, string destination, bool overwrite)
        {
            if (destination.EndsWith(failOn, StringComparison.Ordinal)) throw new IOException("disk full");
            base.CopyFile(source, destination, overwrite);
        }
    }

    private readonly TestFolder _folder = new();
    private readonly AdapterPackage _package;
    private string PackageRoot => _folder["Product/Adapters/Assetto"];
    private string GameRoot => _folder["AC"];
    private string Backups => _folder["Data/Backups"];
    private string Target => Path.Combine(GameRoot, "apps", "lua", "rcarkit");

    public GameAdapterServiceTests()
    {
        _folder.Write("Product/Adapters/Assetto/files/rcarkit.lua", "main v2");
        _folder.Write("Product/Adapters/Assetto/files/rcarkit.ini", "config");
        _package = new AdapterPackage(1, "assetto-corsa", "2.0.0", "apps/lua/rcarkit",
            [new("files/rcarkit.lua", "rcarkit.lua", ProductPackageFixture.Sha256("main v2")), new("files/rcarkit.ini", "rcarkit.ini", ProductPackageFixture.Sha256("config"))])
        { KnownLegacyFiles = ["old.lua"] };
        _folder.Write("Product/Adapters/Assetto/adapter-manifest.json", JsonSerializer.Serialize(_package, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        GameFolders.Assetto(_folder, "AC");
    }

    public void Dispose() => _folder.Dispose();

    [Fact]
    public async Task A_companion_is_installed_inspected_repaired_and_removed()
    {
        var service = new GameAdapterService(processes: new Games(false));
        _folder.Write("AC/apps/lua/rcarkit/old.lua", "legacy");
        Assert.Equal(InstallationHealth.LegacyInstallation, service.Inspect(_package, PackageRoot, GameRoot));
        var progress = new List<AdapterOperationProgress>();
        var installed = await service.InstallAsync(_package, PackageRoot, GameRoot, Backups, ["acs"], new SyncProgress<AdapterOperationProgress>(progress.Add));
        Assert.True(installed.Succeeded, installed.TechnicalDetail);
        Assert.Equal(AdapterOperationStage.Done, progress[^1].Stage);
        Assert.Equal(new AdapterInspection(InstallationHealth.InstalledUpToDate, "2.0.0"), service.InspectDetailed(_package, PackageRoot, GameRoot));
        Assert.False(File.Exists(Path.Combine(Target, "old.lua")));
        Assert.True(File.Exists(Path.Combine(installed.BackupPath!, "files", "old.lua")));
        Assert.Single(Directory.GetFiles(_folder["Data/logs/installation"]));
        Assert.Equal(CompanionStrings.ExistingInstallationRequiresRepair, (await service.InstallAsync(_package, PackageRoot, GameRoot, Backups, [])).Message);

        File.WriteAllText(Path.Combine(Target, "rcarkit.lua"), "edited");
        Assert.Equal(InstallationHealth.CorruptedFiles, service.Inspect(_package, PackageRoot, GameRoot));
        Assert.True((await service.RepairAsync(_package, PackageRoot, GameRoot, Backups, [])).Succeeded);
        Assert.Equal("main v2", File.ReadAllText(Path.Combine(Target, "rcarkit.lua")));
        _folder.Write("Product/Adapters/Assetto3/files/rcarkit.lua", "main v3");
        _folder.Write("Product/Adapters/Assetto3/files/rcarkit.ini", "config");
        var update = _package with { AdapterVersion = "3.0.0", Files = [new("files/rcarkit.lua", "rcarkit.lua", ProductPackageFixture.Sha256("main v3")), _package.Files[1]] };
        var updated = await service.RepairAsync(update, _folder["Product/Adapters/Assetto3"], GameRoot, Backups, []);
        Assert.True(updated.Succeeded, updated.TechnicalDetail);
        service.RestoreInstalledUpdate(update, GameRoot, Backups, updated.BackupPath!);
        Assert.Equal(new AdapterInspection(InstallationHealth.InstalledUpToDate, "2.0.0"), service.InspectDetailed(_package, PackageRoot, GameRoot));
        File.Delete(Path.Combine(Target, "rcarkit.ini"));
        Assert.Equal(InstallationHealth.MissingFiles, service.Inspect(_package, PackageRoot, GameRoot));

        var removed = await service.UninstallInstalledAsync(_package, GameRoot, Backups, []);
        Assert.True(removed.Succeeded, removed.TechnicalDetail);
        Assert.Empty(Directory.EnumerateFiles(Target));
        service.RestoreInstalledUpdate(_package, GameRoot, Backups, removed.BackupPath!);
        Assert.Equal("main v2", File.ReadAllText(Path.Combine(Target, "rcarkit.lua")));
    }

    [Fact]
    public async Task A_failed_install_puts_the_game_files_back()
    {
        _folder.Write("AC/apps/lua/rcarkit/rcarkit.lua", "players own");
        var failing = new GameAdapterService(new FailingCopies(Path.Combine("rcarkit", "rcarkit.ini")), new Games(false));
        var result = await failing.InstallAsync(_package, PackageRoot, GameRoot, Backups, []);
        Assert.Equal((false, CompanionStrings.CompanionChangesRolledBack), (result.Succeeded, result.Message));
        Assert.Equal("players own", File.ReadAllText(Path.Combine(Target, "rcarkit.lua")));
        Assert.False(File.Exists(Path.Combine(Target, "rcarkit.ini")));

        Assert.Equal(CompanionStrings.GameMustBeClosed, (await new GameAdapterService(processes: new Games(true)).InstallAsync(_package, PackageRoot, GameRoot, Backups, ["acs"])).Message);
        File.WriteAllText(Path.Combine(PackageRoot, "files", "rcarkit.ini"), "tampered");
        Assert.Equal(CompanionStrings.CompanionPackageInvalid, (await new GameAdapterService(processes: new Games(false)).InstallAsync(_package, PackageRoot, GameRoot, Backups, [])).Message);
        Assert.Equal(InstallationHealth.Error, new GameAdapterService(processes: new Games(false)).Inspect(_package, PackageRoot, GameRoot));
    }

    [Fact]
    public async Task Uninstall_removes_the_companions_of_detected_games()
    {
        var paths = new ProductPaths(_folder["Programs"], _folder["Data"]);
        await new GameAdapterService(processes: new Games(false)).InstallAsync(_package, PackageRoot, GameRoot, Backups, []);
        new GamePathOverridesStore(paths.DataRoot).Save(GameIds.AssettoCorsa, GameRoot);

        var results = await new InstalledGameCompanionUninstaller(adapters: new GameAdapterService(processes: new Games(false)))
            .UninstallAsync(_folder["Product"], paths);
        Assert.True(Assert.Single(results).Succeeded);
        Assert.Empty(Directory.EnumerateFiles(Target));
        Assert.True(Directory.Exists(Path.Combine(Backups, "assetto-corsa")));
    }
}
