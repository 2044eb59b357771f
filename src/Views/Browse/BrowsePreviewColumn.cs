/*
 * Shows a preview card for browsing. A black surface holds a video view with a poster image on top
 * of it, and below it sit a title, a hint line, and favorite and lock buttons for the bound
 * channel. PlayLive stores a pending channel and URL, and TryStart plays them only once the video
 * view is ready. If the view is not ready yet, its Ready event calls TryStart again on the
 * dispatcher. ShowPoster stops playback and shows the poster, and it is also the fallback when
 * playback throws. The playback service is created lazily and attached once, until ReleasePlayer
 * or Dispose discards it.
 */
using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using GalriTo.Controls;
using GalriTo.Core;
using GalriTo.Core.Models;
using GalriTo.Playback;
using GalriTo.ViewModels;
using Windows.UI;

namespace GalriTo.Views.Browse;

internal sealed class BrowsePreviewColumn : UserControl, IDisposable
{
    private readonly ShellViewModel _shell;
    private readonly VlcVideoView _video = new();
    private readonly RemoteImage _poster = new() { Stretch = Stretch.UniformToFill };
    private readonly Grid _surface = new();
    private readonly TextBlock _title;
    private readonly TextBlock _hint;
    private readonly Button _favoriteButton = new();
    private readonly Button _lockButton = new();

    /// <summary>
    /// Created on first use in TryStart and set back to null by ReleasePlayer and Dispose, so a
    /// later play builds a fresh service.
    /// </summary>
    private VlcPlaybackService? _vlc;
    /// <summary>
    /// Together with _pendingUrl, this is what TryStart plays. Stop clears both, so a Ready event
    /// that arrives after Stop starts nothing.
    /// </summary>
    private Channel? _pendingChannel;
    /// <summary>
    /// The channel the favorite and lock buttons act on. It is null when a poster is shown without
    /// a channel, and then both buttons are disabled.
    /// </summary>
    private Channel? _boundChannel;
    private Uri? _pendingUrl;
    /// <summary>
    /// Tracks whether the current service is attached to the video view's swap chain. It is reset
    /// with the service so that a new service gets attached.
    /// </summary>
    private bool _attached;
    private bool _disposed;

    /// <summary>Fired on double-click of the preview surface.</summary>
    public event Action? OpenFullRequested;

    public BrowsePreviewColumn(ShellViewModel shell)
    {
        _shell = shell;
        FontFamily = LocalAssets.Family;
        Margin = new Thickness(8, 0, 0, 0);

        var card = new Border
        {
            Background = (Brush)Application.Current.Resources["BrushCard"],
            BorderBrush = (Brush)Application.Current.Resources["BrushBorder"],
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(16),
        };

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        _surface.Background = new SolidColorBrush(Microsoft.UI.Colors.Black);
        _surface.MinHeight = 200;
        _surface.Children.Add(_video);
        // The poster is added after the video view, so it draws on top. PlayLive collapses it to
        // reveal the video.
        _surface.Children.Add(_poster);
        _surface.DoubleTapped += (_, e) =>
        {
            // Marked handled so that elements above this one do not also react to the double-tap.
            e.Handled = true;
            OpenFullRequested?.Invoke();
        };
        grid.Children.Add(_surface);

        var meta = new StackPanel
        {
            Spacing = 8,
            Padding = new Thickness(14),
            FlowDirection = shell.IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
        };
        Grid.SetRow(meta, 1);

        _title = new TextBlock
        {
            FontFamily = LocalAssets.Family,
            FontWeight = FontWeights.Bold,
            FontSize = 16,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
        };
        _hint = new TextBlock
        {
            FontFamily = LocalAssets.Family,
            FontSize = 13,
            Opacity = 0.75,
            Text = shell.T(L10nKey.BrowseHintIdle),
        };

        _favoriteButton.Style = (Style)Application.Current.Resources["GhostButtonStyle"];
        _favoriteButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        _favoriteButton.Click += (_, _) => ToggleFavorite();

        _lockButton.Style = (Style)Application.Current.Resources["GhostButtonStyle"];
        _lockButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        _lockButton.Click += async (_, _) => await ToggleLockAsync();

        meta.Children.Add(_title);
        meta.Children.Add(_hint);
        meta.Children.Add(_favoriteButton);
        meta.Children.Add(_lockButton);
        grid.Children.Add(meta);

        card.Child = grid;
        Content = card;
        // With no channel bound yet, both buttons start disabled and show the favorite and lock
        // labels.
        RefreshActionButtons();

        _video.Ready += OnVideoReady;
        _video.Failed += msg => CrashLog.Write("Browse preview: " + msg);
    }

    public void Bind(Channel? channel)
    {
        _boundChannel = channel;
        // A null channel clears the binding but leaves the old title and hint text in place.
        if (channel is not null)
        {
            _title.Text = channel.Name;
            _hint.Text = _shell.T(L10nKey.BrowseHintEnter);
        }
        RefreshActionButtons();
    }

    public void SetTitle(string name)
    {
        _title.Text = name;
        _hint.Text = _shell.T(L10nKey.BrowseHintEnter);
    }

    public void ShowPoster(string title, string? image, Channel? channel = null)
    {
        // Clears the pending request so that a late Ready event cannot start video behind the
        // poster. The service itself is kept for reuse.
        Stop();
        _title.Text = title;
        _hint.Text = _shell.T(L10nKey.BrowseHintEnter);
        _poster.Placeholder = title;
        _poster.Url = image;
        _poster.Visibility = Visibility.Visible;
        Bind(channel);
    }

    public void PlayLive(Channel channel, Uri url)
    {
        if (_disposed) return;
        _pendingChannel = channel;
        _pendingUrl = url;
        Bind(channel);
        _poster.Visibility = Visibility.Collapsed;
        // If the view is not ready, this returns and OnVideoReady retries once the view reports
        // ready.
        TryStart();
    }

    private void ToggleFavorite()
    {
        if (_boundChannel is null) return;
        // When favorites are unavailable, nothing is toggled, but the labels are still refreshed.
        _shell.Session.Favorites?.Toggle(_boundChannel);
        RefreshActionButtons();
    }

    private async System.Threading.Tasks.Task ToggleLockAsync()
    {
        if (_boundChannel is null || _shell.Session.Parental is null) return;

        var pin = ThemedDialog.PinBox();
        var dialog = ThemedDialog.Create(
            XamlRoot,
            _shell.T(L10nKey.PromptPinTitle),
            pin);
        dialog.PrimaryButtonText = _shell.T(L10nKey.BtnContinue);
        dialog.CloseButtonText = _shell.T(L10nKey.BtnCancel);
        // Cancelling or dismissing the prompt leaves the lock state unchanged.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // The PIN is required both to lock and to unlock a channel.
        if (!_shell.Session.Parental.Verify(pin.Password))
        {
            var bad = ThemedDialog.Create(
                XamlRoot,
                _shell.T(L10nKey.PromptPinWrong));
            bad.CloseButtonText = "OK";
            await bad.ShowAsync();
            return;
        }

        _shell.Session.Parental.ToggleLock(_boundChannel);
        RefreshActionButtons();
    }

    private void RefreshActionButtons()
    {
        var hasChannel = _boundChannel is not null;
        _favoriteButton.IsEnabled = hasChannel;
        _lockButton.IsEnabled = hasChannel;

        // Missing favorites or parental services count as not favorite and not locked.
        var isFav = _boundChannel is not null && (_shell.Session.Favorites?.IsFavorite(_boundChannel) ?? false);
        var isLocked = _boundChannel is not null && (_shell.Session.Parental?.IsLocked(_boundChannel) ?? false);
        _favoriteButton.Content = _shell.T(isFav ? L10nKey.BtnUnfavorite : L10nKey.BtnFavorite);
        _lockButton.Content = _shell.T(isLocked ? L10nKey.ActionUnlock : L10nKey.ActionLock);
    }

    /// <summary>Tear down the VLC player binding.</summary>
    public void ReleasePlayer()
    {
        // Unlike Dispose, this leaves the control usable: the video view survives, and the next
        // PlayLive creates and attaches a new service.
        Stop();
        try { _vlc?.Dispose(); }
        catch (Exception ex) { CrashLog.Write("Browse preview release failed", ex); }
        _vlc = null;
        _attached = false;
    }

    public void Stop()
    {
        _pendingChannel = null;
        _pendingUrl = null;
        try { _vlc?.Stop(); }
        catch (Exception ex) { CrashLog.Write("Browse preview stop failed", ex); }
    }

    private void OnVideoReady() =>
        DispatcherQueue.TryEnqueue(TryStart);

    private void TryStart()
    {
        if (_disposed || _pendingChannel is null || _pendingUrl is null) return;
        // The pending request is kept, so the Ready handler can start it later.
        if (!_video.IsReady) return;

        try
        {
            _vlc ??= new VlcPlaybackService();
            if (!_attached)
            {
                _vlc.Attach(_video.SwapChainOptions);
                _attached = true;
            }
            _vlc.Play(_pendingChannel, _pendingUrl);
        }
        catch (Exception ex)
        {
            CrashLog.Write("Browse preview play failed", ex);
            // The arguments are read before ShowPoster's Stop clears the pending fields. Passing
            // the channel keeps the buttons bound to it.
            ShowPoster(_pendingChannel.Name, _pendingChannel.IconUrl, _pendingChannel);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before teardown so that a TryStart already queued on the dispatcher returns early.
        _disposed = true;
        Stop();
        try { _vlc?.Dispose(); }
        catch (Exception ex) { CrashLog.Write("Browse preview dispose failed", ex); }
        _vlc = null;
        // The video view is disposed only here, so the control cannot show video afterwards.
        try { _video.Dispose(); }
        catch (Exception ex) { CrashLog.Write("Browse preview video dispose failed", ex); }
    }
}
