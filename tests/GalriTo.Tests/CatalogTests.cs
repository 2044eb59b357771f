using GalriTo.Core.Models;
using GalriTo.Core.Services;
using PanelStub;

namespace GalriTo.Tests;

public class CatalogTests
{
    /// <summary>Signs in as a restored profile does: the code is resolved again by the session.</summary>
    private static async Task<AppSession> SignInAsync(PanelStubServer stub)
    {
        TestEnv.FreshDataFolder();
        // Code resolution goes to whatever address this variable holds. Pointing it at this
        // private stub makes /resolve answer with the stub's own host and port, so the profile
        // lands on the stub that the test will later stop.
        Environment.SetEnvironmentVariable("GALRITO_RESOLVER_URL", stub.BaseUri.ToString());
        var session = new AppSession();
        await session.LoginAsync(new PlaylistProfile { Id = "p", DisplayName = TestEnv.Code, Username = TestEnv.User }, TestEnv.Pass, false);
        Assert.True(session.IsAuthenticated);
        return session;
    }

    [Fact]
    public async Task EveryKindLoadsWithCountsThatAgreeWithTheData()
    {
        var library = (await TestEnv.SignedInAsync()).Library!;
        // This session has not refreshed any catalog yet, so no warm home cache is expected before
        // RefreshAllAsync.
        Assert.False(library.HasWarmHomeCache);

        await library.RefreshAllAsync();

        Assert.Null(library.LoadError);
        // Category names and per-category counts mirror data.json. The strings "2", "10", "20" and
        // "21" are category ids there, and null asks for every category of that kind.
        Assert.Equal(new[] { "News", "Sports", "Kids" }, library.LiveCategories.Select(c => c.CategoryName));
        Assert.Equal(2, library.VodCategories.Count);
        Assert.Equal(2, library.SeriesCategories.Count);
        Assert.Equal(5, library.ChannelsIn(null, MediaKind.Live).Count());
        Assert.Equal(2, library.ChannelCount("2", MediaKind.Live));
        Assert.Equal(3, library.ChannelCount(null, MediaKind.Movie));
        Assert.Equal(2, library.ChannelCount("10", MediaKind.Movie));
        Assert.Equal(1, library.ChannelCount("21", MediaKind.Series));
        Assert.Equal("Old Souk", Assert.Single(library.SeriesIn("20")).Name);
        // The sum over the listed live categories must equal the whole live list, so each live
        // channel is counted under a listed category.
        Assert.Equal(library.LiveCategories.Sum(c => library.ChannelCount(c.CategoryId, MediaKind.Live)), library.LiveChannels.Count);
        // The stub makes relative icon paths absolute with the request's scheme and host. The port
        // is picked at start, so only the path ending is compared.
        Assert.EndsWith("/images/poster-gold.png", library.VodChannels.First(c => c.StreamId == 201).IconUrl);
    }

    [Fact]
    public async Task StreamUrlsFollowTheLiveFormatAndTheContainer()
    {
        var session = await TestEnv.SignedInAsync();
        var library = session.Library!;
        await library.RefreshAllAsync();
        var live = library.LiveChannels[0];
        var movie = library.VodChannels.First(c => c.StreamId == 202);
        // Episodes are keyed by season number as text, because the stub builds that dictionary
        // with season_number.ToString(). So "2" is season 2, and [0] is its first episode, id
        // 4003.
        var episodes = (await library.SeriesInfoAsync(301)).Episodes!["2"];
        var episode = Channel.FromEpisode(episodes[0], 301, "20");
        var root = TestEnv.Stub.BaseUri;

        // Live addresses use the .ts ending by default, and SetLiveFormat changes only the ending.
        // Movie and episode addresses take the item's container extension, which is mkv for 202
        // and 4003.
        Assert.Equal(new Uri(root, "live/demo/demo123/101.ts"), library.StreamUrl(live));
        library.SetLiveFormat(LiveStreamFormat.M3U8);
        Assert.Equal(new Uri(root, "live/demo/demo123/101.m3u8"), library.StreamUrl(live));
        Assert.Equal(new Uri(root, "movie/demo/demo123/202.mkv"), library.StreamUrl(movie));
        // A channel built from an episode gets an Id of the form kind:id, here Series:4003, which
        // downloads and progress use as their key.
        Assert.Equal(new Uri(root, "series/demo/demo123/4003.mkv"), library.StreamUrl(episode));
        Assert.Equal("Series:4003", episode.Id);
    }

    [Fact]
    public async Task VodAndSeriesInfoGiveTheDataPlotSeasonsAndEpisodes()
    {
        var library = (await TestEnv.SignedInAsync()).Library!;

        var movie = await library.VodInfoAsync(201);
        var series = await library.SeriesInfoAsync(301);

        Assert.StartsWith("A courier crosses", movie.Info!.Plot);
        Assert.Equal(("2021-05-01", "01:42:00", "7.5"), (movie.Info.ReleaseDate, movie.Info.Duration, movie.Info.Rating));
        Assert.Equal("Layla Hassan, Omar Said", series.Info!.Cast);
        Assert.Equal(new[] { 1, 2 }, series.Seasons!.Select(s => s.SeasonNumber));
        Assert.Equal(new[] { "The Key", "The Ledger" }, series.Episodes!["1"].Select(e => e.Title));
        // The stub sends episode ids as JSON strings, yet the info model exposes 4002 as a number,
        // so the client converts them while parsing.
        Assert.Equal(4002, series.Episodes["1"][1].Id);
    }

    [Fact]
    public async Task WarmCacheServesTheCatalogWhenThePanelIsGone()
    {
        await using var stub = await PanelStubServer.StartAsync();
        var first = await SignInAsync(stub);
        await first.Library!.RefreshAllAsync();

        // A second session restores the saved profile from disk, reading the state the first
        // session's refresh left behind.
        var next = new AppSession();
        await next.RestoreLastSessionAsync();
        // The stub is disposed only after the restore, which signs in again. The refresh that
        // follows then fails, so the assertions show a non-null LoadError alongside lists filled
        // from the warm cache.
        await stub.DisposeAsync();
        var library = next.Library!;
        await library.RefreshAllAsync();

        Assert.True(library.HasWarmHomeCache);
        Assert.NotNull(library.LoadError);
        Assert.Equal(5, library.LiveChannels.Count);
        Assert.Equal(3, library.VodChannels.Count);
        Assert.Equal(2, library.SeriesList.Count);
    }

    [Fact]
    public async Task UnreachablePanelSetsLoadErrorWithoutThrowing()
    {
        await using var stub = await PanelStubServer.StartAsync();
        var session = await SignInAsync(stub);
        await stub.DisposeAsync();

        await session.Library!.LoadVodIfNeededAsync();

        Assert.NotNull(session.Library.LoadError);
        Assert.Empty(session.Library.VodChannels);

        // Starting a new stub on the same address stands in for the panel coming back, since
        // BaseUri already holds the port chosen at first start. The series load then succeeds, but
        // LoadError stays set from the failed VOD load until that VOD load is retried
        // successfully.
        await using var back = await PanelStubServer.StartAsync(url: stub.BaseUri.ToString());
        await session.Library.LoadSeriesIfNeededAsync();
        Assert.Equal(2, session.Library.SeriesList.Count);
        Assert.NotNull(session.Library.LoadError);
        await session.Library.LoadVodIfNeededAsync();
        Assert.Null(session.Library.LoadError);
    }
}
