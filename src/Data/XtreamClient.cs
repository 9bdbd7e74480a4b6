using System.Globalization;
using System.Text.Json;
using Nova.Models;

namespace Nova.Data;

/// <summary>
/// Xtream Codes accounts through <c>player_api.php</c>: the login, the live, film and series
/// catalogues with their categories, film and series details, and the stream, episode and
/// catch-up addresses.
/// </summary>
public sealed class XtreamClient : IMediaMetadataSource
{
    private const string Refused = "The server refused the username or password";
    private readonly string _base, _user, _pass;

    public XtreamClient(string url, string username, string password)
    {
        _base = url.Trim().TrimEnd('/');
        _user = username.Trim();
        _pass = password.Trim();
    }

    private string StreamPath(string kind, string file) =>
        $"{_base}/{kind}/{Uri.EscapeDataString(_user)}/{Uri.EscapeDataString(_pass)}/{file}";

    private async Task<JsonElement> ApiAsync(string action, CancellationToken ct)
    {
        var url = $"{_base}/player_api.php?username={Uri.EscapeDataString(_user)}&password={Uri.EscapeDataString(_pass)}"
                  + (action.Length > 0 ? "&action=" + action : "");
        return J.Parse(await Http.GetStringAsync(url, null, ct, 90));
    }

    /// <summary>Throws with a message for the user when the server refuses the login.</summary>
    public async Task AuthenticateAsync(CancellationToken ct = default)
    {
        JsonElement root;
        try { root = await ApiAsync("", ct); }
        catch (HttpRequestException e) when (e.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        { throw new InvalidOperationException(Refused); }
        catch (JsonException) { throw new InvalidOperationException("That server didn't answer like an Xtream Codes server. Check the URL"); }
        var info = J.Obj(root, "user_info");
        if (info is not { } u || J.Int(u, "auth") == 0)
            throw new InvalidOperationException(Refused);
        if (J.Str(u, "status") is { } status && !status.Equals("Active", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"The account is {status.ToLowerInvariant()}");
    }

    public async Task<AccountInfo?> AccountInfoAsync(CancellationToken ct = default)
    {
        if (J.Obj(await ApiAsync("", ct), "user_info") is not { } u || J.Int(u, "auth") == 0) return null;
        return new AccountInfo(J.Str(u, "status"), Unix(J.Long(u, "exp_date")), J.Bool(u, "is_trial"),
            J.Int(u, "active_cons"), J.Int(u, "max_connections"), Unix(J.Long(u, "created_at")));
    }

    private static DateTimeOffset? Unix(long? seconds) => seconds is > 0 ? DateTimeOffset.FromUnixTimeSeconds(seconds.Value) : null;

    /// <summary>Live channels, films and series, each grouped by its category. One kind that
    /// fails loads empty; when every kind fails, the first error is thrown.</summary>
    public async Task<PlaylistContent> LoadAllAsync(CancellationToken ct = default)
    {
        var live = KindAsync("get_live_categories", "get_live_streams", LiveChannel, ct);
        var movies = KindAsync("get_vod_categories", "get_vod_streams", Movie, ct);
        var series = KindAsync("get_series_categories", "get_series", Series, ct);
        await Task.WhenAll(live, movies, series);
        var errors = new[] { live.Result.Error, movies.Result.Error, series.Result.Error };
        if (errors.All(e => e != null)) throw errors[0]!;
        return new PlaylistContent { Live = live.Result.List, Movies = movies.Result.List, Series = series.Result.List };
    }

    private async Task<(List<Channel> List, Exception? Error)> KindAsync(string categoriesAction, string streamsAction,
        Func<JsonElement, string, Channel?> make, CancellationToken ct)
    {
        try
        {
            var categories = ApiAsync(categoriesAction, ct);
            var streams = await ApiAsync(streamsAction, ct);
            if (J.Obj(streams, "user_info") is { } u && J.Int(u, "auth") == 0) throw new InvalidOperationException(Refused);
            var names = new Dictionary<string, string>();
            try
            {
                var cats = await categories;
                if (cats.ValueKind == JsonValueKind.Array)
                    foreach (var c in cats.EnumerateArray())
                        if (J.Str(c, "category_id") is { } id) names[id] = J.Str(c, "category_name") ?? "Uncategorized";
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { /* the channels still load, uncategorised */ }

            var list = new List<Channel>();
            if (streams.ValueKind == JsonValueKind.Array)
                foreach (var s in streams.EnumerateArray())
                    if (make(s, names.GetValueOrDefault(J.Str(s, "category_id") ?? "", "Uncategorized")) is { } ch) list.Add(ch);
            return (list, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) { return ([], e); }
    }

    private Channel? LiveChannel(JsonElement s, string group) => J.Str(s, "stream_id") is not { } id ? null : new Channel
    {
        Id = "xt_live_" + id,
        Name = J.Str(s, "name") ?? "Channel",
        StreamUrl = StreamPath("live", id + ".ts"),
        LogoUrl = J.Str(s, "stream_icon"),
        Group = group,
        EpgId = J.Str(s, "epg_channel_id"),
        Kind = ContentKind.LIVE,
        StreamId = id,
        Archive = J.Bool(s, "tv_archive"),
        ArchiveDays = J.Int(s, "tv_archive_duration") ?? 0,
    };

    private Channel? Movie(JsonElement s, string group) => J.Str(s, "stream_id") is not { } id ? null : new Channel
    {
        Id = "xt_vod_" + id,
        Name = J.Str(s, "name") ?? "Movie",
        StreamUrl = StreamPath("movie", id + "." + (J.Str(s, "container_extension") ?? "mp4")),
        LogoUrl = J.Str(s, "stream_icon"),
        Group = group,
        Kind = ContentKind.MOVIE,
        StreamId = id,
    };

    private Channel? Series(JsonElement s, string group) => J.Str(s, "series_id") is not { } id ? null : new Channel
    {
        Id = "xt_series_" + id,
        Name = J.Str(s, "name") ?? "Series",
        // Played through Repository.ResolveStreamUrlAsync, which opens the first episode.
        StreamUrl = "xtream-series://" + id,
        LogoUrl = J.Str(s, "cover"),
        Group = group,
        Kind = ContentKind.SERIES,
        StreamId = id,
    };

    public async Task<VodInfo> GetVodInfoAsync(string id, CancellationToken ct = default)
    {
        var root = await ApiAsync("get_vod_info&vod_id=" + Uri.EscapeDataString(id), ct);
        var info = J.Obj(root, "info") ?? default;
        var data = J.Obj(root, "movie_data") ?? default;
        return new VodInfo(
            J.Str(info, "name") ?? J.Str(data, "name"),
            J.Str(info, "plot") ?? J.Str(info, "description"),
            J.Str(info, "genre"),
            J.Str(info, "releasedate") ?? J.Str(info, "release_date"),
            Rating(info),
            J.Int(info, "duration_secs"),
            J.Str(info, "director"),
            J.Str(info, "cast") ?? J.Str(info, "actors"),
            J.FirstStr(info, "backdrop_path"),
            J.Str(info, "movie_image") ?? J.Str(info, "cover_big"));
    }

    public async Task<SeriesInfo> GetSeriesInfoAsync(string id, CancellationToken ct = default)
    {
        var root = await ApiAsync("get_series_info&series_id=" + Uri.EscapeDataString(id), ct);
        var info = J.Obj(root, "info") ?? default;
        var seasons = new SortedDictionary<int, List<Episode>>();
        // Episodes come keyed by season number, {"1": [...], "2": [...]}, or, when the seasons are
        // numbered from 0, as a list of season lists; each episode names its own season.
        var lists = J.Obj(root, "episodes") is { } byseason
            ? byseason.EnumerateObject().Select(s => (int.TryParse(s.Name, NumberStyles.Integer, CultureInfo.InvariantCulture, out var k) ? k : 0, s.Value))
            : J.Arr(root, "episodes").Select((l, i) => (i, l));
        foreach (var (key, season) in lists)
        {
            if (season.ValueKind != JsonValueKind.Array) continue;
            foreach (var e in season.EnumerateArray())
            {
                if (J.Str(e, "id") is not { } epId) continue;
                var n = J.Int(e, "season") ?? key;
                var number = J.Int(e, "episode_num") ?? 0;
                var epInfo = J.Obj(e, "info") ?? default;
                if (!seasons.TryGetValue(n, out var list)) seasons[n] = list = [];
                list.Add(new Episode(epId, J.Str(e, "title") ?? $"Episode {number}", n, number,
                    J.Str(epInfo, "plot"), J.Int(epInfo, "duration_secs"), J.Str(e, "container_extension")));
            }
        }
        foreach (var k in seasons.Keys.ToList()) seasons[k] = [.. seasons[k].OrderBy(e => e.Number)];
        return new SeriesInfo(J.Str(info, "name") ?? "Series", J.Str(info, "plot"), J.Str(info, "genre"),
            J.Str(info, "releaseDate") ?? J.Str(info, "release_date"), Rating(info), J.Str(info, "cover"),
            J.FirstStr(info, "backdrop_path"), seasons);
    }

    private static string? Rating(JsonElement info) =>
        J.Dbl(info, "rating") is > 0 and var r ? r.ToString("0.0", CultureInfo.InvariantCulture) : null;

    public string EpisodeUrl(Episode ep) => StreamPath("series", ep.Id + "." + (J.NullIfBlank(ep.ContainerExt) ?? "mp4"));

    /// <summary>The archive of a live channel in the timeshift form:
    /// <c>/timeshift/user/pass/minutes/YYYY-MM-DD:HH-mm/id.ts</c>, the clock in local time.</summary>
    public string? CatchupUrl(string streamId, long startMs, int durationMinutes)
    {
        var when = DateTimeOffset.FromUnixTimeMilliseconds(startMs).LocalDateTime
            .ToString("yyyy-MM-dd:HH-mm", CultureInfo.InvariantCulture);
        return StreamPath("timeshift", $"{durationMinutes}/{when}/{streamId}.ts");
    }
}
