/*
 * Holds the shell's navigation state: the selected tab, the detail item, the search query and the
 * return tab. It also runs the first library load and sends play requests through a parental-lock
 * check. Whenever the session or its library changes, it raises a change with an empty property
 * name so every binding refreshes. Bootstrap either starts a background refresh when the home
 * cache is warm, or loads movies and then series with a time limit on each step, showing status
 * text. After that it keeps loading in the background. A locked channel raises PinRequired, and
 * ContinuePlay raises PlayRequested directly.
 */
using GalriTo.Core;
using GalriTo.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalriTo.Core.Services;

namespace GalriTo.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    private static readonly TimeSpan BootstrapPhaseTimeout = TimeSpan.FromSeconds(35);
    /// <summary>
    /// This field tracks the library whose Changed event is subscribed, so the handler can be
    /// removed when the session swaps libraries.
    /// </summary>
    private LibraryService? _hookedLibrary;

    [ObservableProperty]
    private AppTab selectedTab;

    [ObservableProperty]
    private string bootstrapStatus = "";

    [ObservableProperty]
    private bool isBootstrapping;

    [ObservableProperty]
    private Channel? nowPlaying;

    [ObservableProperty]
    private bool resumeFromStart;

    public AppSession Session { get; }

    [ObservableProperty]
    private Channel? detailChannel;

    [ObservableProperty]
    private XtreamSeries? detailSeries;

    [ObservableProperty]
    private string searchQuery = "";

    public AppTab DetailReturnTab { get; private set; } = AppTab.Movies;
    public string? BrowseCategoryId { get; set; }

    public event Action<Channel, bool>? PlayRequested;
    public event Action<Channel, bool>? PinRequired;

    public IReadOnlyList<Channel>? PlaybackNeighbors { get; private set; }

    public ShellViewModel(AppSession session)
    {
        Session = session;
        Session.StateChanged += () =>
        {
            HookLibrary(Session.Library);
            // An empty property name tells bindings that every property changed, which includes
            // Language, IsArabic and any text built with T.
            OnPropertyChanged(string.Empty);
        };
        HookLibrary(Session.Library);
        Session.Settings.Changed += () => OnPropertyChanged(string.Empty);
    }

    public AppLanguage Language => Session.Settings.Current.Language;
    public bool IsArabic => Language == AppLanguage.Arabic;

    public string T(L10nKey key) => L10n.T(key, Language);

    public void SelectTab(AppTab tab)
    {
        // Switching to any tab other than Detail clears both detail items. Selecting Detail itself
        // keeps them.
        if (tab != AppTab.Detail)
        {
            DetailChannel = null;
            DetailSeries = null;
        }

        SelectedTab = tab;
    }

    public void OpenMovieDetail(Channel channel)
    {
        // The return tab is Movies or Series only if that is the current tab; otherwise it falls
        // back. For example, opening a movie from Search returns to Movies.
        DetailReturnTab = SelectedTab is AppTab.Movies or AppTab.Series ? SelectedTab : AppTab.Movies;
        DetailSeries = null;
        DetailChannel = channel;
        // The detail item is set before the tab, so the Detail view already sees it when the tab
        // change is raised.
        SelectedTab = AppTab.Detail;
    }

    public void OpenSeriesDetail(XtreamSeries series)
    {
        DetailReturnTab = SelectedTab is AppTab.Movies or AppTab.Series ? SelectedTab : AppTab.Series;
        DetailChannel = null;
        DetailSeries = series;
        SelectedTab = AppTab.Detail;
    }

    public void CloseDetail()
    {
        var returnTab = DetailReturnTab;
        DetailChannel = null;
        DetailSeries = null;
        SelectedTab = returnTab;
    }

    public void OpenSearch(string? query = null)
    {
        // A null or whitespace query keeps the previous search text.
        if (!string.IsNullOrWhiteSpace(query))
            SearchQuery = query;
        SelectedTab = AppTab.Search;
    }

    public async Task BootstrapAsync()
    {
        var library = Session.Library;
        if (library == null)
            return;
        HookLibrary(library);

        // With a warm cache no loading screen is shown. The refresh is not awaited, and its
        // failures are only logged.
        if (library.HasWarmHomeCache)
        {
            IsBootstrapping = false;
            _ = RefreshInBackgroundAsync(library);
            return;
        }

        IsBootstrapping = true;
        try
        {
            BootstrapStatus = T(L10nKey.Loading);
            BootstrapStatus = T(L10nKey.SyncMovies);
            await RunPhaseAsync(library.LoadVodIfNeededAsync).ConfigureAwait(false);

            BootstrapStatus = T(L10nKey.SyncSeries);
            await RunPhaseAsync(library.LoadSeriesIfNeededAsync).ConfigureAwait(false);

            // A phase can finish without throwing but still record LoadError. The error status
            // appears only when there is no warm cache, and it stays for 1.8 seconds.
            if (!string.IsNullOrWhiteSpace(library.LoadError) && !library.HasWarmHomeCache)
            {
                BootstrapStatus = T(L10nKey.ServerError);
                await Task.Delay(1800).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write("Bootstrap library load failed", ex);
            if (!library.HasWarmHomeCache)
            {
                BootstrapStatus = T(L10nKey.ServerError);
                try { await Task.Delay(1800).ConfigureAwait(false); } catch { /* ignore */ }
            }
        }
        finally
        {
            IsBootstrapping = false;
            // This runs after success, failure or a timeout. It is not awaited, so the loading
            // screen closes while series and live keep loading.
            _ = ContinueBackgroundLoadsAsync(library);
        }
    }

    private void HookLibrary(LibraryService? library)
    {
        // If the library is the same instance, or both are null, nothing happens, which prevents
        // subscribing twice.
        if (ReferenceEquals(_hookedLibrary, library))
            return;

        if (_hookedLibrary != null)
            _hookedLibrary.Changed -= OnLibraryChanged;

        _hookedLibrary = library;

        if (_hookedLibrary != null)
            _hookedLibrary.Changed += OnLibraryChanged;
    }

    private void OnLibraryChanged()
    {
        // Exceptions thrown by binding handlers are logged here, so they do not reach the library
        // that raised Changed.
        try { OnPropertyChanged(string.Empty); }
        catch (Exception ex) { CrashLog.Write("Library changed notify failed", ex); }
    }

    private static async Task RunPhaseAsync(Func<CancellationToken, Task> phase)
    {
        // The token cancels after 35 seconds, and WaitAsync also gives up after 35 seconds. A
        // phase that ignores the token therefore still ends the wait with a TimeoutException,
        // which BootstrapAsync catches.
        using var cts = new CancellationTokenSource(BootstrapPhaseTimeout);
        await phase(cts.Token).WaitAsync(BootstrapPhaseTimeout).ConfigureAwait(false);
    }

    private static async Task RefreshInBackgroundAsync(LibraryService library)
    {
        try
        {
            await library.RefreshAllAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            CrashLog.Write("Background library refresh failed", ex);
        }
    }

    private static async Task ContinueBackgroundLoadsAsync(LibraryService library)
    {
        try
        {
            await library.LoadSeriesIfNeededAsync().ConfigureAwait(false);
            await library.LoadLiveIfNeededAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            CrashLog.Write("Background library load failed", ex);
        }
    }

    public void RequestPlay(Channel channel, bool resume = true, IReadOnlyList<Channel>? neighbors = null)
    {
        // For live channels, the neighbors are the passed list, else the previous list, else every
        // live channel in the library. Non-live playback clears them.
        PlaybackNeighbors = channel.Kind == MediaKind.Live
            ? neighbors ?? PlaybackNeighbors ?? Session.Library?.LiveChannels
            : null;

        // If Parental is null or the channel is not locked, playback is raised directly.
        if (Session.Parental?.IsLocked(channel) == true)
        {
            PinRequired?.Invoke(channel, resume);
            return;
        }

        PlayRequested?.Invoke(channel, resume);
    }

    /// <summary>
    /// Raises PlayRequested without the parental check and leaves PlaybackNeighbors unchanged.
    /// </summary>
    public void ContinuePlay(Channel channel, bool resume) =>
        PlayRequested?.Invoke(channel, resume);
}
