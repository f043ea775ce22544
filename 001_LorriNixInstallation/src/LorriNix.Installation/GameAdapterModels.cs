/*
 * Plain data records and message constants for installing, repairing and removing a game
 * companion, for the results and progress those operations report, and for what game detection
 * finds. The records hold values only and check nothing, so every rule about their contents lives
 * in the code that fills or reads them. The strings are fixed user-facing texts for each stage and
 * outcome of a companion operation.
 */
namespace LorriNix.Installation;

/// <summary>A companion's <c>adapter-manifest.json</c>: the game, where its files go in the game folder, and the files.</summary>
public sealed record AdapterPackage(
    int SchemaVersion,
    string GameId,
    string AdapterVersion,
    string TargetRelativePath,
    IReadOnlyList<AdapterFile> Files)
{
    /// <summary>
    /// Defaults to an empty list, so a manifest that names no legacy files has nothing extra to
    /// look for.
    /// </summary>
    public IReadOnlyList<string> KnownLegacyFiles { get; init; } = [];
}

/// <summary>
/// InstalledVersion defaults to null, for when no version can be read or nothing is installed.
/// </summary>
public sealed record AdapterInspection(InstallationHealth Health, string? InstalledVersion = null);

/// <summary>
/// BackupPath, Message and TechnicalDetail are optional, so a result needs only its id, kind, game
/// and outcome.
/// </summary>
public sealed record AdapterOperationResult(
    string OperationId,
    AdapterOperationKind Operation,
    string GameId,
    bool Succeeded,
    string? BackupPath = null,
    string? Message = null,
    string? TechnicalDetail = null);

/// <summary>
/// Percent is stored as given; the record does not clamp it to 0–100.
/// </summary>
public sealed record AdapterOperationProgress(AdapterOperationStage Stage, int Percent, string Message);

/// <summary>What Setup tells the user while it installs, repairs or removes a game companion.</summary>
public static class CompanionStrings
{
    public const string GameMustBeClosed = "Close the game, then try again.";
    public const string ExistingInstallationRequiresRepair = "The LorriNix companion is already installed in this game. Use Repair to replace it.";
    public const string BackingUpGame = "Backing up the game's current files…";
    public const string InstallingCompanion = "Installing the LorriNix companion…";
    public const string RepairingCompanion = "Repairing the LorriNix companion…";
    public const string CompanionHashMismatch = "A LorriNix companion file did not match its expected content after copying.";
    public const string VerifyingFiles = "Verifying the companion files…";
    public const string CompanionPostVerificationFailed = "The LorriNix companion could not be verified after installing.";
    public const string CompanionDone = "The LorriNix companion is ready.";
    public const string CompanionChangesRolledBack = "The LorriNix companion could not be installed. The game's files were put back as they were.";
    public const string CompanionPackageInvalid = "The LorriNix companion package is invalid. No game files were changed.";
}

/// <summary>Where to look for games. Each value left null is found on this PC.</summary>
public sealed record GameDetectionOptions(
    IReadOnlyList<string>? SteamRoots = null,
    string? BeamNgUserDataRoot = null,
    string? LocalAppData = null,
    IReadOnlyDictionary<string, string>? GamePathOverrides = null,
    IReadOnlyList<string>? FixedDriveRoots = null);

/// <summary>
/// AdapterStatus is set in the constructor, while Health and the paths and diagnostics are optional
/// init properties that start null or at the enum's default.
/// </summary>
public sealed record GameInstallation(
    string GameId,
    string DisplayName,
    string? InstallPath,
    string? CompanionPath,
    string? DetectedVersion,
    AdapterStatus AdapterStatus)
{
    public string? UserDataPath { get; init; }
    public string? UserDataDiagnostic { get; init; }
    public string? DetectionDiagnostic { get; init; }
    public string? InstalledAdapterVersion { get; init; }
    public InstallationHealth Health { get; init; }
    /// <summary>
    /// Depends only on InstallPath, so a game with a path counts as detected whatever its
    /// AdapterStatus or Health.
    /// </summary>
    public bool IsDetected => InstallPath is not null;
}

public sealed record CarXCompanionResult(bool Succeeded, string Message);
