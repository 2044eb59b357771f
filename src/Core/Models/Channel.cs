/*
 * Describes one playable stream of any kind and turns series episodes into that same shape.
 */
namespace GalriTo.Core.Models;

/// <summary>A playable item: a live channel, a movie or a series episode.</summary>
public sealed class Channel
{
    /// <summary>
    /// Prefixing the kind keeps ids distinct across lists, so stream 42 is "Live:42" as a channel
    /// and "Series:42" as an episode; progress, favorites and locks are keyed by this string.
    /// </summary>
    public string Id => $"{Kind}:{StreamId}";
    public int StreamId { get; init; }
    public MediaKind Kind { get; init; }
    public string Name { get; init; } = "";
    public string? IconUrl { get; init; }
    public string? CategoryId { get; init; }
    public string? ContainerExtension { get; init; }
    public int? SeriesId { get; init; }

    public static Channel FromEpisode(XtreamEpisode episode, int seriesId, string? categoryId) => new()
    {
        StreamId = episode.Id,
        Kind = MediaKind.Series,
        Name = episode.Title ?? "",
        ContainerExtension = episode.ContainerExtension,
        SeriesId = seriesId,
        CategoryId = categoryId,
    };
}
