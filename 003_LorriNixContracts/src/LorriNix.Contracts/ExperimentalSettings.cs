/*
 * Message payloads for reading and replacing the experimental settings, whose single flag defaults
 * to off.
 */
namespace LorriNix.Contracts;

public sealed record ExperimentalSettingsPayload(bool ForzaConvoyMode)
{
    public static ExperimentalSettingsPayload Defaults { get; } = new(ForzaConvoyMode: false);
}

public sealed record GetExperimentalSettingsPayload();

public sealed record UpdateExperimentalSettingsPayload(ExperimentalSettingsPayload Settings);
