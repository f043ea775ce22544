namespace LorriNix.Installation;

/// <summary>
/// Technical facts about the SupportCarX tool for a diagnostics bundle: where the tool is, what it is, whether it runs, and what the relay is doing.
/// </summary>
public sealed record SupportCarXDetails(string InstallPath, string DetectedVersion, bool Running, string CardState, string CompanionState, string CompanionStatus, string InstalledVersion, string BundledVersion, bool InstalledByLorriNix, bool RelayRunning, string RelayPhase, string RelayDetail, string RelayProblem, string UpdateProblem,
string Loader = null, string LoaderVersion = null, IReadOnlyList<string> LoaderFiles = null);
