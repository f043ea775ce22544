using System.Text.RegularExpressions;

namespace LorriNix.Contracts;

/// <summary>
/// The version wording with an optional build label: a build version such as "dev.23"
/// reads "dev.23", and "sta.4.12" reads "sta 4.12". Culture-invariant.
/// </summary>
public static partial class ProductVersionLabel
{
    /// <summary>The product line with its build label, or the product line alone.</summary>
    public static string Format(string version, string? buildVersion)
    {
        var label = BuildLabel(buildVersion);
        // An unrecognised build version leaves the product line alone.
        return label is null ? version : $"{version} {label}";
    }

    /// <summary>The build label's wording, or null when there is nothing to announce.</summary>
    public static string? BuildLabel(string? buildVersion)
    {
        if (string.IsNullOrWhiteSpace(buildVersion))
        {
            return null;
        }

        var match = LabelPattern().Match(buildVersion);
        if (!match.Success)
        {
            return null;
        }

        var track = match.Groups["track"].Value;
        var ordinal = match.Groups["ordinal"].Value;
        var number = match.Groups["number"];
        return number.Success ? $"{track} {ordinal}.{number.Value}" : $"{track}.{ordinal}";
    }

    /// <summary>
    /// The track is dev or sta, with a 1–4 digit ordinal and an optional two-digit number, followed
    /// by a hyphen or the end. Text after the hyphen is ignored, so "dev.23-x" reads "dev.23",
    /// while "sta.4.123" does not match.
    /// </summary>
    [GeneratedRegex(@"^(?<track>dev|sta)\.(?<ordinal>[0-9]{1,4})(?:\.(?<number>[0-9]{2}))?(?:-|$)", RegexOptions.CultureInvariant)]
    private static partial Regex LabelPattern();
}
