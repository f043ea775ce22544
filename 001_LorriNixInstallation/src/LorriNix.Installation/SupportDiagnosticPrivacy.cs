/*
 * Strips personal data and secrets from diagnostic text and reads the end of a log file. Redact
 * runs its patterns in a fixed order, then removes the current Windows user name, and only then
 * truncates, so each pattern sees whole values before any cut. ReadTail opens the log alongside
 * its writer, reads at most the last bytes asked for, and drops a partial first line.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace LorriNix.Installation;

/// <summary>
/// What support diagnostics may carry: bounded text with user profile paths, user names, e-mail addresses,
/// IP addresses, tokens and keys removed.
/// </summary>
public static partial class SupportDiagnosticPrivacy
{
    /// <summary>The redacted text, at most <paramref name="maximumLength"/> characters; empty for null.</summary>
    public static string Redact(string? value, int maximumLength)
    {
        if (string.IsNullOrEmpty(value) || maximumLength <= 0) return string.Empty;
        // Bearer and Basic values go first: "Authorization: Bearer abc" becomes "Authorization:
        // Bearer [REDACTED]", then "Authorization=[REDACTED] [REDACTED]". Run the other way, the
        // secret pattern would take only "Bearer" and leave "abc" visible.
        var text = BearerPattern().Replace(value, "$1 [REDACTED]");
        text = SecretPattern().Replace(text, "$1=[REDACTED]");
        text = JwtPattern().Replace(text, "[TOKEN]");
        text = EmailPattern().Replace(text, "[EMAIL]");
        // The profile folder name is replaced and its prefix kept: "C:\Users\someone\log.txt"
        // becomes "C:\Users\[USER]\log.txt".
        text = ProfilePathPattern().Replace(text, "$1[USER]");
        text = Ipv4Pattern().Replace(text, "[IP]");
        text = Ipv6Pattern().Replace(text, "[IP]");
        text = LongKeyPattern().Replace(text, "[KEY]");
        var user = Environment.UserName;
        // Names shorter than 3 characters are skipped, and the lookarounds match the name only as
        // a whole word, case ignored.
        if (user.Length >= 3) text = Regex.Replace(text, $@"(?<!\w){Regex.Escape(user)}(?!\w)", "[USER]", RegexOptions.IgnoreCase);
        return text.Length <= maximumLength ? text : text[..maximumLength];
    }

    /// <summary>The last bytes of a log, read while its writer may still hold it open; starts at a whole line.</summary>
    public static string ReadTail(string path, int maximumBytes)
    {
        if (maximumBytes <= 0) return string.Empty;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // For a 10,000-byte log and a limit of 4096, reading starts at byte 5904; a smaller file
        // is read whole.
        var start = Math.Max(0, stream.Length - maximumBytes);
        stream.Position = start;
        var bytes = new byte[stream.Length - start];
        stream.ReadExactly(bytes);
        var text = Encoding.UTF8.GetString(bytes);
        var newline = text.IndexOf('\n');
        // Drops text up to the first newline only when the read starts mid-file, so a character
        // cut at the start falls in the dropped part; with no newline the text is kept whole.
        return start > 0 && newline >= 0 ? text[(newline + 1)..] : text;
    }

    /// <summary>
    /// Keeps the key word and replaces its value up to whitespace, a comma, a semicolon or a quote.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(token|access_token|refresh_token|setup_grant|cookie|authorization|password|passwd|secret|credential|api[_-]?key|key)\s*[:=]\s*""?[^\s,;""]+")]
    private static partial Regex SecretPattern();

    [GeneratedRegex(@"(?i)\b(Bearer|Basic)\s+[A-Za-z0-9._~+/=-]+")]
    private static partial Regex BearerPattern();

    /// <summary>
    /// Matches tokens beginning "eyJ" with two or three dot-separated segments.
    /// </summary>
    [GeneratedRegex(@"\beyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+(\.[A-Za-z0-9_-]+)?")]
    private static partial Regex JwtPattern();

    [GeneratedRegex(@"(?i)[\w.%+-]+@[\w-]+(\.[\w-]+)*\.[A-Z]{2,}")]
    private static partial Regex EmailPattern();

    [GeneratedRegex(@"(?i)((?:[A-Z]:)?[\\/](?:Users|home|Documents and Settings)[\\/])[^\\/\s""']+")]
    private static partial Regex ProfilePathPattern();

    [GeneratedRegex(@"\b(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)\b")]
    private static partial Regex Ipv4Pattern();

    /// <summary>
    /// Covers full-form addresses of 4 to 8 groups and fe80:: link-local forms; shortened forms
    /// other than fe80:: are not matched.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(?:[0-9a-f]{1,4}:){3,7}[0-9a-f]{1,4}\b|\bfe80::[0-9a-f:%]+")]
    private static partial Regex Ipv6Pattern();

    /// <summary>
    /// Any unbroken run of 40 or more letters, digits, underscores or hyphens counts as a key.
    /// </summary>
    [GeneratedRegex(@"\b[A-Za-z0-9_-]{40,}\b")]
    private static partial Regex LongKeyPattern();
}
