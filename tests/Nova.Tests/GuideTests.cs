using System.Globalization;
using Nova.Data;
using Nova.Models;

namespace Nova.Tests;

/// <summary>The XMLTV guide and the catch-up addresses built from it.</summary>
public class GuideTests
{
    private static string Xmltv(long now) => $"""
        <?xml version="1.0" encoding="UTF-8"?>
        <tv>
          <channel id="news.one"><display-name>News One</display-name></channel>
          <channel id="sport.feed"><display-name>Sport TV</display-name></channel>
          <programme start="{T(now - 5_400_000)}" stop="{T(now - 1_800_000)}" channel="news.one"><title>Bulletin</title><desc>Today</desc><category>News</category></programme>
          <programme start="{T(now - 1_800_000)}" stop="{T(now + 1_800_000)}" channel="news.one"><title>Weather</title></programme>
          <programme start="{T(now - 600_000)}" stop="{T(now + 600_000)}" channel="sport.feed"><title>Match</title></programme>
          <programme start="{T(now)}" stop="{T(now + 600_000)}" channel="elsewhere"><title>Not ours</title></programme>
        </tv>
        """;

    private static string T(long ms) =>
        DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + " +0000";

    [Fact]
    public async Task GuideIsFetchedMatchedAndShifted()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000 * 1000;
        using var server = TestServer.Routes(new() { ["/epg.xml"] = Xmltv(now) });
        var p = new PlaylistEntity { Id = 2001, Url = "http://unused", EpgUrl = server.Url + "/epg.xml", EpgOffsetMinutes = 60 };
        var live = new PlaylistContent
        {
            Live =
            [
                new Channel { Id = "a", Name = "News 1 HD", StreamUrl = "http://s/a", EpgId = "news.one" },
                new Channel { Id = "b", Name = "Sport TV", StreamUrl = "http://s/b" },
            ],
        }.Normalise().Live;
        var repo = new Repository(new Settings());

        var guide = await repo.FetchEpgAsync(p, live);

        // By id, and by name for the channel without one; every time moved by the hour's shift.
        Assert.Equal(["Bulletin", "Weather"], guide["news.one"].Select(x => x.Title));
        Assert.Equal(now - 5_400_000 + 3_600_000, guide["news.one"][0].StartMs);
        Assert.Equal("Match", Assert.Single(guide["~name:Sport TV"]).Title);
        Assert.Equal(2, guide.Count);
        Assert.Equal("Sport TV", repo.GuideChannels(p)["sport.feed"]);
        // A provider tag with a list number before the pipe is no part of the name.
        Assert.Equal(EpgNames.Normalise("BBC News"), EpgNames.Normalise("UK03| BBC NEWS FHD"));

        // Shifted an hour later, the bulletin that ended half an hour ago is on now.
        Assert.Equal("Bulletin", EpgRepository.Now(guide, "news.one")?.Title);
        Assert.Null(EpgRepository.Now(guide, "unknown"));

        Assert.Same(guide, repo.CachedEpg(p)?.Guide);
    }

    [Fact]
    public async Task GuideSourcesFallBackAndFail()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        using var server = TestServer.Routes(new() { ["/epg.xml"] = Xmltv(now) });
        var live = new List<Channel> { new() { Id = "a", Name = "News One", StreamUrl = "x", EpgId = "news.one" } };
        var repo = new Repository(new Settings());

        // One dead source among several doesn't lose the guide.
        var p = new PlaylistEntity { Id = 2002, EpgUrl = server.Url + "/dead.xml\n" + server.Url + "/epg.xml" };
        Assert.Equal(2, (await repo.FetchEpgAsync(p, live))["news.one"].Count);

        var dead = new PlaylistEntity { Id = 2003, EpgUrl = server.Url + "/dead.xml" };
        await Assert.ThrowsAsync<HttpRequestException>(() => repo.FetchEpgAsync(dead, live));

        // An Xtream playlist without a guide URL reads the server's own xmltv.php.
        var xt = new PlaylistEntity { SourceType = "XTREAM", Url = "http://host:8080/", Username = "u", Password = "p w" };
        Assert.Equal(["http://host:8080/xmltv.php?username=u&password=p%20w"], EpgRepository.SourceUrls(xt, "http://ignored"));
    }

    [Fact]
    public void CatchupUrlForms()
    {
        var start = DateTimeOffset.Parse("2024-03-05T07:00:00Z").ToUnixTimeMilliseconds();
        var prog = new Programme("x", "Show", "", start, start + 90 * 60_000, "");
        long now = start + 3 * 3_600_000;
        long s = start / 1000, n = now / 1000;
        Channel Ch(string url, string? type, string? source = null) =>
            new() { Id = "c", Name = "C", StreamUrl = url, Archive = true, CatchupType = type, CatchupSource = source };

        Assert.Equal($"http://h/live.ts?utc={s}&lutc={n}", Catchup.BuildUrl(Ch("http://h/live.ts", "shift"), prog, now));
        Assert.Equal($"http://h/live.ts?a=1&utc={s}&lutc={n}", Catchup.BuildUrl(Ch("http://h/live.ts?a=1", "append"), prog, now));
        Assert.Equal($"http://h/ch/index-{s}-5400.m3u8", Catchup.BuildUrl(Ch("http://h/ch/index.m3u8?token=t", "flussonic"), prog, now)!.Split('?')[0]);
        Assert.Equal($"http://h/ch/timeshift_abs-{s}.ts", Catchup.BuildUrl(Ch("http://h/ch/mpegts", "fs"), prog, now));
        var local = DateTimeOffset.FromUnixTimeMilliseconds(start).LocalDateTime.ToString("yyyy-MM-dd:HH-mm", CultureInfo.InvariantCulture);
        Assert.Equal($"http://h:80/timeshift/u/p/90/{local}/7.ts", Catchup.BuildUrl(Ch("http://h:80/live/u/p/7.ts", "xc"), prog, now));
        Assert.Null(Catchup.BuildUrl(Ch("http://h/other/path", "xc"), prog, now));
        Assert.Equal("http://arc/20240305-070000_083000/90/{unknown}",
            Catchup.BuildUrl(Ch("http://h/live", "default", "http://arc/{utc:Ymd-HMS}_{utcend:HMS}/{duration:60}/{unknown}"), prog, now));
        Assert.Equal("http://arc/20240305070000", Catchup.BuildUrl(Ch("http://h/live", "default", "http://arc/{utc:YmdHis}"), prog, now));
        Assert.Equal($"http://h/live?start={s}&off=180", Catchup.BuildUrl(Ch("http://h/live", null, "?start=${start}&off={offset:60}"), prog, now));
    }
}
