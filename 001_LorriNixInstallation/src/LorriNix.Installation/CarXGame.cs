/*
 * Finds the CarX Steam install from its app id and the companion installer's game executable.
 */
namespace LorriNix.Installation;

public static class CarXGame
{
    public const string SteamAppId = "635260";

    public static SteamAppInstallation? Find(IEnumerable<string> steamLibraries) =>
        SteamAppLocator.Find(steamLibraries, SteamAppId, CarXCompanionInstaller.GameExecutable);
}
