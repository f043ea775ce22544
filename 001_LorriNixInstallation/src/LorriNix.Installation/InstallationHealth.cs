/*
 * Classifies installation health; Unknown is zero, so it is the default value.
 */
namespace LorriNix.Installation;

public enum InstallationHealth
{
    Unknown,
    InstalledUpToDate,
    UpdateAvailable,
    MissingFiles,
    CorruptedFiles,
    LegacyInstallation,
    Error
}
