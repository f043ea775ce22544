namespace LorriNix.Installation;

/// <summary>
/// Technical facts about CarX Drift Racing Online for a diagnostics bundle: where the game is, what version it is, whether it runs, its LorriNix companion, and what the relay is doing.
/// </summary>
public sealed record SupportCarXDetails(string InstallPath, string DetectedVersion, bool Running, string CardState, string CompanionState, string CompanionStatus, string InstalledVersion, string BundledVersion, bool InstalledByLorriNix, bool RelayRunning, string RelayPhase, string RelayDetail, string RelayProblem, string UpdateProblem,
string Loader = null, string LoaderVersion = null, IReadOnlyList<string> LoaderFiles = null);
