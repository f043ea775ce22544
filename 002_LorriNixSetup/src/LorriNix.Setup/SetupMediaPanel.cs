using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LorriNix.Setup;

/// <summary>
/// The left half of the Setup window: the showcase clips of <see cref="SetupMediaLibrary"/> in turn, each over its
/// poster and with its artist credit, under the LorriNix brand art.
/// </summary>
internal sealed class SetupMediaPanel : Grid
{
    private readonly MediaElement _video = new() { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close, IsMuted = true, Stretch = Stretch.UniformToFill };
    private readonly Image _poster = new() { Stretch = Stretch.UniformToFill };
    private readonly TextBlock _credit = new() { FontSize = 11, Foreground = SetupTheme.Brush(SetupTheme.MutedText), Cursor = Cursors.Hand, Margin = new Thickness(28, 0, 0, 24), VerticalAlignment = VerticalAlignment.Bottom };
    private int _clip = -1;
    private bool _stopped;

    public SetupMediaPanel()
    {
        Background = SetupTheme.Brush(SetupTheme.WindowBackground);
        ClipToBounds = true;
        Children.Add(_poster);
        Children.Add(_video);
        Children.Add(new Border { Background = new LinearGradientBrush(Color.FromArgb(0, 5, 6, 8), Color.FromArgb(220, 5, 6, 8), 90) });
        Children.Add(new StackPanel
        {
            Margin = new Thickness(28, 30, 0, 0),
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Top,
            Children =
            {
                new Image { Source = SetupArtwork.LoadBrandMark(), Height = 32, Margin = new Thickness(0, 0, 10, 0) },
                new Image { Source = SetupArtwork.LoadBrandText(), Height = 20, VerticalAlignment = VerticalAlignment.Center }
            }
        });
        Children.Add(_credit);
        _credit.MouseLeftButtonUp += (_, _) => OpenProfile();
        _video.MediaEnded += (_, _) => PlayNext();
        _video.MediaFailed += (_, _) => PlayNext();
        Loaded += (_, _) => { if (_clip < 0) PlayNext(); };
    }

    /// <summary>Stops the clip and closes its file, so the extracted media can be removed.</summary>
    public void Stop()
    {
        _stopped = true;
        _video.Stop();
        _video.Close();
        _video.Source = null;
    }

    private void PlayNext()
    {
        if (_stopped || SetupMediaLibrary.Playlist.Count == 0)
            return;
        _clip = (_clip + 1) % SetupMediaLibrary.Playlist.Count;
        var clip = SetupMediaLibrary.Playlist[_clip];
        _poster.Source = SetupMediaLibrary.LoadPoster(clip);
        _credit.Text = "Footage " + clip.Credit;
        _credit.ToolTip = clip.CreditName;
        var video = SetupMediaLibrary.ExtractVideo(clip);
        if (video is null)
        {
            _video.Source = null;
            return;
        }
        _video.Source = video;
        _video.Play();
    }

    private void OpenProfile()
    {
        if (_clip < 0)
            return;
        try { Process.Start(new ProcessStartInfo(SetupMediaLibrary.Playlist[_clip].Profile.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { }
    }
}
