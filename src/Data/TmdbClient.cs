/*
 * Turns a raw stream name into TMDB metadata. ParseTitle cleans the name into a title and an
 * optional year, and FetchAsync searches TMDB with them. If that search finds nothing, FetchAsync
 * searches again without the year. It then takes the first hit's id and fetches its details, with
 * credits, videos and recommendations added in the same request. Those details become a TmdbInfo,
 * whose poster and backdrop paths are built into image URLs by PosterUrl and BackdropUrl.
 */
using System.Text.RegularExpressions;
using Nova.Models;
using static Nova.Data.J;

namespace Nova.Data;

/// <summary>
/// Movie and series details from TMDB, fetched with the user's own API key.
/// </summary>
public static partial class TmdbClient
{
    internal static string Api = "https://api.themoviedb.org/3";
    private const string Img = "https://image.tmdb.org/t/p";

    /// <summary>
    /// The path is appended after a size segment, w500 here and w1280 for backdrops; a null or
    /// blank path gives null.
    /// </summary>
    public static string? PosterUrl(string? path) => NullIfBlank(path) is { } p ? Img + "/w500" + p : null;
    public static string? BackdropUrl(string? path) => NullIfBlank(path) is { } p ? Img + "/w1280" + p : null;

    [GeneratedRegex(@"\b(19|20)\d{2}\b")]
    private static partial Regex YearRx();
    [GeneratedRegex(@"(?i)\b(2160p|1080p|720p|480p|4k|uhd|fhd|hd|hevc|x26[45]|h26[45]|web[- ]?dl|webrip|bluray|bdrip|hdrip|dvdrip|multi|dual|sub(bed)?|dub(bed)?|imax|remux|10bit|aac|ac3|ddp?5\.1)\b.*$")]
    private static partial Regex TagsRx();
    [GeneratedRegex(@"^[A-Z]{2,3}\s*[-|:]\s*")]
    private static partial Regex LangPrefixRx();

    /// <summary>
    /// Strips an 'AE - ' style language prefix (as Xtream panels add), pulls a year out of the name and drops release tags.
    /// </summary>
    public static (string Title, string? Year) ParseTitle(string raw)
    {
        string s = raw.Trim();
        s = LangPrefixRx().Replace(s, "");
        string? year = YearRx().Matches(s).LastOrDefault()?.Value;   // the last year-like run, so "2001: A Space..." survives
        if (year != null)
            s = s[..s.LastIndexOf(year, StringComparison.Ordinal)];
        // Removes everything from the first release tag to the end, which handles names that have
        // no year.
        s = TagsRx().Replace(s, "");
        s = s.Replace('.', ' ').Replace('_', ' ').Trim().Trim('-', ':', '|', '(', ')', '[', ']', ' ');
        // If cleaning leaves nothing, for example when the name was only tags, the trimmed raw
        // name is used so there is still something to search for.
        return (string.IsNullOrWhiteSpace(s) ? raw.Trim() : s, year);
    }

    public static async Task<TmdbInfo?> FetchAsync(string apiKey, string rawName, bool isSeries, CancellationToken ct = default)
    {
        (string title, string? year) = ParseTitle(rawName);
        if (string.IsNullOrWhiteSpace(title))
            return null;

        string kind = isSeries ? "tv" : "movie";
        string q = Uri.EscapeDataString(title), key = Uri.EscapeDataString(apiKey);
        // Series searches filter by first_air_date_year and movie searches by year.
        string yearArg = year == null ? "" : isSeries ? "&first_air_date_year=" + year : "&year=" + year;

        var results = Arr(Parse(await Http.GetStringAsync($"{Api}/search/{kind}?api_key={key}&query={q}{yearArg}", null, ct, 45)), "results").ToList();
        if (results.Count == 0 && year != null)   // a wrong year on the filename shouldn't lose the match
            results = Arr(Parse(await Http.GetStringAsync($"{Api}/search/{kind}?api_key={key}&query={q}", null, ct, 45)), "results").ToList();
        // Only the top-ranked result is used; a result without an id gives null.
        if (results.Count == 0 || Int(results[0], "id") is not { } id)
            return null;

        var d = Parse(await Http.GetStringAsync($"{Api}/{kind}/{id}?api_key={key}&append_to_response=credits,videos,recommendations", null, ct, 45));

        var genres = Arr(d, "genres").Select(g => Str(g, "name")).OfType<string>().ToList();
        var cast = Arr(Obj(d, "credits") ?? default, "cast").Take(8).Select(c => Str(c, "name")).OfType<string>().ToList();
        string? trailer = Str(Arr(Obj(d, "videos") ?? default, "results")
            .FirstOrDefault(v => Str(v, "site") == "YouTube" && Str(v, "type") == "Trailer"), "key");
        var related = Arr(Obj(d, "recommendations") ?? default, "results").Take(12)
            .Select(r => (Str(r, "title") ?? Str(r, "name")) is { } t ? new TmdbRec(t, PosterUrl(Str(r, "poster_path"))) : null)
            .OfType<TmdbRec>()
            .ToList();

        // Movies report runtime directly, while series list episode_run_time, of which the first
        // positive number is taken. Non-numeric entries count as 0 and are skipped, and if nothing
        // is positive the runtime is null.
        int? runtime = Int(d, "runtime") is > 0 and var rt ? rt
            : Arr(d, "episode_run_time").Select(x => x.ValueKind == System.Text.Json.JsonValueKind.Number ? x.GetInt32() : 0).FirstOrDefault(x => x > 0) is > 0 and var r2 ? r2 : null;

        // Only the first four characters of this date are kept as the year, and a string shorter
        // than four characters gives null.
        string? released = Str(d, "release_date") ?? Str(d, "first_air_date");
        return new TmdbInfo(
            Str(d, "title") ?? Str(d, "name") ?? title,
            Str(d, "overview"),
            PosterUrl(Str(d, "poster_path")),
            BackdropUrl(Str(d, "backdrop_path")),
            Dbl(d, "vote_average") is > 0 and var r ? r : null,
            released is { Length: >= 4 } ? released[..4] : null,
            runtime,
            genres, cast, trailer == null ? null : "https://www.youtube.com/watch?v=" + trailer,
            related);
    }
}
