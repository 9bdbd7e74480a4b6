/*
 * Contract for fetching movie and series details by id asynchronously, with cancellation, and for
 * building an episode's URL.
 */
namespace Nova.Models;

public interface IMediaMetadataSource
{
    Task<VodInfo> GetVodInfoAsync(string id, CancellationToken ct = default);
    Task<SeriesInfo> GetSeriesInfoAsync(string id, CancellationToken ct = default);
    string EpisodeUrl(Episode ep);
}
