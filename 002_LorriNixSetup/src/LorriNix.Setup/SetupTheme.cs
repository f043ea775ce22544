/*
 * Supplies the look of a setup UI built in code: hex colour constants, embedded fonts with system
 * fallbacks, frozen brushes, and factories for headers, cards, buttons and monograms. Both button
 * styles go through StylePill, which takes a pill template and a focus ring from static caches
 * keyed by height and upper-cases string labels. The template and focus ring are parsed from XAML
 * text on first use. Upper-casing is kept up by a content-change listener that is attached only
 * while the button is loaded. The check box template and scroll bar style are parsed once into
 * static properties when the class is first used.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace LorriNix.Setup;

[System.Reflection.Obfuscation(Exclude = false, ApplyToMembers = true)]
internal static class SetupTheme
{
    public const string WindowBackground = "#050608";
    public const string PanelBackground = "#0A0C0F";
    public const string Divider = "#1A1E23";
    public const string CardBackground = "#15181C";
    public const string CardBorder = "#262A30";
    public const string InputBackground = "#0C0E11";
    public const string InputBorder = "#2E333A";
    public const string Accent = "#008FFA";
    public const string AccentText = "#3AA8FF";
    public const string Text = "#F7F7F5";
    public const string MutedText = "#B4B9BF";
    public const string FaintText = "#80868E";
    public const string Success = "#4CD68E";
    public const string SuccessBackground = "#0D2519";
    public const string SuccessBorder = "#1E6343";
    public const string Warning = "#FFD27A";
    public const string Error = "#FF8792";
    public const string SecondaryButton = "#1B1E22";
    public const string SecondaryButtonBorder = "#2C3036";

    /// <summary>
    /// Pack URI for resources compiled into the LorriNix.Setup assembly; the font families below
    /// resolve their relative "./Fonts/" paths against it.
    /// </summary>
    private static readonly Uri FontBase = new("pack://application:,,,/LorriNix.Setup;component/");

    /// <summary>
    /// "#Inter" selects that family from font files in the Fonts resource folder; the comma list
    /// after it names fallbacks used when the embedded family cannot supply a glyph.
    /// </summary>
    public static FontFamily BodyFont { get; } = new(FontBase, "./Fonts/#Inter, Segoe UI");
    public static FontFamily DisplayFont { get; } = new(FontBase, "./Fonts/#Barlow Condensed, Bahnschrift SemiCondensed, Segoe UI");

    /// <summary>
    /// Uses the angle constructor with 90 degrees, so the gradient runs vertically with the top
    /// colour at the top. A string the converter cannot parse throws. Each call returns a new
    /// brush.
    /// </summary>
    public static Brush GlassFill(string top = "#1B1E23", string bottom = "#121418")
    {
        var brush = new LinearGradientBrush(
            (Color)ColorConverter.ConvertFromString(top)!,
            (Color)ColorConverter.ConvertFromString(bottom)!,
            90);
        // Freezing makes the brush read-only, so a caller cannot alter a shared look, and WPF can
        // skip change tracking for it.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Built the same way as GlassFill; Card and both button styles use it as the BorderBrush.
    /// </summary>
    public static Brush GlassRim(string top = "#3A3F46", string bottom = "#1E2126")
    {
        var brush = new LinearGradientBrush(
            (Color)ColorConverter.ConvertFromString(top)!,
            (Color)ColorConverter.ConvertFromString(bottom)!,
            90);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Accepts any string ColorConverter parses, such as the "#RRGGBB" constants above, and returns
    /// a new frozen brush on every call.
    /// </summary>
    public static SolidColorBrush Brush(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)!);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// An undefined value such as (SetupStep)0 has no label and throws ArgumentOutOfRangeException.
    /// </summary>
    public static string StepEyebrow(SetupStep step) => step switch
    {
        SetupStep.Access => "SECURE ACCESS",
        SetupStep.License => "LICENSE",
        SetupStep.Games => "GAMES & INSTALL",
        SetupStep.Ready => "READY",
        _ => throw new ArgumentOutOfRangeException(nameof(step)),
    };

    public static StackPanel PageHeader(string title, string subtitle, out TextBlock subtitleText)
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 18),
        };
        panel.Children.Add(new TextBlock
        {
            Text = title.ToUpperInvariant(),
            FontFamily = DisplayFont,
            FontSize = 38,
            FontWeight = FontWeights.Bold,
            LineHeight = 38,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Foreground = Brush(Text),
            TextWrapping = TextWrapping.Wrap,
        });
        subtitleText = new TextBlock
        {
            Text = subtitle,
            Margin = new Thickness(0, 8, 0, 0),
            FontSize = 13,
            Foreground = Brush(MutedText),
            TextWrapping = TextWrapping.Wrap,
        };
        panel.Children.Add(subtitleText);
        return panel;
    }

    /// <summary>
    /// Overload for callers that never update the subtitle; the out block is discarded.
    /// </summary>
    public static StackPanel PageHeader(string title, string subtitle) =>
        PageHeader(title, subtitle, out _);

    /// <summary>
    /// Only null is replaced by a default (10 below; 14 and 12 inside), so passing new Thickness(0)
    /// really removes the margin or padding.
    /// </summary>
    public static Border Card(UIElement child, Thickness? margin = null, Thickness? padding = null)
    {
        return new Border
        {
            Margin = margin ?? new Thickness(0, 0, 0, 10),
            Padding = padding ?? new Thickness(14, 12, 14, 12),
            CornerRadius = new CornerRadius(16),
            Background = GlassFill(),
            BorderBrush = GlassRim(),
            BorderThickness = new Thickness(1),
            Child = child,
        };
    }

    /// <summary>
    /// StylePill sets shape, font and template only, so the colour and border settings here and in
    /// StyleSecondary decide the look. Primary buttons get a wider minimum, 120 against 88.
    /// </summary>
    public static void StylePrimary(Button button, double height = 42)
    {
        StylePill(button, height, 120);
        button.Foreground = Brushes.White;
        button.Background = GlassFill("#0A4F86", "#073258");
        button.BorderBrush = GlassRim("#4DB0FF", "#0F5A94");
        button.BorderThickness = new Thickness(1);
    }

    public static void StyleSecondary(Button button, double height = 42)
    {
        StylePill(button, height, 88);
        button.Foreground = Brush(Text);
        button.Background = GlassFill("#24272C", SecondaryButton);
        button.BorderBrush = GlassRim("#41464D", SecondaryButtonBorder);
        button.BorderThickness = new Thickness(1);
    }

    /// <summary>
    /// The template and focus ring come from caches keyed by height, so every 42px button shares
    /// one parsed template and one ring. Setting Effect to null clears any effect the button had
    /// before.
    /// </summary>
    private static void StylePill(Button button, double height, double minWidth)
    {
        button.Height = height;
        button.MinWidth = minWidth;
        button.Padding = new Thickness(22, 0, 22, 0);
        button.FontFamily = BodyFont;
        button.FontSize = 12;
        button.FontWeight = FontWeights.SemiBold;
        // The corner radius is fixed into the template at half of this height, for example 21 for
        // a height of 42. If Height is changed later without restyling, the ends stop being
        // semicircles.
        button.Template = PillTemplate(height);
        button.FocusVisualStyle = PillFocusRing(height);
        button.Cursor = Cursors.Hand;
        button.Effect = null;
        UpperCaseLabel(button);
    }

    /// <summary>
    /// Marks buttons whose label upkeep is already wired, so restyling a button does not attach its
    /// handlers twice. Only the presence of a key is checked, and an entry goes away once its
    /// button is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Button, object> UpperCased = [];
    /// <summary>
    /// Descriptor for Button.Content, used to get change notifications for a property that has no
    /// change event of its own.
    /// </summary>
    private static readonly DependencyPropertyDescriptor ContentDescriptor =
        DependencyPropertyDescriptor.FromProperty(ContentControl.ContentProperty, typeof(Button));

    /// <summary>
    /// Non-string content, such as a TextBlock, is left as it is.
    /// </summary>
    private static void UpperCaseLabel(Button button)
    {
        // Returns early when StylePrimary or StyleSecondary runs again on the same button.
        if (UpperCased.TryGetValue(button, out _))
        {
            return;
        }
        UpperCased.Add(button, UpperCased);
        void Apply()
        {
            // Writing only when the text differs ends the loop its own change event starts. For
            // example, "Next" is set to "NEXT", the change fires Apply again, and "NEXT" now
            // matches its upper-case form, so nothing more is written.
            if (button.Content is string text && text != text.ToUpperInvariant())
            {
                button.Content = text.ToUpperInvariant();
            }
        }

        Apply();
        // One delegate instance is kept so RemoveValueChanged matches exactly the handler that was
        // added.
        EventHandler changed = (_, _) => Apply();
        void Listen()
        {
            // Removing before adding keeps a single subscription when Loaded fires more than once,
            // for example after the button is re-parented.
            ContentDescriptor.RemoveValueChanged(button, changed);
            ContentDescriptor.AddValueChanged(button, changed);
        }
        // The descriptor holds the button strongly, so it listens only while the button is loaded.
        if (button.IsLoaded) Listen();
        // Calling Apply on load catches any content assigned while the button was unloaded and no
        // listener was attached.
        button.Loaded += (_, _) => { Apply(); Listen(); };
        button.Unloaded += (_, _) => ContentDescriptor.RemoveValueChanged(button, changed);
    }

    /// <summary>
    /// Content is styled before the button is returned, so its label is already upper case. The
    /// automation name keeps the caller's casing for screen readers.
    /// </summary>
    public static Button PrimaryButton(string text, string automationName, double height = 44)
    {
        var button = new Button { Content = text };
        StylePrimary(button, height);
        System.Windows.Automation.AutomationProperties.SetName(button, automationName);
        return button;
    }

    /// <summary>
    /// Same as PrimaryButton but with the secondary look; the name avoids a clash with the
    /// SecondaryButton colour constant.
    /// </summary>
    public static Button SecondaryButtonFor(string text, string automationName, double height = 44)
    {
        var button = new Button { Content = text };
        StyleSecondary(button, height);
        System.Windows.Automation.AutomationProperties.SetName(button, automationName);
        return button;
    }

    /// <summary>
    /// The corner radius is a quarter of the side: size 36 gives radius 9 and a 16pt letter, and a
    /// size below 32 drops the letter to 13pt. The colours go through Brush, so they must be
    /// strings ColorConverter can parse.
    /// </summary>
    public static Border Monogram(string text, double size = 36, string background = "#1C1F24", string foreground = Text)
    {
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 4),
            Background = Brush(background),
            Child = new TextBlock
            {
                Text = text,
                FontFamily = DisplayFont,
                FontSize = size < 32 ? 13 : 16,
                FontWeight = FontWeights.Bold,
                Foreground = Brush(foreground),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
    }

    // A focus visual is used verbatim as the control's FocusVisualStyle, so it is a Style that
    // supplies a template. It sits 3px outside the button so the round ring never sags into the
    // pill on its long sides.
    private static readonly Dictionary<double, Style> PillFocusRings = [];

    /// <summary>
    /// The ring is 3px larger on each side, so its radius comes from height + 6. For example,
    /// height 42 gives a 48px ring with radius 24, which keeps the ring concentric with the pill.
    /// </summary>
    public static Style PillFocusRing(double height)
    {
        if (PillFocusRings.TryGetValue(height, out var cached))
        {
            return cached;
        }
        var radius = Radius(height + 6);
        // The radius is spliced into the XAML text, so Radius formats it with the invariant
        // culture. Otherwise a culture that uses a comma would write "21,5", which XAML does not
        // read as one number.
        var ring = (Style)XamlReader.Parse(
            "<Style xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\n" +
            "       xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">\n" +
            "    <Setter Property=\"Control.Template\">\n" +
            "        <Setter.Value>\n" +
            "            <ControlTemplate>\n" +
            "                <Border CornerRadius=\"" + radius + "\" Margin=\"-3\" BorderBrush=\"#7CC4FF\" BorderThickness=\"1.5\" SnapsToDevicePixels=\"True\" />\n" +
            "            </ControlTemplate>\n" +
            "        </Setter.Value>\n" +
            "    </Setter>\n" +
            "</Style>");
        PillFocusRings[height] = ring;
        return ring;
    }

    private static readonly Dictionary<double, ControlTemplate> PillTemplates = [];

    /// <summary>
    /// The hit-test-invisible Shade overlay tints the surface: white at 0.08 on hover, then black
    /// at 0.16 while pressed. The pressed trigger comes later, so it wins when both are true. A
    /// disabled button dims the whole Root to 0.55. The presenter's margin is bound to Padding, so
    /// StylePill's 22px becomes the inner side spacing. RecognizesAccessKey turns an underscore in
    /// the text into an access key.
    /// </summary>
    public static ControlTemplate PillTemplate(double height)
    {
        if (PillTemplates.TryGetValue(height, out var cached))
        {
            return cached;
        }
        var radius = Radius(height);
        var template = (ControlTemplate)XamlReader.Parse(
            "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\n" +
            "                 xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\n" +
            "                 TargetType=\"{x:Type Button}\">\n" +
            "    <Grid x:Name=\"Root\" SnapsToDevicePixels=\"True\">\n" +
            "        <Border x:Name=\"Surface\"\n" +
            "                Background=\"{TemplateBinding Background}\"\n" +
            "                BorderBrush=\"{TemplateBinding BorderBrush}\"\n" +
            "                BorderThickness=\"{TemplateBinding BorderThickness}\"\n" +
            "                CornerRadius=\"" + radius + "\" />\n" +
            "        <Border x:Name=\"Shade\" CornerRadius=\"" + radius + "\" Background=\"White\" Opacity=\"0\" IsHitTestVisible=\"False\" />\n" +
            "        <ContentPresenter HorizontalAlignment=\"Center\"\n" +
            "                          VerticalAlignment=\"Center\"\n" +
            "                          Margin=\"{TemplateBinding Padding}\"\n" +
            "                          RecognizesAccessKey=\"True\" />\n" +
            "    </Grid>\n" +
            "    <ControlTemplate.Triggers>\n" +
            "        <Trigger Property=\"IsMouseOver\" Value=\"True\">\n" +
            "            <Setter TargetName=\"Shade\" Property=\"Opacity\" Value=\"0.08\" />\n" +
            "        </Trigger>\n" +
            "        <Trigger Property=\"IsPressed\" Value=\"True\">\n" +
            "            <Setter TargetName=\"Shade\" Property=\"Background\" Value=\"Black\" />\n" +
            "            <Setter TargetName=\"Shade\" Property=\"Opacity\" Value=\"0.16\" />\n" +
            "        </Trigger>\n" +
            "        <Trigger Property=\"IsEnabled\" Value=\"False\">\n" +
            "            <Setter TargetName=\"Root\" Property=\"Opacity\" Value=\"0.55\" />\n" +
            "        </Trigger>\n" +
            "    </ControlTemplate.Triggers>\n" +
            "</ControlTemplate>");
        PillTemplates[height] = template;
        return template;
    }

    /// <summary>
    /// "0.##" drops trailing zeros and keeps at most two decimals: 42 gives "21", 43 gives "21.5"
    /// and 42.333 gives "21.17".
    /// </summary>
    private static string Radius(double height) =>
        (height / 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The tick is collapsed unless the box is checked. The keyboard-focus trigger is declared
    /// after IsChecked, so its border colour wins on a focused, checked box. The Transparent grid
    /// background makes the gap between box and label clickable too. Because the template is parsed
    /// during type initialization, a XAML error here fails first use of any SetupTheme member.
    /// </summary>
    public static ControlTemplate CheckBoxTemplate { get; } = (ControlTemplate)XamlReader.Parse(
        "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\n" +
        "                 xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\n" +
        "                 TargetType=\"{x:Type CheckBox}\">\n" +
        "    <Grid Background=\"Transparent\">\n" +
        "        <Grid.ColumnDefinitions>\n" +
        "            <ColumnDefinition Width=\"Auto\" />\n" +
        "            <ColumnDefinition Width=\"*\" />\n" +
        "        </Grid.ColumnDefinitions>\n" +
        "        <Border x:Name=\"Box\" Width=\"20\" Height=\"20\" CornerRadius=\"5\" VerticalAlignment=\"{TemplateBinding VerticalContentAlignment}\" Margin=\"0,1,0,0\"\n" +
        "                Background=\"#0C0E11\" BorderBrush=\"#4A5058\" BorderThickness=\"1.5\">\n" +
        "            <Path x:Name=\"Tick\" Data=\"M 4 10 L 8 14 L 16 5\" Stroke=\"White\" StrokeThickness=\"2.2\"\n" +
        "                  StrokeStartLineCap=\"Round\" StrokeEndLineCap=\"Round\" StrokeLineJoin=\"Round\"\n" +
        "                  Stretch=\"None\" Visibility=\"Collapsed\" Margin=\"0,0,0,0\" />\n" +
        "        </Border>\n" +
        "        <ContentPresenter Grid.Column=\"1\" Margin=\"12,0,0,0\" VerticalAlignment=\"{TemplateBinding VerticalContentAlignment}\" RecognizesAccessKey=\"True\" />\n" +
        "    </Grid>\n" +
        "    <ControlTemplate.Triggers>\n" +
        "        <Trigger Property=\"IsChecked\" Value=\"True\">\n" +
        "            <Setter TargetName=\"Box\" Property=\"Background\" Value=\"#008FFA\" />\n" +
        "            <Setter TargetName=\"Box\" Property=\"BorderBrush\" Value=\"#008FFA\" />\n" +
        "            <Setter TargetName=\"Tick\" Property=\"Visibility\" Value=\"Visible\" />\n" +
        "        </Trigger>\n" +
        "        <Trigger Property=\"IsKeyboardFocused\" Value=\"True\">\n" +
        "            <Setter TargetName=\"Box\" Property=\"BorderBrush\" Value=\"#7CC4FF\" />\n" +
        "        </Trigger>\n" +
        "        <Trigger Property=\"IsEnabled\" Value=\"False\">\n" +
        "            <Setter Property=\"Opacity\" Value=\"0.5\" />\n" +
        "        </Trigger>\n" +
        "    </ControlTemplate.Triggers>\n" +
        "</ControlTemplate>");

    /// <summary>
    /// Gives an 8px vertical bar with invisible page-up and page-down repeat buttons, so clicks on
    /// the track still page. IsDirectionReversed puts the minimum at the top. The horizontal
    /// trigger sets Height to 0, so horizontal bars take no space.
    /// </summary>
    public static Style ScrollBarStyle { get; } = (Style)XamlReader.Parse(
        "<Style xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\n" +
        "       xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\n" +
        "       TargetType=\"{x:Type ScrollBar}\">\n" +
        "    <Setter Property=\"Width\" Value=\"8\" />\n" +
        "    <Setter Property=\"MinWidth\" Value=\"8\" />\n" +
        "    <Setter Property=\"Background\" Value=\"Transparent\" />\n" +
        "    <Setter Property=\"Template\">\n" +
        "        <Setter.Value>\n" +
        "            <ControlTemplate TargetType=\"{x:Type ScrollBar}\">\n" +
        "                <Track x:Name=\"PART_Track\" IsDirectionReversed=\"True\">\n" +
        "                    <Track.DecreaseRepeatButton>\n" +
        "                        <RepeatButton Command=\"ScrollBar.PageUpCommand\" Opacity=\"0\" Focusable=\"False\" />\n" +
        "                    </Track.DecreaseRepeatButton>\n" +
        "                    <Track.Thumb>\n" +
        "                        <Thumb>\n" +
        "                            <Thumb.Template>\n" +
        "                                <ControlTemplate TargetType=\"{x:Type Thumb}\">\n" +
        "                                    <Border x:Name=\"ThumbSurface\" CornerRadius=\"4\" Margin=\"1,2,1,2\" Background=\"#3A3F46\" />\n" +
        "                                    <ControlTemplate.Triggers>\n" +
        "                                        <Trigger Property=\"IsMouseOver\" Value=\"True\">\n" +
        "                                            <Setter TargetName=\"ThumbSurface\" Property=\"Background\" Value=\"#565C64\" />\n" +
        "                                        </Trigger>\n" +
        "                                    </ControlTemplate.Triggers>\n" +
        "                                </ControlTemplate>\n" +
        "                            </Thumb.Template>\n" +
        "                        </Thumb>\n" +
        "                    </Track.Thumb>\n" +
        "                    <Track.IncreaseRepeatButton>\n" +
        "                        <RepeatButton Command=\"ScrollBar.PageDownCommand\" Opacity=\"0\" Focusable=\"False\" />\n" +
        "                    </Track.IncreaseRepeatButton>\n" +
        "                </Track>\n" +
        "            </ControlTemplate>\n" +
        "        </Setter.Value>\n" +
        "    </Setter>\n" +
        "    <Style.Triggers>\n" +
        "        <Trigger Property=\"Orientation\" Value=\"Horizontal\">\n" +
        "            <Setter Property=\"Width\" Value=\"Auto\" />\n" +
        "            <Setter Property=\"Height\" Value=\"0\" />\n" +
        "        </Trigger>\n" +
        "    </Style.Triggers>\n" +
        "</Style>");
}
