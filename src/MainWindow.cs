/*
 * Shows one page at a time in a single content host, choosing the login page, an open player or a
 * tab page from the session's authentication state and the shell view model's selected tab.
 * Session, settings and shell property changes are all pushed onto the UI dispatcher and end up in
 * ShowCurrent. After the window is built, StartAsync restores the last session and runs one
 * bootstrap, guarded by an interlocked gate, while a near-opaque overlay covers the UI during
 * bootstrap or while the login UI is held. A play request parks or disposes the current tab page,
 * opens a fresh VLC service and player page, and on close returns to the parked browse page. The
 * dispose helpers log and swallow errors so that navigation carries on.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using GalriTo.Controls;
using GalriTo.Playback;
using GalriTo.Core;
using GalriTo.Core.Models;
using GalriTo.Core.Persistence;
using GalriTo.ViewModels;
using GalriTo.Views.Account;
using GalriTo.Views.Browse;
using GalriTo.Views.Continue;
using GalriTo.Views.Detail;
using GalriTo.Views.Downloads;
using GalriTo.Views.Home;
using GalriTo.Views.Login;
using GalriTo.Views.MultiScreen;
using GalriTo.Views.Player;
using GalriTo.Views.Search;
using GalriTo.Views.Settings;
using UIColor = Windows.UI.Color;

namespace GalriTo;

public sealed class MainWindow : Window
{
    private readonly ShellViewModel _shell;
    /// <summary>
    /// Set together with _playerPage in OnPlayRequested and cleared together in DisposePlayer.
    /// </summary>
    private VlcPlaybackService? _vlc;
    /// <summary>
    /// While this is non-null, ShowCurrent shows the player ahead of any tab page.
    /// </summary>
    private PlayerPage? _playerPage;
    private MultiScreenPage? _multiScreenPage;
    private readonly ContentControl _host = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    /// <summary>
    /// Starts collapsed. UpdateBootstrapOverlay is the only code that shows or hides it.
    /// </summary>
    private readonly Grid _bootstrapOverlay = new() { Visibility = Visibility.Collapsed };
    private readonly TextBlock _bootstrapText = new();
    private readonly Grid _root = new();
    private LoginPage? _loginPage;
    /// <summary>
    /// The cached tab page and the tab it was built for. ShowCurrent reuses the page only while
    /// both still match, and DisposeTabContent clears both.
    /// </summary>
    private UIElement? _tabContent;
    private AppTab? _shownTab;
    /// <summary>
    /// 0 means a bootstrap may start. 1 means one has started or has finished successfully.
    /// </summary>
    private int _bootstrapGate;
    public MainWindow()
    {
        _shell = new ShellViewModel(App.Session);
        Title = "NOVA STREAM";
        TryResize(1600, 900);
        BuildUi();
        Content = _root;
        ShowCurrent();
        // StateChanged may be raised off the UI thread, so the handler is queued on the dispatcher
        // rather than run directly.
        App.Session.StateChanged += () => DispatcherQueue.TryEnqueue(OnSessionChanged);
        // Settings changes rebuild the current page, so every element is re-created
        // and re-reads the appearance resources.
        App.Session.Settings.Changed += () => DispatcherQueue.TryEnqueue(() =>
        {
            // Clearing the shown tab makes ShowCurrent's reuse check fail, so the current tab page
            // is rebuilt even though the tab has not changed.
            _shownTab = null;
            ShowCurrent();
        });
        _shell.PropertyChanged += (_, e) =>
        {
            // Bootstrap properties only refresh the overlay. Navigation properties re-render the
            // hosted page.
            if (e.PropertyName is nameof(ShellViewModel.IsBootstrapping) or nameof(ShellViewModel.BootstrapStatus))
                DispatcherQueue.TryEnqueue(UpdateBootstrapOverlay);
            else if (e.PropertyName is nameof(ShellViewModel.SelectedTab) or nameof(ShellViewModel.DetailChannel) or nameof(ShellViewModel.DetailSeries))
                DispatcherQueue.TryEnqueue(ShowCurrent);
        };
        _shell.PlayRequested += OnPlayRequested;
        _shell.PinRequired += OnPinRequired;
        Closed += (_, _) =>
        {
            DisposeMultiScreen();
            DisposePlayer();
        };
        // Queued at low priority so the constructor returns first. The task is discarded, so
        // StartAsync has to log its own failures.
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => { _ = StartAsync(); });
    }
    private void OnSessionChanged()
    {
        // Reopening the gate on sign-out lets the next sign-in bootstrap again.
        if (!App.Session.IsAuthenticated)
            Interlocked.Exchange(ref _bootstrapGate, 0);
        ShowCurrent();
        // Runs on every state change. The gate inside lets only one bootstrap run per sign-in.
        _ = EnsureBootstrapAsync();
    }
    private async Task EnsureBootstrapAsync()
    {
        if (!App.Session.IsAuthenticated) return;
        // Atomically changes 0 to 1. If two state changes arrive together, the first sets 1 and
        // the second sees 1 and returns.
        if (Interlocked.CompareExchange(ref _bootstrapGate, 1, 0) != 0) return;
        try
        {
            await _shell.BootstrapAsync();
        }
        catch (Exception ex)
        {
            CrashLog.Write("Bootstrap failed", ex);
            // Reopening the gate after a failure lets a later session change retry. The error text
            // set below is what UpdateBootstrapOverlay compares against to choose the white brush.
            Interlocked.Exchange(ref _bootstrapGate, 0);
            _shell.IsBootstrapping = false;
            _shell.BootstrapStatus = _shell.T(L10nKey.LoadingError);
        }
        finally
        {
            DispatcherQueue.TryEnqueue(UpdateBootstrapOverlay);
        }
    }
    private void UpdateBootstrapOverlay()
    {
        // The overlay shows while the login UI is held, even when no bootstrap is running.
        var show = App.Session.ShouldHoldLoginUi || _shell.IsBootstrapping;
        _bootstrapOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        _bootstrapOverlay.IsHitTestVisible = show;
        // A held login UI with no bootstrap running shows the sign-in text. Otherwise the overlay
        // shows the shell's current status.
        _bootstrapText.Text = App.Session.ShouldHoldLoginUi && !_shell.IsBootstrapping ? _shell.T(L10nKey.SignInLoading) : _shell.BootstrapStatus;
        // Errors are recognised by comparing the status with the localized LoadingError string.
        // Error text is white and all other text is gold.
        _bootstrapText.Foreground = show && _shell.BootstrapStatus == _shell.T(L10nKey.LoadingError)
            ? new SolidColorBrush(Microsoft.UI.Colors.White)
            : (Brush)Application.Current.Resources["BrushGold"];
    }
    private void BuildUi()
    {
        _root.Background = (Brush)Application.Current.Resources["BrushBackground"];
        _root.RequestedTheme = ElementTheme.Dark;
        _host.FontFamily = LocalAssets.Family;
        _root.Children.Add(_host);
        // Alpha 230 of 255, so the page underneath shows through faintly.
        _bootstrapOverlay.Background = new SolidColorBrush(UIColor.FromArgb(230, 11, 11, 12));
        _bootstrapOverlay.HorizontalAlignment = HorizontalAlignment.Stretch;
        _bootstrapOverlay.VerticalAlignment = VerticalAlignment.Stretch;
        var overlayStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Spacing = 16 };
        overlayStack.Children.Add(LocalAssets.BrandMark(180));
        _bootstrapText.FontFamily = LocalAssets.Family;
        _bootstrapText.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        _bootstrapText.FontSize = 18;
        _bootstrapText.Foreground = (Brush)Application.Current.Resources["BrushGold"];
        _bootstrapText.HorizontalAlignment = HorizontalAlignment.Center;
        overlayStack.Children.Add(_bootstrapText);
        _bootstrapOverlay.Children.Add(overlayStack);
        // Added after the host so it draws on top of every page.
        _root.Children.Add(_bootstrapOverlay);
    }
    private async Task StartAsync()
    {
        try
        {
            CrashLog.Write("StartAsync: restoring session off the login UI");
            // Let the login UI paint before any restore work runs.
            await Task.Yield();
            await App.Session.RestoreLastSessionAsync().ConfigureAwait(true);
            // Restore may finish off the UI thread, so ShowCurrent is marshalled there when
            // needed.
            if (!DispatcherQueue.HasThreadAccess)
                DispatcherQueue.TryEnqueue(ShowCurrent);
            else
                ShowCurrent();
            await EnsureBootstrapAsync().ConfigureAwait(true);
            CrashLog.Write("StartAsync: finished");
        }
        catch (Exception ex)
        {
            CrashLog.Write("StartAsync failed", ex);
            // If restore or bootstrap fails, the UI is still rendered from whatever session state
            // exists.
            DispatcherQueue.TryEnqueue(() =>
            {
                try { ShowCurrent(); }
                catch (Exception inner) { CrashLog.Write("ShowCurrent failed", inner); }
            });
        }
    }

    private void ShowCurrent()
    {
        try
        {
            // Flow direction is set on every call so that a language change takes effect on the
            // next render.
            _root.FlowDirection = _shell.IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            UpdateBootstrapOverlay();
            if (!App.Session.IsAuthenticated)
            {
                // A held login UI keeps the current tab page and host content in place beneath the
                // overlay. Only the player and multi-screen resources are released.
                if (App.Session.ShouldHoldLoginUi)
                {
                    DisposeMultiScreen();
                    DisposePlayer();
                    return;
                }
                DisposeMultiScreen();
                DisposePlayer();
                DisposeTabContent();
                // The login page is created once and reused. ApplyLanguage refreshes its text each
                // time it is shown.
                _loginPage ??= new LoginPage(App.Session);
                _loginPage.ApplyLanguage();
                // Reassigning the same element is skipped.
                if (!ReferenceEquals(_host.Content, _loginPage))
                    _host.Content = _loginPage;
                return;
            }
            if (_playerPage is UIElement player)
            {
                _host.Content = player;
                return;
            }
            // Multi-screen keeps its players alive only while it is on screen.
            if (_shell.SelectedTab != AppTab.Multi)
                DisposeMultiScreen();
            // A page already shown for the selected tab stays put.
            if (_shownTab == _shell.SelectedTab && _tabContent is not null && ReferenceEquals(_host.Content, _tabContent))
                return;
            // Every tab except Multi builds a new page. Multi returns the cached page, and an
            // unknown tab falls back to Home.
            UIElement next = _shell.SelectedTab switch
            {
                AppTab.Home => new HomePage(_shell),
                AppTab.Live => new ContentBrowsePage(_shell, MediaKind.Live),
                AppTab.Movies => new ContentBrowsePage(_shell, MediaKind.Movie),
                AppTab.Series => new ContentBrowsePage(_shell, MediaKind.Series),
                AppTab.Continue => new ContinuePage(_shell),
                AppTab.Downloads => new DownloadsPage(_shell),
                AppTab.Account => new AccountPage(_shell),
                AppTab.Settings => new SettingsPage(_shell),
                AppTab.Search => new SearchPage(_shell),
                AppTab.Detail => new DetailPage(_shell),
                AppTab.HiddenCategories => new HiddenCategoriesPage(_shell),
                AppTab.Multi => EnsureMultiScreen(),
                _ => new HomePage(_shell)
            };
            // Skips disposing when the next page is the cached one, which can happen for Multi.
            DisposeTabContentUnless(next);
            _tabContent = next;
            _shownTab = _shell.SelectedTab;
            _host.Content = _tabContent;
        }
        catch (Exception ex)
        {
            CrashLog.Write("ShowCurrent failed", ex);
            // The failure message replaces the page so the window is never left blank.
            _host.Content = new TextBlock { Text = ex.Message, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White), Margin = new Thickness(32), TextWrapping = TextWrapping.Wrap };
        }
    }
    private async void OnPlayRequested(Channel channel, bool resume)
    {
        try
        {
            CrashLog.Write($"OnPlayRequested {channel.Kind} {channel.Name}");
            // A downloaded local file wins over the library stream URL. If neither is available,
            // an error is shown and no player opens.
            var streamUri = App.Session.Downloads?.LocalFileUri(channel.Id) ?? App.Session.Library?.StreamUrl(channel);
            if (streamUri is null)
            {
                await ShowPlayErrorAsync(L10n.T(L10nKey.PlayerNoPlaylistAccount, _shell.Language));
                return;
            }
            // Ask whether to continue watching or start over before opening the
            // player, but only when there is real progress.
            if (channel.Kind != MediaKind.Live && resume)
            {
                PlaybackProgress? progress = App.Session.Progress?.For(channel);
                // Only progress beyond 10 seconds prompts the user. For example, at 8 seconds
                // playback starts with resume still true.
                if (progress is not null && progress.PositionSeconds > 10)
                {
                    var resumeDialog = ThemedDialog.Create(Content.XamlRoot, channel.Kind == MediaKind.Movie ? L10n.T(L10nKey.ResumeMovieTitle, _shell.Language) : L10n.T(L10nKey.ResumeEpisodeTitle, _shell.Language), null);
                    resumeDialog.PrimaryButtonText = L10n.T(L10nKey.ResumeContinue, _shell.Language);
                    resumeDialog.SecondaryButtonText = L10n.T(L10nKey.ResumeStartOver, _shell.Language);
                    resumeDialog.CloseButtonText = L10n.T(L10nKey.CommonCancel, _shell.Language);
                    var choice = await resumeDialog.ShowAsync();
                    // Cancel or dismissing the dialog aborts before any page is touched. Primary
                    // means continue, and Secondary means start over.
                    if (choice == ContentDialogResult.None) return;
                    resume = choice == ContentDialogResult.Primary;
                }
            }
        // Leave the browse page alive but off-screen while the player is open, so
        // closing the player returns instantly instead of rebuilding the page.
        DisposeMultiScreen();
        // Only a browse page is parked. Any other tab page is disposed, so ShowCurrent rebuilds it
        // later.
        if (_tabContent is ContentBrowsePage browse) browse.ParkForPlayer();
        else DisposeTabContent();
        // Any earlier player is released before the new VLC service is created.
        DisposePlayer();
        var vlc = new VlcPlaybackService();
        var playerPage = new PlayerPage(vlc, App.Session.Progress, _shell);
        _vlc = vlc;
        _playerPage = playerPage;
        playerPage.Closed += () =>
        {
            // Read before DisposePlayer, which clears the player reference.
            var closedChannel = playerPage.CurrentChannel;
            DisposePlayer();
            ReturnFromPlayer(closedChannel);
        };
        // The player is hosted before Play is called.
        _host.Content = playerPage;
        playerPage.Play(channel, streamUri, resume);
        }
        catch (Exception ex)
        {
            CrashLog.Write("OnPlayRequested failed", ex);
            // _playerPage is cleared first so that ShowCurrent falls back to a tab page instead of
            // the failed player.
            DisposePlayer();
            ShowCurrent();
            // A blank exception message falls back to the generic localized player error.
            var msg = string.IsNullOrWhiteSpace(ex.Message) ? L10n.T(L10nKey.PlayerError, _shell.Language) : ex.Message;
            await ShowPlayErrorAsync(msg);
        }
    }

    /// <summary>Returns from the player to the browse page that launched it, reusing
    /// the still-alive page instead of rebuilding it.</summary>
    private void ReturnFromPlayer(Channel? channel)
    {
        // Without a parked browse page, ShowCurrent chooses the page. _playerPage is already null
        // at this point.
        if (_tabContent is ContentBrowsePage browse)
        {
            _host.Content = browse;
            browse.ResumeAfterPlayer(channel);
        }
        else ShowCurrent();
    }

    private async Task ShowPlayErrorAsync(string message)
    {
        try
        {
            // Errors while showing the dialog are logged, so a failed error dialog cannot throw
            // out of the async void callers.
            var dialog = ThemedDialog.Create(Content.XamlRoot, L10n.T(L10nKey.PlayerError, _shell.Language), null);
            dialog.Content = message;
            dialog.CloseButtonText = "OK";
            await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            CrashLog.Write("ShowPlayError failed", ex);
        }
    }
    private void DisposePlayer()
    {
        // Only the VLC service is disposed. The player page itself is just dropped.
        _playerPage = null;
        if (_vlc is IDisposable d)
        {
            try { d.Dispose(); }
            catch (Exception ex) { CrashLog.Write("DisposePlayer failed", ex); }
        }
        _vlc = null;
    }

    /// <summary>Multi-screen is created once and kept alive while its tab is shown,
    /// so its players survive navigation instead of being rebuilt on every visit.</summary>
    private UIElement EnsureMultiScreen()
    {
        // Returns the same instance on every visit until DisposeMultiScreen clears it.
        if (_multiScreenPage is MultiScreenPage existing)
            return existing;
        var page = new MultiScreenPage(_shell);
        _multiScreenPage = page;
        return page;
    }

    /// <summary>Releases the multi-screen page's players when it is taken off
    /// screen.</summary>
    private void DisposeMultiScreen()
    {
        if (_multiScreenPage is IDisposable d)
        {
            try { d.Dispose(); }
            catch (Exception ex) { CrashLog.Write("DisposeMultiScreen failed", ex); }
        }
        // Cleared even if Dispose threw, so the next EnsureMultiScreen creates a new page.
        _multiScreenPage = null;
    }

    /// <summary>Drops the cached tab page unless it is the one being switched to.</summary>
    private void DisposeTabContentUnless(UIElement keep)
    {
        if (ReferenceEquals(_tabContent, keep)) return;
        DisposeTabContent();
    }

    private void DisposeTabContent()
    {
        if (_tabContent is IDisposable d)
        {
            try { d.Dispose(); }
            catch (Exception ex) { CrashLog.Write("DisposeTabContent failed", ex); }
        }
        _tabContent = null;
        // Clearing the shown tab also forces the next ShowCurrent to build a page.
        _shownTab = null;
    }

    private async void OnPinRequired(Channel channel, bool resume)
    {
        var pinBox = ThemedDialog.PinBox(null);
        var dialog = ThemedDialog.Create(Content.XamlRoot, L10n.T(L10nKey.SettingsParental, _shell.Language), pinBox);
        dialog.PrimaryButtonText = L10n.T(L10nKey.ParentalUnlock, _shell.Language);
        dialog.CloseButtonText = L10n.T(L10nKey.CommonCancel, _shell.Language);
        // Anything other than the unlock button ends the request silently.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;
        // A wrong PIN, or a missing parental service, does nothing. Only a successful check
        // continues playback with the original resume flag.
        if (App.Session.Parental?.Verify(pinBox.Password) == true)
            _shell.ContinuePlay(channel, resume);
    }
    private void TryResize(int width, int height)
    {
        try
        {
            // Goes from the WinUI window to its HWND, then its WindowId, then its AppWindow, which
            // provides Resize and SetIcon.
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd));
            appWindow.Resize(new Windows.Graphics.SizeInt32(width, height));
            // Set the logo as the window/taskbar icon (instead of the default).
            var ico = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
            // Without the icon file, the window keeps its default icon.
            if (File.Exists(ico)) appWindow.SetIcon(ico);
        }
        catch
        {
            // Better a default-sized window than an unhandled WinUI exception at startup.
        }
    }
}
