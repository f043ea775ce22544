namespace LorriNix.Installation;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

/// <summary>What Setup installs: the release it downloads after sign-in, or the package embedded in Setup.</summary>
public sealed record SetupInstallSource(
    SetupPrivateReleaseMetadata? Release,
    Func<Stream>? OpenEmbeddedPackage,
    SetupPackageInventory Inventory);

public sealed record SetupInstallProgress(SetupStage Stage, string Status, int? Percent = null, string? Detail = null);

public sealed record SetupInstallOutcome(
    bool Succeeded,
    SetupStage Stage,
    string? Version,
    IReadOnlyList<CompanionSynchronizationResult> Companions,
    string Guidance,
    SetupFailureDescription? Failure = null,
    Exception? Error = null,
    int? AdministratorExitCode = null);

/// <summary>
/// One install of LorriNix Hub, in the order of <see cref="SetupStage"/>: checks, recovery of an interrupted
/// Setup, download, extraction and verification, promotion, companions, state files, the administrator step,
/// the Hub session hand-off and the attempt receipt. A failure after promotion restores the previous version.
/// </summary>
public sealed class SetupInstallRun(ProductPaths paths, SetupInstallSource source)
{
    private static readonly JsonSerializerOptions AdapterJson = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
    };

    public string? InstallId { get; init; }
    /// <summary>The grant from sign-in; a release download renews it through <see cref="RenewLease"/>.</summary>
    public SetupGrantLease? Lease { get; set; }
    public Func<CancellationToken, Task<SetupGrantLease>>? RenewLease { get; init; }
    public SetupReleaseClient? Releases { get; init; }
    public SetupDownloadRetry DownloadRetry { get; init; } = new();
    public string DownloadDirectory { get; init; } = Path.Combine(Path.GetTempPath(), "LorriNixSetup", "package");
    public SetupProductPromoter Promoter { get; init; } = new();
    public IProductUpdateFinalizer Finalizer { get; init; } = new NullProductUpdateFinalizer();
    public GameAdapterService Adapters { get; init; } = new();
    public GameDetectionOptions? GameOptions { get; init; }
    public ForzaSetupDetectionOptions? ForzaOptions { get; init; }
    public Func<string?> CheckWindows { get; init; } = () => WindowsPrerequisites.Current.CheckCurrentWindows();
    public Version WindowsVersion { get; init; } = Environment.OSVersion.Version;
    public Func<IReadOnlyList<string>> RunningGames { get; init; } = GameProcessUpdateGuard.FindRunning;
    public Func<bool>? CarXRunning { get; init; }
    /// <summary>Setup started again with administrator rights for the Windows network set-up; returns its exit code.</summary>
    public Func<CancellationToken, Task<int>>? AdministratorStep { get; init; }
    public IAccountCacheStore? AccountStore { get; init; }
    public SetupLog Log { get; init; } = SetupLog.Current;

    public async Task<SetupInstallOutcome> RunAsync(IProgress<SetupInstallProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var stage = SetupStage.Preparation;
        void Enter(SetupStage next, string status, int? percent = null)
        {
            stage = next;
            Log.Enter(next);
            progress?.Report(new SetupInstallProgress(next, status, percent));
        }
        string? version = null;
        SetupProductPromotion? promotion = null;
        string? staging = null;
        var companions = new List<CompanionSynchronizationResult>();
        try
        {
            Enter(SetupStage.Preparation, "Checking this PC and your games…", 0);
            if (CheckWindows() is { } unsupported)
                return Refused(stage, unsupported, "Update Windows, then run LorriNix Setup again.", "UnsupportedWindows");
            var gameOptions = GameOptions ?? OptionsFromOverrides();
            var scan = SetupCompanionPlan.Scan(gameOptions, ForzaOptions, paths.DataRoot, includeCarX: source.Inventory.CarX);
            Log.Info(SetupCompanionPlan.DescribeScan(scan));
            if (SetupCompanionPlan.BlockingIssue(source.Inventory, scan) is { } blocking)
                return Refused(stage, blocking, "Scan again, or get the current LorriNix Setup.", "CompanionInventory");
            if (RunningGames() is { Count: > 0 } games)
                return Refused(stage, GameProcessUpdateGuard.CloseGamesMessage(games, "installing LorriNix"), "Close the game, then select Try again.", "GameRunning");
            var operation = Guid.NewGuid().ToString("N");

            if (SetupProductPromoter.HasPendingTransaction(paths))
            {
                Enter(SetupStage.InterruptedRecovery, "Finishing an interrupted Setup…", 5);
                await Promoter.RecoverInterruptedAsync(paths, Finalizer, cancellationToken).ConfigureAwait(false);
            }

            Enter(SetupStage.Download, "Getting LorriNix Hub…", 10);
            UpdateManifest? verifiedManifest = null;
            string? downloaded = null;
            Stream package;
            if (source.Release is { } release)
            {
                var download = await DownloadRetry.RunAsync(
                    Lease ?? throw new InvalidOperationException("A release Setup installs only after sign-in."),
                    RenewLease is { } renew ? async token => Lease = await renew(token).ConfigureAwait(false) : _ => Task.FromResult(Lease!),
                    (grant, token) => (Releases ?? throw new InvalidOperationException("No release service was given."))
                        .DownloadVerifiedAsync(grant, InstallId!, release.ToReleaseIdentity(), DownloadDirectory,
                            new InlineProgress<SetupDownloadProgress>(value => progress?.Report(new(SetupStage.Download, "Downloading LorriNix Hub…",
                                10 + (int)(40 * value.BytesReceived / Math.Max(1, value.TotalBytes))))), token),
                    cancellationToken).ConfigureAwait(false);
                (downloaded, verifiedManifest) = (download.Path, download.Manifest);
                package = File.OpenRead(download.Path);
            }
            else
            {
                package = (source.OpenEmbeddedPackage ?? throw new InvalidOperationException("This Setup carries no LorriNix package."))();
            }

            Enter(SetupStage.Extraction, "Unpacking LorriNix Hub…", 50);
            staging = Path.Combine(paths.ProgramsRoot, "LorriNix.staging-" + operation);
            await using (package)
                await ProductPackageArchive.ExtractVerifiedAsync(package, staging, cancellationToken).ConfigureAwait(false);
            if (downloaded is not null) File.Delete(downloaded);

            Enter(SetupStage.Verification, "Checking the LorriNix files…", 60);
            var manifest = ProductManifestSerializer.Read(Path.Combine(staging, "Manifests", "product-manifest.json"));
            SetupCompanionPlan.ValidateInventory(manifest, source.Inventory);
            WindowsPrerequisites.Current.ValidatePackage(manifest, staging, WindowsVersion);
            var installed = source.Release is null
                ? SetupInstalledRelease.ForEmbeddedPackage(manifest.BuildVersion)
                : SetupInstalledRelease.ForPrivateRelease(source.Release, verifiedManifest!);
            version = ProductVersionLabel.Format(manifest.ProductVersion, manifest.BuildVersion);
            var versionBefore = (await InstalledUpdateState.ResolveAsync(paths, new JsonUpdateStateStore(paths), cancellationToken, new InstalledProductResolver())
                .ConfigureAwait(false))?.State.Installed.ProductVersion;

            Enter(SetupStage.Promotion, "Installing LorriNix Hub…", 70);
            promotion = await Promoter.PromoteAsync(paths, staging, operation,
                new InlineProgress<SetupPromotionWait>(wait => progress?.Report(new(SetupStage.Promotion, wait.Status ?? "Installing LorriNix Hub…", 70, wait.Detail))),
                cancellationToken).ConfigureAwait(false);
            staging = null;
            try
            {
                Enter(SetupStage.Companions, "Installing the game companions…", 80);
                companions.AddRange(await SynchronizeCompanionsAsync(gameOptions, scan, cancellationToken).ConfigureAwait(false));
                foreach (var result in companions) Log.Info(SetupCompanionPlan.DescribeResult(result));
                Enter(SetupStage.StateFiles, "Recording the installation…", 90);
                await Promoter.CompleteAsync(paths, promotion, Finalizer, installed, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                Log.Error($"Setup failed during {stage}; restoring the previous version.", error);
                await Promoter.RestoreAsync(paths, promotion, Path.Combine(paths.RollbackRoot, "failed-setup-" + operation[..8]), Finalizer).ConfigureAwait(false);
                throw;
            }

            if (AdministratorStep is not null)
            {
                Enter(SetupStage.AdministratorStep, "Setting up the Windows network for LorriNix…", 95);
                var exit = await AdministratorStep(cancellationToken).ConfigureAwait(false);
                if (exit != 0)
                    return Failed(stage, version, companions, SetupFailureDescriber.DescribeAdministratorExit(exit), null, exit);
            }

            if (Lease?.Session is { } session && InstallId is not null)
            {
                Enter(SetupStage.HubSessionHandoff, "Signing LorriNix Hub in…", 98);
                await (AccountStore ?? new DpapiAccountCacheStore(Path.Combine(paths.DataRoot, "Account")))
                    .SaveAsync(AccountCache.FromSetupSession(InstallId, session, Lease.ObtainedAtUtc), cancellationToken).ConfigureAwait(false);
            }

            Enter(SetupStage.Report, "LorriNix Hub is installed.", 100);
            SetupAttemptReceipts.Write(paths.InstallationLogsRoot, new SetupAttemptRecord("setup-install", true, stage, TargetVersion: manifest.ProductVersion,
                VersionBefore: versionBefore, VersionAfter: manifest.ProductVersion, RollbackPath: promotion.RollbackPath));
            return new SetupInstallOutcome(true, stage, version, companions, SetupCompanionPlan.CompletionGuidance(companions));
        }
        catch (Exception error) when (error is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            if (staging is not null && Directory.Exists(staging))
                try { Directory.Delete(staging, recursive: true); }
                catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { Log.Warning("The unused Setup files could not be removed: " + cleanup.Message); }
            Log.Error($"Setup failed during {stage}.", error);
            return Failed(stage, version, companions, SetupFailureDescriber.Describe(stage, error), error);
        }
    }

    /// <summary>
    /// The administrator half of Setup: multicast reception, the firewall rules and the Private network profile.
    /// Returns the exit code <see cref="SetupFailureDescriber.DescribeAdministratorExit"/> describes.
    /// </summary>
    public static int ConfigureWindowsNetwork(string installRoot, WindowsMulticastPolicy? multicast = null,
        WindowsFirewallPolicy? firewall = null, WindowsNetworkProfilePolicy? profile = null, SetupLog? log = null)
    {
        if (!File.Exists(Path.Combine(installRoot, "Manifests", "product-manifest.json"))) return 11;
        var steps = new (int Exit, Action Apply)[]
        {
            (12, () => (multicast ?? new WindowsMulticastPolicy()).RestoreReceiveSupport()),
            (13, () => (firewall ?? new WindowsFirewallPolicy(installRoot)).Configure()),
            (14, () => (profile ?? new WindowsNetworkProfilePolicy()).MakeLorriNixNetworkPrivate()),
        };
        foreach (var (exit, apply) in steps)
        {
            try { apply(); }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                (log ?? SetupLog.Current).Error($"The Windows network set-up stopped with code {exit}.", error);
                return exit;
            }
        }
        return 0;
    }

    /// <summary>The game folders chosen in LorriNix, as the scan and the companions both read them.</summary>
    private GameDetectionOptions OptionsFromOverrides()
    {
        var overrides = new GamePathOverridesStore(paths.DataRoot).Load();
        overrides.TryGetValue(GameIds.BeamNgCompanionPathOverride, out var beamNgCompanionPath);
        return new GameDetectionOptions(null, beamNgCompanionPath, null, overrides, null);
    }

    private async Task<IReadOnlyList<CompanionSynchronizationResult>> SynchronizeCompanionsAsync(GameDetectionOptions options, SetupGameScanResult scan,
        CancellationToken cancellationToken)
    {
        var games = new GameInstallationDetector().Detect(options);
        var results = new List<CompanionSynchronizationResult>();
        foreach (var (gameId, folder, processes) in new (string, string, string[])[]
                 {
                     (GameIds.AssettoCorsa, "Assetto", ["acs", "acs_x86", "AssettoCorsa"]),
                     (GameIds.BeamNgDrive, "BeamNG", ["BeamNG.drive", "BeamNG.drive.x64"]),
                 })
        {
            var game = games.Single(candidate => candidate.GameId == gameId);
            var manifest = Path.Combine(paths.InstallRoot, "Adapters", folder, "adapter-manifest.json");
            var target = gameId == GameIds.BeamNgDrive ? game.UserDataPath : game.InstallPath;
            if (!game.IsDetected || !File.Exists(manifest))
            {
                results.Add(new(gameId, game.IsDetected, false, !game.IsDetected, game.IsDetected ? "This package has no companion for it." : "Game not detected.",
                    Skipped: game.IsDetected));
                continue;
            }
            if (target is null)
            {
                results.Add(new(gameId, true, false, false, game.UserDataDiagnostic ?? "The game's user folder is unavailable.", Skipped: true));
                continue;
            }
            var package = JsonSerializer.Deserialize<AdapterPackage>(File.ReadAllText(manifest), AdapterJson)
                ?? throw new InvalidDataException("Bundled companion manifest is empty.");
            var packageRoot = Path.GetDirectoryName(manifest)!;
            var health = Adapters.Inspect(package, packageRoot, target);
            if (health == InstallationHealth.InstalledUpToDate)
            {
                results.Add(new(gameId, true, false, true, "The companion is already current."));
                continue;
            }
            var result = health is InstallationHealth.Unknown or InstallationHealth.Error
                ? await Adapters.InstallAsync(package, packageRoot, target, paths.BackupsRoot, processes, cancellationToken: cancellationToken).ConfigureAwait(false)
                : await Adapters.RepairAsync(package, packageRoot, target, paths.BackupsRoot, processes, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (!result.Succeeded) Log.Warning($"The {gameId} companion was not installed: {result.TechnicalDetail}");
            results.Add(new(gameId, true, result.Succeeded, result.Succeeded, result.Message ?? CompanionStrings.CompanionDone, result.BackupPath));
        }
        if (source.Inventory.CarX)
            results.Add(SetupCarXCompanion.Synchronize(paths.InstallRoot, paths.DataRoot, scan.CarX?.GameRoot, CarXRunning));
        return results;
    }

    private SetupInstallOutcome Refused(SetupStage stage, string reason, string next, string category) =>
        Failed(stage, null, [], new SetupFailureDescription(reason, next, $"{stage}:{category}"), null);

    private SetupInstallOutcome Failed(SetupStage stage, string? version, IReadOnlyList<CompanionSynchronizationResult> companions,
        SetupFailureDescription failure, Exception? error, int? administratorExit = null)
    {
        SetupAttemptReceipts.Write(paths.InstallationLogsRoot, new SetupAttemptRecord("setup-install", false, stage, failure.Category,
            FailureReason: failure.Reason, Error: error, AdministratorExitCode: administratorExit));
        return new SetupInstallOutcome(false, stage, version, companions, failure.NextAction, failure, error, administratorExit);
    }
}

/// <summary>Reports on the caller's thread, so no report reaches the page after the stage that follows it.</summary>
internal sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
