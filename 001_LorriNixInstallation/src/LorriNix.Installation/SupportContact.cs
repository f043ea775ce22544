/*
 * Normalizes user-entered support contact text and enforces length limits, returning null when the
 * result is empty or too long. Both cleaners treat whitespace, control, line and paragraph
 * separator and format characters as gaps, trimming them at the ends and collapsing each inner run
 * into one space. CleanProblem applies this per line after splitting on CRLF, CR or LF, then
 * rejoins the lines. IsProblemDescribed also requires the cleaned problem to reach the minimum
 * length.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LorriNix.Installation;

/// <summary>Bounded support contact fields.</summary>
public static class SupportContact
{
    /// <summary>
    /// These limits count UTF-16 chars of the cleaned text, not of the raw input.
    /// </summary>
    public const int MaximumDiscordNameLength = 64;
    public const int MinimumProblemLength = 10;
    public const int MaximumProblemLength = 400;

    public static string? CleanDiscordName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        StringBuilder cleaned = new(value.Length);
        bool pendingSpace = false;
        foreach (char character in value)
        {
            UnicodeCategory category = char.GetUnicodeCategory(character);
            if (char.IsWhiteSpace(character) || char.IsControl(character) ||
                category is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Format)
            { pendingSpace = cleaned.Length > 0; continue; }
            if (pendingSpace) cleaned.Append(' ');
            pendingSpace = false;
            cleaned.Append(character);
        }
        // Over-length names yield null instead of being truncated.
        return cleaned.Length is > 0 and <= MaximumDiscordNameLength ? cleaned.ToString() : null;
    }

    public static string? CleanProblem(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var paragraphs = value.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n')
            .Select(CleanLine).ToList();
        StringBuilder cleaned = new(value.Length);
        int pendingBlankLines = 0;
        foreach (string paragraph in paragraphs)
        {
            if (paragraph.Length == 0) { pendingBlankLines++; continue; }
            // Runs of blank lines between text collapse to one empty line, a plain break stays one
            // newline, and blank lines at the start or end vanish: "a\n\n\n\nb" becomes "a\n\nb".
            if (cleaned.Length > 0) cleaned.Append('\n', pendingBlankLines > 0 ? 2 : 1);
            pendingBlankLines = 0;
            cleaned.Append(paragraph);
        }
        // The 400 limit applies after cleaning, so longer input with collapsible whitespace can
        // pass; text still too long yields null rather than being cut.
        return cleaned.Length is > 0 and <= MaximumProblemLength ? cleaned.ToString() : null;
    }

    public static bool IsProblemDescribed(string? value)
    {
        string? cleaned = CleanProblem(value);
        // A 9-character cleaned problem fails and a 10-character one passes.
        return cleaned is not null && cleaned.Length >= MinimumProblemLength;
    }

    private static string CleanLine(string line)
    {
        StringBuilder cleaned = new(line.Length);
        bool pendingSpace = false;
        foreach (char character in line)
        {
            UnicodeCategory category = char.GetUnicodeCategory(character);
            // A line holding only such characters comes back empty, which CleanProblem counts as
            // blank.
            if (char.IsWhiteSpace(character) || char.IsControl(character) ||
                category is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Format)
            { pendingSpace = cleaned.Length > 0; continue; }
            if (pendingSpace) cleaned.Append(' ');
            pendingSpace = false;
            cleaned.Append(character);
        }
        return cleaned.ToString();
    }
}
