/*
 * Hosts a two-column setup window, with a media panel on the left and a scrolling workspace on the
 * right that shows one step page at a time. Every page change goes through ShowStep, which records
 * the current step and page, adds the page to a set, updates the step caption and animates the
 * page in. Pages in that set are asked before the window closes and told after it has closed.
 * Navigation between the access, license, installer and completion pages works through callbacks
 * handed to those pages, and unexpected errors are passed to whichever page can show them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
namespace LorriNix.Setup;
internal sealed class SetupShellWindow:Window,ISetupFailureScreen
{
 private readonly SetupMediaPanel _media=new();private readonly TextBlock _eyebrow=new();private readonly TextBlock _versionText=new();private readonly Border _versionBadge=new();private readonly ContentControl _pageHost=new();private readonly ScrollViewer _pageScroller=new();
 /// <summary>
 /// The set gets every page passed to ShowStep, so showing a page twice still notifies it only once
 /// on closing and closed.
 /// </summary>
 private readonly HashSet<FrameworkElement> _knownPages=[];private FrameworkElement? _currentPage;private SetupStep _currentStep=SetupStep.Access;private SetupAccessPage? _accessPage;private SetupLicensePage? _licensePage;private SetupInstallPage? _installPage;
 public SetupShellWindow()
 {
  Title="LorriNix Hub Setup";Width=940;Height=660;MinWidth=860;MinHeight=600;WindowStartupLocation=WindowStartupLocation.CenterScreen;Background=SetupTheme.Brush(SetupTheme.WindowBackground);FontFamily=SetupTheme.BodyFont;Foreground=SetupTheme.Brush(SetupTheme.Text);UseLayoutRounding=true;SnapsToDevicePixels=true;Icon=SetupArtwork.LoadIcon();
  Resources[typeof(ScrollBar)]=SetupTheme.ScrollBarStyle;
  // Two equal star columns, each at least 410 wide, so the 820 total stays under the window's 860
  // minimum width.
  var root=new Grid{ColumnDefinitions={new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star),MinWidth=410},new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star),MinWidth=410}}};root.Children.Add(_media);
  var content=new Grid{Margin=new Thickness(36,30,24,26)};
  var header=new Grid{Margin=new Thickness(0,0,0,10),MinHeight=24,ColumnDefinitions={new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)},new ColumnDefinition{Width=GridLength.Auto}}};
  _eyebrow.FontSize=11;_eyebrow.FontWeight=FontWeights.SemiBold;_eyebrow.Foreground=SetupTheme.Brush(SetupTheme.FaintText);_eyebrow.VerticalAlignment=VerticalAlignment.Center;header.Children.Add(_eyebrow);
  _versionText.FontSize=10;_versionText.FontWeight=FontWeights.Bold;_versionText.Foreground=SetupTheme.Brush(SetupTheme.MutedText);_versionBadge.Padding=new Thickness(9,4,9,4);_versionBadge.CornerRadius=new CornerRadius(4);_versionBadge.Background=SetupTheme.Brush("#16FFFFFF");_versionBadge.BorderThickness=new Thickness(0);_versionBadge.VerticalAlignment=VerticalAlignment.Center;_versionBadge.Child=_versionText;_versionBadge.Visibility=Visibility.Collapsed;AutomationProperties.SetName(_versionBadge,"LorriNix version");Grid.SetColumn(_versionBadge,1);header.Children.Add(_versionBadge);
  // Binding the grid's MinHeight to the scroller's viewport height lets the centered stack sit in
  // the middle of the visible area while it is short. Once the content is taller than the
  // viewport, the grid grows and the page scrolls.
  var pageStack=new StackPanel { VerticalAlignment = VerticalAlignment.Center,Margin=new Thickness(0,0,12,0)}; pageStack.Children.Add(header);_pageHost.Focusable=false;_pageHost.IsTabStop=false;pageStack.Children.Add(_pageHost);_pageScroller.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;_pageScroller.HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled;_pageScroller.Focusable=false;var scrolledPage=new Grid{Children={pageStack}};scrolledPage.SetBinding(FrameworkElement.MinHeightProperty,new System.Windows.Data.Binding(nameof(ScrollViewer.ViewportHeight)){Source=_pageScroller});_pageScroller.Content=scrolledPage;content.Children.Add(_pageScroller);
  var workspace=new Border{Background=SetupTheme.Brush(SetupTheme.PanelBackground),BorderBrush=SetupTheme.Brush(SetupTheme.Divider),BorderThickness=new Thickness(1,0,0,0),Child=content};Grid.SetColumn(workspace,1);root.Children.Add(workspace);
  Content=new Border{BorderBrush=SetupTheme.Brush(SetupTheme.Divider),BorderThickness=new Thickness(0,1,0,0),Child=root};
  SourceInitialized+=(_,_)=>SetupWindowChrome.UseDarkTitleBar(this);
  // ToArray takes a snapshot of the pages before notifying them. During closing, the first page
  // that sets Cancel stops the loop and keeps the window open. After closing, media playback stops
  // and the extracted media files are deleted.
  Loaded+=(_,_)=>FitToWorkArea();Closing+=(_,eventArgs)=>{foreach(var page in _knownPages.OfType<ISetupShellPage>().ToArray()){page.OnShellClosing(eventArgs);if(eventArgs.Cancel)return;}};Closed+=(_,_)=>{foreach(var page in _knownPages.OfType<ISetupShellPage>().ToArray())page.OnShellClosed();_media.Stop();SetupMediaLibrary.DeleteExtractedFiles();};
 }
 public static SetupShellWindow ForSignIn(Func<SetupShellWindow,SetupAccessPage> createAccess)
 {
  var window=new SetupShellWindow();
  window.ShowAccess(createAccess(window));
  return window;
 }
 public SetupStep CurrentStep=>_currentStep;
 public void SetVersion(string version)
 {
  // The literal "Unavailable" is treated like a blank version, which hides the badge.
  var visible=!string.IsNullOrWhiteSpace(version)&&version!="Unavailable";
  _versionText.Text=visible?"VERSION  "+version:string.Empty;
  _versionBadge.Visibility=visible?Visibility.Visible:Visibility.Collapsed;
 }
 public void ShowAccess(SetupAccessPage page){_accessPage=page;ShowStep(SetupStep.Access,page);}
 public void ShowLicense(Func<SetupInstallPage> createInstaller,bool previewOnly=false)
 {
  // Back returns to the stored access page and does nothing if there is none. Continue calls the
  // factory each time, so a fresh installer page goes through ShowInstaller.
  _licensePage=new SetupLicensePage(()=>{if(_accessPage is not null)ShowStep(SetupStep.Access,_accessPage);},()=>ShowInstaller(createInstaller()),previewOnly,_accessPage?.DisplayVersion??string.Empty);ShowStep(SetupStep.License,_licensePage);
 }
 public void ShowLicenseAgain(){if(_licensePage is not null)ShowStep(SetupStep.License,_licensePage);}
 public void ShowComplete(SetupInstallPage installer,SetupCompletion completion)
 {
  SetVersion(completion.Version);
  // When the hub should open and no restart is needed, the completion page is skipped. The open is
  // posted at Background priority so it runs after the current work. If the desktop does not open,
  // the installer page is shown again under the Games step.
  if(installer.OpensHubWhenDone&&!completion.RestartRequired){Dispatcher.BeginInvoke(new Action(()=>{if(installer.TryOpenDesktop())Close();else ShowStep(SetupStep.Games,installer);}),DispatcherPriority.Background);return;}
  var launchesHub=installer.OpensHubWhenDone;
  // Otherwise the completion page's action either tries the same open-or-fall-back path or simply
  // closes the window.
  ShowStep(SetupStep.Ready,new SetupCompletePage(completion,launchesHub?()=>{if(installer.TryOpenDesktop())Close();else ShowStep(SetupStep.Games,installer);}:Close,launchesHub));
 }
 public void ShowInstaller(SetupInstallPage page)
 {
  // A different installer page replaces the old one, which leaves the known set and gets its
  // closed notification now rather than at window close.
  if(_installPage is not null&&!ReferenceEquals(_installPage,page)){_knownPages.Remove(_installPage);_installPage.OnShellClosed();}
  _installPage=page;ShowStep(SetupStep.Games,page);
 }
 public void ShowStep(SetupStep step,FrameworkElement page)
 {
  // The enum's numeric value is padded to two digits, so a step whose value is 3 reads "STEP 03 /
  // " plus the theme label. Scrolling to the top keeps the new page from opening at the old page's
  // offset.
  _currentStep=step;_currentPage=page;_knownPages.Add(page);_eyebrow.Text=$"STEP {(int)step:00} / {SetupTheme.StepEyebrow(step)}";_pageHost.Content=page;_pageScroller.ScrollToTop();
  // With client-area animation turned off in the system settings, the page just appears.
  if(!SystemParameters.ClientAreaAnimation)return;
  // The page fades from 0 to 1 opacity over 220 ms and slides up 10 pixels over 260 ms. A new
  // TranslateTransform replaces any render transform the page already had.
  page.BeginAnimation(OpacityProperty,new DoubleAnimation(0,1,TimeSpan.FromMilliseconds(220)){EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut}});page.RenderTransform=new TranslateTransform();page.RenderTransform.BeginAnimation(TranslateTransform.YProperty,new DoubleAnimation(10,0,TimeSpan.FromMilliseconds(260)){EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut}});
 }
 public void ShowUnexpectedFailure(Exception exception)
 {
  // The current page is tried first, then the installer, then the access page. If none exists, the
  // exception is wrapped and thrown.
  if(_currentPage is ISetupFailureScreen current){current.ShowUnexpectedFailure(exception);return;}
  if(_installPage is not null){ShowStep(SetupStep.Games,_installPage);_installPage.ShowUnexpectedFailure(exception);return;}
  if(_accessPage is not null){ShowStep(SetupStep.Access,_accessPage);_accessPage.ShowUnexpectedFailure(exception);return;}
  throw new InvalidOperationException("No Setup page can show the error.",exception);
 }
 /// <summary>
 /// Keeps a 16-pixel margin inside the work area. For a 600-high work area, Height becomes 584 and
 /// MinHeight is lowered to at most 584 so the minimum does not push it back up. The window is
 /// re-centered only if it was shrunk.
 /// </summary>
 private void FitToWorkArea()
 {var area=SystemParameters.WorkArea;var resized=false;if(ActualHeight>area.Height-16){MinHeight=Math.Min(MinHeight,area.Height-16);Height=area.Height-16;resized=true;}if(ActualWidth>area.Width-16){MinWidth=Math.Min(MinWidth,area.Width-16);Width=area.Width-16;resized=true;}if(!resized)return;Left=area.Left+(area.Width-Width)/2;Top=area.Top+(area.Height-Height)/2;}
}
internal static class SetupWindowChrome
{
 /// <summary>
 /// DWM window attribute identifiers for immersive dark mode and caption color.
 /// </summary>
 private const int UseImmersiveDarkMode=20;private const int CaptionColor=35;
 [System.Runtime.InteropServices.DllImport("dwmapi.dll")]private static extern int DwmSetWindowAttribute(nint hwnd,int attribute,ref int value,int size);
 /// <summary>
 /// Runs on SourceInitialized, because a window handle exists only from then on. The caption value
 /// is a COLORREF. A missing DLL or entry point leaves the default title bar, and the call results
 /// are not checked.
 /// </summary>
 public static void UseDarkTitleBar(Window window){try{var handle=new WindowInteropHelper(window).Handle;if(handle==IntPtr.Zero)return;int dark=1;DwmSetWindowAttribute(handle,UseImmersiveDarkMode,ref dark,sizeof(int));var caption=0x000F0C0A;DwmSetWindowAttribute(handle,CaptionColor,ref caption,sizeof(int));}catch(DllNotFoundException){}catch(EntryPointNotFoundException){}}
}
