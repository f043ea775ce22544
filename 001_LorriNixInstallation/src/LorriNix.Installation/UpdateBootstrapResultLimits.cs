namespace LorriNix.Installation;

/// <summary>The shared persisted pre-swap bootstrap detail ceiling.</summary>
public static class UpdateBootstrapResultLimits
{
    /// <summary>Maximum persisted characters of a pre-bootstrap failure detail.</summary>
    public const int DetailLength = 600;

    /// <summary>Removes control characters then caps at
    /// <see cref="DetailLength"/>; <see langword="null"/> if nothing useful remains.</summary>
    public static string Detail(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        // Control characters, including newlines and tabs, are removed before trimming, so text
        // made only of those becomes empty rather than null.
        var sanitized = new string(value.Where(character => !char.IsControl(character)).ToArray()).Trim();
        // A 700-character detail keeps its first 600 characters.
        return sanitized.Length > DetailLength ? sanitized[..DetailLength] : sanitized;
    }
}
