/*
 * Turns a Jellyfin server into the app's catalogue of live channels, movies and series, and turns
 * catalogue entries back into playable stream URLs. The server base URL is resolved once, then a
 * username/password login stores a token and user id that every later request and image or stream
 * URL reuses. LoadAllAsync logs in, runs three queries at once and merges their results.
 * Movie-typed items whose name or file name contains an episode marker are grouped into synthetic
 * shows whose ids carry the "v:" prefix, and those shows are later resolved from an in-memory
 * cache rather than the server.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Nova.Models;

namespace Nova.Data;

public sealed class JellyfinClient : IMediaMetadataSource
{
    public JellyfinClient(string? localUrl, string? remoteUrl, string user, string pass, string deviceId)
    {
        _user = user;
        _pass = pass;
        _deviceId = deviceId;
        // Whitespace and trailing slashes are stripped so that paths like "/System/Info/Public"
        // can be appended directly without producing a double slash.
        _local = localUrl is null ? null : J.NullIfBlank(localUrl.Trim().TrimEnd('/'));
        _remote = remoteUrl is null ? null : J.NullIfBlank(remoteUrl.Trim().TrimEnd('/'));
    }

    private readonly string? _local, _remote;
    private readonly string _user, _pass, _deviceId;
    /// <summary>
    /// These are filled in lazily, _base by BaseAsync and the other two by AuthenticateAsync.
    /// PosterUrl, VideoStream and Backdrop read them directly, so they only build valid URLs after
    /// one of those has run.
    /// </summary>
    private string? _base, _token, _userId;

    // -- auth / http --------------------------------------------------------
    private async Task<string> BaseAsync()
    {
        // The choice is made once per instance and is never probed again, even if the network
        // later changes.
        if (_base != null) return _base;

        string b;
        // The local address wins only if its public info endpoint answers within the 6000 limit
        // passed here. Otherwise the remote address is used, and the local one is kept as a last
        // resort when no remote address exists.
        if (_local is not null && await Http.ServerReachableAsync(_local + "/System/Info/Public", 6000)) b = _local;
        else if (_remote is not null) b = _remote;
        else if (_local is not null) b = _local;
        else throw new InvalidOperationException("No Jellyfin server URL configured");
        return _base = b;
    }

    private string AuthHeader()
    {
        var device = Environment.MachineName;
        // Before login there is no token, so the header only identifies the client. After login
        // the same header also carries the token.
        var token = _token != null ? $", Token=\"{_token}\"" : "";
        return $"MediaBrowser Client=\"Nova IPTV\", Device=\"{device}\", DeviceId=\"{_deviceId}\", Version=\"1.6.0\"{token}";
    }

    /// <summary>Authentication header plus the token header Jellyfin also accepts.</summary>
    private Dictionary<string, string> Authed() => new()
    {
        ["Authorization"] = AuthHeader(),
        ["X-Emby-Token"] = _token ?? "",
        ["Accept"] = "application/json",
    };

    public async Task AuthenticateAsync(CancellationToken ct = default)
    {
        var baseUrl = await BaseAsync();
        var body = new JsonObject { ["Username"] = _user, ["Pw"] = _pass }.ToJsonString();
        var text = await Http.PostJsonAsync(baseUrl + "/Users/AuthenticateByName", body, new Dictionary<string, string>
        {
            ["Authorization"] = AuthHeader(), ["Accept"] = "application/json",
        }, ct);
        var r = J.Parse(text);
        // A missing AccessToken is taken to mean the credentials were rejected, and this throws
        // before _userId is touched.
        _token = J.Str(r, "AccessToken") ?? throw new InvalidOperationException("Jellyfin authentication failed — check username / password");
        var user = J.Obj(r, "User").GetValueOrDefault();
        _userId = J.Str(user, "Id") ?? throw new InvalidOperationException("Jellyfin returned no user id");
    }

    private async Task EnsureAuthAsync(CancellationToken ct)
    {
        // A login happens only when either value is still unset. A token that has expired on the
        // server is not detected here.
        if (_token == null || _userId == null) await AuthenticateAsync(ct);
    }

    private async Task<JsonElement> GetJsonAsync(string path, CancellationToken ct)
    {
        var baseUrl = await BaseAsync();
        // Every JSON call goes through here with the authenticated headers and a timeout argument
        // of 90.
        var text = await Http.GetStringAsync(baseUrl + path, Authed(), ct, 90);
        return J.Parse(text);
    }

    // -- catalogue -----------------------------------------------------------
    /// <summary>Three concurrent queries → one PlaylistContent.</summary>
    public async Task<PlaylistContent> LoadAllAsync(CancellationToken ct = default)
    {
        // This always logs in again, even if a token already exists, so each full reload starts
        // from fresh credentials. It also sets _base and _userId, which the three queries below
        // embed in their paths and image URLs.
        await AuthenticateAsync(ct);

        var liveT = LiveAsync(ct);
        var moviesT = MoviesAndLooseShowsAsync(ct);
        var seriesT = ItemsAsync("Series", ContentKind.SERIES, ct);
        // Each query catches its own failures and returns empty lists, so one failing category
        // does not stop the others from loading. Only cancellation propagates.
        await Task.WhenAll(liveT, moviesT, seriesT);

        // Folder-discovered shows merge into series alphabetically, case-insensitively.
        var series = seriesT.Result.Concat(moviesT.Result.loose)
            .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

        return new PlaylistContent { Live = liveT.Result, Movies = moviesT.Result.movies, Series = series };
    }

    /// <summary>
    /// This matches names like "Show.S01E02.Title". The show name is captured lazily, and extra
    /// episode markers as in "S01E01E02" are consumed but only the first number is kept. For
    /// example, "My.Show.S01E02.The.Pilot.1080p.WEB-DL" gives show "My.Show", season 01, episode 02
    /// and rest ".The.Pilot.1080p.WEB-DL".
    /// </summary>
    private static readonly Regex SxxEyy = new(
        @"^(?<show>.*?)[\s._\-\[\(]*\b[Ss](?<s>\d{1,2})[\s._\-]*[Ee](?<e>\d{1,3})(?:[\s._\-]*[Ee]\d{1,3})*(?<rest>.*)$",
        RegexOptions.Compiled);
    /// <summary>
    /// This is the fallback for "1x05" style markers, where the episode part needs two or three
    /// digits.
    /// </summary>
    private static readonly Regex NxNN = new(
        @"^(?<show>.*?)[\s._\-]*\b(?<s>\d{1,2})x(?<e>\d{2,3})\b(?<rest>.*)$", RegexOptions.Compiled);
    /// <summary>
    /// Everything from the first release tag to the end of the string is removed. In
    /// ".The.Pilot.1080p.WEB-DL" that is everything from "1080p" onward.
    /// </summary>
    private static readonly Regex ReleaseJunk = new(
        @"(?i)\b(?:480p|576p|720p|1080p|2160p|4k|web[\s.\-]?dl|webrip|web|hdtv|bluray|brrip|bdrip|dvdrip|x26[45]|h\.?26[45]|hevc|aac\d?|ac3|ddp?5|amzn|nf|dsnp|proper|repack)\b.*$",
        RegexOptions.Compiled);
    /// <summary>
    /// This matches folder names such as "Season 2", "S02", "Series 3", "Specials" and "Extras",
    /// ignoring case.
    /// </summary>
    private static readonly Regex SeasonFolder = new(@"(?i)^(?:season|series|s)\s*\d+$|^specials?$|^extras?$", RegexOptions.Compiled);

    /// <summary>
    /// Dots and underscores become spaces, runs of whitespace collapse, and edge spaces, hyphens,
    /// dashes and brackets are trimmed. For example, ".The.Pilot." becomes "The Pilot".
    /// </summary>
    private static string Tidy(string s) =>
        Regex.Replace(s.Replace('.', ' ').Replace('_', ' '), @"\s+", " ").Trim(' ', '-', '–', '[', '(', ')', ']');

    /// <summary>
    /// The grouping key keeps only lowercased letters and digits, so "My.Show", "my show" and "My
    /// Show!" all map to "myshow".
    /// </summary>
    private static string ShowKey(string show) =>
        new string(show.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>Movie or episode out of a Jellyfin item's display name and file path — Jellyfin itself doesn't
    /// reliably type these, so the filename's SxxEyy (e.g. from subbed anime) is the only reliable signal.</summary>
    internal static (string show, int season, int number, string title)? ParseEpisode(string name, string? path)
    {
        var file = path is null ? null : Path.GetFileNameWithoutExtension(path);
        // The display name is tried first. The file name is tried only when the name has no
        // episode marker.
        foreach (var candidate in new[] { name, file })
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            var m = SxxEyy.Match(candidate);
            if (!m.Success) m = NxNN.Match(candidate);
            if (!m.Success) continue;

            var show = Tidy(m.Groups["show"].Value);
            if (show.Length == 0 && path is not null)
            {
                // No readable "Show" prefix in the filename — climb up from the file, skipping "Season N"-style
                // subfolders, until there's a real folder left to name the show after. NOT just the immediate
                // parent: that is often a season folder.
                for (var dir = Path.GetDirectoryName(path); !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
                {
                    var folder = Path.GetFileName(dir);
                    // Path.GetFileName returns empty for a root directory. That case and
                    // season-style folders are skipped, and the climb moves further up.
                    if (folder.Length == 0 || SeasonFolder.IsMatch(folder)) continue;
                    show = Tidy(folder);
                    break;
                }
            }
            // This is reached when the prefix is empty and either no path was given or every
            // ancestor folder was a season folder or a root.
            if (show.Length == 0) show = "Unknown show";

            var number = int.Parse(m.Groups["e"].Value);
            var rest = Tidy(ReleaseJunk.Replace(m.Groups["rest"].Value, ""));
            // When nothing is left after the marker, the title is derived from the number. For
            // example, "Show 1x05" yields the title "Episode 5".
            var episodeTitle = rest.Length > 0 ? rest : $"Episode {number}";
            return (show, int.Parse(m.Groups["s"].Value), number, episodeTitle);
        }
        return null;
    }

    private sealed record LooseEpisode(string Id, string Show, int Season, int Number, string Title,
        string? Plot, int? Secs, string Image);

    /// <summary>
    /// This cache is written by MoviesAndLooseShowsAsync and read by LooseSeriesInfoAsync. Keys are
    /// ShowKey values without the prefix.
    /// </summary>
    private Dictionary<string, List<LooseEpisode>>? _looseShows;
    /// <summary>
    /// Synthetic show ids get this prefix so GetSeriesInfoAsync can tell them apart from real
    /// Jellyfin series ids.
    /// </summary>
    private const string LooseShowPrefix = "v:";

    /// <summary>Every Movie-typed item; the ones whose name/path looks like a TV episode are grouped by show
    /// instead — a lot of real IPTV setups put episodes in a "Movies" folder, so Jellyfin's own
    /// content-type detection misses them.</summary>
    private async Task<(List<Channel> movies, List<Channel> loose)> MoviesAndLooseShowsAsync(CancellationToken ct)
    {
        try
        {
            // The Path field is requested because ParseEpisode falls back to the file name and to
            // its folders.
            var itemsT = GetJsonAsync($"/Users/{_userId}/Items?Recursive=true&IncludeItemTypes=Movie"
                + "&Fields=Genres,Overview,Path&SortBy=SortName&SortOrder=Ascending", ct);

            // Folder artwork for the loose shows, fetched alongside the items query.
            var foldersT = ShowFolderImagesAsync(ct);

            var items = await itemsT;
            var movies = new List<Channel>();
            var loose = new Dictionary<string, List<LooseEpisode>>();
            foreach (var o in J.Arr(items, "Items"))
            {
                var id = J.Str(o, "Id");
                if (id == null) continue;
                var name = J.Str(o, "Name") ?? "Untitled";
                // An item with an episode marker never reaches the movie list. It goes into its
                // show's bucket instead, and the first bucket created fixes the show's display
                // name.
                if (ParseEpisode(name, J.Str(o, "Path")) is var (show, season, number, title))
                {
                    var key = ShowKey(show);
                    if (!loose.TryGetValue(key, out var list)) loose[key] = list = new();
                    list.Add(new LooseEpisode(id, show, season, number, title,
                        J.Str(o, "Overview"), Ticks(J.Long(o, "RunTimeTicks")), PrimaryImage(o, id)));
                    continue;
                }
                movies.Add(new Channel
                {
                    Id = "jf_item_" + id, Name = name, StreamUrl = "jellyfin://item/" + id,
                    LogoUrl = PrimaryImage(o, id), Group = J.FirstStr(o, "Genres") ?? "Movies",
                    Kind = ContentKind.MOVIE, StreamId = id,
                });
            }
            // The cache is replaced only after the whole item list has been processed. If the
            // query throws, the previous value stays.
            _looseShows = loose;

            var folders = await foldersT;
            var looseSeries = loose.Select(kv => new Channel
            {
                Id = "jf_series_" + LooseShowPrefix + kv.Key, Name = kv.Value[0].Show,
                StreamUrl = "jellyfin://series/" + LooseShowPrefix + kv.Key,
                LogoUrl = folders.GetValueOrDefault(kv.Key) ?? kv.Value.OrderBy(e => e.Season).ThenBy(e => e.Number).First().Image,
                Group = "Series", Kind = ContentKind.SERIES, StreamId = LooseShowPrefix + kv.Key,
            }).ToList();
            return (movies, looseSeries);
        }
        catch (OperationCanceledException) { throw; }
        catch { return (new List<Channel>(), new List<Channel>()); }
    }

    private async Task<Dictionary<string, string>> ShowFolderImagesAsync(CancellationToken ct)
    {
        var map = new Dictionary<string, string>();
        try
        {
            // Libraries are visited one after another, and each gets its own folder query.
            var items = await GetJsonAsync($"/Users/{_userId}/Views", ct);
            foreach (var o in J.Arr(items, "Items"))
            {
                var colType = J.Str(o, "CollectionType");
                // Libraries without a CollectionType are kept, and so are movies and home-video
                // libraries. All other types are skipped.
                if (colType != null && colType != "movies" && colType != "homevideos") continue;
                var libId = J.Str(o, "Id");
                if (libId == null) continue;
                var children = await GetJsonAsync($"/Users/{_userId}/Items?ParentId={libId}&IncludeItemTypes=Folder", ct);
                foreach (var f in J.Arr(children, "Items"))
                {
                    var fid = J.Str(f, "Id");
                    if (fid == null) continue;
                    var fname = J.Str(f, "Name");
                    if (fname == null) continue;
                    // Only folders with a Primary image tag are mapped. If two folders normalise
                    // to the same key, TryAdd keeps the first one.
                    if (J.Str(J.Obj(f, "ImageTags").GetValueOrDefault(), "Primary") != null)
                        map.TryAdd(ShowKey(Tidy(fname)), PrimaryImage(f, fid));
                }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { /* catalog still loads without it */ }
        return map;
    }

    private async Task<SeriesInfo> LooseSeriesInfoAsync(string key, CancellationToken ct)
    {
        // When a loose show is opened before any catalogue load, this fills the cache. That can
        // happen when BuildStreamUrlAsync resolves a series first.
        if (_looseShows == null) await MoviesAndLooseShowsAsync(ct);
        if (_looseShows?.GetValueOrDefault(key) is not { Count: > 0 } eps) throw new InvalidOperationException("No episodes found");
        var seasons = new SortedDictionary<int, List<Episode>>();
        // Episodes are grouped per season and ordered by number. The SortedDictionary keeps
        // seasons in ascending order. The empty last argument matches what GetSeriesInfoAsync
        // passes for real series.
        foreach (var g in eps.GroupBy(e => e.Season))
            seasons[g.Key] = g.OrderBy(e => e.Number).Select(e => new Episode(e.Id, e.Title, e.Season, e.Number, e.Plot, e.Secs, "")).ToList();
        var first = eps.OrderBy(e => e.Season).ThenBy(e => e.Number).First();
        return new SeriesInfo(first.Show, null, null, null, null, first.Image, null, seasons);
    }

    private async Task<List<Channel>> ItemsAsync(string itemType, ContentKind kind, CancellationToken ct)
    {
        try
        {
            var items = await GetJsonAsync($"/Users/{_userId}/Items?Recursive=true&IncludeItemTypes={itemType}"
                + "&Fields=Genres,Overview,ProductionYear&SortBy=SortName&SortOrder=Ascending", ct);
            // The prefix feeds both the Channel id and the logical URL. BuildStreamUrlAsync later
            // splits that URL on this word to pick a stream type.
            var prefix = kind == ContentKind.SERIES ? "series" : "item";
            var fallbackGroup = kind == ContentKind.SERIES ? "Series" : "Movies";
            var rows = new List<Channel>();
            foreach (var o in J.Arr(items, "Items"))
            {
                var id = J.Str(o, "Id");
                if (id == null) continue;
                rows.Add(new Channel
                {
                    Id = $"jf_{prefix}_{id}", Name = J.Str(o, "Name") ?? "Untitled",
                    StreamUrl = $"jellyfin://{prefix}/{id}", LogoUrl = PrimaryImage(o, id),
                    Group = J.FirstStr(o, "Genres") ?? fallbackGroup, Kind = kind, StreamId = id,
                });
            }
            return rows;
        }
        catch (OperationCanceledException) { throw; }
        catch { return new List<Channel>(); }
    }

    private async Task<List<Channel>> LiveAsync(CancellationToken ct)
    {
        try
        {
            var chs = await GetJsonAsync($"/LiveTv/Channels?userId={_userId}&Fields=Genres", ct);
            var rows = new List<Channel>();
            foreach (var o in J.Arr(chs, "Items"))
            {
                var id = J.Str(o, "Id");
                if (id == null) continue;
                rows.Add(new Channel
                {
                    Id = "jf_live_" + id, Name = J.Str(o, "Name") ?? "Channel",
                    StreamUrl = "jellyfin://live/" + id, LogoUrl = PrimaryImage(o, id),
                    Group = "Live TV", Kind = ContentKind.LIVE, StreamId = id,
                });
            }
            return rows;
        }
        catch (OperationCanceledException) { throw; }
        catch { return new List<Channel>(); }
    }

    private string PrimaryImage(JsonElement item, string id)
    {
        var tag = J.Str(J.Obj(item, "ImageTags").GetValueOrDefault(), "Primary");
        // The tag is added only when the item reports a Primary image. Otherwise the URL is built
        // without it.
        return PosterUrl(id) + (tag != null ? $"&tag={tag}" : "");
    }

    private string PosterUrl(string id) =>
        $"{_base}/Items/{id}/Images/Primary?api_key={_token}&fillWidth=400&fillHeight=600&quality=90";

    // -- streaming / episodes -------------------------------------------------
    public async Task<string> BuildStreamUrlAsync(string logicalUrl, CancellationToken ct = default)
    {
        await EnsureAuthAsync(ct);
        var parts = logicalUrl["jellyfin://".Length..].Split('/', 2);
        if (parts.Length < 2) throw new InvalidOperationException("Bad Jellyfin URL: " + logicalUrl);
        var kind = parts[0];
        var id = parts[1];
        return kind switch
        {
            "live" => $"{_base}/Videos/{id}/master.m3u8?api_key={_token}&MediaSourceId={id}&DeviceId={_deviceId}",
            "item" => VideoStream(id),
            "series" => VideoStream((await FirstEpisodeAsync(id, ct))?.Id
                ?? throw new InvalidOperationException("No episodes found")),
            _ => throw new InvalidOperationException("Unknown Jellyfin scheme: " + kind),
        };
    }

    private string VideoStream(string itemId) =>
        $"{_base}/Videos/{itemId}/stream?static=true&mediaSourceId={itemId}&api_key={_token}&DeviceId={_deviceId}";

    public async Task<VodInfo> GetVodInfoAsync(string id, CancellationToken ct = default)
    {
        await EnsureAuthAsync(ct);
        var o = await GetJsonAsync($"/Users/{_userId}/Items/{id}?Fields=Overview,Genres,People,ProductionYear", ct);
        var (director, cast) = People(o);
        // Years that are missing or not positive become null rather than "0".
        var year = J.Int(o, "ProductionYear") is { } py && py > 0 ? py.ToString() : null;
        return new VodInfo(
            Name: J.Str(o, "Name") ?? "Movie",
            Plot: J.Str(o, "Overview"),
            Genre: JoinArr(o, "Genres"),
            ReleaseDate: year,
            Rating: Rating(o),
            DurationSecs: Ticks(J.Long(o, "RunTimeTicks")),
            Director: J.NullIfBlank(director),
            Cast: J.NullIfBlank(cast),
            Backdrop: Backdrop(o, id),
            Cover: PosterUrl(id));
    }

    public async Task<SeriesInfo> GetSeriesInfoAsync(string seriesId, CancellationToken ct = default)
    {
        await EnsureAuthAsync(ct);
        if (seriesId.StartsWith(LooseShowPrefix, StringComparison.Ordinal))
            return await LooseSeriesInfoAsync(seriesId[LooseShowPrefix.Length..], ct);
        // If the series metadata request fails, that failure is swallowed and the element stays
        // default, so the episode list can still load without a name, plot or rating.
        JsonElement series = default; try { series = await GetJsonAsync($"/Users/{_userId}/Items/{seriesId}?Fields=Overview,Genres,ProductionYear", ct); } catch { }
        var eps = await GetJsonAsync($"/Shows/{seriesId}/Episodes?userId={_userId}&Fields=Overview,RunTimeTicks", ct);
        var seasons = new SortedDictionary<int, List<Episode>>();
        var i = 0;
        foreach (var e in J.Arr(eps, "Items"))
        {
            // The counter increases before the id check, so the fallback number is the item's
            // 1-based position in the response, counting skipped items too.
            i++;
            var epid = J.Str(e, "Id");
            if (epid == null) continue;
            // Episodes without a season index go into season 1.
            var season = J.Int(e, "ParentIndexNumber") ?? 1;
            var number = J.Int(e, "IndexNumber") ?? i;
            if (!seasons.TryGetValue(season, out var list)) seasons[season] = list = new();
            list.Add(new Episode(epid, J.Str(e, "Name") ?? $"Episode {number}", season, number,
                J.Str(e, "Overview"), Ticks(J.Long(e, "RunTimeTicks")), ""));
        }
        // The server order is not trusted, so each season is re-sorted by episode number.
        foreach (var key in seasons.Keys.ToList())
            seasons[key] = seasons[key].OrderBy(x => x.Number).ToList();
        return new SeriesInfo(
            Name: J.Str(series, "Name") ?? "Series",
            Plot: J.Str(series, "Overview"),
            Genre: JoinArr(series, "Genres"),
            ReleaseDate: J.Int(series, "ProductionYear") is { } py && py > 0 ? py.ToString() : null,
            Rating: Rating(series),
            Cover: PosterUrl(seriesId), Backdrop: Backdrop(series, seriesId), Seasons: seasons);
    }

    /// <summary>
    /// An episode plays through the same "item" path as a movie, so BuildStreamUrlAsync streams it
    /// with VideoStream.
    /// </summary>
    public string EpisodeUrl(Episode ep) => "jellyfin://item/" + ep.Id;

    private async Task<Episode?> FirstEpisodeAsync(string seriesId, CancellationToken ct)
        => (await GetSeriesInfoAsync(seriesId, ct)).Seasons.Values.FirstOrDefault(l => l.Count > 0)?.FirstOrDefault();

    // -- small helpers ----------------------------------------------------------
    private static int? Ticks(long? t) => t is > 0 ? (int)(t.Value / 10_000_000) : null;

    private static string? Rating(JsonElement o)
    {
        var r = J.Dbl(o, "CommunityRating");
        // Ratings are rounded to one decimal in invariant culture, so 7.456 becomes "7.5" whatever
        // the locale. Non-positive values become null.
        return r is > 0 ? r.Value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : null;
    }

    private static string? JoinArr(JsonElement o, string key) =>
        J.NullIfBlank(string.Join(", ", J.Arr(o, key).Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString())));

    private string? Backdrop(JsonElement o, string id)
    {
        var tags = J.Arr(o, "BackdropImageTags");
        // Only the presence of backdrop tags matters here. The URL always points at backdrop index
        // 0 and carries no tag.
        return tags.Any() ? $"{_base}/Items/{id}/Images/Backdrop/0?api_key={_token}&fillWidth=1280&quality=90" : null;
    }

    private static (string director, string cast) People(JsonElement o)
    {
        var dirs = new List<string>();
        var cast = new List<string>();
        foreach (var p in J.Arr(o, "People"))
        {
            var n = J.Str(p, "Name");
            if (n == null) continue;
            var type = J.Str(p, "Type");
            // All directors are listed, actors are capped at the first 12, and every other role
            // type is ignored.
            if (type == "Director") dirs.Add(n);
            else if (type == "Actor" && cast.Count < 12) cast.Add(n);
        }
        return (string.Join(", ", dirs), string.Join(", ", cast));
    }
}
