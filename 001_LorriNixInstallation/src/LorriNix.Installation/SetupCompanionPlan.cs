/*
 * Holds the records that Setup passes around (package inventory, game scan, CarX scan) and the
 * static decisions that turn them into checks and user-facing text. ValidateInventory confirms
 * that the verified manifest's component ids match the inventory shown in the preview. Scan
 * detects games, and includes CarX only when asked. BlockingIssue, InstallGuidance, DescribeScan
 * and CardStatus read a scan before install. DescribeResult and CompletionGuidance summarize
 * synchronization results afterwards. Game ids are compared as literal strings across these
 * methods, and DisplayName maps them to readable names.
 */
namespace LorriNix.Installation;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Each flag says whether the package carries that game's companion. CarX defaults to false, so
/// callers that omit it declare no CarX companion.
/// </summary>
public sealed record SetupPackageInventory(
    bool Assetto,
    bool BeamNg,
    bool Forza,
    bool CarX = false)
{
    /// <summary>
    /// This is a manifest component id, distinct from the game id "carx-drift-racing-online" used
    /// in synchronization results.
    /// </summary>
    public const string CarXComponentId = "carx-drift-racing-online-companion";
}

/// <param name="ModdableBranch">CarX's Assembly-CSharp.dll is present, which Steam
/// exposes only on CarX's moddable beta branch.</param>
public sealed record SetupCarXScan(string? GameRoot, bool ModdableBranch)
{
    /// <summary>
    /// NotFound is one shared instance. A null GameRoot makes Detected false.
    /// </summary>
    public static SetupCarXScan NotFound { get; } = new(null, false);
    public bool Detected => GameRoot is not null;
}

/// <summary>
/// Completed false marks a scan that did not run. A null CarX means CarX was not scanned, which
/// differs from SetupCarXScan.NotFound. DescribeScan and CardStatus treat the two cases
/// differently.
/// </summary>
public sealed record SetupGameScanResult(
    bool Completed,
    bool Assetto,
    bool BeamNg,
    bool BeamNgTargetReady,
    bool ForzaSteam,
    bool ForzaMicrosoft,
    string? BeamNgDiagnostic = null,
    SetupCarXScan? CarX = null)
{
    /// <summary>
    /// The expression-bodied property builds a new all-false result on each access.
    /// </summary>
    public static SetupGameScanResult Unavailable => new(false, false, false, false, false, false, CarX: null);
}

/// <summary>Companion decisions consumed by the Setup shell.</summary>
public static class SetupCompanionPlan
{
    private const string CarXPublicBranchGuidance =
        "CarX is not on Steam's moddable branch (Properties › Betas). Install LorriNix Hub now; add the CarX companion later from its card in Hub.";
    private const string CompanionsReady = "Detected game companions are ready.";

    public static void ValidateInventory(ProductManifest manifest, SetupPackageInventory expected)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(expected);
        // Ids go into an ordinal set, so duplicates collapse and case matters. Each of the four
        // presence checks must match its flag in both directions: a component present but not
        // expected throws, just as one that is expected but absent.
        var components = manifest.Components.Select(component => component.Id).ToHashSet(StringComparer.Ordinal);
        if (components.Contains("assetto-adapter") != expected.Assetto ||
            components.Contains("beamng-adapter") != expected.BeamNg ||
            components.Contains(WindowsPrerequisites.ForzaComponentId) != expected.Forza ||
            components.Contains(SetupPackageInventory.CarXComponentId) != expected.CarX)
        {
            throw new InvalidDataException("Verified package companion inventory does not match the Setup preview.");
        }
    }

    public static SetupGameScanResult Scan(
        GameDetectionOptions? gameOptions = null,
        ForzaSetupDetectionOptions? forzaOptions = null,
        string? dataRoot = null,
        bool includeCarX = false)
    {
        // With no options given, path overrides load from dataRoot or the current user's data
        // root. The "beamng-drive:companion" entry becomes the BeamNG companion path, which stays
        // null when the key is absent.
        if (gameOptions is null)
        {
            var overrides = new GamePathOverridesStore(
                    dataRoot ?? ProductPaths.ForCurrentUser().DataRoot)
                .Load();
            overrides.TryGetValue("beamng-drive:companion", out var beamNgCompanionPath);
            gameOptions = new GameDetectionOptions(null, beamNgCompanionPath, null, overrides, null);
        }
        var games = new GameInstallationDetector().Detect(gameOptions);
        // Single throws if the detector returns zero entries or more than one entry for the id.
        // Scan does not catch this.
        var assetto = games.Single(game => game.GameId == "assetto-corsa");
        var beamNg = games.Single(game => game.GameId == "beamng-drive");
        var forza = ForzaSetupDetector.Detect(forzaOptions);
        // BeamNgTargetReady requires both detection and a non-blank user data path.
        return new SetupGameScanResult(
            true, assetto.IsDetected, beamNg.IsDetected,
            beamNg.IsDetected && !string.IsNullOrWhiteSpace(beamNg.UserDataPath),
            forza.Steam, forza.MicrosoftStore, beamNg.UserDataDiagnostic,
            includeCarX ? ScanCarX(gameOptions) : null);
    }

    private static SetupCarXScan ScanCarX(GameDetectionOptions gameOptions)
    {
        try
        {
            // The moddable branch is inferred only from the marker file existing under the install
            // path. Any failure other than OutOfMemoryException reads as not found.
            var game = CarXGame.Find(GameInstallationDetector.SteamLibraries(gameOptions));
            if (game is null)
            {
                return SetupCarXScan.NotFound;
            }
            return new SetupCarXScan(
                game.InstallPath,
                File.Exists(Path.Combine(game.InstallPath, CarXCompanionInstaller.ModdableMarkerRelative)));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return SetupCarXScan.NotFound; // A scan failure is shown as not found, never as a block.
        }
    }

    /// <summary>Returns a blocking reason only when supported companion content is absent.</summary>
    public static string? BlockingIssue(SetupPackageInventory package, SetupGameScanResult games)
    {
        // The checks run in order: an incomplete scan first, then Assetto, then BeamNG. A detected
        // Forza or CarX never blocks, even when the package lacks its companion.
        if (!games.Completed)
        {
            return "Game scan unavailable. Scan again before installing.";
        }
        if (games.Assetto && !package.Assetto)
        {
            return "Assetto Corsa is installed, but its companion is absent from this package.";
        }
        if (games.BeamNg && !package.BeamNg)
        {
            return "BeamNG.drive is installed, but its companion is absent from this package.";
        }
        return null;
    }

    public static string InstallGuidance(SetupGameScanResult games)
    {
        var guidance = new List<string>();
        // Each applicable problem adds one sentence, and the sentences are joined with spaces. For
        // example, an unready BeamNG and a CarX on its public branch give both sentences in that
        // order.
        if (games.BeamNg && !games.BeamNgTargetReady)
        {
            guidance.Add(
                $"{games.BeamNgDiagnostic ?? "BeamNG user folder unavailable."} Install LorriNix Hub now; add the BeamNG companion later in Hub.");
        }
        var carX = games.CarX;
        if (carX is not null && carX.Detected && !carX.ModdableBranch)
        {
            guidance.Add(CarXPublicBranchGuidance);
        }
        return guidance.Count == 0 ? "Game scan is current. Setup checks it again before Install." : string.Join(" ", guidance);
    }

    public static string DescribeScan(SetupGameScanResult games)
    {
        ArgumentNullException.ThrowIfNull(games);
        var beamNgStatus = !games.BeamNg ? "not found"
            : games.BeamNgTargetReady ? "found, user folder found"
            : "found, user folder unavailable (" + (games.BeamNgDiagnostic ?? "no diagnostic") + ")";
        // A detected CarX on the moddable branch yields "; CarX Drift Racing Online found,
        // moddable branch". A null CarX adds nothing, and a scanned but undetected CarX adds the
        // not-found clause.
        var carX = games.CarX is { Detected: true, ModdableBranch: var branch }
            ? $"; CarX Drift Racing Online found, {(branch ? "moddable" : "public")} branch"
            : games.CarX is null ? string.Empty : "; CarX Drift Racing Online not found";
        return $"Game scan: Assetto Corsa {(games.Assetto ? "found" : "not found")}; " +
            $"BeamNG.drive {beamNgStatus}; " +
            $"Forza Horizon 6 Steam {(games.ForzaSteam ? "found" : "not found")}, " +
            $"Microsoft Store {(games.ForzaMicrosoft ? "found" : "not found")}{carX}.";
    }

    public static string DescribeResult(CompanionSynchronizationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Precedence is: not detected, then skipped, then succeeded (split into installed or
        // already current by Changed), else failed. A skipped result is never reported as failed.
        var status = !result.Detected ? "game not detected"
            : result.Skipped ? "skipped"
            : result.Succeeded ? result.Changed ? "installed" : "already current"
            : "failed";
        return $"Companion {DisplayName(result.GameId)}: {status}. {result.Message}";
    }

    public static string CompletionGuidance(IReadOnlyList<CompanionSynchronizationResult> results)
    {
        ArgumentNullException.ThrowIfNull(results);
        // CarX results are kept out of the other-games summary. They add a reason only when
        // detected and not succeeded. If the other games are all ready, the CarX reasons replace
        // the ready sentence; otherwise they are appended to it.
        var other = OtherGamesGuidance(results.Where(result => result.GameId != "carx-drift-racing-online").ToArray());
        var carXReasons = results
            .Where(result => result.GameId == "carx-drift-racing-online" && result.Detected && !result.Succeeded)
            .Select(result => $"{DisplayName(result.GameId)} companion skipped: {result.Message}")
            .ToArray();
        if (carXReasons.Length == 0)
        {
            return other;
        }
        return other == CompanionsReady
            ? string.Join(" ", carXReasons)
            : other + " " + string.Join(" ", carXReasons);
    }

    private static string OtherGamesGuidance(IReadOnlyList<CompanionSynchronizationResult> results)
    {
        // When companion installation is the problem, move the recovery surface to
        // Hub instead of adding raw operational details to every game card.
        var failed = results.Where(result => result.Detected && !result.Succeeded && !result.Skipped).ToArray();
        if (failed.Length > 0)
        {
            // TrimEnd('.') followed by one added period keeps a message such as "Disk full." from
            // ending in "..".
            return string.Join(" ", failed.Select(
                result => $"{DisplayName(result.GameId)} companion not installed: " +
                    $"{result.Message.TrimEnd('.')}."))
                + " LorriNix is installed; the game card in Hub finishes the companion.";
        }
        // A skip is listed here whether or not the game was detected.
        var skipped = results.Where(result => result.Skipped).ToArray();
        if (skipped.Length > 0)
        {
            return string.Join(" ", skipped.Select(
                result => $"{DisplayName(result.GameId)} companion skipped: {result.Message.TrimEnd('.')}. Hub installs it later."));
        }
        return CompanionsReady;
    }

    /// <summary>Engine ids travel to the shell; people only read these names.</summary>
    private static string DisplayName(string gameId) => gameId switch
    {
        "assetto-corsa" => "Assetto Corsa",
        "beamng-drive" => "BeamNG.drive",
        "forza-horizon-6" => "Forza Horizon 6",
        "carx-drift-racing-online" => "CarX Drift Racing Online",
        _ => gameId,
    };

    /// <summary>
    /// Unknown ids throw. The Assetto and Forza texts depend only on the package, and BeamNG also
    /// depends on target readiness. CarX checks the package first, then detection (a null or
    /// undetected scan both read "Game not detected"), then the branch.
    /// </summary>
    public static string CardStatus(string gameId, SetupPackageInventory package, SetupGameScanResult games) => gameId switch
    {
        "assetto-corsa" => package.Assetto ? "Game detected — ready to install companion" : "Game detected — companion unavailable",
        "beamng-drive" => !package.BeamNg ? "Game detected — companion unavailable"
            : games.BeamNgTargetReady ? "Game detected — ready to install companion"
            : "Game detected — BeamNG companion will be skipped",
        "forza-horizon-6" => package.Forza ? "Game detected — ready to install companion" : "Game detected — companion unavailable",
        "carx-drift-racing-online" =>
            !package.CarX ? "Game detected — companion unavailable"
            : games.CarX is not { Detected: true } ? "Game not detected"
            : games.CarX is { ModdableBranch: false } ? "Game detected — select the moddable branch in Steam"
            : "Game detected — ready to install companion",
        _ => throw new ArgumentOutOfRangeException(nameof(gameId)),
    };
}
