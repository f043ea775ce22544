/*
 * Result of inspecting the CarX companion: its state, status text, installed version and optional
 * loader details.
 */
namespace LorriNix.Installation;

public sealed record CarXCompanionInspection(
    CarXCompanionState State,
    string Status,
    string Detail,
    string? InstalledVersion,
    bool InstalledByLorriNix,
    CarXLoaderKind? Loader = null,
    string? LoaderVersion = null,
    IReadOnlyList<string>? LoaderFiles = null);
