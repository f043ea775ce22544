/*
 * Builds the setup wizard's license step: it reads the license text embedded in the assembly,
 * reflows it into a scrollable formatted document, and enables the continue button only while the
 * acceptance box is checked. On continue, unless the page is a preview, it logs a shortened
 * SHA-256 of the exact text shown and records the acceptance under the current user's product
 * paths before calling the caller's accept callback. The back button only calls the back callback.
 * FormatLicense is static and depends only on its input text, so it can be called without building
 * the page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using LorriNix.Installation;

namespace LorriNix.Setup;

internal sealed partial class SetupLicensePage : UserControl
{
    private readonly string? _productVersion;
    private readonly CheckBox _accept = new();
    private readonly Button _continue = SetupTheme.PrimaryButton("Accept and continue", "Accept the license and continue");
    private readonly string _licenseText;
    /// <summary>
    /// When true, continuing neither logs nor records the acceptance, but the accept callback is
    /// still called.
    /// </summary>
    private readonly bool _previewOnly;

    public SetupLicensePage(Action back, Action accept, bool previewOnly = false, string? productVersion = "")
    {
        _previewOnly = previewOnly;
        _productVersion = productVersion;
        // ReadLicense throws when the resource is absent, so the constructor fails before any
        // controls are built.
        _licenseText = ReadLicense();
        var root = new StackPanel();
        root.Children.Add(SetupTheme.PageHeader(
            "Before we begin.",
            "Read and accept the LorriNix license to continue the installation."));

        var licenseDocument = new FlowDocument
        {
            PagePadding = new Thickness(0),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12,
            Foreground = SetupTheme.Brush(SetupTheme.MutedText),
            TextAlignment = TextAlignment.Left
        };
        foreach (var block in FormatLicense(_licenseText))
        {
            licenseDocument.Blocks.Add(block);
        }

        var licenseReader = new FlowDocumentScrollViewer
        {
            Document = licenseDocument,
            Height = 228,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            IsToolBarVisible = false,
            Focusable = true
        };
        AutomationProperties.SetName(licenseReader, "LorriNix license text");

        var licenseSurface = new Grid();
        licenseSurface.Children.Add(licenseReader);
        // Overlays the bottom of the reader with a gradient from fully transparent to opaque in
        // the same colour, fading the last visible lines. The right margin of 10 keeps the scroll
        // bar uncovered, and disabling hit testing lets clicks and wheel input reach the reader
        // underneath.
        licenseSurface.Children.Add(new Border
        {
            Height = 28,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Bottom,
            IsHitTestVisible = false,
            Background = new LinearGradientBrush(Color.FromArgb(0, 15, 25, 38), Color.FromArgb(255, 15, 25, 38), 90)
        });
        root.Children.Add(SetupTheme.Card(licenseSurface, padding: new Thickness(16, 12, 8, 12)));

        var acceptanceContent = new StackPanel();
        acceptanceContent.Children.Add(new TextBlock
        {
            Text = "I have read and accept the LorriNix license.",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = SetupTheme.Brush(SetupTheme.Text),
            TextWrapping = TextWrapping.Wrap
        });
        acceptanceContent.Children.Add(new TextBlock
        {
            Text = "Required to install LorriNix Hub. The full text is also installed in the Documentation folder.",
            Margin = new Thickness(0, 3, 0, 0),
            FontSize = 11,
            Foreground = SetupTheme.Brush(SetupTheme.FaintText),
            TextWrapping = TextWrapping.Wrap
        });
        _accept.Content = acceptanceContent;
        _accept.Template = SetupTheme.CheckBoxTemplate;
        _accept.VerticalContentAlignment = VerticalAlignment.Top;
        _accept.FocusVisualStyle = null;
        _accept.Cursor = Cursors.Hand;
        _accept.Focusable = true;
        AutomationProperties.SetName(_accept, "I have read and accept the LorriNix license");
        _accept.Checked += (_, _) => _continue.IsEnabled = true;
        _accept.Unchecked += (_, _) => _continue.IsEnabled = false;
        root.Children.Add(SetupTheme.Card(_accept, padding: new Thickness(16, 14, 16, 14)));

        var actions = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var backButton = SetupTheme.SecondaryButtonFor("Back", "Back to sign-in");
        backButton.Click += (_, _) => back();
        actions.Children.Add(backButton);
        _continue.IsEnabled = false;
        _continue.IsDefault = true;
        _continue.Click += (_, _) =>
        {
            // Re-checks the box even though the button should be disabled, so acceptance cannot go
            // through unchecked.
            if (_accept.IsChecked != true)
            {
                return;
            }
            if (!_previewOnly)
            {
                // Logs only the first 16 characters of the hash string and hashes the same text
                // that was displayed.
                SetupLog.Current.Info($"LorriNix license accepted (SHA-256 {LicenseAcceptance.Hash(_licenseText)[..16]}).");
                // Recording failures of the caught kinds are swallowed inside RecordAcceptance, so
                // accept() still runs after them.
                RecordAcceptance();
            }
            accept();
        };
        Grid.SetColumn(_continue, 2);
        actions.Children.Add(_continue);
        root.Children.Add(actions);

        Content = root;
    }

    private static string ReadLicense()
    {
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("LorriNix.License.txt")
            ?? throw new InvalidDataException("The LorriNix license text is missing from this Setup.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>Best-effort record of the acceptance.</summary>
    private void RecordAcceptance()
    {
        try
        {
            var paths = ProductPaths.ForCurrentUser();
            // Stores the full license text, the product version passed to the constructor, the
            // source "setup" and a UTC timestamp; exception types other than the three filtered
            // below propagate to the click handler.
            LicenseAcceptance.Record(LicenseAcceptance.PathFor(paths), _licenseText, _productVersion, "setup", DateTimeOffset.UtcNow);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            SetupLog.Current.Warning("The license acceptance could not be recorded: " + SetupLog.Describe(exception));
        }
    }

    /// <summary>
    /// Renders the canonical plain-text license as readable, scrollable prose:
    /// paragraphs reflow (their line wraps are removed), the title reads as a
    /// heading, and numbered section headings and sub-items are structured.
    /// </summary>
    internal static IEnumerable<Block> FormatLicense(string text)
    {
        // Normalises every line ending to \n, trims the whole text, and splits on blank lines,
        // including lines holding only whitespace. For example, "Title\n\n1. Grant\n\nline
        // one\nline two" gives three paragraphs; empty input gives one empty string, which is
        // skipped below, so nothing is yielded.
        var paragraphs = Regex.Split(text.ReplaceLineEndings("\n").Trim(), "\\n\\s*\\n");
        for (var index = 0; index < paragraphs.Length; index++)
        {
            // Trims each wrapped line and joins the lines with single spaces, so "line one\nline
            // two" becomes "line one line two".
            var flowed = string.Join(" ", paragraphs[index].Split('\n').Select(line => line.Trim())).Replace("  ", " ", StringComparison.Ordinal);
            if (flowed.Length == 0)
            {
                continue;
            }
            var paragraph = new Paragraph(new Run(flowed)) { Margin = new Thickness(0, 0, 0, 8) };
            // The first paragraph always gets title styling, even if it would also match a heading
            // or item pattern; the index still counts skipped empty paragraphs.
            if (index == 0)
            {
                paragraph.FontSize = 14;
                paragraph.FontWeight = FontWeights.Bold;
                paragraph.Foreground = SetupTheme.Brush(SetupTheme.Text);
            }
            else if (SectionHeading().IsMatch(flowed))
            {
                paragraph.Margin = new Thickness(0, 6, 0, 4);
                paragraph.FontWeight = FontWeights.SemiBold;
                paragraph.Foreground = SetupTheme.Brush(SetupTheme.Text);
            }
            else if (LetteredItem().IsMatch(flowed))
            {
                paragraph.Margin = new Thickness(14, 0, 0, 6);
            }
            yield return paragraph;
        }
    }

    /// <summary>
    /// Matches a number, a period, whitespace, a capital letter and then at most 60 further
    /// characters with no period through to the end. "1. Grant of License" matches; "1. Grant.
    /// Terms" and longer sentences do not.
    /// </summary>
    [GeneratedRegex(@"^\d+\.\s+[A-Z][^.]{0,60}$")]
    private static partial Regex SectionHeading();

    /// <summary>
    /// Matches a single lowercase letter, a period and whitespace at the start, such as "a. you
    /// may", and indents that paragraph by 14.
    /// </summary>
    [GeneratedRegex(@"^[a-z]\.\s")]
    private static partial Regex LetteredItem();
}
