// Stand-in for the provider's Xtream-style panel and its activation-code resolver.
// It checks accounts, serves the catalog, info, posters and stream bytes, all computed from
// data.json beside it and from the request. Not the provider's software.
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace PanelStub;

public sealed class PanelStubServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly JsonObject _data;
    private readonly string _imageFolder;
    private int _rangeRequests, _imageRequests, _signupRequests;

    public int RangeRequests => _rangeRequests;
    public int ImageRequests => _imageRequests;
    public int SignupRequests => _signupRequests;
    public Uri BaseUri { get; private set; } = null!;

    private PanelStubServer(string dataFile, string url)
    {
        _data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
        _imageFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataFile))!, "images");
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        _app = builder.Build();
        Map();
    }

    public static async Task<PanelStubServer> StartAsync(string? dataFile = null, string url = "http://127.0.0.1:0")
    {
        var stub = new PanelStubServer(dataFile ?? Path.Combine(AppContext.BaseDirectory, "data.json"), url);
        await stub._app.StartAsync();
        stub.BaseUri = new Uri(stub._app.Urls.First().TrimEnd('/') + "/");
        return stub;
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    /// <summary>The bytes of a stream: derived from its id, so a client can check every one.</summary>
    public static byte ByteAt(int streamId, long offset) => (byte)((streamId * 31 + offset * 7 + offset / 251) % 256);

    private JsonArray List(string name) => _data[name]?.AsArray() ?? new JsonArray();

    private JsonObject? Account(HttpRequest request) => Account(request.Query["username"], request.Query["password"]);

    private JsonObject? Account(string? user, string? pass) => List("accounts").OfType<JsonObject>().FirstOrDefault(a =>
        (string?)a["username"] == user && (string?)a["password"] == pass);

    private static string Absolute(HttpRequest request, string? path) =>
        string.IsNullOrEmpty(path) ? "" : $"{request.Scheme}://{request.Host}{path}";

    private void Map()
    {
        _app.MapGet("/resolve", (HttpRequest request, string code) =>
        {
            var entry = List("codes").FirstOrDefault(c =>
                string.Equals((string?)c?["code"], code.Trim(), StringComparison.OrdinalIgnoreCase));
            return entry is null
                ? Results.NotFound()
                : Results.Json(new
                {
                    host = request.Host.Host,
                    port = request.Host.Port ?? (request.IsHttps ? 443 : 80),
                    https = request.IsHttps,
                    stream_format = (string?)entry["stream_format"],
                });
        });

        _app.MapGet("/signup", (HttpRequest request) =>
        {
            Interlocked.Increment(ref _signupRequests);
            return Results.Json(new { url = Absolute(request, (string?)_data["signup_path"]) });
        });

        _app.MapGet("/player_api.php", (HttpRequest request) => PlayerApi(request));

        _app.MapGet("/images/{name}", (string name) =>
        {
            Interlocked.Increment(ref _imageRequests);
            var path = Path.Combine(_imageFolder, Path.GetFileName(name));
            return File.Exists(path) ? Results.File(path, "image/png") : Results.NotFound();
        });

        _app.MapGet("/live/{user}/{pass}/{file}", (HttpContext context, string user, string pass, string file) =>
            Path.GetExtension(file) == ".m3u8" && Account(user, pass) is not null
                ? Results.Text($"#EXTM3U\n#EXT-X-TARGETDURATION:10\n#EXTINF:10,\n{Path.GetFileNameWithoutExtension(file)}.ts\n",
                    "application/vnd.apple.mpegurl")
                : ServeStream(context, "live_streams", user, pass, file));
        _app.MapGet("/movie/{user}/{pass}/{file}", (HttpContext context, string user, string pass, string file) =>
            ServeStream(context, "vod_streams", user, pass, file));
        _app.MapGet("/series/{user}/{pass}/{file}", (HttpContext context, string user, string pass, string file) =>
            ServeStream(context, "episodes", user, pass, file));
    }

    private IResult PlayerApi(HttpRequest request)
    {
        var account = Account(request);
        var action = (string?)request.Query["action"];
        if (account is null)
            return action is null ? Results.Json(new { user_info = new { auth = 0 } }) : Results.Unauthorized();

        string? category = request.Query["category_id"];
        bool InCategory(JsonNode? item) => category is null || (string?)item?["category_id"] == category;

        switch (action)
        {
            case null:
                return Results.Json(new
                {
                    user_info = new
                    {
                        username = (string?)account["username"],
                        auth = 1,
                        status = (string?)account["status"],
                        exp_date = account["exp_date"]?.ToString(),
                        is_trial = account["is_trial"]?.ToString(),
                        active_cons = account["active_cons"]?.ToString(),
                        max_connections = account["max_connections"]?.ToString(),
                    },
                    server_info = new
                    {
                        url = request.Host.Host,
                        port = request.Host.Port?.ToString(),
                        server_protocol = request.Scheme,
                        timestamp_now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    },
                });
            case "get_live_categories" or "get_vod_categories" or "get_series_categories":
                return Results.Json(List(action["get_".Length..]));
            case "get_live_streams":
                return Results.Json(List("live_streams").Where(InCategory).Select(s => new
                {
                    stream_id = (int)s!["stream_id"]!,
                    name = (string?)s["name"],
                    stream_type = "live",
                    stream_icon = Absolute(request, (string?)s["stream_icon"]),
                    category_id = (string?)s["category_id"],
                }));
            case "get_vod_streams":
                return Results.Json(List("vod_streams").Where(InCategory).Select(s => new
                {
                    stream_id = (int)s!["stream_id"]!,
                    name = (string?)s["name"],
                    stream_type = "movie",
                    stream_icon = Absolute(request, (string?)s["stream_icon"]),
                    rating = (string?)s["rating"],
                    category_id = (string?)s["category_id"],
                    container_extension = (string?)s["container_extension"],
                }));
            case "get_series":
                return Results.Json(List("series").Where(InCategory).Select(s => new
                {
                    series_id = (int)s!["series_id"]!,
                    name = (string?)s["name"],
                    cover = Absolute(request, (string?)s["cover"]),
                    plot = (string?)s["plot"],
                    cast = (string?)s["cast"],
                    genre = (string?)s["genre"],
                    releaseDate = (string?)s["releaseDate"],
                    backdrop_path = new[] { Absolute(request, (string?)s["backdrop"]) },
                    category_id = (string?)s["category_id"],
                }));
            case "get_series_info":
                var series = List("series").FirstOrDefault(s => s?["series_id"]?.ToString() == request.Query["series_id"]);
                if (series is null) return Results.NotFound();
                var seasons = series["seasons"]!.AsArray();
                return Results.Json(new
                {
                    seasons = seasons.Select(s => new { season_number = (int)s!["season_number"]!, name = (string?)s["name"] }),
                    info = new
                    {
                        name = (string?)series["name"],
                        plot = (string?)series["plot"],
                        genre = (string?)series["genre"],
                        cast = (string?)series["cast"],
                        backdrop_path = new[] { Absolute(request, (string?)series["backdrop"]) },
                    },
                    episodes = seasons.ToDictionary(s => s!["season_number"]!.ToString(), s => s!["episodes"]!.AsArray().Select(e => new
                    {
                        id = e!["id"]!.ToString(),
                        episode_num = (int)e["episode_num"]!,
                        title = (string?)e["title"],
                        container_extension = (string?)e["container_extension"],
                        season = (int)s["season_number"]!,
                    })),
                });
            case "get_vod_info":
                var movie = List("vod_streams").FirstOrDefault(s => s?["stream_id"]?.ToString() == request.Query["vod_id"]);
                if (movie is null) return Results.NotFound();
                return Results.Json(new
                {
                    info = new
                    {
                        name = (string?)movie["name"],
                        plot = (string?)movie["plot"],
                        genre = (string?)movie["genre"],
                        releasedate = (string?)movie["releasedate"],
                        duration = (string?)movie["duration"],
                        rating = (string?)movie["rating"],
                        backdrop_path = new[] { Absolute(request, (string?)movie["backdrop"]) },
                    },
                    movie_data = new
                    {
                        stream_id = (int)movie["stream_id"]!,
                        name = (string?)movie["name"],
                        container_extension = (string?)movie["container_extension"],
                    },
                });
            default:
                return Results.BadRequest();
        }
    }

    /// <summary>Stream bytes with HTTP ranges, paced so that a download can be paused mid-way.</summary>
    private IResult ServeStream(HttpContext context, string list, string user, string pass, string file)
    {
        if (Account(user, pass) is null) return Results.Unauthorized();
        var items = list == "episodes"
            ? List("series").SelectMany(s => s!["seasons"]!.AsArray()).SelectMany(s => s!["episodes"]!.AsArray())
            : List(list);
        var id = Path.GetFileNameWithoutExtension(file);
        var item = items.FirstOrDefault(i => (i?["stream_id"] ?? i?["id"])?.ToString() == id);
        if (item is null) return Results.NotFound();
        var streamId = int.Parse(id);
        var size = (long)item["size"]!;
        var delay = (int?)_data["chunk_delay_ms"] ?? 0;

        return Results.Stream(async body =>
        {
            var response = context.Response;
            long from = 0;
            // Only the start of the first range is read. An end, or any later range, is ignored,
            // so the reply always runs to the last byte. For example, "bytes=100-199" on a
            // 1000-byte stream sends bytes 100 to 999 with 206, where a server honouring the full
            // range would send 100 bytes. A suffix range has no start and gets the whole stream
            // with 200.
            if (RangeHeaderValue.TryParse(context.Request.Headers.Range, out var range) && range.Ranges.First().From is { } start)
            {
                Interlocked.Increment(ref _rangeRequests);
                from = start;
            }
            if (from >= size)
            {
                response.StatusCode = StatusCodes.Status416RangeNotSatisfiable;
                return;
            }
            if (from > 0)
            {
                response.StatusCode = StatusCodes.Status206PartialContent;
                response.Headers.ContentRange = $"bytes {from}-{size - 1}/{size}";
            }
            response.ContentLength = size - from;
            var chunk = new byte[16384];
            for (var offset = from; offset < size;)
            {
                var count = (int)Math.Min(chunk.Length, size - offset);
                for (var i = 0; i < count; i++)
                    chunk[i] = ByteAt(streamId, offset + i);
                await body.WriteAsync(chunk.AsMemory(0, count), context.RequestAborted);
                offset += count;
                if (delay > 0) await Task.Delay(delay, context.RequestAborted);
            }
        }, "application/octet-stream");
    }
}
