/*
 * Caches each playlist's parsed content in memory, keyed by playlist id, with a disk copy tied to
 * a hash of the source settings, and fetches fresh content from the matching source once the cache
 * is older than MaxAge. One client per playlist and source type is created on first use and reused
 * for loading, metadata and stream resolution until Invalidate removes it. EPG calls are passed to
 * EpgRepository along with the EPG URL detected in the in-memory content. LoadAsync will not
 * replace non-empty cached content with an empty fetch.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using Nova.Models;

namespace Nova.Data;

/// <summary>
/// Central service: caches parsed playlist contents (memory + disk), exposes the EPG repository, and
/// hands out per-playlist source clients.
/// </summary>
public sealed class Repository
{
    /// <summary>
    /// At holds the UTC time of the fetch, or the disk cache's saved time when the entry came from
    /// disk, and is compared against MaxAge.
    /// </summary>
    private readonly ConcurrentDictionary<long, (PlaylistContent Content, DateTime At)> _content = new();
    private readonly ConcurrentDictionary<long, XtreamClient> _xtream = new();
    private readonly ConcurrentDictionary<long, StalkerClient> _stalker = new();
    private readonly ConcurrentDictionary<long, JellyfinClient> _jellyfin = new();
    private readonly ConcurrentDictionary<long, PlexClient> _plex = new();
    private Settings _settings;

    public EpgRepository Epg { get; }
    /// <summary>
    /// Never less than one hour. AutoRefreshHours of 0 gives one hour, and 6 gives six hours.
    /// </summary>
    public TimeSpan MaxAge => TimeSpan.FromHours(Math.Max(1, _settings.AutoRefreshHours));

    public Repository(Settings settings)
    {
        _settings = settings;
        Epg = new EpgRepository();
    }

    // ----------------------- combo key -----------------------

    public static string SourceKey(PlaylistEntity p)
    {
        // Every field that identifies the source goes into the hash, joined by newlines, so
        // changing any of them, such as the password, produces a different key for the disk cache.
        var raw = string.Join('\n', p.SourceType, p.Url.Trim(), p.Username, p.Password, p.MacAddress, p.JellyfinLocalUrl, p.JellyfinRemoteUrl);
        // Keeps the first 24 hex characters, which is 96 bits of the SHA-256 digest.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..24];
    }

    // ----------------------- cache -----------------------

    public (PlaylistContent Content, DateTime At)? Cached(PlaylistEntity p)
    {
        // The memory entry is returned whatever its age. On a miss, the disk copy is promoted into
        // memory with its original timestamp, so LoadAsync later judges freshness from the disk
        // time.
        if (_content.TryGetValue(p.Id, out var m)) return m;
        if (DiskCache.LoadContent(p.Id, SourceKey(p)) is { } dm)
        {
            _content[p.Id] = (dm.content, dm.cachedUtc);
            return dm;
        }
        return null;
    }

    /// <summary>Loads a playlist's content, honouring the MaxAge cache unless forceRefresh.</summary>
    public async Task<PlaylistContent> LoadAsync(PlaylistEntity p, bool forceRefresh, CancellationToken ct = default)
    {
        // A fresh memory entry, for example one fetched 2 hours ago when MaxAge is 6 hours, is
        // returned without any network call.
        if (!forceRefresh && _content.TryGetValue(p.Id, out var mem) && DateTime.UtcNow - mem.At < MaxAge)
            return mem.Content;

        // File parsing runs on the thread pool. Unlisted source types give empty content.
        PlaylistContent content = p.Type switch
        {
            SourceType.M3U_URL => await LoadM3UUrlAsync(p.Url, ct),
            SourceType.M3U_FILE => await Task.Run(() => LoadM3UFile(p.Url), ct),
            SourceType.XTREAM => await Xtream(p).LoadAllAsync(ct),
            SourceType.STALKER => await Stalker(p).LoadAllAsync(ct),
            SourceType.JELLYFIN => await Jellyfin(p).LoadAllAsync(ct),
            SourceType.PLEX => await Plex(p).LoadAllAsync(ct),
            _ => new PlaylistContent()
        };
        content = content.Normalise();

        // A provider returning zero items is almost always a transient failure — if we still have
        // a previous non-empty fetch, fail instead of replacing it with nothing.
        int total = content.Live.Count + content.Movies.Count + content.Series.Count;
        // Cached may read the disk copy here, so an older fetch saved in an earlier session is
        // also protected. If there is no previous content, or it was empty too, the empty result
        // is accepted.
        if (total == 0 && Cached(p) is { } prev && prev.Content is { } old
            && old.Live.Count + old.Movies.Count + old.Series.Count > 0)
            throw new InvalidOperationException("The provider sent an empty playlist");

        // An empty result is still stored in memory with a new timestamp, but only non-empty
        // content is written to disk.
        _content[p.Id] = (content, DateTime.UtcNow);
        if (total > 0) DiskCache.SaveContent(p.Id, SourceKey(p), content);
        return content;
    }

    private static async Task<PlaylistContent> LoadM3UUrlAsync(string url, CancellationToken ct)
    {
        // Response and stream are both disposed after parsing. The synchronous parser runs on the
        // thread pool and reads straight from the network stream, with a 64 KB buffer and BOM
        // detection overriding UTF-8.
        var (resp, stream) = await Http.OpenStreamAsync(url.Trim(), null, ct);
        using (resp)
        await using (stream)
        {
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 64 * 1024);
            return await Task.Run(() => M3UParser.Parse(reader), ct);
        }
    }

    private static PlaylistContent LoadM3UFile(string path)
    {
        // Checked up front so a moved file produces a clear message instead of the reader's own
        // exception.
        if (!File.Exists(path)) throw new FileNotFoundException("Playlist file not found — it may have been moved or deleted", path);
        using var reader = new StreamReader(path, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 64 * 1024);
        return M3UParser.Parse(reader);
    }

    // ----------------------- EPG -----------------------

    public (Dictionary<string, List<Programme>> Guide, DateTime At)? CachedEpg(PlaylistEntity p)
    {
        // When nothing is cached, pc stays default, its Content is null, and a null detected EPG
        // URL is passed on.
        _content.TryGetValue(p.Id, out var pc);
        return Epg.Cached(p, pc.Content?.DetectedEpgUrl);
    }

    public Task<Dictionary<string, List<Programme>>?> FetchEpgAsync(
        PlaylistEntity p, IReadOnlyList<Channel>? live = null, CancellationToken ct = default)
    {
        _content.TryGetValue(p.Id, out var pc);
        // The live list falls back from the argument, to the cached live channels, to an empty
        // list.
        return Epg.FetchAsync(p, pc.Content?.DetectedEpgUrl, live ?? pc.Content?.Live ?? [], ct);
    }

    /// <summary>Guide channel id → display name for this playlist's current content.</summary>
    public IReadOnlyDictionary<string, string> GuideChannels(PlaylistEntity p)
    {
        _content.TryGetValue(p.Id, out var pc);
        return Epg.GuideChannels(p, pc.Content?.DetectedEpgUrl);
    }

    // ----------------------- source clients -----------------------

    public XtreamClient Xtream(PlaylistEntity p) => _xtream.GetOrAdd(p.Id,
        _ => new XtreamClient(p.Url, p.Username ?? "", p.Password ?? ""));

    /// <summary>
    /// GetOrAdd keeps one client per playlist id. The client captures the entity's fields on first
    /// use, so later edits take effect only after Invalidate removes it.
    /// </summary>
    public StalkerClient Stalker(PlaylistEntity p) => _stalker.GetOrAdd(p.Id,
        _ => new StalkerClient(p.Url, p.MacAddress ?? ""));

    /// <summary>
    /// The remote URL falls back to Url, and the device id falls back to "nova-" plus the playlist
    /// id.
    /// </summary>
    public JellyfinClient Jellyfin(PlaylistEntity p) => _jellyfin.GetOrAdd(p.Id,
        _ => new JellyfinClient(p.JellyfinLocalUrl, p.JellyfinRemoteUrl ?? p.Url, p.Username ?? "", p.Password ?? "", p.JellyfinDeviceId ?? $"nova-{p.Id}"));

    /// <summary>
    /// For Plex, Url is the server address and the token is read from Password.
    /// </summary>
    public PlexClient Plex(PlaylistEntity p) => _plex.GetOrAdd(p.Id,
        _ => new PlexClient(p.Url, p.Password ?? ""));

    /// <summary>The metadata source for a playlist — Jellyfin and Plex are media servers, everything
    /// else listed maps to an Xtream-Codes VOD endpoint.</summary>
    public IMediaMetadataSource Metadata(PlaylistEntity p) => p.Type switch
    {
        SourceType.JELLYFIN => Jellyfin(p),
        SourceType.PLEX => Plex(p),
        _ => Xtream(p),
    };

    /// <summary>Resolves the logical stream URL the app knows to a directly playable one (async for
    /// Stalker's create_link).</summary>
    public async Task<string> ResolveStreamUrlAsync(PlaylistEntity p, string rawUrl, bool needsStalker,
        CancellationToken ct = default)
    {
        // The Stalker flag is checked before any prefix. URLs with no known prefix are returned
        // unchanged as directly playable.
        if (needsStalker) // Stalker's logical URLs are cmd strings, routed through the portal
            return await Stalker(p).CreateLinkAsync(rawUrl, ct);
        if (rawUrl.StartsWith("jellyfin://", StringComparison.Ordinal))
            return await Jellyfin(p).BuildStreamUrlAsync(rawUrl, ct);
        if (rawUrl.StartsWith("plex://", StringComparison.Ordinal))
            return await Plex(p).BuildStreamUrlAsync(rawUrl, ct);
        if (rawUrl.StartsWith("xtream-series://", StringComparison.Ordinal))
        {
            // series VOD is keyed by series_id, not a stream URL — grab the first episode
            var info = await Xtream(p).GetSeriesInfoAsync(rawUrl["xtream-series://".Length..], ct);
            // Takes the first season with any episodes, in the order Seasons enumerates them, and
            // its first episode.
            var first = info.Seasons.Values.FirstOrDefault(l => l.Count > 0)?.FirstOrDefault()
                ?? throw new InvalidOperationException("No episodes found");
            return Xtream(p).EpisodeUrl(first);
        }
        return rawUrl;
    }

    // ----------------------- verify / invalidate -----------------------

    /// <summary>Tests a source's credentials (used by the playlist editor before saving).</summary>
    public async Task VerifyAsync(PlaylistEntity p, CancellationToken ct = default)
    {
        // Fresh clients are built here instead of the cached ones, so verifying unsaved settings
        // leaves the per-playlist clients untouched. The Jellyfin device id falls back to plain
        // "nova" in this path.
        switch (p.Type)
        {
            case SourceType.XTREAM:
                await new XtreamClient(p.Url, p.Username ?? "", p.Password ?? "").AuthenticateAsync(ct);
                break;
            case SourceType.STALKER:
                // The MAC format is checked before any network call.
                if (!StalkerClient.IsValidMac(p.MacAddress ?? "")) throw new InvalidOperationException("MAC address must look like 00:1A:79:XX:XX:XX");
                await new StalkerClient(p.Url, p.MacAddress ?? "").HandshakeAsync(ct);
                break;
            case SourceType.JELLYFIN:
                await new JellyfinClient(p.JellyfinLocalUrl, p.JellyfinRemoteUrl ?? p.Url, p.Username ?? "", p.Password ?? "", p.JellyfinDeviceId ?? "nova")
                    .AuthenticateAsync(ct);
                break;
            case SourceType.PLEX:
                await new PlexClient(p.Url, p.Password ?? "").AuthenticateAsync(ct);
                break;
            case SourceType.M3U_FILE:
                if (!File.Exists(p.Url)) throw new FileNotFoundException("Choose an .m3u / .m3u8 file first");
                break;
            case SourceType.M3U_URL:
                if (!Uri.TryCreate(p.Url, UriKind.Absolute, out _)) throw new InvalidOperationException("Enter a valid playlist URL");
                break;
        }
    }

    /// <summary>
    /// Clients and EPG data are always dropped, so the next use rebuilds them from the entity's
    /// current fields. dropDisk also deletes the disk copy, and keepContent keeps the in-memory
    /// content.
    /// </summary>
    public void Invalidate(long playlistId, bool dropDisk = false, bool keepContent = false)
    {
        if (dropDisk) DiskCache.Delete(playlistId);
        if (!keepContent) _content.TryRemove(playlistId, out _);
        _xtream.TryRemove(playlistId, out _);
        _stalker.TryRemove(playlistId, out _);
        _jellyfin.TryRemove(playlistId, out _);
        _plex.TryRemove(playlistId, out _);
        Epg.Invalidate(playlistId);
    }
}
