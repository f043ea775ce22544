/*
 * Parses and orders product versions of exactly three dot-separated decimal parts, comparing the
 * parsed numbers as a tuple, major first. Thus "1.10.0" is newer than "1.9.3" because 10 > 9,
 * where string comparison would say the reverse.
 */
namespace LorriNix.Installation;

/// <summary>The product's <c>major.minor.patch</c> versions.</summary>
public static class ProductVersionComparer
{
    public static bool IsValid(string? version) => TryParse(version, out _);

    public static int Compare(string left, string right)
    {
        if (!TryParse(left, out var a) || !TryParse(right, out var b))
            throw new ArgumentException("Product version is invalid.");
        return a.CompareTo(b);
    }

    private static bool TryParse(string? version, out (int, int, int) parsed)
    {
        parsed = default;
        var parts = version?.Split('.');
        // Rejects empty parts, signs, non-ASCII digits and leading zeros such as "01"; capping
        // parts at 9 digits keeps int.Parse below int.MaxValue.
        if (parts is not { Length: 3 } || parts.Any(part => part.Length is 0 or > 9 || !part.All(char.IsAsciiDigit) ||
                part.Length > 1 && part[0] == '0'))
            return false;
        parsed = (int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]));
        return true;
    }
}
