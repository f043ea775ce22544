/*
 * Builds the last Setup screen from one SetupCompletion record: a drawn check badge, a header with
 * the installed version and a count of ready companions, a two-tile summary, an optional guidance
 * card, and one default button. Every value is read once in the constructor, and the page keeps no
 * state of its own afterwards. The caller's close action is the only thing the page calls back
 * into. The opensHub flag changes only the button's second text argument, not what a click does.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace LorriNix.Setup;

/// <summary>
/// Input for the completion page: Guidance may be null, empty or whitespace, and then no guidance
/// card is shown.
/// </summary>
internal sealed record SetupCompletion(
    string Version,
    int CompanionsReady,
    int CompanionsPending,
    string Guidance,
    bool RestartRequired = false);

internal sealed class SetupCompletePage : UserControl
{
    public SetupCompletePage(SetupCompletion completion, Action close, bool opensHub)
    {
        var stack = new StackPanel();
        // A drawn checkmark, not a checkmark character.
        var mark = new Border
        {
            Width = 64,
            Height = 64,
            CornerRadius = new CornerRadius(32),
            Margin = new Thickness(0, 4, 0, 18),
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = SetupTheme.Brush(SetupTheme.SuccessBackground),
            BorderBrush = SetupTheme.Brush(SetupTheme.SuccessBorder),
            BorderThickness = new Thickness(1.5),
            Child = new Path
            {
                Width = 26,
                Height = 26,
                Stretch = Stretch.Uniform,
                Stroke = SetupTheme.Brush(SetupTheme.Success),
                StrokeThickness = 3,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Data = Geometry.Parse("M 2 13 L 9 20 L 24 4"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        // The badge is only a shape with no text, so this gives screen readers a name for it.
        AutomationProperties.SetName(mark, "Installed");
        stack.Children.Add(mark);

        // Picks the sentence by count: 0 has its own wording, 1 is singular, and any other value,
        // such as 3, becomes "3 game companions are ready."
        var counts = completion.CompanionsReady switch
        {
            0 => "No game companion was needed on this PC yet.",
            1 => "1 game companion is ready.",
            var n => $"{n} game companions are ready."
        };
        // The header's second line joins the version sentence and the count sentence with a
        // newline.
        stack.Children.Add(SetupTheme.PageHeader(
            "LorriNix Hub is ready.",
            $"LorriNix Hub {completion.Version} is installed.\n{counts}"));

        // Two equal star columns split the width in half, and the tiles' inner margins of 6 each
        // leave a 12-unit gap between them.
        var summary = new Grid { Margin = new Thickness(0, 0, 0, 2) };
        summary.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        summary.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        summary.Children.Add(Tile("LorriNix Hub", $"{completion.Version} installed", new Thickness(0, 0, 6, 10)));
        // The pending count appears only when it is above zero: 2 ready and 1 pending reads "2
        // ready · 1 to finish in Hub", while 2 ready and 0 pending reads "2 ready".
        var companions = Tile(
            "Game companions",
            completion.CompanionsPending > 0
                ? $"{completion.CompanionsReady} ready · {completion.CompanionsPending} to finish in Hub"
                : $"{completion.CompanionsReady} ready",
            new Thickness(6, 0, 0, 10));
        // The version tile stays in column 0 by default, so only this tile needs an explicit
        // column.
        Grid.SetColumn(companions, 1);
        summary.Children.Add(companions);
        stack.Children.Add(summary);

        if (!string.IsNullOrWhiteSpace(completion.Guidance))
        {
            var note = new TextBlock
            {
                Text = completion.Guidance,
                FontSize = 12,
                Foreground = SetupTheme.Brush("#D7DCE2"),
                TextWrapping = TextWrapping.Wrap
            };
            stack.Children.Add(SetupTheme.Card(note));
        }

        // The star column takes up the spare width, which pushes the Auto-sized button to the
        // right edge.
        var actions = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var finish = SetupTheme.PrimaryButton(
            "Close",
            opensHub ? "Close Setup and open LorriNix Hub" : "Close Setup",
            44);
        // A click does nothing on this page except call the caller's close action.
        finish.Click += (_, _) => close();
        // IsDefault lets the Enter key press this button.
        finish.IsDefault = true;
        Grid.SetColumn(finish, 1);
        actions.Children.Add(finish);
        stack.Children.Add(actions);
        Content = stack;
    }

    /// <summary>
    /// Builds a card with a small muted label above a bold, wrapping value, and passes the caller's
    /// margin through to the card.
    /// </summary>
    private static Border Tile(string label, string value, Thickness margin)
    {
        var inner = new StackPanel();
        inner.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 11,
            Foreground = SetupTheme.Brush(SetupTheme.MutedText)
        });
        inner.Children.Add(new TextBlock
        {
            Text = value,
            Margin = new Thickness(0, 4, 0, 0),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = SetupTheme.Brush(SetupTheme.Text),
            TextWrapping = TextWrapping.Wrap
        });
        return SetupTheme.Card(inner, margin);
    }
}
