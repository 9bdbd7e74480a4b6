/*
 * Integration tests that add each source kind (M3U by URL or file, Xtream Codes, Stalker portal,
 * Jellyfin and Plex) through Repository as the program does. Each test calls VerifyAsync, then
 * LoadAsync with a forced refresh, then ResolveStreamUrlAsync or the Metadata and Xtream helpers.
 * A TestServer imitates each provider's API, so the assertions check how provider JSON or M3U text
 * becomes PlaylistContent and playable URLs. The assembly attribute turns off parallel test runs
 * for the whole test assembly. Playlist hands each test a new id from a shared static counter.
 */
using System.Net;
using Nova.Data;
using Nova.Models;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Nova.Tests;

/// <summary>Adding each kind of playlist, through Repository as the program does.</summary>
public class SourceTests
{
    /// <summary>
    /// Shared across all tests and incremented atomically, so no two playlists built here share an
    /// Id; the first one gets 1001.
    /// </summary>
    private static long _ids = 1000;
    private static PlaylistEntity Playlist(SourceType type, string url, string? user = null, string? pass = null) => new()
    {
        Id = Interlocked.Increment(ref _ids), Name = "Test", SourceType = type.ToString(), Url = url,
        Username = user, Password = pass,
    };

    /// <summary>
    /// The guide URL sits in a url-tvg header attribute here, while RuleTests uses x-tvg-url; both
    /// end up as DetectedEpgUrl.
    /// </summary>
    private const string M3U = """
        #EXTM3U url-tvg="http://guide.example/epg.xml"
        #EXTINF:-1 tvg-id="news.one" tvg-logo="http://logo/1.png" group-title="News",News One
        http://streams/live/1.ts
        #EXTINF:-1 group-title="Movies",Film A
        http://streams/movie/a.mp4
        #EXTINF:-1 group-title="Series",Show S01E01
        http://streams/series/s1.mp4
        """;

    /// <summary>
    /// Shared check for both M3U sources: the header guide URL is picked up, and one live, one
    /// movie and one series entry each land in their own list.
    /// </summary>
    private static void AssertM3U(PlaylistContent c)
    {
        Assert.Equal("http://guide.example/epg.xml", c.DetectedEpgUrl);
        var live = Assert.Single(c.Live);
        // Name, group, guide id and channel number 1 all come from the first #EXTINF line.
        Assert.Equal(("News One", "News", "news.one", 1), (live.Name, live.Group, live.EpgId, live.Number));
        Assert.Equal("http://streams/movie/a.mp4", Assert.Single(c.Movies).StreamUrl);
        Assert.Equal("Show S01E01", Assert.Single(c.Series).Name);
    }

    [Fact]
    public async Task M3UPlaylistFromUrl()
    {
        // Routes serves the M3U text at /list.m3u.
        using var server = TestServer.Routes(new() { ["/list.m3u"] = M3U });
        var repo = new Repository(new Settings());
        var p = Playlist(SourceType.M3U_URL, server.Url + "/list.m3u");
        await repo.VerifyAsync(p);
        AssertM3U(await repo.LoadAsync(p, forceRefresh: true));
        // A forced load leaves the content in Repository's cache.
        Assert.NotNull(repo.Cached(p));
    }

    [Fact]
    public async Task M3UPlaylistFromFile()
    {
        // A unique temp path, so runs never collide over the file.
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".m3u");
        await File.WriteAllTextAsync(file, M3U);
        var repo = new Repository(new Settings());
        var p = Playlist(SourceType.M3U_FILE, file);
        await repo.VerifyAsync(p);
        AssertM3U(await repo.LoadAsync(p, forceRefresh: true));

        File.Delete(file);
        // Once the file is gone, verifying the same playlist surfaces FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => repo.VerifyAsync(p));
    }

    [Fact]
    public async Task M3UErrorsAreReadable()
    {
        var repo = new Repository(new Settings());
        var bad = Playlist(SourceType.M3U_URL, "not a url");
        // Text that is not a URL fails verification with a message meant for the user.
        Assert.Equal("Enter a valid playlist URL", (await Assert.ThrowsAsync<InvalidOperationException>(() => repo.VerifyAsync(bad))).Message);

        using var server = TestServer.Routes(new() { ["/list.m3u"] = M3U });
        var missing = Playlist(SourceType.M3U_URL, server.Url + "/gone.m3u");
        // A 404 from the server surfaces from LoadAsync as HttpRequestException carrying the
        // status code.
        var e = await Assert.ThrowsAsync<HttpRequestException>(() => repo.LoadAsync(missing, true));
        Assert.Equal(HttpStatusCode.NotFound, e.StatusCode);
    }

    /// <summary>A player_api.php with one account (user / secret) and one item of each kind.</summary>
    private static TestServer Xtream() => new(async ctx =>
    {
        var q = ctx.Request.QueryString;
        // Any other path gets an empty 404.
        if (ctx.Request.Url!.AbsolutePath != "/player_api.php") { await ctx.Reply("", 404); return; }
        // Wrong credentials are refused with auth 0 in the JSON body rather than with an HTTP
        // error status.
        if (q["username"] != "user" || q["password"] != "secret") { await ctx.Reply("""{"user_info":{"auth":0}}"""); return; }
        // With no known action the reply is the user_info block with auth 1. Loose has category 9,
        // which has no category entry, and no container_extension. Series 32 lists episodes as an
        // array of season arrays. Other series key them by season number, with season 2 first and
        // episodes out of order.
        await ctx.Reply(q["action"] switch
        {
            "get_live_categories" => """[{"category_id":"1","category_name":"News"}]""",
            "get_live_streams" => """[{"stream_id":11,"name":"News One","stream_icon":"http://logo/11.png","epg_channel_id":"news.one","category_id":"1","tv_archive":1,"tv_archive_duration":"3"}]""",
            "get_vod_categories" => """[{"category_id":"2","category_name":"Action"}]""",
            "get_vod_streams" => """[{"stream_id":21,"name":"Film","category_id":"2","container_extension":"mkv"},{"stream_id":22,"name":"Loose","category_id":"9"}]""",
            "get_series_categories" => """[{"category_id":"3","category_name":"Drama"}]""",
            "get_series" => """[{"series_id":31,"name":"Show","cover":"http://c/31.jpg","category_id":"3"}]""",
            "get_vod_info" => """{"info":{"plot":"A plot","genre":"Action","releasedate":"2021-10-22","rating":"7.8","duration_secs":9000,"director":"D","cast":"A, B","backdrop_path":["http://b/21.jpg"],"movie_image":"http://p/21.jpg"},"movie_data":{"stream_id":21,"name":"Film"}}""",
            "get_series_info" when q["series_id"] == "32" => """{"info":{"name":"Zero"},"episodes":[[{"id":"500","episode_num":1,"title":"Special","season":0}],[{"id":"501","episode_num":1,"title":"Pilot","season":1}]]}""",
            "get_series_info" => """{"info":{"name":"Show","plot":"P","cover":"http://c/31.jpg"},"episodes":{"2":[{"id":"402","episode_num":1,"title":"S2 E1","container_extension":"mp4","season":2}],"1":[{"id":"302","episode_num":2,"title":"Second","container_extension":"mkv","season":1},{"id":"301","episode_num":1,"title":"First","container_extension":"mkv","season":1,"info":{"duration_secs":1500}}]}}""",
            _ => """{"user_info":{"auth":1,"status":"Active","exp_date":"1900000000","is_trial":"1","active_cons":"1","max_connections":"2","created_at":"1600000000"}}""",
        });
    });

    [Fact]
    public async Task XtreamAccount()
    {
        using var server = Xtream();
        var repo = new Repository(new Settings());

        var wrong = Playlist(SourceType.XTREAM, server.Url, "user", "guess");
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => repo.VerifyAsync(wrong));
        // Wrong credentials are rejected at verify with a message naming username or password.
        Assert.Contains("username or password", refused.Message);

        // A password changed on the server after the playlist was added: its lists are refused too.
        var changed = Playlist(SourceType.XTREAM, server.Url, "user", "old");
        // The message from LoadAsync is identical to the one from VerifyAsync.
        Assert.Equal(refused.Message, (await Assert.ThrowsAsync<InvalidOperationException>(() => repo.LoadAsync(changed, true))).Message);
        // Account info for refused credentials comes back as null rather than as an exception.
        Assert.Null(await repo.Xtream(changed).AccountInfoAsync());

        // The trailing slash is dropped: every URL asserted below has a single slash after
        // server.Url.
        var p = Playlist(SourceType.XTREAM, server.Url + "/", "user", "secret");
        await repo.VerifyAsync(p);
        var c = await repo.LoadAsync(p, forceRefresh: true);

        var live = Assert.Single(c.Live);
        // The numeric stream_id 11 comes back as the string "11", tv_archive 1 as true, and the
        // string duration "3" as 3 days.
        Assert.Equal(("News", "11", "news.one", true, 3), (live.Group, live.StreamId, live.EpgId, live.Archive, live.ArchiveDays));
        // Live URLs take the form /live/user/password/id.ts.
        Assert.Equal(server.Url + "/live/user/secret/11.ts", live.StreamUrl);
        // Loose, whose category 9 has no entry, is filed as Uncategorized.
        Assert.Equal(["Action", "Uncategorized"], c.Movies.Select(m => m.Group));
        // The movie URL takes its extension from container_extension.
        Assert.Equal(server.Url + "/movie/user/secret/21.mkv", c.Movies[0].StreamUrl);
        var show = Assert.Single(c.Series);
        Assert.Equal(("Drama", "xtream-series://31", "31"), (show.Group, show.StreamUrl, show.StreamId));

        var account = await repo.Xtream(p).AccountInfoAsync();
        // String fields become typed values: is_trial "1" is true, and active_cons and
        // max_connections become integers.
        Assert.Equal(("Active", true, 1, 2), (account!.Status, account.IsTrial, account.ActiveConnections, account.MaxConnections));
        // exp_date is Unix seconds held in a string.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1900000000), account.ExpiresAt);

        var film = await repo.Metadata(p).GetVodInfoAsync("21");
        Assert.Equal(("Film", "2021-10-22", "7.8", 9000), (film.Name, film.ReleaseDate, film.Rating, film.DurationSecs));
        // Backdrop is the first entry of backdrop_path, and Cover is movie_image.
        Assert.Equal(("http://b/21.jpg", "http://p/21.jpg"), (film.Backdrop, film.Cover));

        var info = await repo.Metadata(p).GetSeriesInfoAsync("31");
        // Seasons come out in ascending order, though the JSON lists season 2 first.
        Assert.Equal([1, 2], info.Seasons.Keys);
        // Episodes within a season are ordered by episode_num, not by their order in the reply.
        Assert.Equal(["First", "Second"], info.Seasons[1].Select(e => e.Title));
        // Episode URLs take the form /series/user/password/id.extension, here 301 and mkv.
        Assert.Equal(server.Url + "/series/user/secret/301.mkv", repo.Metadata(p).EpisodeUrl(info.Seasons[1][0]));
        // Seasons numbered from 0 come as a list of season lists.
        var specials = await repo.Metadata(p).GetSeriesInfoAsync("32");
        // Season 0 is kept, so the list-of-lists form yields keys 0 and 1.
        Assert.Equal([0, 1], specials.Seasons.Keys);
        Assert.Equal(["Special", "Pilot"], specials.Seasons.Values.Select(l => Assert.Single(l).Title));
        // A series plays from its first episode.
        Assert.Equal(server.Url + "/series/user/secret/301.mkv", await repo.ResolveStreamUrlAsync(p, show.StreamUrl, false));

        // Catch-up uses the timeshift form that Catchup's "xc" mode also builds.
        var prog = new Programme("news.one", "Bulletin", "", 1_700_000_000_000, 1_700_000_000_000 + 30 * 60_000, "");
        // The programme starts at 1,700,000,000,000 ms and lasts 30 minutes, so CatchupUrl gets
        // that start and 30. The live channel copied with CatchupType xc must build the identical
        // URL.
        Assert.Equal(Catchup.BuildUrl(live with { CatchupType = "xc" }, prog, 0),
            repo.Xtream(p).CatchupUrl("11", prog.StartMs, 30));
    }

    [Fact]
    public async Task XtreamServerThatIsNotXtream()
    {
        // A login page served at the API path is not JSON, and verification reports that the
        // server is not Xtream Codes.
        using var server = TestServer.Routes(new() { ["/player_api.php"] = "<html>login</html>" });
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new Repository(new Settings()).VerifyAsync(Playlist(SourceType.XTREAM, server.Url, "u", "p")));
        Assert.Contains("Xtream Codes", e.Message);
    }

    [Fact]
    public async Task StalkerPortal()
    {
        // Records the Authorization header sent with create_link.
        string? linkAuth = null;
        using var server = new TestServer(async ctx =>
        {
            // Every call must reach /stalker_portal/server/load.php, even though the playlist
            // holds the portal's /c/ address.
            if (ctx.Request.Url!.AbsolutePath != "/stalker_portal/server/load.php") { await ctx.Reply("not here", 404); return; }
            var action = ctx.Request.QueryString["action"];
            if (action == "create_link") linkAuth = ctx.Request.Headers["Authorization"];
            await ctx.Reply(action switch
            {
                "handshake" => """{"js":{"token":"T1"}}""",
                "get_genres" => """{"js":[{"id":"1","title":"News"}]}""",
                "get_all_channels" => """{"js":{"data":[{"id":"5","name":"Five","cmd":"ffmpeg http://stream/5","logo":"5.png","tv_genre_id":"1"},{"id":"6","name":"No cmd"}]}}""",
                "create_link" => """{"js":{"cmd":"ffmpeg http://real/5?token=abc"}}""",
                _ => """{"js":{}}""",
            });
        });
        var repo = new Repository(new Settings());
        var p = Playlist(SourceType.STALKER, server.Url + "/c/");
        p.MacAddress = "00:1A:79:12:34:56";
        await repo.VerifyAsync(p);
        // Channel 6, which has no cmd, is left out.
        var live = Assert.Single((await repo.LoadAsync(p, true)).Live);
        // The group comes from tv_genre_id 1 through get_genres, and the channel is flagged to be
        // resolved through create_link before playback.
        Assert.Equal(("Five", "News", true), (live.Name, live.Group, live.NeedsStalkerResolve));
        // A bare logo file name is expanded to the portal's misc/logos/320 path.
        Assert.Equal(server.Url + "/stalker_portal/misc/logos/320/5.png", live.LogoUrl);

        // Resolving drops the leading ffmpeg word of the returned cmd.
        Assert.Equal("http://real/5?token=abc", await repo.ResolveStreamUrlAsync(p, live.StreamUrl, live.NeedsStalkerResolve));
        // create_link carries the handshake token as a bearer token.
        Assert.Equal("Bearer T1", linkAuth);

        // A MAC address with only three octets fails verification.
        p.MacAddress = "00:1A:79";
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.VerifyAsync(p));
    }

    [Fact]
    public async Task JellyfinServer()
    {
        string? token = null;
        using var server = new TestServer(async ctx =>
        {
            var path = ctx.Request.Url!.AbsolutePath;
            if (path == "/Users/AuthenticateByName")
            {
                // The credentials arrive in the JSON request body.
                var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                // A token is given only for a body holding "Pw":"pw", and the status is 401 unless
                // the body contains pw.
                await ctx.Reply(body.Contains("\"Pw\":\"pw\"") ? """{"AccessToken":"tok","User":{"Id":"u1"}}""" : "{}", body.Contains("pw") ? 200 : 401);
                return;
            }
            // Records the token header of the latest non-login request.
            token = ctx.Request.Headers["X-Emby-Token"];
            var types = ctx.Request.QueryString["IncludeItemTypes"];
            // The Movie query returns a real film and an episode-named item with a series-style
            // path. Views is empty, and the m1 details feed GetVodInfoAsync.
            await ctx.Reply((path, types) switch
            {
                ("/Users/u1/Items", "Movie") => """{"Items":[{"Id":"m1","Name":"Film","Genres":["Drama"],"ImageTags":{"Primary":"t"}},{"Id":"e1","Name":"Show.S01E02.Pilot.720p","Path":"/media/Show/Show.S01E02.mkv"}]}""",
                ("/Users/u1/Items", "Series") => """{"Items":[{"Id":"s1","Name":"Real Show"}]}""",
                ("/Users/u1/Views", _) => """{"Items":[]}""",
                ("/LiveTv/Channels", _) => """{"Items":[{"Id":"c1","Name":"Live One"}]}""",
                ("/Users/u1/Items/m1", _) => """{"Name":"Film","ProductionYear":2020,"CommunityRating":7.46,"BackdropImageTags":["b"],"People":[{"Name":"Dee","Type":"Director"}]}""",
                _ => "{}",
            });
        });
        var repo = new Repository(new Settings());
        var p = Playlist(SourceType.JELLYFIN, server.Url, "me", "pw");
        // The remote address points at the same server.
        p.JellyfinRemoteUrl = server.Url;
        await repo.VerifyAsync(p);
        var c = await repo.LoadAsync(p, true);
        Assert.Equal("Live One", Assert.Single(c.Live).Name);
        // The episode-named item does not stay among the movies, and the film's genre becomes its
        // group.
        Assert.Equal(("Film", "Drama"), (Assert.Single(c.Movies).Name, c.Movies[0].Group));
        // The episode filed as a film becomes a show of its own beside the server's series.
        Assert.Equal(["Real Show", "Show"], c.Series.Select(s => s.Name));
        // Library requests carried the login's access token in X-Emby-Token.
        Assert.Equal("tok", token);

        var url = await repo.ResolveStreamUrlAsync(p, c.Movies[0].StreamUrl, false);
        // Playback URLs use the static stream endpoint with the token as api_key.
        Assert.StartsWith(server.Url + "/Videos/m1/stream?static=true", url);
        Assert.Contains("api_key=tok", url);

        var film = await repo.Metadata(p).GetVodInfoAsync("m1");
        // ProductionYear becomes "2020", a CommunityRating of 7.46 is rounded to "7.5", and the
        // director is the person whose Type is Director.
        Assert.Equal(("2020", "7.5", "Dee"), (film.ReleaseDate, film.Rating, film.Director));
        // Image URLs are built on the server address from the item id.
        Assert.StartsWith(server.Url + "/Items/m1/Images/Backdrop/0", film.Backdrop);
        Assert.StartsWith(server.Url + "/Items/m1/Images/Primary", film.Cover);

        var wrong = Playlist(SourceType.JELLYFIN, server.Url, "me", "nope");
        await Assert.ThrowsAsync<HttpRequestException>(() => repo.VerifyAsync(wrong));
    }

    [Fact]
    public async Task PlexServer()
    {
        using var server = new TestServer(async ctx =>
        {
            // Every request must carry X-Plex-Token as a query parameter, or it gets 401.
            if (ctx.Request.QueryString["X-Plex-Token"] != "tok") { await ctx.Reply("", 401); return; }
            await ctx.Reply(ctx.Request.Url!.AbsolutePath switch
            {
                "/library/sections" => """{"MediaContainer":{"Directory":[{"key":"1","type":"movie","title":"Films"},{"key":"2","type":"show","title":"TV"},{"key":"3","type":"artist","title":"Music"}]}}""",
                "/library/sections/1/all" => """{"MediaContainer":{"Metadata":[{"ratingKey":"100","title":"Film","thumb":"/t/100"}]}}""",
                "/library/sections/2/all" => """{"MediaContainer":{"Metadata":[{"ratingKey":"200","title":"Show"}]}}""",
                "/library/metadata/200/allLeaves" => """{"MediaContainer":{"Metadata":[{"ratingKey":"201","parentIndex":1,"index":1,"title":"Pilot"}]}}""",
                "/library/metadata/201" => """{"MediaContainer":{"Metadata":[{"Media":[{"Part":[{"key":"/parts/201/file.mkv"}]}]}]}}""",
                _ => """{"MediaContainer":{}}""",
            });
        });
        var repo = new Repository(new Settings());
        var p = Playlist(SourceType.PLEX, server.Url, pass: "tok");
        await repo.VerifyAsync(p);
        var c = await repo.LoadAsync(p, true);
        // The artist section adds nothing, and no live channels come from this server.
        Assert.Empty(c.Live);
        var film = Assert.Single(c.Movies);
        // The section title becomes the group, and the relative thumb is made absolute with the
        // token appended.
        Assert.Equal(("Films", server.Url + "/t/100?X-Plex-Token=tok"), (film.Group, film.LogoUrl));
        var show = Assert.Single(c.Series);
        // The show resolves through allLeaves to episode 201, then to its first part's key, again
        // with the token appended.
        Assert.Equal(server.Url + "/parts/201/file.mkv?X-Plex-Token=tok", await repo.ResolveStreamUrlAsync(p, show.StreamUrl, false));

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            repo.VerifyAsync(Playlist(SourceType.PLEX, server.Url, pass: "bad")));
        // A refused token is reported in a message that mentions the token.
        Assert.Contains("token", refused.Message);
    }
}
