/*
 * Builds a vertical panel that lets the user queue a download for one channel and then watch and
 * steer it. The optional start button asks the session library for a stream URL and enqueues it,
 * while the pause, resume and cancel buttons pass the channel id to the session's download
 * manager. Sync reads the manager's item for that channel and sets the bar, the percentage text
 * and the button visibility from its status. The panel listens to the manager's Changed event only
 * while loaded, and moves each notification onto the UI thread before syncing.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using GalriTo.Core;
using GalriTo.Core.Models;
using GalriTo.Core.Services;
using GalriTo.ViewModels;
namespace GalriTo.Controls;

/// <summary>Download for VOD + Start/pause/cancel + progress% beneath.</summary>
internal sealed class DownloadActionPanel : StackPanel
{
    private readonly ShellViewModel _shell;
    private readonly Channel _channel;
    private readonly Button _start;
    private readonly SimpleProgressBar _bar;
    private readonly TextBlock _percent;
    private readonly StackPanel _icons;
    private readonly Button _pause;
    private readonly Button _resume;
    private readonly Button _cancel;
    /// <summary>
    /// Guards against subscribing twice or unsubscribing twice when Loaded or Unloaded fire more
    /// than once. Hook and Unhook are the only places that flip it.
    /// </summary>
    private bool _hooked;

    public DownloadActionPanel(
        ShellViewModel shell,
        Channel channel,
        bool showStartButton = true,
        double startWidth = 140)
    {
        _shell = shell;
        _channel = channel;
        Spacing = 8;
        HorizontalAlignment = HorizontalAlignment.Left;
        // The panel is never narrower than 132. A startWidth of 100 still gives a 132-wide panel,
        // while the button itself stays 100 wide.
        Width = Math.Max(startWidth, 132);

        // Without a start button, _start stays null and nothing else reads it. The panel then only
        // reflects an existing download item for the channel.
        if (showStartButton)
        {
            _start = new Button
            {
                Content = shell.T(L10nKey.Download),
                Style = (Style)Application.Current.Resources["GhostButtonStyle"],
                Width = startWidth,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            _start.Click += (_, _) => Start();
            Children.Add(_start);
        }

        _bar = new SimpleProgressBar { Height = 6 };
        _percent = new TextBlock { FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center };
        _percent.Foreground = (Brush)Application.Current.Resources["BrushGold"];
        _icons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

        // Each action goes through the null-conditional Downloads, so a click does nothing when
        // the session has no download manager.
        _pause = Icon("\uE769", shell.T(L10nKey.Pause), () => _shell.Session.Downloads?.Pause(_channel.Id));
        _resume = Icon("\uE768", shell.T(L10nKey.Resume), () => _shell.Session.Downloads?.Resume(_channel.Id));
        _cancel = Icon("\uE711", shell.T(L10nKey.Cancel), () => _shell.Session.Downloads?.Cancel(_channel.Id));
        _icons.Children.Add(_pause);
        _icons.Children.Add(_resume);
        _icons.Children.Add(_cancel);
        _icons.HorizontalAlignment = HorizontalAlignment.Center;

        Children.Add(_bar);
        Children.Add(_percent);
        Children.Add(_icons);

        // Subscription follows the visual tree, so a panel that has been removed from view no
        // longer reacts to Changed. The Sync call below sets a correct initial state even before
        // Loaded.
        Loaded += (_, _) => Hook();
        Unloaded += (_, _) => Unhook();
        Sync();
    }

    private void Start()
    {
        // Live channels cannot be downloaded, so the click is ignored.
        if (_channel.Kind == MediaKind.Live) return;
        var url = _shell.Session.Library?.StreamUrl(_channel);
        // A stream URL and a download manager are both required. If either is null, the click does
        // nothing.
        if (url == null || _shell.Session.Downloads == null) return;
        _shell.Session.Downloads.Enqueue(_channel, url);
        // Syncs at once so the bar and icons appear without waiting for a Changed event.
        Sync();
    }

    private void Hook()
    {
        if (_hooked) return;
        _hooked = true;
        if (_shell.Session.Downloads != null)
            _shell.Session.Downloads.Changed += OnChanged;
        // Re-syncs on load, because the item may have changed while the panel was unhooked.
        Sync();
    }

    private void Unhook()
    {
        if (!_hooked) return;
        _hooked = false;
        if (_shell.Session.Downloads != null)
            _shell.Session.Downloads.Changed -= OnChanged;
    }

    /// <summary>
    /// Changed may be raised off the UI thread, and touching controls there would throw. In that
    /// case the sync is queued onto this panel's dispatcher.
    /// </summary>
    private void OnChanged()
    {
        if (DispatcherQueue.HasThreadAccess) Sync();
        else DispatcherQueue.TryEnqueue(Sync);
    }

    private void Sync()
    {
        var item = _shell.Session.Downloads?.Find(_channel.Id);
        // show hides the pause/resume/cancel row once the download is Completed. The bar and text
        // stay visible with the final state.
        bool show = item != null && item.Status != DownloadStatus.Completed;
        _bar.Visibility = item == null ? Visibility.Collapsed : Visibility.Visible;
        _percent.Visibility = item == null ? Visibility.Collapsed : Visibility.Visible;
        _icons.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (item == null) return;
        _bar.Value = item.Progress;
        // When the total size is known, the text is a whole percentage: a Progress of 0.42 gives
        // "42 %" or "42%" depending on culture. Without a total, Downloading shows a status word
        // instead of 0%, and every other status uses StatusText.
        _percent.Text = item.TotalBytes > 0 ? $"{item.Progress:P0}" :
            item.Status == DownloadStatus.Downloading ? _shell.T(L10nKey.StatusDownloading) :
            StatusText(item.Status);
        // Pause appears for Downloading or Queued. Resume appears for Paused, Failed and
        // Cancelled, so failed and cancelled downloads are restarted through Resume. Cancel
        // appears for every status except Completed.
        _pause.Visibility = (item.Status == DownloadStatus.Downloading ||
                             item.Status == DownloadStatus.Queued)
            ? Visibility.Visible : Visibility.Collapsed;
        _resume.Visibility = (item.Status == DownloadStatus.Paused ||
                              item.Status == DownloadStatus.Failed ||
                              item.Status == DownloadStatus.Cancelled)
            ? Visibility.Visible : Visibility.Collapsed;
        _cancel.Visibility = item.Status == DownloadStatus.Completed
            ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Maps a status to its localized label. Any status not listed, Queued included, falls through
    /// to the queued label, and Cancelled reuses the Cancel action text.
    /// </summary>
    private string StatusText(DownloadStatus status) => status switch
    {
        DownloadStatus.Downloading => _shell.T(L10nKey.StatusDownloading),
        DownloadStatus.Paused => _shell.T(L10nKey.StatusPaused),
        DownloadStatus.Completed => _shell.T(L10nKey.StatusCompleted),
        DownloadStatus.Failed => _shell.T(L10nKey.StatusFailed),
        DownloadStatus.Cancelled => _shell.T(L10nKey.Cancel),
        _ => _shell.T(L10nKey.StatusQueued)
    };

    /// <summary>
    /// Builds a round, gold-outlined icon button. A corner radius of half the size turns the square
    /// into a circle; for example, 36 gives a radius of 18. It is internal and static, so it can be
    /// used without a panel instance.
    /// </summary>
    internal static Button Icon(string glyph, string tip, Action click, double size = 36)
    {
        var gold = (Brush)Application.Current.Resources["BrushGold"];
        var btn = new Button
        {
            Width = size,
            Height = size,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(size / 2),
            Background = (Brush)Application.Current.Resources["BrushCard"],
            BorderBrush = (Brush)Application.Current.Resources["BrushGold"],
            BorderThickness = new Thickness(1.5),
            Content = new FontIcon { Glyph = glyph, FontSize = 14, Foreground = gold }
        };
        ToolTipService.SetToolTip(btn, tip);
        btn.Click += (_, _) => click();
        return btn;
    }
}
