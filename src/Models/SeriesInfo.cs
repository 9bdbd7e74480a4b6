/*
 * Positional records holding a series with its episodes grouped by season, and a separate metadata
 * record with its recommendations.
 */
using System.Collections.Generic;

namespace Nova.Models
{
    public sealed record Episode(string Id, string Title, int Season, int Number, string? Plot, int? DurationSecs, string? ContainerExt);
    /// <summary>
    /// Seasons is a SortedDictionary, so season keys 3, 1, 2 enumerate as 1, 2, 3.
    /// </summary>
    public sealed record SeriesInfo(string Name, string? Plot, string? Genre, string? ReleaseDate, string? Rating, string? Cover, string? Backdrop, SortedDictionary<int, List<Episode>> Seasons);

    /// <summary>
    /// Record equality compares these List members by reference, not by their contents.
    /// </summary>
    public sealed record TmdbInfo(
        string Title, string? Overview, string? PosterUrl, string? BackdropUrl,
        double? Rating, string? Year, int? RuntimeMins,
        List<string> Genres, List<string> Cast,
        string? TrailerUrl,
        List<TmdbRec> Recommendations
        );

    public sealed record TmdbRec(string Title, string? PosterUrl);
}
