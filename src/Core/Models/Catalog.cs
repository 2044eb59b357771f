/*
 * Plain data shapes that the panel client fills from player_api.php replies; text fields stay null
 * where the panel sent nothing usable.
 */
namespace GalriTo.Core.Models;

public sealed record XtreamCategory(string CategoryId, string CategoryName);

public sealed class XtreamSeries
{
    public int SeriesId { get; init; }
    public string Name { get; init; } = "";
    public string? CoverUrl { get; init; }
    public string? BackdropUrl { get; init; }
    public string? Plot { get; init; }
    public string? Genre { get; init; }
    public string? ReleaseDate { get; init; }
    public string? CategoryId { get; init; }
}

public sealed class XtreamSeriesInfo
{
    public XtreamSeriesDetails? Info { get; init; }
    public List<XtreamSeason>? Seasons { get; init; }
    /// <summary>
    /// Keys are the season keys exactly as the panel sent them, each mapped to that season's
    /// episodes; the whole dictionary is null when the reply had no episodes object.
    /// </summary>
    public Dictionary<string, List<XtreamEpisode>>? Episodes { get; init; }
}

public sealed record XtreamSeriesDetails(string? Name, string? Plot, string? Genre, string? Cast, string? BackdropUrl);

public sealed record XtreamSeason(int SeasonNumber, string? Name);

public sealed record XtreamEpisode(int Id, int EpisodeNum, string? Title, string? ContainerExtension);

public sealed record VodInfo(VodDetails? Info);

public sealed record VodDetails(string? Plot, string? Genre, string? ReleaseDate, string? Duration, string? Rating, string? BackdropUrl);
