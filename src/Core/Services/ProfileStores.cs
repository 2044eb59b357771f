/*
 * Per-profile stores, each loading its JSON file from the profile's folder once and writing it
 * back in full after every change. Progress maps a channel id to its latest watch position.
 * Favorites, hidden categories and parental locks are id sets built on IdSetFile, whose Flip adds
 * an absent id and removes a present one. Each store locks its own collection, so a read and a
 * write from different threads do not interleave.
 */
using GalriTo.Core.Models;
using GalriTo.Core.Persistence;

namespace GalriTo.Core.Services;

/// <summary>Watch positions of movies and episodes for one profile.</summary>
public sealed class ProgressStore
{
    private readonly string _path;
    private readonly Dictionary<string, PlaybackProgress> _entries;

    internal ProgressStore(string folder)
    {
        _path = Path.Combine(folder, "progress.json");
        _entries = JsonFile.Read<Dictionary<string, PlaybackProgress>>(_path);
    }

    public IEnumerable<PlaybackProgress> ContinueWatching
    {
        get
        {
            // The list is built inside the lock, so callers get a snapshot. Items at 10 seconds or
            // less, or at 95% or more, are left out: 600 of 620 seconds is about 0.97 and drops
            // out.
            lock (_entries)
                return _entries.Values
                    .Where(p => p.PositionSeconds > 10 && !p.IsNearlyFinished)
                    .OrderByDescending(p => p.UpdatedAt)
                    .ToList();
        }
    }

    public PlaybackProgress? For(Channel channel)
    {
        lock (_entries)
            return _entries.GetValueOrDefault(channel.Id);
    }

    public double FractionFor(string channelId)
    {
        lock (_entries)
            return _entries.GetValueOrDefault(channelId)?.FractionComplete ?? 0;
    }

    /// <summary>The fraction of the episode of the series watched last.</summary>
    public double FractionForSeries(int seriesId)
    {
        // The episode updated most recently decides, so if the newest is at 0.3 the series shows
        // 0.3 even when an older episode is finished.
        lock (_entries)
            return _entries.Values
                .Where(p => p.Channel.SeriesId == seriesId)
                .MaxBy(p => p.UpdatedAt)?.FractionComplete ?? 0;
    }

    public void Record(Channel channel, double positionSeconds, double durationSeconds)
    {
        // Live playback leaves no entry, so it never shows up in continue watching.
        if (channel.Kind == MediaKind.Live) return;
        lock (_entries)
        {
            _entries[channel.Id] = new PlaybackProgress
            {
                Channel = channel,
                PositionSeconds = positionSeconds,
                DurationSeconds = durationSeconds,
                UpdatedAt = DateTime.UtcNow,
            };
            JsonFile.Write(_path, _entries);
        }
    }
}

/// <summary>A set of ids kept in one file of the profile's folder.</summary>
internal sealed class IdSetFile
{
    private readonly string _path;
    private readonly HashSet<string> _ids;

    public IdSetFile(string path)
    {
        _path = path;
        _ids = JsonFile.Read<HashSet<string>>(path);
    }

    public void Flip(string id)
    {
        lock (_ids)
        {
            if (!_ids.Remove(id)) _ids.Add(id);
            JsonFile.Write(_path, _ids);
        }
    }

    public bool Has(string id)
    {
        lock (_ids)
            return _ids.Contains(id);
    }
}

public sealed class FavoritesStore
{
    private readonly IdSetFile _ids;

    internal FavoritesStore(string folder) => _ids = new IdSetFile(Path.Combine(folder, "favorites.json"));

    public void Toggle(Channel channel) => _ids.Flip(channel.Id);

    public bool IsFavorite(Channel channel) => _ids.Has(channel.Id);
}

public sealed class HiddenCategoriesStore
{
    private readonly IdSetFile _ids;

    internal HiddenCategoriesStore(string folder) => _ids = new IdSetFile(Path.Combine(folder, "hidden-categories.json"));

    /// <summary>
    /// Including the kind keeps hidden categories apart per list: "Live:3" and "Series:3" are
    /// separate entries.
    /// </summary>
    private static string Key(string categoryId, MediaKind kind) => $"{kind}:{categoryId}";

    public IEnumerable<XtreamCategory> Visible(IEnumerable<XtreamCategory> categories, MediaKind kind) =>
        categories.Where(c => !IsHidden(c.CategoryId, kind));

    public bool IsHidden(string categoryId, MediaKind kind) => _ids.Has(Key(categoryId, kind));

    public void Toggle(string categoryId, MediaKind kind) => _ids.Flip(Key(categoryId, kind));
}

/// <summary>Channels locked behind the parental PIN. The PIN starts as 0000.</summary>
public sealed class ParentalControl
{
    private sealed class Saved
    {
        /// <summary>
        /// This default applies when parental.json is missing or unreadable.
        /// </summary>
        public string Pin { get; set; } = "0000";
    }

    private readonly string _path;
    private readonly Saved _saved;
    private readonly IdSetFile _locked;

    internal ParentalControl(string folder)
    {
        _path = Path.Combine(folder, "parental.json");
        _saved = JsonFile.Read<Saved>(_path);
        _locked = new IdSetFile(Path.Combine(folder, "parental-locks.json"));
    }

    public bool IsLocked(Channel channel) => _locked.Has(channel.Id);

    public bool Verify(string pin)
    {
        lock (_saved)
            return pin == _saved.Pin;
    }

    public void ToggleLock(Channel channel) => _locked.Flip(channel.Id);

    public bool TryChangePin(string currentPin, string newPin)
    {
        lock (_saved)
        {
            // A wrong current PIN leaves both the stored PIN and the file untouched.
            if (currentPin != _saved.Pin) return false;
            _saved.Pin = newPin;
            JsonFile.Write(_path, _saved);
            return true;
        }
    }
}
