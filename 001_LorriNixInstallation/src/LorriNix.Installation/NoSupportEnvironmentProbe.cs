/*
 * Supplies a probe that gathers nothing, returning the shared not-collected snapshot.
 */
namespace LorriNix.Installation;

public sealed class NoSupportEnvironmentProbe : ISupportEnvironmentProbe
{
    public static NoSupportEnvironmentProbe Instance { get; } = new();

    public SupportEnvironmentSnapshot Capture() => SupportEnvironmentSnapshot.NotCollected;
}
