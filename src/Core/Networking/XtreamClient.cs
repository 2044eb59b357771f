/*
 * Talks to the account's panel: each API call goes through ApiAsync, which adds the escaped
 * credentials to player_api.php, and the lenient Http readers turn the replies into the app's
 * models. AuthenticateAsync checks the account, the list and info methods load catalog data, and
 * StreamUri builds a playback address without any request. Missing lists come back empty, but HTTP
 * failures and 404s still propagate from Http.GetJsonAsync.
 */
using System.Text.Json.Nodes;
using GalriTo.Core.Models;

namespace GalriTo.Core.Networking;

/// <summary>The provider's Xtream-style panel: player_api.php and the stream paths.</summary>
public sealed class XtreamClient
{
    private readonly Uri _base;
    private readonly string _user;
    private readonly string _pass;

    public XtreamClient(PlaylistProfile profile, string password)
    {
        // The builder's path is the root, so the relative API and stream paths below resolve from
        // the server root.
        _base = new UriBuilder(profile.UseHttps ? "https" : "http", profile.Host, profile.Port).Uri;
        // The credentials are escaped once here and reused both in the query string and as path
        // segments in StreamUri.
        _user = Uri.EscapeDataString(profile.Username);
        _pass = Uri.EscapeDataString(password);
    }

    private Task<JsonNode?> ApiAsync(string query, CancellationToken ct) =>
        Http.GetJsonAsync(new Uri(_base, $"player_api.php?username={_user}&password={_pass}{query}"), ct);

    /// <summary>Checks the account; a refused or inactive one throws UnauthorizedAccessException.</summary>
    public async Task<UserInfo> AuthenticateAsync(CancellationToken ct = default)
    {
        // The call with no action is read only for its user_info object.
        var info = (await ApiAsync("", ct).ConfigureAwait(false))?["user_info"];
        var status = info?["status"].Str() ?? "";
        // Both checks must pass: auth must read as 1 and status must be Active in any case. A
        // missing user_info also throws, carrying the status text or an empty string.
        if (info?["auth"].Int() != 1 || !status.Equals("Active", StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException(status);
        // An exp_date of 0 or missing gives no expiration; otherwise it is read as Unix seconds in
        // UTC.
        var exp = info["exp_date"].Long();
        return new UserInfo
        {
            Username = info["username"].Str() ?? Uri.UnescapeDataString(_user),
            Status = status,
            ActiveConnections = info["active_cons"].Int(),
            MaxConnections = info["max_connections"].Int(),
            ExpirationDate = exp > 0 ? DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime : null,
            IsTrial = info["is_trial"].Int() == 1,
        };
    }

    public async Task<List<XtreamCategory>> CategoriesAsync(MediaKind kind, CancellationToken ct = default)
    {
        var json = await ApiAsync($"&action=get_{ActionName(kind)}_categories", ct).ConfigureAwait(false);
        // Entries without a category id are dropped.
        return Items(json)
            .Where(c => c["category_id"].Str() is not null)
            .Select(c => new XtreamCategory(c["category_id"].Str()!, c["category_name"].Str() ?? ""))
            .ToList();
    }

    public async Task<List<Channel>> StreamsAsync(MediaKind kind, CancellationToken ct = default)
    {
        var json = await ApiAsync($"&action=get_{ActionName(kind)}_streams", ct).ConfigureAwait(false);
        // A stream without a readable id gets StreamId 0.
        return Items(json).Select(s => new Channel
        {
            StreamId = s["stream_id"].Int(),
            Kind = kind,
            Name = s["name"].Str() ?? "",
            IconUrl = s["stream_icon"].Str(),
            CategoryId = s["category_id"].Str(),
            ContainerExtension = s["container_extension"].Str(),
        }).ToList();
    }

    public async Task<List<XtreamSeries>> SeriesAsync(CancellationToken ct = default)
    {
        var json = await ApiAsync("&action=get_series", ct).ConfigureAwait(false);
        // The camel-case release date key is tried first, then the underscore one.
        return Items(json).Select(s => new XtreamSeries
        {
            SeriesId = s["series_id"].Int(),
            Name = s["name"].Str() ?? "",
            CoverUrl = s["cover"].Str(),
            BackdropUrl = s["backdrop_path"].Str(),
            Plot = s["plot"].Str(),
            Genre = s["genre"].Str(),
            ReleaseDate = s["releaseDate"].Str() ?? s["release_date"].Str(),
            CategoryId = s["category_id"].Str(),
        }).ToList();
    }

    public async Task<XtreamSeriesInfo> SeriesInfoAsync(int seriesId, CancellationToken ct = default)
    {
        var json = await ApiAsync($"&action=get_series_info&series_id={seriesId}", ct).ConfigureAwait(false);
        var info = json?["info"];
        return new XtreamSeriesInfo
        {
            Info = info is null ? null : new XtreamSeriesDetails(info["name"].Str(), info["plot"].Str(),
                info["genre"].Str(), info["cast"].Str(), info["backdrop_path"].Str()),
            Seasons = Items(json?["seasons"])
                .Select(s => new XtreamSeason(s["season_number"].Int(), s["name"].Str()))
                .ToList(),
            Episodes = (json?["episodes"] as JsonObject)?.ToDictionary(
                season => season.Key,
                season => Items(season.Value).Select(e => new XtreamEpisode(e["id"].Int(), e["episode_num"].Int(),
                    e["title"].Str(), e["container_extension"].Str())).ToList()),
        };
    }

    public async Task<VodInfo> VodInfoAsync(int streamId, CancellationToken ct = default)
    {
        var info = (await ApiAsync($"&action=get_vod_info&vod_id={streamId}", ct).ConfigureAwait(false))?["info"];
        return new VodInfo(info is null ? null : new VodDetails(info["plot"].Str(), info["genre"].Str(),
            info["releasedate"].Str(), info["duration"].Str(), info["rating"].Str(), info["backdrop_path"].Str()));
    }

    /// <summary>
    /// Live streams take their extension from the chosen format, while episodes and movies use
    /// their container or mp4: movie 123 in mkv becomes movie/{user}/{pass}/123.mkv.
    /// </summary>
    public Uri StreamUri(Channel channel, LiveStreamFormat liveFormat)
    {
        var (folder, extension) = channel.Kind switch
        {
            MediaKind.Live => ("live", liveFormat.FileExtension()),
            MediaKind.Series => ("series", channel.ContainerExtension ?? "mp4"),
            _ => ("movie", channel.ContainerExtension ?? "mp4"),
        };
        return new Uri(_base, $"{folder}/{_user}/{_pass}/{channel.StreamId}.{extension}");
    }

    /// <summary>
    /// Every kind other than Live and Series maps to vod, so movies use get_vod_categories and
    /// get_vod_streams.
    /// </summary>
    private static string ActionName(MediaKind kind) => kind switch
    {
        MediaKind.Live => "live",
        MediaKind.Series => "series",
        _ => "vod",
    };

    /// <summary>
    /// Non-array nodes, including null, give an empty sequence, and null elements inside an array
    /// are skipped.
    /// </summary>
    private static IEnumerable<JsonNode> Items(JsonNode? node) =>
        node is JsonArray array ? array.OfType<JsonNode>() : Enumerable.Empty<JsonNode>();
}
