/*
 * A full-window player built in code: a VLC video surface, an error text, and an overlay of
 * controls. Play stores the URI and resume point and calls TryStart, which starts playback only
 * once the surface has signalled Ready. The first start attaches VLC to the surface's swap chain
 * and subscribes to its end and pause events. VLC events are marshalled to the UI through the
 * DispatcherQueue. Progress for non-live items is saved at most every five seconds and on unload
 * or close. When an episode ends, the next one in season and episode order can be requested
 * through the shell; live channels zap through the shell's neighbor list.
 */
using GalriTo.Controls;
using GalriTo.Core;
using GalriTo.Core.Models;
using GalriTo.Core.Services;
using GalriTo.Playback;
using GalriTo.ViewModels;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace GalriTo.Views.Player;

/// <summary>Full-window player: a VLC surface with play/pause, seek, tracks, channel zapping and
/// the next episode; movie and episode positions go to the progress store as they play.</summary>
public sealed class PlayerPage : UserControl
{
    /// <summary>
    /// Minimum time between progress saves while playing.
    /// </summary>
    private static readonly TimeSpan SaveEvery = TimeSpan.FromSeconds(5);
    private readonly VlcPlaybackService _vlc;
    private readonly ProgressStore? _progress;
    private readonly ShellViewModel _shell;
    private readonly VlcVideoView _video = new();
    private readonly Grid _controls = new() { VerticalAlignment = VerticalAlignment.Bottom, Padding = new Thickness(24, 16, 24, 20) };
    private readonly TextBlock _title = new() { FontFamily = LocalAssets.Family, FontWeight = FontWeights.Bold, FontSize = 20, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _time = new() { FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _error = new() { FontSize = 18, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
    private readonly Button _playPause;
    private readonly Button _previous;
    private readonly Button _next;
    private readonly DispatcherTimer _hideTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Held until the surface is ready, then cleared once handed to VLC, so a later Ready does not
    /// start it again.
    /// </summary>
    private Uri? _pendingUri;
    private double? _resumeSeconds;
    /// <summary>
    /// VLC is attached once per page; later plays reuse the attachment and its event handlers.
    /// </summary>
    private bool _attached;
    /// <summary>
    /// Written by the VLC time callback and read by SaveProgress on the UI thread.
    /// </summary>
    private long _timeMs;
    private long _lengthMs;
    /// <summary>
    /// The default value makes the first time event save at once.
    /// </summary>
    private DateTime _savedAt;

    public event Action? Closed;

    public Channel? CurrentChannel { get; private set; }

    public PlayerPage(VlcPlaybackService vlc, ProgressStore? progress, ShellViewModel shell)
    {
        _vlc = vlc;
        _progress = progress;
        _shell = shell;
        FontFamily = LocalAssets.Family;
        Background = new SolidColorBrush(Microsoft.UI.Colors.Black);

        var root = new Grid();
        root.Children.Add(_video);
        root.Children.Add(_error);

        _controls.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0xB0, 0, 0, 0));
        _controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The back button uses the Cancel text as its tooltip and closes the player.
        var back = DownloadActionPanel.Icon("\uE72B", shell.T(L10nKey.Cancel), Close, 44);
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        heading.Children.Add(back);
        heading.Children.Add(_title);
        _controls.Children.Add(heading);

        // Both zap buttons share the channels label.
        _previous = DownloadActionPanel.Icon("\uE892", shell.T(L10nKey.Cat_Channels), () => Zap(-1), 44);
        _next = DownloadActionPanel.Icon("\uE893", shell.T(L10nKey.Cat_Channels), () => Zap(1), 44);
        _playPause = DownloadActionPanel.Icon("\uE769", shell.T(L10nKey.Pause), () => _vlc.TogglePause(), 52);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
        buttons.Children.Add(_previous);
        buttons.Children.Add(DownloadActionPanel.Icon("\uEB9E", "-10s", () => _vlc.SeekBy(TimeSpan.FromSeconds(-10)), 44));
        buttons.Children.Add(_playPause);
        buttons.Children.Add(DownloadActionPanel.Icon("\uEB9D", "+30s", () => _vlc.SeekBy(TimeSpan.FromSeconds(30)), 44));
        buttons.Children.Add(_next);
        Grid.SetColumn(buttons, 1);
        _controls.Children.Add(buttons);

        var tracks = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        tracks.Children.Add(_time);
        tracks.Children.Add(TrackButton("\uE8D6", L10nKey.Audio, () => _vlc.AudioTracks, _vlc.SetAudioTrack));
        tracks.Children.Add(TrackButton("\uE7F0", L10nKey.Subtitles, () => _vlc.SubtitleTracks, _vlc.SetSubtitleTrack));
        Grid.SetColumn(tracks, 2);
        _controls.Children.Add(tracks);
        root.Children.Add(_controls);
        Content = root;

        // Ready can fire before or after Play. Both call TryStart, so whichever comes last starts
        // playback.
        _video.Ready += () => DispatcherQueue.TryEnqueue(TryStart);
        _video.Failed += msg => DispatcherQueue.TryEnqueue(() => ShowError(msg));
        _vlc.Failed += msg => DispatcherQueue.TryEnqueue(() => ShowError(msg));
        _vlc.Playing += () => DispatcherQueue.TryEnqueue(() => SetPlayGlyph("\uE769"));
        _vlc.Stopped += () => DispatcherQueue.TryEnqueue(() => SetPlayGlyph("\uE768"));
        // Not marshalled: OnTimeChanged runs on VLC's thread and queues only the text update.
        _vlc.TimeChanged += OnTimeChanged;
        PointerMoved += (_, _) => ShowControls();
        _hideTimer.Tick += (_, _) =>
        {
            _hideTimer.Stop();
            // The setting is read on each tick, so turning auto-hide off takes effect at once.
            if (_shell.Session.Settings.Current.AutoHideControls)
                _controls.Visibility = Visibility.Collapsed;
        };
        // Saves the last position when the page leaves the tree.
        Unloaded += (_, _) =>
        {
            _hideTimer.Stop();
            SaveProgress();
        };
    }

    public void Play(Channel channel, Uri uri, bool resume)
    {
        CurrentChannel = channel;
        _title.Text = channel.Name;
        _pendingUri = uri;
        // Only a resume request reads a saved position. No entry, or no progress store, gives
        // null, so playback starts from the beginning.
        _resumeSeconds = resume ? _progress?.For(channel)?.PositionSeconds : null;
        // Zap buttons appear only for live channels with more than one neighbor.
        var zapping = channel.Kind == MediaKind.Live && _shell.PlaybackNeighbors is { Count: > 1 };
        _previous.Visibility = _next.Visibility = zapping ? Visibility.Visible : Visibility.Collapsed;
        TryStart();
        ShowControls();
    }

    private void TryStart()
    {
        // Returns quietly while the URI, channel or surface is missing; the Ready handler calls
        // again.
        if (_pendingUri is not { } uri || CurrentChannel is not { } channel || !_video.IsReady) return;
        try
        {
            if (!_attached)
            {
                _vlc.Attach(_video.SwapChainOptions);
                // These handlers are added only once, guarded by _attached, so they do not pile up
                // across plays.
                _vlc.Player!.EndReached += (_, _) => DispatcherQueue.TryEnqueue(OnEnded);
                _vlc.Player.Paused += (_, _) => DispatcherQueue.TryEnqueue(() => SetPlayGlyph("\uE768"));
                _attached = true;
            }
            // Cleared before playing, so a failure is not retried by a later Ready.
            _pendingUri = null;
            _vlc.Play(channel, uri, _resumeSeconds);
        }
        catch (Exception ex)
        {
            CrashLog.Write("Player start failed", ex);
            ShowError(ex.Message);
        }
    }

    private void OnTimeChanged(long timeMs, long lengthMs)
    {
        _timeMs = timeMs;
        _lengthMs = lengthMs;
        // Time events arrive many times a second; this lets through one save about every five
        // seconds.
        if (DateTime.UtcNow - _savedAt > SaveEvery)
        {
            _savedAt = DateTime.UtcNow;
            SaveProgress();
        }
        // 3,725,000 ms of 5,400,000 ms shows "1:02:05 / 1:30:00". An unknown length shows only the
        // position.
        DispatcherQueue.TryEnqueue(() => _time.Text = lengthMs > 0
            ? $"{TimeSpan.FromMilliseconds(timeMs):h\\:mm\\:ss} / {TimeSpan.FromMilliseconds(lengthMs):h\\:mm\\:ss}"
            : $"{TimeSpan.FromMilliseconds(timeMs):h\\:mm\\:ss}");
    }

    private void SaveProgress()
    {
        // Live channels are never saved, nor items with an unknown length; milliseconds are
        // converted to seconds.
        if (CurrentChannel is { Kind: not MediaKind.Live } channel && _lengthMs > 0)
            _progress?.Record(channel, _timeMs / 1000.0, _lengthMs / 1000.0);
    }

    private void OnEnded()
    {
        // Recording the position as the full length marks the item as played to its end before the
        // next episode is looked up.
        _timeMs = _lengthMs;
        SaveProgress();
        if (CurrentChannel is { Kind: MediaKind.Series, SeriesId: { } seriesId } episode && _shell.Session.Settings.Current.AutoPlayNextEpisode)
            _ = PlayNextEpisodeAsync(episode, seriesId);
    }

    private async Task PlayNextEpisodeAsync(Channel current, int seriesId)
    {
        try
        {
            if (_shell.Session.Library is not { } library) return;
            var info = await library.SeriesInfoAsync(seriesId);
            // Seasons sort by numeric key, and non-numeric keys count as 999 so they come after
            // normal seasons. Episodes sort by number within a season, giving one flat play order;
            // keys "2", "1" and "x" play as 1, 2, x.
            var episodes = (info.Episodes ?? new())
                .OrderBy(season => int.TryParse(season.Key, out var n) ? n : 999)
                .SelectMany(season => season.Value.OrderBy(e => e.EpisodeNum))
                .ToList();
            // The current item is found by matching the episode id to its stream id. If it is not
            // found, or it is the last episode, nothing plays.
            var index = episodes.FindIndex(e => e.Id == current.StreamId);
            if (index < 0 || index + 1 >= episodes.Count) return;
            var next = episodes[index + 1];
            // The next episode keeps the current icon and category. Its title falls back to the
            // current name when blank, and it starts from the beginning.
            _shell.RequestPlay(new Channel
            {
                StreamId = next.Id,
                Kind = MediaKind.Series,
                Name = string.IsNullOrWhiteSpace(next.Title) ? current.Name : next.Title,
                IconUrl = current.IconUrl,
                CategoryId = current.CategoryId,
                ContainerExtension = next.ContainerExtension,
                SeriesId = seriesId,
            }, resume: false);
        }
        catch (Exception ex)
        {
            // Failures are only logged; playback simply stops at the end.
            CrashLog.Write("Next episode failed", ex);
        }
    }

    private void Zap(int step)
    {
        if (CurrentChannel is not { } current || _shell.PlaybackNeighbors is not { Count: > 1 } neighbors) return;
        var index = neighbors.ToList().FindIndex(c => c.Id == current.Id);
        // The index wraps around: with 5 neighbors, stepping -1 from index 0 gives (0 - 1 + 5) % 5
        // = 4, the last channel. A current channel not in the list counts as index 0.
        var target = neighbors[((index < 0 ? 0 : index) + step + neighbors.Count) % neighbors.Count];
        // The neighbor list is passed on so zapping keeps working from the target channel.
        _shell.RequestPlay(target, true, neighbors);
    }

    private Button TrackButton(string glyph, L10nKey tip, Func<IReadOnlyList<(int Id, string Name)>> tracks, Action<int> choose)
    {
        // Declared before the lambda so the click handler can anchor the flyout on its own button.
        Button? button = null;
        button = DownloadActionPanel.Icon(glyph, _shell.T(tip), () =>
        {
            var menu = new MenuFlyout();
            // Tracks are read at click time, so the menu lists the tracks of the media playing
            // then.
            foreach (var (id, name) in tracks())
            {
                // Unnamed tracks are shown by their id.
                var item = new MenuFlyoutItem { Text = string.IsNullOrWhiteSpace(name) ? id.ToString() : name };
                item.Click += (_, _) => choose(id);
                menu.Items.Add(item);
            }
            // No menu opens when there are no tracks.
            if (menu.Items.Count > 0)
                menu.ShowAt(button!);
        }, 44);
        return button;
    }

    private void SetPlayGlyph(string glyph)
    {
        if (_playPause.Content is FontIcon icon)
            icon.Glyph = glyph;
    }

    private void ShowError(string message)
    {
        // An empty message falls back to the localized player error.
        _error.Text = string.IsNullOrWhiteSpace(message) ? _shell.T(L10nKey.PlayerError) : message;
        _error.Visibility = Visibility.Visible;
        ShowControls();
    }

    private void ShowControls()
    {
        _controls.Visibility = Visibility.Visible;
        // Restarting resets the four-second countdown on each pointer move.
        _hideTimer.Stop();
        _hideTimer.Start();
    }

    private void Close()
    {
        // The position is saved before VLC stops, while the last time values are still held.
        SaveProgress();
        _vlc.Stop();
        Closed?.Invoke();
    }
}
