/*
 * Builds and runs the Setup sign-in screen in code. It shows a card offering Patreon, an access
 * key or an account saved on this PC, plus a status panel for progress, success and failures with
 * recovery and report buttons. Each sign-in path clears the lease, records its method in
 * _lastMethod and passes AuthenticateAsync a delegate that yields a grant and an optional session;
 * _working makes every entry point ignore a second attempt. Without a release or embedded package
 * no access client exists, so each action runs the preview continuation or paints a preview-only
 * message. Closing the shell cancels and disposes _lifetime, whose token the network and report
 * calls observe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Reflection;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using LorriNix.Contracts;
using LorriNix.Installation;
using Path = System.IO.Path;

namespace LorriNix.Setup;

internal sealed partial class SetupAccessPage : UserControl, ISetupFailureScreen, ISetupShellPage
{
    // One Setup-to-Setup handoff per process, so a Setup that is itself a download from another
    // Setup cannot ping-pong between two releases indefinitely.
    internal static bool SelfUpdateUsed { get; set; }

    /// <summary>
    /// Which path produced the last attempt; SetAccessState, OnRetry and ShowKeyField branch on it,
    /// and None stays until a sign-in starts.
    /// </summary>
    private enum SignInMethod
    {
        None,
        Patreon,
        AccessKey,
        RestoredSession
    }

    /// <summary>
    /// Status panel parts: PaintState colours the dot, title and border, and each caller writes the
    /// title and detail text afterwards.
    /// </summary>
    private readonly TextBlock _stateTitle = new();
    private readonly TextBlock _stateDetail = new();
    private readonly Border _statePanel = new();
    private readonly Ellipse _stateDot = new() { Width = 8, Height = 8 };

    /// <summary>
    /// The secret input; StartAccessKeySignIn reads its text once and clears the box before the
    /// length check or any network call.
    /// </summary>
    private readonly PasswordBox _accessKey = new();
    private readonly TextBlock _accessKeyHint = new();
    /// <summary>
    /// Each action button is created once with the page; the Create methods called from the
    /// constructor attach its handlers, and later code only shows, hides, enables or changes its
    /// default role.
    /// </summary>
    private readonly Button _patreonAction = SetupTheme.PrimaryButton("Continue with Patreon", "Continue with Patreon", 44);
    private readonly Button _accessKeyAction = SetupTheme.SecondaryButtonFor("Use key", "Use access key", 40);
    private readonly Button _closeKeyAction = SetupTheme.SecondaryButtonFor("Cancel", "Hide the access key field", 32);
    private readonly TextBlock _keyOffer;
    private readonly StackPanel _keyPanel = new();
    private readonly StackPanel _signInMethods = new();
    private readonly StackPanel _savedAccount = new();
    private readonly TextBlock _savedName = new();
    private readonly TextBlock _savedSource = new();
    private readonly TextBlock _savedContinueText = new();
    private readonly Button _savedAction = SetupTheme.PrimaryButton("Continue", "Continue with the saved account", 44);
    /// <summary>
    /// _otherAccountLink sits under a saved account and swaps back to the sign-in methods;
    /// _signedInOtherLink appears only after success and runs SignInAgain.
    /// </summary>
    private readonly TextBlock _otherAccountLink;
    private readonly TextBlock _signedInOtherLink;
    private Border? _signInCard;
    /// <summary>
    /// _saved is the account ContinueWithSavedAccount restores from, and ShowSavedAccount(null)
    /// clears it. Once _switchingAccount is set, the Patreon button opens a private window when one
    /// is available.
    /// </summary>
    private AccountCache? _saved;
    private bool _switchingAccount;
    private readonly Button _continueAction = SetupTheme.PrimaryButton("Continue", "Continue to the license", 40);
    /// <summary>
    /// Status-panel buttons get their style and handlers in CreateStatePanel; SetAccessState
    /// decides which of them are visible.
    /// </summary>
    private readonly Button _retryAction = new() { Content = "Retry" };
    private readonly Button _getLatestAction = new() { Content = "Get latest" };
    private readonly Button _cancelSignInAction = new() { Content = "Cancel sign-in" };
    private readonly Button _otherAccountAction = new() { Content = "Use another Patreon account" };
    private readonly Button _saveReportAction = new() { Content = "Save report file" };
    private readonly Button _sendReportAction = new() { Content = "Send report" };
    private readonly StackPanel _stateActions = new();
    private readonly WrapPanel _recoveryActions = new();
    private readonly WrapPanel _reportActions = new();
    private readonly TextBlock _reportStatus = new();
    /// <summary>
    /// Read-only box holding a report reference or address, so the text can still be selected by
    /// hand when the clipboard copy fails.
    /// </summary>
    private readonly TextBox _copyableText = new();
    private readonly Button _copyAction = new() { Content = "Copy" };
    private readonly Grid _copyRow = new();

    /// <summary>
    /// Constructor inputs kept for the page lifetime; wherever both are consulted, _release wins
    /// over _embeddedPreview.
    /// </summary>
    private readonly string? _previewState;
    private readonly string? _previewVersion;
    private readonly SetupPrivateReleaseMetadata? _release;
    private readonly SetupEmbeddedPackagePreview? _embeddedPreview;
    private readonly Action<SetupAccessGrant, string, SetupDesktopSession, DateTimeOffset>? _onAuthorized;
    private readonly Action? _previewContinue;
    /// <summary>
    /// _accessClient and _installId are both null in pure preview mode; each action checks
    /// _accessClient first and falls back to preview behaviour.
    /// </summary>
    private readonly SetupAccessClient? _accessClient;
    private readonly string? _installId;
    private readonly bool _devSetup;
    /// <summary>
    /// _lifetime spans the whole page and is cancelled and disposed on shell close; _attempt is the
    /// per-attempt source that CancelSignIn cancels.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private CancellationTokenSource? _attempt;
    /// <summary>
    /// _lease holds the grant, and session if any, from the last sign-in. Each new attempt nulls
    /// it, OnRetry may reuse it, and the report paths read and renew it.
    /// </summary>
    private SetupGrantLease? _lease;
    /// <summary>
    /// _failure is the status last painted by SetAccessState and is null after success or a neutral
    /// view; _authorized is what OnContinue hands to the callback.
    /// </summary>
    private SetupSignInStatus? _failure;
    private (SetupAccessGrant Grant, SetupDesktopSession? Session, DateTimeOffset CurrentTime)? _authorized;
    private SignInMethod _lastMethod;
    /// <summary>
    /// _working gates every sign-in entry point; _reportBusy does the same for the save and send
    /// report actions.
    /// </summary>
    private bool _working;
    private bool _reportBusy;
    private bool _sessionReuseTried;
    private bool _closed;
    /// <summary>
    /// _lastError and _lastStage feed the diagnostic report; the stage stays SignIn until a failure
    /// records another one.
    /// </summary>
    private Exception? _lastError;
    private SetupStage _lastStage = SetupStage.SignIn;

    public SetupAccessPage(
        string previewState,
        SetupPrivateReleaseMetadata? release = null,
        Action<SetupAccessGrant, string, SetupDesktopSession, DateTimeOffset>? onAuthorized = null,
        string? previewVersion = null,
        SetupEmbeddedPackagePreview? embeddedPreview = null,
        Action? previewContinue = null)
    {
        _previewState = previewState;
        _previewVersion = previewVersion;
        _release = release;
        _embeddedPreview = embeddedPreview;
        _onAuthorized = onAuthorized;
        _previewContinue = previewContinue;
        // The dev flag comes from the release channel when a release exists, else from the
        // embedded build version with a case-sensitive ordinal prefix test: "dev.17" gives true,
        // "Dev.17" or "1.2.0" false, and no release with no preview gives false.
        _devSetup = release is not null
            ? release.Channel == "dev"
            : embeddedPreview?.BuildVersion.StartsWith("dev.", StringComparison.Ordinal) == true;
        // Only a real release or embedded package gets an install id and an access client; without
        // either the page is a visual preview and sends nothing.
        if (release is not null || embeddedPreview is not null)
        {
            _installId = SetupInstallIdentity.GetOrCreate(ProductPaths.ForCurrentUser().DataRoot);
            _accessClient = new SetupAccessClient(LorriNixWorkerEndpoint.BaseUri);
        }
        // These link handlers touch fields such as _keyPanel and _savedAccount, which are
        // initialised above, so the links are ready before any click.
        _keyOffer = LinkText("Gift code or collaborator?", "Connect with an access key", () => ShowKeyField(true));
        _otherAccountLink = LinkText(
            "Use another account",
            "Sign in with another account",
            () => ShowSavedAccount(null));
        _signedInOtherLink = LinkText("Use another account", "Sign in with another account", SignInAgain);
        // Hidden until ShowAuthorized reveals it after a successful sign-in.
        _signedInOtherLink.Visibility = Visibility.Collapsed;
        // The page itself takes no keyboard focus, so Tab moves straight into its controls.
        IsTabStop = false;
        Focusable = false;

        var content = new StackPanel();
        // The subtitle depends on the mode: preview says nothing is sent, and a process that
        // already handed off to an updated Setup asks for one more sign-in.
        content.Children.Add(SetupTheme.PageHeader("Connect to install.",
            _accessClient is not null
                ? (SelfUpdateUsed
                    ? "LorriNix Setup was updated. Sign in once more with your LorriNix Patreon membership."
                    : "Sign in with your LorriNix Patreon membership.")
                : "Sign in with your LorriNix Patreon membership. Visual preview: nothing is sent."));
        // Kept in a field so ShowAuthorized can hide the card and SignInAgain can show it again.
        _signInCard = CreateSignInCard();
        content.Children.Add(_signInCard);
        content.Children.Add(CreateStatePanel());
        content.Children.Add(_signedInOtherLink);
        content.Children.Add(LinkText("New to LorriNix? Get LorriNix", "Open the LorriNix website", OpenWebsite));
        Content = content;

        // The initial state paints the panel before the page loads. Any string SetPreviewState
        // does not match, including "required", gives the plain sign-in-required view with the
        // panel hidden.
        SetPreviewState(previewState);
        // Reopening Setup offers the account saved on this PC.
        if (_accessClient is not null)
        {
            // Loaded can fire again when the control re-enters the visual tree. The flag is set
            // before the await, so the saved account is read at most once per page even if a
            // second Loaded arrives mid-read; a failure is only logged and the sign-in methods
            // stay shown.
            Loaded += async (_, _) =>
            {
                if (_sessionReuseTried)
                    return;
                _sessionReuseTried = true;
                try { await LoadSavedAccountAsync(); }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                { SetupLog.Current.Warning($"The saved LorriNix account could not be read: {SetupLog.Describe(ex)}"); }
            };
        }
    }

    // The release this Setup carries wins over the bundled product version.
    public string DisplayVersion => _release?.DisplayVersion ?? _previewVersion ?? SetupInstallPage.ReadBundledProductVersion();

    /// <summary>
    /// Closing is never vetoed from this page; the event args are left unchanged.
    /// </summary>
    public void OnShellClosing(System.ComponentModel.CancelEventArgs e)
    {
    }

    public void OnShellClosed()
    {
        // A second call returns here without touching the already disposed source. Cancelling
        // before disposing lets pending awaits that hold the token observe the cancellation.
        if (_closed)
            return;
        _closed = true;
        _lifetime.Cancel();
        _lifetime.Dispose();
        // The client is disposed only after the token is cancelled, so calls still using it have
        // already been asked to stop.
        _accessClient?.Dispose();
    }

    /// <summary>
    /// The null-forgiving lookup assumes the page sits in a window whenever a dialog needs an
    /// owner, as in OnSendReport.
    /// </summary>
    private Window OwnerWindow => Window.GetWindow(this)!;

    private Border CreateSignInCard()
    {
        // The saved-account panel and the method list share one grid cell, and ShowSavedAccount
        // keeps only one of them visible.
        var panel = new Grid();
        panel.Children.Add(CreateSavedAccountPanel());
        panel.Children.Add(_signInMethods);
        var methods = _signInMethods;

        var patreon = new Grid();
        patreon.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        patreon.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        patreon.Children.Add(CreatePatreonIcon());
        var patreonText = MethodText("Sign in with Patreon", "Your active LorriNix membership on Patreon.");
        Grid.SetColumn(patreonText, 1);
        patreon.Children.Add(patreonText);
        methods.Children.Add(patreon);
        _patreonAction.Margin = new Thickness(0, 14, 0, 0);
        _patreonAction.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Patreon starts as the Enter default; ShowSavedAccount, ShowKeyField and ShowAuthorized
        // later move that role or drop it.
        _patreonAction.IsDefault = true;
        // A private window is used only after the user chose another account, with a real client
        // and a private browser available; otherwise the default browser opens.
        _patreonAction.Click += (_, _) =>
            StartPatreonSignIn(_switchingAccount && _accessClient is not null && SetupPrivateBrowser.IsAvailable);
        methods.Children.Add(_patreonAction);
        methods.Children.Add(_keyOffer);

        _keyPanel.Children.Add(new Border
        {
            Height = 1,
            Margin = new Thickness(0, 14, 0, 12),
            Background = SetupTheme.Brush(SetupTheme.Divider)
        });
        var keyHeader = new Grid();
        keyHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        keyHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        keyHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        keyHeader.Children.Add(CreateKeyIcon());
        var keyText = MethodText("Access key", "Enter the key shared with you.");
        Grid.SetColumn(keyText, 1);
        keyHeader.Children.Add(keyText);
        StyleSmallButton(_closeKeyAction);
        _closeKeyAction.Click += (_, _) => ShowKeyField(false);
        Grid.SetColumn(_closeKeyAction, 2);
        keyHeader.Children.Add(_closeKeyAction);
        _keyPanel.Children.Add(keyHeader);

        var keyRow = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        keyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        keyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The box caps input at 128 characters, the same upper bound StartAccessKeySignIn checks;
        // the lower bound of 16 is checked only there.
        _accessKey.MaxLength = 128;
        _accessKey.Height = 40;
        _accessKey.FontSize = 13;
        _accessKey.Foreground = SetupTheme.Brush(SetupTheme.Text);
        _accessKey.CaretBrush = SetupTheme.Brush(SetupTheme.Text);
        _accessKey.VerticalContentAlignment = VerticalAlignment.Center;
        _accessKey.Template = RoundedPasswordBoxTemplate();
        // The hint overlays the empty box in the same grid cell and collapses once a single
        // character is typed.
        _accessKey.PasswordChanged += (_, _) =>
            _accessKeyHint.Visibility = _accessKey.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Enter submits the key and is marked handled, so no other handler acts on the same key
        // press.
        _accessKey.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter)
                return;
            e.Handled = true;
            StartAccessKeySignIn();
        };
        AutomationProperties.SetName(_accessKey, "LorriNix access key input");
        keyRow.Children.Add(_accessKey);
        _accessKeyHint.Text = "Enter your access key";
        _accessKeyHint.FontSize = 13;
        _accessKeyHint.Foreground = SetupTheme.Brush(SetupTheme.FaintText);
        _accessKeyHint.Margin = new Thickness(14, 0, 0, 0);
        _accessKeyHint.VerticalAlignment = VerticalAlignment.Center;
        // Hit testing is off so clicks on the hint fall through to the password box underneath.
        _accessKeyHint.IsHitTestVisible = false;
        keyRow.Children.Add(_accessKeyHint);
        _accessKeyAction.Margin = new Thickness(10, 0, 0, 0);
        _accessKeyAction.Click += (_, _) => StartAccessKeySignIn();
        Grid.SetColumn(_accessKeyAction, 1);
        keyRow.Children.Add(_accessKeyAction);
        _keyPanel.Children.Add(keyRow);
        // The key panel starts collapsed; ShowKeyField opens it from the offer link.
        _keyPanel.Visibility = Visibility.Collapsed;
        methods.Children.Add(_keyPanel);

        return SetupTheme.Card(panel, padding: new Thickness(16, 16, 16, 14));
    }

    private UIElement CreateSavedAccountPanel()
    {
        // Built once; ShowSavedAccount fills the name, source line and button text each time an
        // account is offered.
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(CreatePatreonIcon());
        var text = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        _savedName.FontSize = 14;
        _savedName.FontWeight = FontWeights.SemiBold;
        _savedName.Foreground = SetupTheme.Brush(SetupTheme.Text);
        _savedName.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(_savedName);
        _savedSource.Margin = new Thickness(0, 3, 0, 0);
        _savedSource.FontSize = 11;
        _savedSource.Foreground = SetupTheme.Brush(SetupTheme.MutedText);
        _savedSource.TextWrapping = TextWrapping.Wrap;
        text.Children.Add(_savedSource);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        _savedAccount.Children.Add(row);

        _savedContinueText.TextTrimming = TextTrimming.CharacterEllipsis;
        _savedAction.Content = _savedContinueText;
        _savedAction.Margin = new Thickness(0, 14, 0, 0);
        _savedAction.HorizontalAlignment = HorizontalAlignment.Stretch;
        _savedAction.IsDefault = true;
        // A click or Enter continues with whatever _saved holds at that moment.
        _savedAction.Click += (_, _) => ContinueWithSavedAccount();
        _savedAccount.Children.Add(_savedAction);
        _savedAccount.Children.Add(_otherAccountLink);
        // Hidden until LoadSavedAccountAsync or the "saved" preview state offers an account.
        _savedAccount.Visibility = Visibility.Collapsed;
        return _savedAccount;
    }

    /// <summary>
    /// Null returns to the sign-in methods; an account replaces the methods with its own row and
    /// makes its button the default.
    /// </summary>
    private void ShowSavedAccount(AccountCache? saved)
    {
        _saved = saved;
        if (saved is null)
        {
            // Leaving a visible saved account means the user wants another account, so
            // _switchingAccount is set and the next Patreon sign-in can use a private window. A
            // null call while the panel is already hidden leaves the flag unchanged.
            if (_savedAccount.Visibility == Visibility.Visible) _switchingAccount = true;
            _savedAccount.Visibility = Visibility.Collapsed;
            _signInMethods.Visibility = Visibility.Visible;
            // Patreon becomes the default only while the key field is closed, so Enter in an open
            // key field is not captured by it.
            _patreonAction.IsDefault = _keyPanel.Visibility != Visibility.Visible;
            _savedAction.IsDefault = false;
            // Focus moves only after the page has loaded.
            if (IsLoaded) _patreonAction.Focus();
            return;
        }

        // A blank or whitespace name falls back to generic wording; otherwise it is trimmed, so "
        // Member " gives "Continue as Member".
        var displayName = string.IsNullOrWhiteSpace(saved.DisplayName) ? null : saved.DisplayName.Trim();
        _savedName.Text = displayName ?? "Your LorriNix account";
        // Only the source value "manual" reads as an access key account; any other value, null
        // included, reads as Patreon.
        _savedSource.Text = saved.AccessSource == "manual"
            ? "Access key account saved on this PC."
            : "Patreon account saved on this PC.";
        _savedContinueText.Text = displayName is null
            ? "Continue with this account"
            : $"Continue as {displayName}";
        // The accessible name follows the visible text by hand, because the button content is a
        // TextBlock rather than a string.
        AutomationProperties.SetName(_savedAction, _savedContinueText.Text);
        _signInMethods.Visibility = Visibility.Collapsed;
        _savedAccount.Visibility = Visibility.Visible;
        _patreonAction.IsDefault = false;
        _savedAction.IsDefault = true;
    }

    /// <summary>
    /// Builds a centred, underlined hyperlink wrapped in a TextBlock. Its colour changes while the
    /// pointer is over it or it has keyboard focus, which replaces the disabled focus rectangle.
    /// </summary>
    private static TextBlock LinkText(string text, string automationName, Action onClick)
    {
        var link = new Hyperlink(new Run(text))
        {
            Foreground = SetupTheme.Brush(SetupTheme.MutedText),
            TextDecorations = TextDecorations.Underline,
            Cursor = Cursors.Hand,
            FocusVisualStyle = null
        };
        // Paint reads the current hover and focus state itself, so each of the four events can
        // call it without knowing which one fired.
        void Paint() => link.Foreground = SetupTheme.Brush(
            link.IsMouseOver || link.IsKeyboardFocused ? "#3AA8FF" : "#B4B9BF");
        link.MouseEnter += (_, _) => Paint();
        link.MouseLeave += (_, _) => Paint();
        link.GotKeyboardFocus += (_, _) => Paint();
        link.LostKeyboardFocus += (_, _) => Paint();
        link.Click += (_, _) => onClick();
        AutomationProperties.SetName(link, automationName);
        return new TextBlock(link)
        {
            FontSize = 11.5,
            Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center
        };
    }

    /// <summary>
    /// Opening hides the offer link and any saved account and focuses the input. Closing clears the
    /// typed key, shows the offer again and returns focus to Patreon.
    /// </summary>
    private void ShowKeyField(bool open)
    {
        _keyOffer.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
        // Opening the key field counts as leaving a shown saved account, with the same
        // _switchingAccount effect.
        if (open) ShowSavedAccount(null);
        _keyPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        // While the key field is open Patreon is not the default, so Enter belongs to the key box.
        _patreonAction.IsDefault = !open;
        if (open)
        {
            _accessKey.Focus();
            return;
        }
        else
        {
            _accessKey.Clear();
            // A status about the access key is hidden on close only when no attempt runs and
            // nothing is authorized, so a live checking view or a success panel stays.
            if (_lastMethod == SignInMethod.AccessKey && !_working && _authorized is null)
                _statePanel.Visibility = Visibility.Collapsed;
        }
        // The open branch returned early, so only closing reaches this focus move.
        if (IsLoaded) _patreonAction.Focus();
    }

    private static void StyleSmallButton(Button button)
    {
        button.MinWidth = 0;
        button.Padding = new Thickness(14, 0, 14, 0);
        button.FontSize = 12;
        button.VerticalAlignment = VerticalAlignment.Center;
    }

    private static StackPanel MethodText(string title, string caption)
    {
        var stack = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = SetupTheme.Brush(SetupTheme.Text)
        });
        stack.Children.Add(new TextBlock
        {
            Text = caption,
            Margin = new Thickness(0, 3, 0, 0),
            FontSize = 11,
            Foreground = SetupTheme.Brush(SetupTheme.MutedText),
            TextWrapping = TextWrapping.Wrap
        });
        return stack;
    }

    private static UIElement CreatePatreonIcon()
    {
        var icon = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(11),
            BorderBrush = SetupTheme.Brush("#3A3F46"),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new ImageBrush(LoadPatreonSymbol()) { Stretch = Stretch.UniformToFill }
        };
        return icon;
    }

    // Decoded on demand and frozen.
    private static BitmapImage LoadPatreonSymbol()
    {
        // The image is looked up by its manifest resource name; a missing resource throws instead
        // of drawing an empty icon.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LorriNix.PatreonSymbol.png")
            ?? throw new InvalidDataException("The Patreon preview symbol is missing.");
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole image during EndInit, so the stream can be disposed when the
        // method returns; Freeze then makes the bitmap immutable and usable from any thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static UIElement CreateKeyIcon()
    {
        var icon = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(9),
            Background = SetupTheme.Brush("#0A2236"),
            BorderBrush = SetupTheme.Brush("#11466E"),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The glyph is drawn from path data as a stroke only, with a transparent fill, scaled
        // uniformly into an 18 by 18 box centred in the tile.
        var glyph = new System.Windows.Shapes.Path
        {
            Width = 18,
            Height = 18,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Stretch = Stretch.Uniform,
            Fill = Brushes.Transparent,
            Stroke = SetupTheme.Brush(SetupTheme.AccentText),
            StrokeThickness = 1.8,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Data = Geometry.Parse(
                "M2.586 17.414A2 2 0 0 0 2 18.828V21a1 1 0 0 0 1 1h3a1 1 0 0 0 1-1v-1a1 1 0 0 1 1-1h1a1 1 0 0 0 1-1v-1a1 1 0 0 1 1-1h.172a2 2 0 0 0 1.414-.586l.814-.814a6.5 6.5 0 1 0-4-4z")
        };
        icon.Child = glyph;
        return icon;
    }

    /// <summary>
    /// Builds the shared status panel once: dot, title and detail, the cancel button, recovery and
    /// report rows, report status and copy row, with Continue in the right column.
    /// </summary>
    private UIElement CreateStatePanel()
    {
        _statePanel.Padding = new Thickness(14, 12, 14, 12);
        _statePanel.CornerRadius = new CornerRadius(12);
        _statePanel.VerticalAlignment = VerticalAlignment.Top;
        _statePanel.BorderThickness = new Thickness(1);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _stateDot.Margin = new Thickness(0, 5, 12, 0);
        _stateDot.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(_stateDot);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        _stateTitle.FontSize = 13;
        _stateTitle.FontWeight = FontWeights.SemiBold;
        text.Children.Add(_stateTitle);
        _stateDetail.FontSize = 11;
        _stateDetail.Foreground = SetupTheme.Brush(SetupTheme.MutedText);
        _stateDetail.TextWrapping = TextWrapping.Wrap;
        // Long failure details are capped to this height and trimmed; SetAccessState also puts the
        // full text in the tooltip.
        _stateDetail.MaxHeight = 48;
        _stateDetail.TextTrimming = TextTrimming.CharacterEllipsis;
        _stateDetail.Margin = new Thickness(0, 3, 5, 0);
        text.Children.Add(_stateDetail);
        _stateActions.Margin = new Thickness(0, 9, 0, 0);
        // Each tuple gives a button, its group, its handler and its accessible name. Recovery
        // buttons get the primary style and join the first row; report buttons get the secondary
        // style and join the second.
        foreach (var (button, recovery, handler, automation) in new (Button, bool, Action, string)[]
        {
            (_retryAction, true, OnRetry, "Retry the failed Setup step"),
            (_getLatestAction, true, OnGetLatest, "Get the latest LorriNix Setup"),
            (_saveReportAction, false, OnSaveReport, "Save a local LorriNix Setup report file"),
            (_sendReportAction, false, OnSendReport, "Send a Setup error report to the developer")
        })
        {
            StyleStateButton(button, primary: recovery);
            button.Click += (_, _) => handler();
            AutomationProperties.SetName(button, automation);
            (recovery ? _recoveryActions : _reportActions).Children.Add(button);
        }

        _stateActions.Children.Add(_recoveryActions);
        _stateActions.Children.Add(_reportActions);
        // Joins the recovery row but stays hidden until SetAccessState shows it for an account
        // mismatch or entitlement failure.
        StyleStateButton(_otherAccountAction, primary: false);
        _otherAccountAction.Visibility = Visibility.Collapsed;
        _otherAccountAction.Click += (_, _) => OnUseAnotherPatreonAccount();
        AutomationProperties.SetName(_otherAccountAction, "Sign in with another Patreon account in a private window");
        _recoveryActions.Children.Add(_otherAccountAction);
        // Starts hidden; a click reaches CancelSignIn, which stops only the current attempt's
        // token.
        StyleStateButton(_cancelSignInAction, primary: false);
        _cancelSignInAction.Visibility = Visibility.Collapsed;
        _cancelSignInAction.Click += (_, _) => CancelSignIn();
        AutomationProperties.SetName(_cancelSignInAction, "Stop waiting for the Patreon sign-in in the browser");
        _cancelSignInAction.Margin = new Thickness(0, 9, 0, 0);
        _cancelSignInAction.HorizontalAlignment = HorizontalAlignment.Left;
        text.Children.Add(_cancelSignInAction);
        text.Children.Add(_stateActions);
        // User feedback for the report actions; only the reference below is selectable, never
        // any part of the error or path detail.
        _reportStatus.FontSize = 11;
        _reportStatus.TextWrapping = TextWrapping.Wrap;
        _reportStatus.Margin = new Thickness(0, 6, 0, 0);
        _reportStatus.Visibility = Visibility.Collapsed;
        text.Children.Add(_reportStatus);
        // The copy row stays collapsed until ShowReportOutcome has non-blank text to offer.
        _copyRow.Margin = new Thickness(0, 5, 0, 0);
        _copyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _copyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _copyableText.IsReadOnly = true;
        _copyableText.FontSize = 11;
        _copyableText.FontFamily = new FontFamily("Consolas");
        _copyableText.Foreground = SetupTheme.Brush(SetupTheme.Text);
        _copyableText.Background = SetupTheme.Brush(SetupTheme.InputBackground);
        _copyableText.BorderBrush = SetupTheme.Brush(SetupTheme.InputBorder);
        _copyableText.BorderThickness = new Thickness(1);
        _copyableText.Padding = new Thickness(6, 4, 6, 4);
        _copyableText.VerticalContentAlignment = VerticalAlignment.Center;
        AutomationProperties.SetName(_copyableText, "Setup report reference");
        _copyRow.Children.Add(_copyableText);
        StyleStateButton(_copyAction, primary: false);
        _copyAction.Margin = new Thickness(6, 0, 0, 0);
        _copyAction.Click += (_, _) => OnCopy();
        AutomationProperties.SetName(_copyAction, "Copy the Setup report reference");
        Grid.SetColumn(_copyAction, 1);
        _copyRow.Children.Add(_copyAction);
        _copyRow.Visibility = Visibility.Collapsed;
        text.Children.Add(_copyRow);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        _continueAction.Margin = new Thickness(12, 0, 0, 0);
        _continueAction.VerticalAlignment = VerticalAlignment.Center;
        // Continue becomes visible only through PaintState with success set.
        _continueAction.Visibility = Visibility.Collapsed;
        _continueAction.Click += (_, _) => OnContinue();
        Grid.SetColumn(_continueAction, 2);
        grid.Children.Add(_continueAction);

        _statePanel.Child = grid;
        // The panel starts hidden. PaintState is the one place that shows it, and SetPreviewState
        // or ShowKeyField can hide it again.
        _statePanel.Visibility = Visibility.Collapsed;
        AutomationProperties.SetName(_statePanel, "Sign-in status");
        return _statePanel;
    }

    /// <summary>
    /// The theme style is applied first and then overridden, so these compact size, spacing and
    /// effect values win over the theme's.
    /// </summary>
    private static void StyleStateButton(Button button, bool primary)
    {
        if (primary) SetupTheme.StylePrimary(button, 30);
        else SetupTheme.StyleSecondary(button, 30);
        button.MinWidth = 70;
        button.Margin = new Thickness(0, 0, 6, 6);
        button.Padding = new Thickness(12, 0, 12, 0);
        button.FontSize = 11;
        button.Effect = null;
        button.VerticalAlignment = VerticalAlignment.Center;
    }

    /// <summary>
    /// Every status paint goes through here. It always shows the panel, and only a success paint
    /// shows Continue and makes it the default, so any later failure or neutral paint removes it.
    /// </summary>
    private void PaintState(string dot, string title, bool success = false)
    {
        _statePanel.Visibility = Visibility.Visible;
        _stateDot.Fill = SetupTheme.Brush(dot);
        _stateTitle.Foreground = SetupTheme.Brush(title);
        _statePanel.Background = SetupTheme.Brush(success ? "#0D2519" : "#15181C");
        _statePanel.BorderBrush = SetupTheme.Brush(success ? "#1E6343" : "#262A30");
        _continueAction.Visibility = success ? Visibility.Visible : Visibility.Collapsed;
        _continueAction.IsDefault = success;
    }

    /// <summary>
    /// In preview, a plain sign-in runs the preview continuation if one exists, while a
    /// private-window request always shows the preview message. With a client, the delegate runs
    /// the Patreon authorization and returns its grant with no session.
    /// </summary>
    private void StartPatreonSignIn(bool privateWindow = false)
    {
        if (_accessClient is null)
        {
            if (_previewContinue is not null && !privateWindow)
            {
                _previewContinue();
                return;
            }
            ShowPreviewOnly(privateWindow ? "Another Patreon account" : "Patreon sign-in");
            return;
        }
        // Ignored while another attempt runs. The method and a cleared lease are recorded before
        // the attempt starts, so a failure is attributed to Patreon.
        if (_working) return;
        _lastMethod = SignInMethod.Patreon;
        _lease = null;
        AuthenticateAsync(async cancellationToken => (await SetupPatreonAuthorization.AuthenticateAsync(
            _accessClient,
            _installId!,
            (uri, _) =>
            {
                // The callback opens the authorization address, in a private window when asked and
                // otherwise through the shell, where a null process counts as failure. Any launch
                // error becomes a SetupAccessException with code setup_browser_unavailable, so the
                // attempt fails with a sign-in code rather than a raw launch exception.
                try
                {
                    if (privateWindow)
                        SetupPrivateBrowser.Open(uri);
                    else if (Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }) is null)
                        throw new IOException("The browser could not be opened.");
                }
                catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException)
                {
                    throw new SetupAccessException(null, "setup_browser_unavailable", ex);
                }
                return Task.CompletedTask;
            },
            cancellationToken), null));
    }

    // A wrong-account sign-in must be able to start from the wrong account, so the sign-out happens
    // in a private browser window instead of the shared session; that needs Microsoft Edge.
    private void OnUseAnotherPatreonAccount()
    {
        // Only a real run needs the private browser; in preview the request falls through to
        // StartPatreonSignIn, which shows the preview message.
        if (_accessClient is not null && !SetupPrivateBrowser.IsAvailable)
        {
            ShowReportOutcome("Microsoft Edge is needed for a private sign-in window. " +
                "Sign out of Patreon in your browser, then select Continue with Patreon again.", false);
            return;
        }
        SetupLog.Current.Info("Signing in with another Patreon account (private browser window).");
        StartPatreonSignIn(privateWindow: true);
    }

    private void StartAccessKeySignIn()
    {
        if (_accessClient is null)
        {
            _accessKey.Clear();
            if (_previewContinue is not null)
            {
                _previewContinue();
                return;
            }
            ShowPreviewOnly("Access key sign-in");
            return;
        }
        if (_working) return;
        // The key is read and the box cleared before the length check, so a rejected or submitted
        // key never stays in the field.
        var key = _accessKey.Password;
        _accessKey.Clear();
        _lastMethod = SignInMethod.AccessKey;
        _lease = null;
        // Keys outside 16 to 128 characters are refused locally with invalid_access_code and no
        // network call: a 15-character key fails here, and a 16-character key is sent.
        if (key.Length is < 16 or > 128)
        {
            SetAccessState("invalid_access_code");
            return;
        }
        // The delegate returns the access key grant with no session.
        AuthenticateAsync(async cancellationToken =>
            (await _accessClient.SignInWithAccessKeyAsync(_installId!, key, cancellationToken), null));
    }

    /// <summary>
    /// Any failure yields null, except after the page lifetime was cancelled, when the filter lets
    /// the exception reach the caller.
    /// </summary>
    private async Task<SetupDesktopSession?> TryCreateDesktopSessionAsync(SetupAccessGrant grant)
    {
        try
        {
            return await _accessClient!.CreateDesktopSessionAsync(_installId!, grant, _lifetime.Token);
        }
        catch (Exception) when (!_lifetime.IsCancellationRequested)
        {
            return null;
        }
    }

    // Reopening Setup must not make someone sign in on every install: the account kept in this
    // user's own data is offered, and continuing with it exchanges its refresh token for a session.
    private async Task LoadSavedAccountAsync()
    {
        // Skipped in preview, without an install id, or while a sign-in already runs.
        if (_accessClient is null || _installId is null || _working)
            return;
        // The account file lives in an Account folder under the user's data root and is read
        // through DpapiAccountCacheStore; cancellation returns silently and read errors are only
        // logged.
        var cache = new DpapiAccountCacheStore(Path.Combine(ProductPaths.ForCurrentUser().DataRoot, "Account"));
        AccountCache? saved;
        try { saved = await cache.LoadAsync(_lifetime.Token); }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or SecurityException)
        { SetupLog.Current.Warning($"The Hub session file could not be read: {SetupLog.Describe(ex)}"); return; }
        // An account saved for another install id is not offered. The checks repeat after the
        // await because the page may have closed, or a sign-in may have started, while the file
        // was read.
        if (saved is null || saved.InstallId != _installId || _lifetime.IsCancellationRequested || _working)
            return;
        SetupLog.Current.Info("A saved LorriNix account was found; offering to continue with it.");
        ShowSavedAccount(saved);
    }

    private void ContinueWithSavedAccount()
    {
        if (_accessClient is null)
        {
            if (_previewContinue is not null)
            {
                _previewContinue();
                return;
            }
            ShowPreviewOnly("Saved account");
            return;
        }
        // Needs a saved account and an install id. The pattern copies _saved into a local, so the
        // delegate keeps that account even if _saved changes during the attempt.
        if (_working || _saved is not { } saved || _installId is null)
            return;
        // The log enters the SessionReuse stage before the exchange, so a failing restore is
        // recorded under it.
        SetupLog.Current.Enter(SetupStage.SessionReuse, null);
        _lastMethod = SignInMethod.RestoredSession;
        _lease = null;
        // The delegate trades the saved refresh token for a grant and a session; it is the only
        // sign-in path here that returns both.
        AuthenticateAsync(async cancellationToken =>
        {
            var (grant, session) = await _accessClient.RestoreSessionAsync(
                _installId, saved.RefreshToken, cancellationToken);
            return (grant, session);
        });
    }

    // Offering another Setup and restarting into it, once per process.
    private async Task<bool> TrySelfUpdateAsync(SetupUpdateOffer offer)
    {
        // Refuses without a release, lease or install id, or after a handoff already happened in
        // this process. The flag is set before verification, so a refused or failed offer still
        // uses up the one attempt.
        if (SelfUpdateUsed || _release is null || _lease is null || _installId is null)
            return false;
        SelfUpdateUsed = true;
        // The floor file keeps the highest release sequence recorded per channel. The floor for
        // the offer's channel, or for an empty channel name when the offer names none, goes into
        // verification so an older offer is not accepted again.
        var sequenceFloor = Path.Combine(
            ProductPaths.ForCurrentUser().DataRoot, "setup-self-update.json");
        // Verification ties the offer to this install id, the running release's versions and the
        // current time, and yields the claims used for the download and the log; on refusal only
        // the reason is logged.
        if (!SetupSelfUpdate.TryVerifyOffer(
                offer,
                _installId,
                _release.ProductVersion,
                _release.BuildVersion,
                DateTimeOffset.UtcNow,
                out var claims,
                out var reason,
                null,
                SetupSelfUpdate.HighestSequence(sequenceFloor, offer.Channel ?? string.Empty)))
        {
            SetupLog.Current.Warning($"The Setup update offered by the Worker was refused ({reason}).");
            return false;
        }
        SetupLog.Current.Info(
            $"Updating Setup to {claims.ProductVersion} {claims.BuildVersion} ({claims.Channel}).");
        // The status panel switches to progress text and hides every action while the download
        // runs.
        PaintState("#3AA8FF", "#3AA8FF");
        _stateTitle.Text = "Updating LorriNix Setup";
        _stateDetail.Text = $"Downloading LorriNix Setup {claims.ProductVersion}. It opens on its own when it is ready.";
        _stateDetail.ToolTip = null;
        _stateActions.Visibility = Visibility.Collapsed;
        ClearReportOutcome();

        string? downloaded = null;
        try
        {
            using var client = new SetupReleaseClient(LorriNixWorkerEndpoint.BaseUri, LorriNixUpdateTrust.CreateDefault());
            // Progress created here reports back on the UI thread. A zero total leaves the text
            // unchanged; 512 of 2048 bytes shows 25 %.
            var progress = new Progress<SetupDownloadProgress>(value =>
            {
                if (value.TotalBytes > 0)
                    _stateDetail.Text =
                        $"Downloading LorriNix Setup {claims.ProductVersion}: {value.BytesReceived * 100 / value.TotalBytes} %. It opens on its own when it is ready.";
            });
            // The download is authorized with the current grant and stored in the self-update
            // download directory; _lifetime cancels it if the shell closes.
            var downloadedDownload = await client.DownloadSetupUpdateAsync(
                _lease!.Grant, _installId!, offer, claims,
                SetupSelfUpdate.DownloadDirectory(),
                progress, _lifetime.Token);
            downloaded = downloadedDownload.Path;
            // The downloaded file's signer must pass PublisherAllows against the running
            // executable's signer, with null passed for the running side when the process path is
            // unknown. A refused file is deleted by the finally block.
            var verifier = new WinTrustAuthenticodeVerifier();
            var running = Environment.ProcessPath;
            if (!SetupSelfUpdate.PublisherAllows(
                    running is null ? null : verifier.ValidSignerSubject(running),
                    verifier.ValidSignerSubject(downloadedDownload.Path)))
            {
                SetupLog.Current.Warning("The downloaded Setup is not signed by the publisher of this Setup; it was not started.");
                return false;
            }
            // The sequence is recorded only after the signature check passes, so a refused
            // download never raises the floor.
            try { SetupSelfUpdate.RecordSequence(sequenceFloor, claims.Channel, claims.ReleaseSequence); }
            // Losing the floor file is degraded replay protection, never a blocked update.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { SetupLog.Current.Warning($"The Setup release sequence could not be recorded ({ex.GetType().Name})."); }

            // The new Setup starts with this process id. Clearing downloaded afterwards hands the
            // file over, so the finally block no longer deletes it.
            var process = Process.Start(SetupSelfUpdate.RestartInfo(downloadedDownload.Path, Environment.ProcessId))
                ?? throw new InvalidOperationException("The updated Setup could not be started.");
            using var _ = process;
            downloaded = null;  // it is the updated Setup's own installation now
            SetupLog.Current.Info("The updated Setup was started; this Setup closes.");
            // Shutdown follows a successful start, and true tells the caller the offer was
            // handled.
            Application.Current.Shutdown();
            return true;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // A cancellation caused by the page closing also returns true, since nothing is left
            // to show.
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any other failure is logged and returns false, leaving the caller to offer Get
            // latest as the log message says.
            SetupLog.Current.Error("The Setup update failed; showing Get latest instead.", ex);
            return false;
        }
        finally
        {
            // Any exit that leaves a downloaded file not handed to the new Setup deletes it; a
            // delete error is ignored.
            if (downloaded is not null)
                try { File.Delete(downloaded); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private void CancelSignIn()
    {
        // Copied to a local so the check and the cancel act on the same source even if _attempt is
        // replaced in between.
        var attempt = _attempt;
        if (attempt is not null && !attempt.IsCancellationRequested)
            attempt.Cancel();
    }

    private void ShowAuthorized(bool restoredSession)
    {
        // Clears the failure, paints success with Continue as the default, hides the sign-in card
        // and drops both method defaults so Enter reaches Continue.
        _failure = null;
        PaintState("#4CD68E", "#4CD68E", success: true);
        _stateTitle.Text = "Access confirmed";
        // A restored session names the Hub session, a release names its version, otherwise the
        // text is generic. A non-blank account name is put in front: a restored session for
        // "Member" reads "Signed in as Member. Signed in with your LorriNix Hub session."
        _stateDetail.Text = restoredSession
            ? "Signed in with your LorriNix Hub session."
            : _release is not null ? $"Your account can install LorriNix Hub {_release.DisplayVersion}." : "Your LorriNix access is active.";
        var account = _authorized?.Grant.Account?.DisplayName;
        if (!string.IsNullOrWhiteSpace(account))
            _stateDetail.Text = $"Signed in as {account!.Trim()}. {_stateDetail.Text}";
        _stateDetail.ToolTip = null;
        _stateActions.Visibility = Visibility.Collapsed;
        ClearReportOutcome();
        if (_signInCard is not null) _signInCard.Visibility = Visibility.Collapsed;
        _signedInOtherLink.Visibility = Visibility.Visible;
        _patreonAction.IsDefault = false;
        _savedAction.IsDefault = false;
    }

    private void SignInAgain()
    {
        // Ignored during an attempt. Otherwise the authorization and lease are dropped, the card
        // returns, and a switch is marked so the next Patreon click uses a private window when
        // possible.
        if (_working)
            return;
        _authorized = null;
        _lease = null;
        _signedInOtherLink.Visibility = Visibility.Collapsed;
        if (_signInCard is not null) _signInCard.Visibility = Visibility.Visible;
        _switchingAccount = true;
        // Closing the key field and then clearing the saved account leaves only Patreon and the
        // key offer visible; SetPreviewState("required") then hides the status panel.
        ShowKeyField(false);
        ShowSavedAccount(null);
        SetPreviewState("required");
    }

    private void OnContinue()
    {
        if (_working)
            return;
        if (_accessClient is null)
        {
            if (_previewContinue is not null)
            {
                _previewContinue();
                return;
            }
            ShowPreviewOnly("Continue");
            return;
        }
        // Nothing happens without an authorization or a callback. The callback gets the grant,
        // install id, session and time captured at sign-in; any exception it throws is recorded as
        // the Unexpected stage and repainted as setup_unexpected_error.
        if (_authorized is not { } authorized || _onAuthorized is null)
            return;
        try
        {
            SetupLog.Current.Info("Sign-in confirmed; continuing to the license.");
            _onAuthorized(authorized.Grant, _installId!, authorized.Session!, authorized.CurrentTime);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _lastError = ex;
            _lastStage = SetupStage.Unexpected;
            SetupLog.Current.Error($"Sign-in step failed during {_lastStage}.", ex);
            SetAccessState("setup_unexpected_error");
        }
    }

    /// <summary>
    /// Turns off every control that can start a sign-in or switch the view; SetPreviewState
    /// disables them for the checking state and re-enables them for any other.
    /// </summary>
    private void SetMethodsEnabled(bool enabled)
    {
        _patreonAction.IsEnabled = enabled;
        _accessKeyAction.IsEnabled = enabled;
        _accessKey.IsEnabled = enabled;
        _keyOffer.IsEnabled = enabled;
        _savedAction.IsEnabled = enabled;
        _otherAccountLink.IsEnabled = enabled;
        _closeKeyAction.IsEnabled = enabled;
    }

    // Recovery states share one detail area with the report actions: the report actions appear
    // on failures only.
    public void ShowUnexpectedFailure(Exception exception)
    {
        // Takes the stage from the shared log and clears _working so the page accepts a retry. It
        // then writes an attempt receipt with the failure category into the installation logs and
        // paints the generic unexpected failure.
        _lastError = exception;
        _lastStage = SetupLog.Current.Stage;
        _working = false;
        var paths = ProductPaths.ForCurrentUser();
        SetupAttemptReceipts.Write(paths.InstallationLogsRoot, new SetupAttemptRecord(
            "setup-sign-in", false, _lastStage,
            SetupFailureDescriber.Category(_lastStage, exception),
            null, null, null, null, false, null, null, null, null, exception, null), null);
        SetAccessState("setup_unexpected_error");
    }

    private void RecordFailure(Exception error, bool releaseCheck)
    {
        // Tags the error as OfferCheck when it came from the release check and SignIn otherwise,
        // then logs it; the stored stage and error feed later reports.
        _lastError = error;
        _lastStage = releaseCheck ? SetupStage.OfferCheck : SetupStage.SignIn;
        SetupLog.Current.Error($"Sign-in step failed during {_lastStage}.", error);
    }

    private void SetAccessState(string code)
    {
        // The code becomes a status through SetupSignInStatus.For, with dev wording when _devSetup
        // is set. The authorization is cleared, warning or error colours are painted, and retry
        // and get-latest buttons are shown as the status allows.
        var status = SetupSignInStatus.For(code, _devSetup);
        _failure = status;
        _authorized = null;
        PaintState(status.Warning ? "#FFD27A" : "#FF8792", status.Warning ? "#FFD27A" : "#FF8792");
        _stateTitle.Text = status.Title;
        _stateDetail.Text = status.Detail;
        _stateDetail.ToolTip = status.Detail;
        _retryAction.Visibility = status.CanRetry ? Visibility.Visible : Visibility.Collapsed;
        // Entitlement and expired-grant failures read "Sign in again"; OnRetry still decides what
        // the button does.
        _retryAction.Content = status.Kind is SetupSignInFailureKind.Entitlement or SetupSignInFailureKind.GrantExpired
            ? "Sign in again" : "Retry";
        _getLatestAction.Visibility = status.CanGetLatest ? Visibility.Visible : Visibility.Collapsed;
        // When a restored session fails for any reason other than timeout, network, service or
        // session-reused, the saved account is hidden and the sign-in methods are shown; those
        // four kinds keep it offered.
        if (_lastMethod == SignInMethod.RestoredSession && status.Kind is
            not (SetupSignInFailureKind.Timeout or SetupSignInFailureKind.Network
                or SetupSignInFailureKind.Service or SetupSignInFailureKind.SessionReused))
            ShowSavedAccount(null);
        // Shown only for AccountMismatch or Entitlement, and only when the last method was Patreon
        // or a restored session, or in preview any method but the key. A Patreon sign-in ending in
        // AccountMismatch shows it; an access key ending in Entitlement does not.
        _otherAccountAction.Visibility =
            (_lastMethod is SignInMethod.Patreon or SignInMethod.RestoredSession ||
             (_accessClient is null && _lastMethod != SignInMethod.AccessKey)) &&
            status.Kind is SetupSignInFailureKind.AccountMismatch or SetupSignInFailureKind.Entitlement
                ? Visibility.Visible
                : Visibility.Collapsed;
        // Both report buttons are shown on every failure status.
        _saveReportAction.Visibility = Visibility.Visible;
        _sendReportAction.Visibility = Visibility.Visible;
        _stateActions.Visibility = Visibility.Visible;
        ClearReportOutcome();
    }

    // Lets the visual/pipe smoke demonstrate each fixed outcome without implying network access.
    private void SetPreviewState(string state)
    {
        // Named failure states map to real codes and "active" paints success. "saved" and "key"
        // set up their view and continue as "required", and "key-invalid" opens the key field and
        // paints the key failure. "checking" keeps the panel visible with methods disabled; any
        // other state ends with the panel hidden and methods enabled.
        var failure = state switch
        {
            "release-unavailable" => "setup_release_unavailable",
            "outdated" => "installer_out_of_date",
            "network" => "setup_network_unavailable",
            "expired" => "account_inactive",
            "grant-expired" => "invalid_setup_grant",
            "download" => "setup_release_invalid",
            _ => null
        };
        if (failure is not null)
        {
            SetAccessState(failure);
            return;
        }
        if (state == "active")
        {
            ShowAuthorized(restoredSession: false);
            return;
        }
        if (state == "saved")
        {
            // The sample account uses the preview values and the patreon source, so it reads as a
            // Patreon account.
            ShowSavedAccount(new AccountCache("preview", "preview", "Sam Rivera", "active", true, true,
                DateTimeOffset.UtcNow, null, 0, 900, "patreon", null, 0L, null, null, null, null));
            state = "required";
        }
        if (state is "key" or "key-invalid")
        {
            ShowKeyField(true);
            if (state == "key-invalid")
            {
                _lastMethod = SignInMethod.AccessKey;
                SetAccessState("invalid_access_code");
                return;
            }
            state = "required";
        }
        var (title, detail) = state == "checking"
            ? ("Checking access", "Waiting for a response from the account service.")
            : ("Sign in required", "Sign in with Patreon, or connect with an access key.");
        _failure = null;
        PaintState("#3AA8FF", "#3AA8FF");
        // Methods are disabled only while checking; this same call re-enables them after a
        // checking view.
        SetMethodsEnabled(state != "checking");
        _stateTitle.Text = title;
        _stateDetail.Text = detail;
        _stateDetail.ToolTip = null;
        _stateActions.Visibility = Visibility.Collapsed;
        ClearReportOutcome();
        // The neutral text is written even though the panel is hidden next, so a later reveal, as
        // in OnRetry, shows current wording.
        if (state != "checking") _statePanel.Visibility = Visibility.Collapsed;
    }

    private void ShowPreviewOnly(string method)
    {
        // Reports that the named action is not connected; the panel shows no actions and Continue
        // stays hidden.
        PaintState("#3AA8FF", "#3AA8FF");
        _stateTitle.Text = "Visual preview only";
        _stateDetail.Text = $"{method} is not connected in this build. No access was granted.";
        _stateActions.Visibility = Visibility.Collapsed;
        ClearReportOutcome();
    }

    private void OnRetry()
    {
        if (_accessClient is null)
        {
            ShowPreviewOnly("Retry");
            return;
        }
        if (_working)
            return;
        // A transient failure on a grant that has not expired repeats the sign-in exchange with
        // the same grant, so a temporary outage never forces a new Patreon round trip.
        if (_lease is { } lease && lease.IsUsable(DateTimeOffset.UtcNow) &&
            _failure?.Kind is SetupSignInFailureKind.Timeout or SetupSignInFailureKind.Network
                or SetupSignInFailureKind.Service or SetupSignInFailureKind.SessionReused)
        {
            // The delegate returns the stored grant and session with no network exchange of its
            // own.
            AuthenticateAsync(_ => Task.FromResult((lease.Grant, lease.Session)));
            return;
        }
        // Otherwise the lease is discarded and the last method runs again: the saved account if
        // still held, Patreon in the default browser, or for access key and None the neutral
        // sign-in view.
        _lease = null;
        if (_lastMethod == SignInMethod.RestoredSession && _saved is not null)
            ContinueWithSavedAccount();
        else if (_lastMethod == SignInMethod.Patreon)
            StartPatreonSignIn();
        else
        {
            // Returning to the underlying screen, not merely revealing it: prior failure
            // text and the key field entry are cleared.
            SetPreviewState("required");
            // SetPreviewState hid the panel, so it is shown again with a re-entry hint before the
            // key field opens and takes focus.
            if (_lastMethod == SignInMethod.AccessKey)
            {
                _stateDetail.Text = "Enter your access key again, then select Use key.";
                _statePanel.Visibility = Visibility.Visible;
                ShowKeyField(true);
            }
        }
    }

    private void OnGetLatest()
    {
        if (_accessClient is null)
        {
            ShowPreviewOnly("Get latest");
            return;
        }
        // Dev Setups are only told where to find a newer Dev Setup. Others open the stable
        // download address, and if the shell launch fails the address goes into the copy row
        // instead.
        if (_devSetup)
        {
            ShowReportOutcome("Get the latest Dev Setup from LorriNix Hub or the License Desk.", false);
            return;
        }
        var infoUrl = LorriNixWorkerEndpoint.StableSetupDownloadUri.AbsoluteUri;
        try
        {
            if (Process.Start(new ProcessStartInfo(infoUrl) { UseShellExecute = true }) is null)
                throw new InvalidOperationException("The browser could not be opened.");
            ShowReportOutcome("The download opened in your browser. Close this Setup, then run the new one.", true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            ShowReportOutcome("The browser could not be opened. Copy this address into your browser:", false, infoUrl);
        }
    }

    private void OpenWebsite()
    {
        // Opens the product site; a failed launch puts the same address in the copy row.
        try
        {
            if (Process.Start(new ProcessStartInfo("https://camera-product.example/") { UseShellExecute = true }) is null)
            {
                throw new InvalidOperationException("The browser could not be opened.");
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            ShowReportOutcome("The browser could not be opened. Copy this address into your browser:", false,
                "https://camera-product.example/");
        }
    }

    private bool TryGetReportIdentity(out string version, out string build)
    {
        // The release wins over the embedded preview. With neither, both outputs are empty and the
        // result is false, as it also is for an empty product version.
        if (_release is null && _embeddedPreview is null)
        {
            version = string.Empty;
            build = string.Empty;
        }
        else if (_release is null)
        {
            version = _embeddedPreview!.ProductVersion;
            build = _embeddedPreview.BuildVersion;
        }
        else
        {
            version = _release.ProductVersion;
            build = _release.BuildVersion;
        }
        return version.Length > 0;
    }

    // The archive is assembled off the UI thread: the copies it makes are small, but they can
    // walk a large logs folder.
    private async Task<byte[]?> BuildReportAsync(string? discordName = null, string? problem = null)
    {
        // A Setup without a version reports nothing and says so.
        if (!TryGetReportIdentity(out var version, out var build))
        {
            ShowReportOutcome("This Setup has no version information to report.", false);
            return null;
        }
        // With no failure yet, the generic setup_signin_failed status supplies the phase.
        var view = _failure ?? SetupSignInStatus.For("setup_signin_failed", _devSetup);
        var phase = view.ReportPhase;  // A report must name the step even when nothing failed yet.
        var paths = ProductPaths.ForCurrentUser();
        // The context records the last stage and error and whether a lease exists, as signed-in or
        // before-sign-in.
        var context = SetupReportContext.From(
            _lastStage, _lastError, _lease is null ? "before-sign-in" : "signed-in");
        try
        {
            // Only the archive build runs on the thread pool; after the await, the catch and its
            // message run back on the UI thread.
            return await Task.Run(() => SetupErrorReportBuilder.Build(version, build,
                paths.InstallationLogsRoot, phase, context.WithEnvironment(paths, SetupLog.Current),
                discordName, problem));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            SetupLog.Current.Error("The Setup report could not be prepared.", ex);
            ShowReportOutcome("The report could not be prepared. Try again or contact LorriNix support.", false);
            return null;
        }
    }

    private async void OnSaveReport()
    {
        // An async void click handler: every exception except out-of-memory is caught inside, and
        // the finally block always releases the busy state.
        if (_accessClient is null)
        {
            ShowPreviewOnly("Save report file");
            return;
        }
        if (_reportBusy)
            return;
        SetReportBusy(true);
        try
        {
            var zip = await BuildReportAsync();
            if (zip is null)
                return;
            // Only the file name is offered for copying, since the message already names the
            // Documents folder.
            var path = SetupErrorReportBuilder.SaveInDocuments(zip);
            ShowReportOutcome("Report file saved in Documents\\LorriNix Reports. Share it with LorriNix support:", true,
                Path.GetFileName(path));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            SetupLog.Current.Error("The Setup report file could not be created.", ex);
            ShowReportOutcome("The report file couldn't be created. Check your Documents folder.", false);
        }
        finally
        {
            SetReportBusy(false);
        }
    }

    private async void OnSendReport()
    {
        if (_accessClient is null)
        {
            ShowPreviewOnly("Send report");
            return;
        }
        if (_reportBusy)
            return;
        // Consent comes first, so a report is never assembled for someone who did not ask to
        // send it.
        if (!SetupReportConsentDialog.Confirm(OwnerWindow,
            "Send a small, redacted setup diagnostic to the LorriNix developer? It contains no " +
            "access key or account token. If you are signed in, Setup links the report " +
            "to your account.",
            out var discordName, out var problem))
            return;
        // The busy state starts only after consent, so cancelling the dialog leaves the buttons
        // untouched.
        SetReportBusy(true);
        try
        {
            var report = await BuildReportAsync(discordName, problem);
            if (report is null)
                return;
            using var client = new SetupErrorReportClient(LorriNixWorkerEndpoint.BaseUri);
            // The grant may have expired since the last network step, so the report renews its own
            // credentials first.
            await RenewLeaseForReportAsync();
            // Credentials come from the possibly renewed lease; with no lease the report goes out
            // with null credentials.
            var credentials = _lease?.ReportCredentials(_installId!, DateTimeOffset.UtcNow);
            var result = await client.SendAsync(report, credentials, _lifetime.Token);
            // A close during the send returns without touching the status controls.
            if (_lifetime.IsCancellationRequested)
                return;
            if (result.Succeeded)
                ShowReportOutcome("Report sent. Give this reference to LorriNix support:", true, result.ReportId);
            else
                ShowReportOutcome($"Report not sent. {result.Describe()} You can save a report file and share it instead.", false);
        }
        // A window closed mid-send has disposed the lifetime source, so reading its token throws.
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException && _lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && !_lifetime.IsCancellationRequested)
        {
            SetupLog.Current.Error("The Setup report could not be sent.", ex);
            ShowReportOutcome("The report could not be sent. Save a report file and share it with LorriNix support instead.", false);
        }
        finally
        {
            // After the page closed, the busy flag and the disabled buttons are left as they are.
            if (!_lifetime.IsCancellationRequested) SetReportBusy(false);
        }
    }

    // The sign-in exchange is short-lived: a Setup that has stayed open past it would otherwise
    // report unauthenticated even though a live desktop session is right here. Renewal only ever
    // replaces the lease it started from; otherwise the current lease is untouched.
    private async Task RenewLeaseForReportAsync()
    {
        // The lease is captured once. Renewal is skipped without a session, client or install id,
        // and while the lease is still usable.
        var held = _lease;
        if (held?.Session is null || _accessClient is null || _installId is null ||
            held.IsUsable(DateTimeOffset.UtcNow))
            return;
        // Linked to _lifetime and also cancelled after RenewalTimeout, so a slow renewal cannot
        // hold up the send past that limit.
        using var renewal = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        renewal.CancelAfter(SetupReportCredentials.RenewalTimeout);
        try
        {
            var (grant, session) = await _accessClient.RestoreSessionAsync(
                _installId, held.Session.RefreshToken, renewal.Token);
            // If another sign-in replaced _lease during the await, the renewed grant is dropped
            // and the newer lease stays.
            if (ReferenceEquals(_lease, held))
                _lease = new SetupGrantLease(grant, session, DateTimeOffset.UtcNow);
            SetupLog.Current.Info("Setup sign-in renewed from the Hub session for the report.");
        }
        catch (Exception ex) when (!_lifetime.IsCancellationRequested && ex is not OutOfMemoryException)
        {
            // A timeout and other errors log different warnings; either way the send goes on with
            // whatever lease is current.
            SetupLog.Current.Warning(renewal.IsCancellationRequested
                ? $"The Setup sign-in was not renewed for the report within {SetupReportCredentials.RenewalTimeout.TotalSeconds:0} s."
                : $"The Setup sign-in could not be renewed for the report: {SetupLog.Describe(ex)}");
        }
    }

    private void OnCopy()
    {
        // Blank text has nothing to copy.
        if (string.IsNullOrWhiteSpace(_copyableText.Text))
            return;
        try
        {
            Clipboard.SetText(_copyableText.Text);
            // The label confirms the copy; ShowReportOutcome resets it to Copy.
            _copyAction.Content = "Copied";
        }
        catch (ExternalException)
        {
            // The clipboard stayed busy: the reference remains selected for a manual copy.
            _copyableText.Focus();
            _copyableText.SelectAll();
        }
    }

    private void SetReportBusy(bool busy)
    {
        // Disables both report buttons while a report is built or sent, and shows the preparing
        // message when work starts.
        _reportBusy = busy;
        _saveReportAction.IsEnabled = !busy;
        _sendReportAction.IsEnabled = !busy;
        if (busy)
            ShowReportOutcome("Preparing the report…", true);
    }

    private void ShowReportOutcome(string message, bool succeeded, string? copyable = null)
    {
        // The colour follows success. A blank copyable value hides the copy row; any other value
        // shows it with the label reset to Copy.
        _reportStatus.Text = message;
        _reportStatus.Foreground = Brush(succeeded ? "#72D48A" : "#F0B6BC");
        _reportStatus.Visibility = Visibility.Visible;
        _copyableText.Text = copyable ?? string.Empty;
        _copyAction.Content = "Copy";
        _copyRow.Visibility = string.IsNullOrWhiteSpace(copyable) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ClearReportOutcome()
    {
        // Empties the report status and copy text and hides both.
        _reportStatus.Text = string.Empty;
        _reportStatus.Visibility = Visibility.Collapsed;
        _copyableText.Text = string.Empty;
        _copyRow.Visibility = Visibility.Collapsed;
    }

    private static ControlTemplate RoundedPasswordBoxTemplate()
    {
        // Builds a PasswordBox template in code: a rounded border named InputBorder hosting a
        // ScrollViewer named PART_ContentHost, the part a PasswordBox uses to show its text. The
        // trigger recolours that named border while keyboard focus is inside.
        var border = new FrameworkElementFactory(typeof(Border));
        border.Name = "InputBorder";
        border.SetValue(Border.BackgroundProperty, Brush(SetupTheme.InputBackground));
        border.SetValue(Border.BorderBrushProperty, Brush(SetupTheme.InputBorder));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        var content = new FrameworkElementFactory(typeof(ScrollViewer));
        content.Name = "PART_ContentHost";
        content.SetValue(FrameworkElement.MarginProperty, new Thickness(12, 0, 12, 0));
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        var template = new ControlTemplate(typeof(PasswordBox))
        {
            VisualTree = border
        };
        var focus = new Trigger { Property = IsKeyboardFocusWithinProperty, Value = true };
        focus.Setters.Add(new Setter(Border.BorderBrushProperty, Brush(SetupTheme.AccentText), "InputBorder"));
        template.Triggers.Add(focus);
        return template;
    }

    private static SolidColorBrush Brush(string color)
    {
        // Each call parses the colour string and returns a new brush.
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }
}
