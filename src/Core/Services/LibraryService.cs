/*
 * Holds the profile's live, movie and series catalog. It is read from catalog.json at construction
 * so pages can show earlier data before the panel answers. Once caches one running task per kind
 * in _loads, so each kind loads at most once until it fails or is refreshed. Each fetch returns an
 * action that LoadAsync applies to the catalog under _gate; the whole catalog is then rewritten to
 * disk and Changed is raised. A failed load records its message and drops its cached task, so the
 * next call retries.
 */
using GalriTo.Core.Models;
using GalriTo.Core.Networking;
using GalriTo.Core.Persistence;

namespace GalriTo.Core.Services;

/// <summary>The signed-in profile's catalog, loaded from the panel and kept on disk for the next start.</summary>
public sealed class LibraryService
{
    private sealed class Catalog
    {
        public List<XtreamCategory> LiveCategories { get; set; } = new();
        public List<XtreamCategory> VodCategories { get; set; } = new();
        public List<XtreamCategory> SeriesCategories { get; set; } = new();
        public List<Channel> LiveChannels { get; set; } = new();
        public List<Channel> VodChannels { get; set; } = new();
        public List<XtreamSeries> SeriesList { get; set; } = new();
    }

    private readonly XtreamClient _client;
    private readonly string _cachePath;
    private readonly Catalog _catalog;
    private readonly object _gate = new();
    private readonly Dictionary<MediaKind, Task> _loads = new();
    private readonly Dictionary<MediaKind, string> _errors = new();
    private LiveStreamFormat _liveFormat;

    internal LibraryService(XtreamClient client, string folder, LiveStreamFormat liveFormat)
    {
        _client = client;
        _liveFormat = liveFormat;
        _cachePath = Path.Combine(folder, "catalog.json");
        _catalog = JsonFile.Read<Catalog>(_cachePath);
        // True when the cache file held any live channel, movie or series. It is fixed at
        // construction and not updated by later loads.
        HasWarmHomeCache = _catalog.VodChannels.Count + _catalog.SeriesList.Count + _catalog.LiveChannels.Count > 0;
    }

    public event Action? Changed;

    public bool HasWarmHomeCache { get; }
    public string? LoadError
    {
        get
        {
            lock (_gate)
                return _errors.Values.FirstOrDefault();
        }
    }

    /// <summary>
    /// These return the catalog's lists directly. A load assigns new list instances rather than
    /// changing the old ones.
    /// </summary>
    public IReadOnlyList<XtreamCategory> LiveCategories => _catalog.LiveCategories;
    public IReadOnlyList<XtreamCategory> VodCategories => _catalog.VodCategories;
    public IReadOnlyList<XtreamCategory> SeriesCategories => _catalog.SeriesCategories;
    public IReadOnlyList<Channel> LiveChannels => _catalog.LiveChannels;
    public IReadOnlyList<Channel> VodChannels => _catalog.VodChannels;
    public IReadOnlyList<XtreamSeries> SeriesList => _catalog.SeriesList;

    public Task LoadLiveIfNeededAsync(CancellationToken ct = default) => Once(MediaKind.Live, async () =>
    {
        var categories = await _client.CategoriesAsync(MediaKind.Live, ct).ConfigureAwait(false);
        var channels = await _client.StreamsAsync(MediaKind.Live, ct).ConfigureAwait(false);
        // Both requests finish before the returned action runs, so a kind's categories and items
        // are replaced together.
        return c => { c.LiveCategories = categories; c.LiveChannels = channels; };
    });

    public Task LoadVodIfNeededAsync(CancellationToken ct = default) => Once(MediaKind.Movie, async () =>
    {
        var categories = await _client.CategoriesAsync(MediaKind.Movie, ct).ConfigureAwait(false);
        var movies = await _client.StreamsAsync(MediaKind.Movie, ct).ConfigureAwait(false);
        return c => { c.VodCategories = categories; c.VodChannels = movies; };
    });

    public Task LoadSeriesIfNeededAsync(CancellationToken ct = default) => Once(MediaKind.Series, async () =>
    {
        var categories = await _client.CategoriesAsync(MediaKind.Series, ct).ConfigureAwait(false);
        var series = await _client.SeriesAsync(ct).ConfigureAwait(false);
        return c => { c.SeriesCategories = categories; c.SeriesList = series; };
    });

    public Task RefreshAllAsync()
    {
        // Clearing makes the next calls start fresh loads. Loads already running keep going and
        // still apply their results.
        lock (_gate)
            _loads.Clear();
        return Task.WhenAll(LoadLiveIfNeededAsync(), LoadVodIfNeededAsync(), LoadSeriesIfNeededAsync());
    }

    public IEnumerable<Channel> ChannelsIn(string? categoryId, MediaKind kind) =>
        (kind == MediaKind.Live ? LiveChannels : VodChannels)
        .Where(c => categoryId is null || c.CategoryId == categoryId);

    public int ChannelCount(string? categoryId, MediaKind kind) =>
        kind == MediaKind.Series ? SeriesIn(categoryId).Count() : ChannelsIn(categoryId, kind).Count();

    public IEnumerable<XtreamSeries> SeriesIn(string? categoryId) =>
        SeriesList.Where(s => categoryId is null || s.CategoryId == categoryId);

    public Uri? StreamUrl(Channel channel) => _client.StreamUri(channel, _liveFormat);

    public void SetLiveFormat(LiveStreamFormat format) => _liveFormat = format;

    public Task<VodInfo> VodInfoAsync(int streamId) => _client.VodInfoAsync(streamId);

    public Task<XtreamSeriesInfo> SeriesInfoAsync(int seriesId) => _client.SeriesInfoAsync(seriesId);

    private Task Once(MediaKind kind, Func<Task<Action<Catalog>>> fetch)
    {
        lock (_gate)
        {
            // A caller during a load, or after a successful one, gets the same task; only a
            // failure removes the entry.
            if (!_loads.TryGetValue(kind, out var load))
                _loads[kind] = load = LoadAsync(kind, fetch);
            return load;
        }
    }

    /// <summary>Fetches one kind; a failure is kept in LoadError until that kind loads, and what was loaded stays.</summary>
    private async Task LoadAsync(MediaKind kind, Func<Task<Action<Catalog>>> fetch)
    {
        // Yielding lets Once store the task and release the lock before the fetch runs. Otherwise
        // a synchronous failure could remove the entry before it was added and leave a failed task
        // cached.
        await Task.Yield();
        try
        {
            var apply = await fetch().ConfigureAwait(false);
            lock (_gate)
            {
                apply(_catalog);
                // The whole catalog, all three kinds, is written each time any kind loads.
                JsonFile.Write(_cachePath, _catalog);
                _errors.Remove(kind);
            }
        }
        catch (Exception ex)
        {
            lock (_gate)
            {
                _errors[kind] = ex.Message;
                // Dropping the task lets the next call retry, while the catalog keeps its earlier
                // lists.
                _loads.Remove(kind);
            }
        }
        // Raised after both success and failure, on whatever thread the fetch finished.
        Changed?.Invoke();
    }
}
