using System.Globalization;
using System.Text.Json;
using Nova.Models;

namespace Nova.Data;

/// <summary>
/// Plex Media Server. Plex catalogues FILES, not channels, so the app's model (one stream URL +
/// metadata per item) maps cleanly onto it.
///
///   • Streams play the item's first media part directly.
///   • Auth is the X-Plex-Token appended as a query parameter.
///   • The user supplies their own server URL AND token (no plex.tv account sign-in), so there's no
///     connection-discovery round-trip.
/// </summary>
public sealed class PlexClient : IMediaMetadataSource
{
    private string _token;
    private readonly string _base;

    public PlexClient(string serverUrl, string token)
    {
        _token = token;
        // Trimming whitespace and a trailing slash lets every path, which starts with "/", be
        // appended directly, so a server URL ending in "/" does not produce a double slash.
        _base = serverUrl.Trim().TrimEnd('/');
    }

    /// <summary>
    /// Uses '&amp;' when the path already has a query string, as thumb paths can, and '?'
    /// otherwise. For example "/library/sections" becomes base + "/library/sections?X-Plex-Token="
    /// followed by the escaped token.
    /// </summary>
    private string Url(string path) =>
        $"{_base}{path}{(path.Contains('?') ? '&' : '?')}X-Plex-Token={Uri.EscapeDataString(_token)}";

    /// <summary>GET a Plex path and return its MediaContainer element.</summary>
    private async Task<JsonElement> McAsync(string path, CancellationToken ct)
    {
        var doc = J.Parse(await Http.GetStringAsync(Url(path), new() { ["Accept"] = "application/json" }, ct, 90));
        // A response without MediaContainer gives a default (Undefined) element instead of
        // throwing, and callers pass that on to J.Arr.
        return J.Obj(doc, "MediaContainer") ?? default;
    }

    public async Task AuthenticateAsync(CancellationToken ct = default)
    {
        // Cancellation is rethrown unchanged so callers can tell it apart. Any other failure,
        // whether HTTP or parsing, becomes one readable error.
        try { await McAsync("/library/sections", ct); }
        catch (OperationCanceledException) { throw; }
        catch { throw new InvalidOperationException("Plex connection failed — check the server URL and token"); }
    }

    public async Task<PlaylistContent> LoadAllAsync(CancellationToken ct = default)
    {
        var sections = await McAsync("/library/sections", ct);
        var movies = new List<Channel>();
        var series = new List<Channel>();
        // Sections are fetched one after another. Types other than "movie" and "show" match no
        // case and are skipped.
        foreach (var s in J.Arr(sections, "Directory"))
        {
            var key = J.Str(s, "key");
            if (key == null) continue;
            var title = J.Str(s, "title") ?? "Library";
            switch (J.Str(s, "type"))
            {
                case "movie":
                    movies.AddRange(await SectionAsync(key, ContentKind.MOVIE, title, ct)); break;
                case "show":  // Plex's top-level type for a series is always "show"
                    series.AddRange(await SectionAsync(key, ContentKind.SERIES, title, ct)); break;
            }
        }
        return new PlaylistContent { Movies = movies, Series = series };
    }

    private async Task<List<Channel>> SectionAsync(string key, ContentKind kind, string lib, CancellationToken ct)
    {
        // Any failure except cancellation yields an empty list, so one broken library does not
        // abort the whole load.
        try
        {
            var scheme = kind == ContentKind.SERIES ? "series" : "movie";
            var meta = await McAsync("/library/sections/" + key + "/all", ct);
            var list = new List<Channel>();
            foreach (var item in J.Arr(meta, "Metadata"))
            {
                var rk = J.Str(item, "ratingKey");
                // Items with no ratingKey are dropped because they could be neither resolved nor
                // looked up later.
                if (rk != null)
                    list.Add(new Channel
                    {
                        Id = "plex_" + scheme + "_" + rk,
                        Name = J.Str(item, "title") ?? "Untitled",
                        StreamUrl = "plex://" + scheme + "/" + rk,
                        LogoUrl = Image(J.Str(item, "thumb")),
                        Group = lib,
                        Kind = kind,
                        StreamId = rk
                    });
            }
            return list;
        }
        catch (OperationCanceledException) { throw; }
        catch { return []; }
    }

    /// <summary>
    /// A blank or null thumb path gives null. Any other path becomes a full server URL with the
    /// token attached.
    /// </summary>
    private string? Image(string? thumb) => J.NullIfBlank(thumb) is { } t ? Url(t) : null;

    /// <param name="logicalUrl">plex://movie/{k}, plex://episode/{k}, or plex://series/{showKey}</param>
    public async Task<string> BuildStreamUrlAsync(string logicalUrl, CancellationToken ct = default)
    {
        var parts = logicalUrl["plex://".Length..].Split('/', 2);
        if (parts.Length < 2) throw new InvalidOperationException("Bad Plex URL: " + logicalUrl);
        // Movie and episode keys are used as they are. A series key is first replaced by its first
        // episode's key, so playing a show starts that episode.
        string key = parts[0] switch
        {
            "movie" or "episode" => parts[1],
            "series" => await FirstEpisodeKeyAsync(parts[1], ct) ?? throw new InvalidOperationException("No episodes found"),
            _ => throw new InvalidOperationException("Unknown Plex scheme: " + parts[0]),
        };
        return await PartUrlAsync(key, ct);
    }

    private async Task<string> PartUrlAsync(string rk, CancellationToken ct)
    {
        var mc = await McAsync("/library/metadata/" + rk, ct);
        var md = J.Arr(mc, "Metadata").FirstOrDefault();
        // FirstOrDefault on an empty array returns a default element, so ValueKind is checked at
        // each level (Metadata, then Media, then Part) before going deeper.
        if (md.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("Item not found");
        var media = J.Arr(md, "Media").FirstOrDefault();
        var part = media.ValueKind == JsonValueKind.Object ? J.Arr(media, "Part").FirstOrDefault() : default;
        var pk = part.ValueKind == JsonValueKind.Object ? J.Str(part, "key") : null;
        // The part key is a server path, so Url turns it into a direct, token-authorised file URL.
        return Url(pk ?? throw new InvalidOperationException("No playable media part"));
    }

    private async Task<string?> FirstEpisodeKeyAsync(string showKey, CancellationToken ct)
    {
        var leaves = await McAsync("/library/metadata/" + showKey + "/allLeaves", ct);
        // Returns the first leaf in server order that has a ratingKey, or null when there is none,
        // which the caller turns into "No episodes found".
        return J.Arr(leaves, "Metadata").Select(x => J.Str(x, "ratingKey")).FirstOrDefault(x => x != null);
    }

    public async Task<VodInfo?> GetVodInfoAsync(string id, CancellationToken ct = default)
    {
        var mc = await McAsync("/library/metadata/" + id, ct);
        var md = J.Arr(mc, "Metadata").FirstOrDefault();
        // Year, rating and duration are kept only when positive. Duration arrives in milliseconds,
        // so 5400000 becomes 5400 seconds, and a rating of 8.46 is formatted invariantly as "8.5".
        return new VodInfo(
            J.Str(md, "title") ?? "Movie", J.Str(md, "summary"), Tags(md, "Genre"),
            J.Int(md, "year") is > 0 and var y ? y.ToString() : null,
            J.Dbl(md, "rating") is > 0 and var r ? r.ToString("0.0", CultureInfo.InvariantCulture) : null,
            J.Long(md, "duration") is > 0 and var d ? (int?)(d / 1000) : null,
            Tags(md, "Director"), Tags(md, "Role"),
            Image(J.Str(md, "art")), Image(J.Str(md, "thumb")));
    }

    /// <summary>Plex lists episodes across however many seasons the show has — group them into the
    /// SeriesInfo's season→episodes shape from each episode's parentIndex/index.</summary>
    public async Task<SeriesInfo?> GetSeriesInfoAsync(string seriesId, CancellationToken ct = default)
    {
        var show = J.Arr(await McAsync("/library/metadata/" + seriesId, ct), "Metadata").FirstOrDefault();
        var leaves = await McAsync("/library/metadata/" + seriesId + "/allLeaves", ct);
        // The SortedDictionary keeps seasons in ascending order no matter what order the leaves
        // arrive in.
        var grouped = new SortedDictionary<int, List<Episode>>();
        int idx = 0;
        foreach (var e in J.Arr(leaves, "Metadata"))
        {
            // idx counts every leaf, including skipped ones, and acts as the fallback episode
            // number. The third leaf with no "index" becomes episode 3, and a missing parentIndex
            // puts it in season 1.
            idx++;
            if (J.Str(e, "ratingKey") is not { } rk) continue;
            var season = J.Int(e, "parentIndex") ?? 1;
            var number = J.Int(e, "index") ?? idx;
            if (!grouped.TryGetValue(season, out var list)) grouped[season] = list = [];
            list.Add(new Episode(rk, J.Str(e, "title") ?? $"Episode {number}", season, number,
                J.Str(e, "summary"), J.Long(e, "duration") is > 0 and var d ? (int?)(d / 1000) : null, ""));
        }
        // Keys are copied to a list because assigning to the dictionary while enumerating its live
        // Keys would throw. Each season is then ordered by episode number.
        foreach (var k in grouped.Keys.ToList()) grouped[k] = [.. grouped[k].OrderBy(e => e.Number)];
        return new SeriesInfo(
            J.Str(show, "title") ?? "Series", J.Str(show, "summary"), Tags(show, "Genre"),
            J.Int(show, "year") is > 0 and var y ? y.ToString() : null,
            J.Dbl(show, "rating") is > 0 and var r ? r.ToString("0.0", CultureInfo.InvariantCulture) : null,
            Image(J.Str(show, "thumb")), Image(J.Str(show, "art")), grouped);
    }

    /// <summary>
    /// Produces the logical form that BuildStreamUrlAsync resolves through its "episode" branch.
    /// </summary>
    public string EpisodeUrl(Episode ep) => "plex://episode/" + ep.Id;

    /// <summary>
    /// Joins the "tag" value of up to 12 entries with ", ". No tags gives an empty string, which
    /// becomes null.
    /// </summary>
    private static string? Tags(JsonElement o, string key) => J.NullIfBlank(
        string.Join(", ", J.Arr(o, key).Select(x => J.Str(x, "tag")).Where(x => x != null).Take(12)));
}
