/*
 * Holds constant maximum lengths for update snapshot release notes and version text.
 */
namespace LorriNix.Contracts;

public static class UpdateSnapshotLimits
{
    public const int ReleaseNotesLength = 8000;
    public const int VersionLength = 128;
}
