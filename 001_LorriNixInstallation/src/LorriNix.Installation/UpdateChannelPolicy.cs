using System.Text.RegularExpressions;

namespace LorriNix.Installation;

/// <summary>
/// The channels a release is signed for ("stable", "beta", "dev"), and the order of development builds
/// ("dev.&lt;n&gt;"). The channel's wire name is <see cref="NetworkUpdateClient.ChannelName"/>.
/// </summary>
public static partial class UpdateChannelPolicy
{
    public static bool TryParseSigned(string? value, out UpdateChannel channel)
    {
        channel = value switch { "stable" => UpdateChannel.Stable, "beta" => UpdateChannel.Beta, "dev" => UpdateChannel.Dev, _ => UpdateChannel.Auto };
        return channel != UpdateChannel.Auto;
    }

    /// <summary>The build number of a development build ("dev.23" or "dev.23-…"), or null for any other build.</summary>
    public static long? DevelopmentOrdinal(string buildVersion)
    {
        var match = DevelopmentBuild().Match(buildVersion ?? string.Empty);
        return match.Success ? long.Parse(match.Groups[1].Value) : null;
    }

    /// <summary>The channel Setup enrolls: the release's own, or for an embedded package the one its build names.</summary>
    public static UpdateChannel ForSetup(string buildVersion, string? channel)
    {
        if (channel is null)
            return DevelopmentOrdinal(buildVersion) is null ? UpdateChannel.Stable : UpdateChannel.Dev;
        return TryParseSigned(channel, out var parsed) ? parsed : throw new InvalidDataException("Setup channel is invalid.");
    }

    public static bool IsEnrollable(UpdateChannel channel) => channel is UpdateChannel.Stable or UpdateChannel.Beta or UpdateChannel.Dev;

    [GeneratedRegex(@"^dev\.([0-9]{1,9})(?:-|$)", RegexOptions.CultureInvariant)]
    private static partial Regex DevelopmentBuild();
}
