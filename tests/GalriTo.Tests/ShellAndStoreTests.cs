/*
 * Tests view-model and per-profile store behaviour on a signed-in session. It covers the PIN gate
 * before playback, neighbours for live playback, bootstrap loading, returning from a detail page,
 * the continue-watching order, PIN changes, hidden categories per kind, persistence of favourites,
 * locks and hidden categories, and the image cache. Channels are mostly built by hand with ids
 * from data.json, so only the tests that load the library contact the panel for catalog data.
 */
using GalriTo.Core.Models;
using GalriTo.Core.Persistence;
using GalriTo.Core.Services;
using GalriTo.ViewModels;

namespace GalriTo.Tests;

public class ShellAndStoreTests
{
    /// <summary>
    /// The helpers build bare channels. Stores key them by kind and id, as in Movie:201, so two
    /// helpers with the same id refer to the same entry.
    /// </summary>
    private static Channel Movie(int id) => new() { StreamId = id, Kind = MediaKind.Movie, Name = $"m{id}" };
    private static Channel Episode(int id, int series) => new() { StreamId = id, Kind = MediaKind.Series, SeriesId = series };

    [Fact]
    public async Task LockedChannelAsksForThePinAndUnlockedOnePlays()
    {
        var session = await TestEnv.SignedInAsync();
        var shell = new ShellViewModel(session);
        var channel = Movie(201);
        var played = new List<Channel>();
        var asked = new List<Channel>();
        shell.PlayRequested += (c, _) => played.Add(c);
        shell.PinRequired += (c, _) => asked.Add(c);

        // While the channel is locked, RequestPlay raises PinRequired and not PlayRequested.
        session.Parental!.ToggleLock(channel);
        shell.RequestPlay(channel);
        Assert.Single(asked);
        Assert.Empty(played);

        // Toggling the lock a second time removes it, and the same channel then plays.
        session.Parental.ToggleLock(channel);
        shell.RequestPlay(channel, resume: false);
        Assert.Single(played);
    }

    [Fact]
    public async Task LiveChannelGetsTheLiveListAsNeighbors()
    {
        var session = await TestEnv.SignedInAsync();
        await session.Library!.LoadLiveIfNeededAsync();
        var shell = new ShellViewModel(session);

        shell.RequestPlay(session.Library.LiveChannels[1]);
        // Playing a live channel offers the whole loaded live list, all five channels, as
        // neighbours.
        Assert.Equal(5, shell.PlaybackNeighbors!.Count);

        shell.RequestPlay(Movie(201));
        // A movie gets no neighbour list, so PlaybackNeighbors goes back to null.
        Assert.Null(shell.PlaybackNeighbors);
    }

    [Fact]
    public async Task BootstrapLoadsMoviesAndSeries()
    {
        var session = await TestEnv.SignedInAsync();
        var shell = new ShellViewModel(session);

        await shell.BootstrapAsync();

        Assert.False(shell.IsBootstrapping);
        Assert.Equal(3, session.Library!.VodChannels.Count);
        Assert.Equal(2, session.Library.SeriesList.Count);
    }

    [Fact]
    public async Task DetailReturnsToTheTabItCameFrom()
    {
        var shell = new ShellViewModel(await TestEnv.SignedInAsync());
        // Series is the tab the detail is opened from, so closing the detail must return there.
        shell.SelectTab(AppTab.Series);

        shell.OpenMovieDetail(Movie(201));
        Assert.Equal(AppTab.Detail, shell.SelectedTab);
        // CloseDetail restores the tab held before OpenMovieDetail and clears DetailChannel.
        shell.CloseDetail();

        Assert.Equal(AppTab.Series, shell.SelectedTab);
        Assert.Null(shell.DetailChannel);
    }

    [Fact]
    public async Task ProgressOrdersContinueWatchingAndLeavesFinishedOut()
    {
        var progress = (await TestEnv.SignedInAsync()).Progress!;

        // Record takes a position and a duration, so 600 of 6000 is 0.1. 5900 of 6000 is about
        // 0.98, which counts as nearly finished and keeps 202 out of continue watching.
        progress.Record(Movie(201), 600, 6000);
        progress.Record(Movie(202), 5900, 6000);
        // The waits make the record times differ, so the newest-first order is 4002, then 4001,
        // then 201.
        await Task.Delay(5);
        progress.Record(Episode(4001, 301), 100, 1000);
        await Task.Delay(5);
        progress.Record(Episode(4002, 301), 500, 1000);
        // A live channel with duration 0 is recorded but never appears in continue watching.
        progress.Record(new Channel { StreamId = 101, Kind = MediaKind.Live }, 50, 0);

        Assert.Equal(new[] { "Series:4002", "Series:4001", "Movie:201" }, progress.ContinueWatching.Select(p => p.Channel.Id));
        // The series fraction 0.5 matches episode 4002's 500 of 1000, not the 0.3 mean that would
        // include 4001's 0.1.
        Assert.Equal(0.5, progress.FractionForSeries(301));
        Assert.Equal(0.1, progress.FractionFor("Movie:201"), 3);
        Assert.True(progress.For(Movie(202))!.IsNearlyFinished);
    }

    [Fact]
    public async Task WrongCurrentPinChangesNothing()
    {
        var parental = (await TestEnv.SignedInAsync()).Parental!;

        // The starting PIN verifies as 0000. A wrong current PIN returns false and leaves that PIN
        // working.
        Assert.False(parental.TryChangePin("1111", "2222"));
        Assert.True(parental.Verify("0000"));
        Assert.True(parental.TryChangePin("0000", "2222"));
        Assert.False(parental.Verify("0000"));
        Assert.True(parental.Verify("2222"));
    }

    [Fact]
    public async Task HiddenCategoryIsLeftOutOfItsKindOnly()
    {
        var session = await TestEnv.SignedInAsync();
        await session.Library!.RefreshAllAsync();
        var hidden = session.HiddenCategories!;

        // Hiding category 2 for Live leaves categories 1 and 3 visible among the live ones.
        hidden.Toggle("2", MediaKind.Live);

        Assert.Equal(new[] { "1", "3" }, hidden.Visible(session.Library.LiveCategories, MediaKind.Live).Select(c => c.CategoryId));
        // A movie category with the same id 2 stays visible, because hiding is kept per kind.
        Assert.Equal(2, hidden.Visible(new[] { new XtreamCategory("2", "x"), new XtreamCategory("3", "y") }, MediaKind.Movie).Count());
    }

    [Fact]
    public async Task FavoritesLocksAndHiddenCategoriesSurviveANewSession()
    {
        var session = await TestEnv.SignedInAsync();
        // Each store is changed once; a new session restoring the profile must read the same state
        // back.
        session.Favorites!.Toggle(Movie(201));
        session.Parental!.ToggleLock(Movie(203));
        session.HiddenCategories!.Toggle("11", MediaKind.Movie);

        // Movie 203 was locked, not favourited, so the checks also show the two stores stay apart.
        var next = new AppSession();
        await next.RestoreLastSessionAsync();

        Assert.True(next.Favorites!.IsFavorite(Movie(201)));
        Assert.False(next.Favorites.IsFavorite(Movie(203)));
        Assert.True(next.Parental!.IsLocked(Movie(203)));
        Assert.True(next.HiddenCategories!.IsHidden("11", MediaKind.Movie));
    }

    [Fact]
    public async Task ImageCacheFetchesOnceAndClearEmptiesIt()
    {
        var stub = TestEnv.Stub;
        TestEnv.FreshDataFolder();
        var url = new Uri(stub.BaseUri, "images/poster-blue.png").ToString();
        var before = stub.ImageRequests;

        var first = await ImageCache.GetLocalPathAsync(url);
        // The second call is served from the cache, so the stub's image counter rises by exactly
        // one across both calls.
        var second = await ImageCache.GetLocalPathAsync(url);

        Assert.Equal(first, second);
        Assert.Equal(before + 1, stub.ImageRequests);
        Assert.Equal(0x89, File.ReadAllBytes(first!)[0]);
        // A name the stub does not have gets a 404, and the cache returns null.
        Assert.Null(await ImageCache.GetLocalPathAsync(new Uri(stub.BaseUri, "images/none.png").ToString()));

        ImageCache.Clear();
        // Clear leaves no files in AppPaths.Images.
        Assert.Empty(Directory.GetFiles(AppPaths.Images));
    }
}
