/*
 * Unit tests for rules the rest of the program relies on. Repository must keep its cached playlist
 * when a refetch comes back empty. M3UParser with Normalise must read entries as written, and
 * XmltvParser must read times and gzip-compressed guides. BackupFinder must choose a failover
 * channel, StalkerClient must renew a refused token, and JellyfinClient must choose between its
 * two addresses. The network tests run a TestServer whose handler closes over local variables, so
 * a test can change replies or count requests between calls.
 */
using System.IO.Compression;
using System.Text;
using Nova.Data;
using Nova.Models;

namespace Nova.Tests;

/// <summary>The rules the playlist, guide and failover jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public async Task AnEmptyRefetchNeverReplacesAPlaylist()
    {
        // The server lambda captures body, so reassigning it below changes what the second fetch
        // receives.
        var body = "#EXTM3U\n#EXTINF:-1,One\nhttp://s/1\n";
        using var server = new TestServer(ctx => ctx.Reply(body, type: "audio/x-mpegurl"));
        var repo = new Repository(new Settings());
        var p = new PlaylistEntity { Id = 3001, Url = server.Url + "/list.m3u" };
        // A forced load of one channel fills the cache that the failed refetch must leave
        // untouched.
        Assert.Single((await repo.LoadAsync(p, true)).Live);

        body = "#EXTM3U\n";
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => repo.LoadAsync(p, true));
        Assert.Equal("The provider sent an empty playlist", e.Message);
        // The cached content still holds the single channel from the first load.
        Assert.Single(repo.Cached(p)!.Value.Content.Live);
    }

    [Fact]
    public void M3UEntriesAreReadAsWritten()
    {
        // Covers a comma inside a quoted attribute, #EXTGRP setting the next entry's group, a
        // blank line between #EXTINF and its URL, a stray non-URL line, a bare rtmp URL with no
        // #EXTINF and a repeated tvg-id.
        var c = M3UParser.Parse("""
            #EXTM3U x-tvg-url="http://guide/a.xml"
            #EXTINF:-1 tvg-name="Channel 1, FHD" tvg-id="c1" catchup="shift" catchup-days="5",Channel 1, FHD
            http://s/live/1
            #EXTGRP:Sport
            #EXTINF:-1,Match Day

            http://s/live/2
            #EXTINF:-1 group-title="VOD Picks",Film
            http://s/films/3.mkv
            #EXTINF:-1 group-title="Drama",Show
            http://s/series/4.mkv
            stray line
            rtmp://s/live/5
            #EXTINF:-1 tvg-id="c1",Same id
            http://s/live/6
            """).Normalise();

        Assert.Equal("http://guide/a.xml", c.DetectedEpgUrl);
        // The bare rtmp URL still becomes a live channel, here named Channel 5. The second c1
        // entry is kept rather than merged, and the stray line yields nothing.
        Assert.Equal(["Channel 1, FHD", "Match Day", "Channel 5", "Same id"], c.Live.Select(x => x.Name));
        Assert.Equal((true, 5, "shift"), (c.Live[0].Archive, c.Live[0].ArchiveDays, c.Live[0].CatchupType));
        Assert.Equal("Sport", c.Live[1].Group);
        // A channel with no tvg-id gets a synthetic guide id made of ~name: and its name.
        Assert.Equal("~name:Match Day", c.Live[1].EpgId);
        Assert.Equal(["Film"], c.Movies.Select(x => x.Name));
        Assert.Equal(["Show"], c.Series.Select(x => x.Name));
        // Numbers count live channels only, 1 to 4, with the film and the show kept out of the
        // sequence.
        Assert.Equal([1, 2, 3, 4], c.Live.Select(x => x.Number));
        // Ids stay unique when a playlist repeats one.
        var dup = new PlaylistContent { Live = [new() { Id = "a", Name = "A", StreamUrl = "x" }, new() { Id = "a", Name = "B", StreamUrl = "y" }] }.Normalise();
        // The second "a" gets the suffix #1, so both entries survive with distinct ids.
        Assert.Equal(["a", "a#1"], dup.Live.Select(x => x.Id));
    }

    [Fact]
    public void XmltvTimesAndGzippedFeeds()
    {
        // 08:30 at +01:30 is 07:00 UTC.
        Assert.Equal(DateTimeOffset.Parse("2024-03-05T07:00:00Z").ToUnixTimeMilliseconds(), XmltvParser.ParseTime("20240305083000 +0130"));
        // Twelve digits, with no seconds and no offset, are read as UTC.
        Assert.Equal(DateTimeOffset.Parse("2024-03-05T12:30:00Z").ToUnixTimeMilliseconds(), XmltvParser.ParseTime("202403051230"));
        // Month 13 is invalid, and the parser returns 0 instead of throwing.
        Assert.Equal(0, XmltvParser.ParseTime("20241305120000 +0000"));

        // Start and stop sit an hour either side of the current time.
        var start = DateTimeOffset.UtcNow.AddHours(-1).ToString("yyyyMMddHHmmss") + " +0000";
        var stop = DateTimeOffset.UtcNow.AddHours(1).ToString("yyyyMMddHHmmss") + " +0000";
        var xml = $"<tv><programme start=\"{start}\" stop=\"{stop}\" channel=\"A.uk\"><title>On</title></programme>"
                  + $"<programme start=\"{start}\" stop=\"{stop}\" channel=\"other\"><title>Off</title></programme></tv>";
        using var gz = new MemoryStream();
        // Disposing the GZipStream in its own using writes out the compressed data, and leaveOpen
        // keeps the MemoryStream readable afterwards.
        using (var z = new GZipStream(gz, CompressionLevel.Fastest, leaveOpen: true)) z.Write(Encoding.UTF8.GetBytes(xml));
        // Rewind so the parser reads the compressed bytes from the start.
        gz.Position = 0;
        // The wanted set holds a.UK while the feed says A.uk, so channel ids match without regard
        // to case. The "other" channel is dropped.
        var guide = XmltvParser.Parse(gz, new HashSet<string> { "a.UK" });
        // One channel with exactly one programme, the matching one.
        Assert.Equal("On", Assert.Single(Assert.Single(guide).Value).Title);
    }

    [Fact]
    public void BackupStreamsMatchByGuideThenName()
    {
        Channel Ch(string id, string name, string? epg, ContentKind kind = ContentKind.LIVE) =>
            new() { Id = id, Name = name, StreamUrl = "x", EpgId = epg, Kind = kind };
        var dead = Ch("a", "UK: BBC News HD", "bbcnews.uk");
        var byName = Ch("n", "BBC NEWS FHD", null);
        var byGuide = Ch("g", "Another name", "BBCNEWS.uk");
        // The guide-id match wins over the name match, even though byName comes first in the list
        // and the ids differ only in case.
        Assert.Same(byGuide, BackupFinder.Find(dead, [byName, byGuide]));
        // The MOVIE with the plain name is skipped. byName still matches despite the UK: prefix
        // and the HD versus FHD tag.
        Assert.Same(byName, BackupFinder.Find(dead, [Ch("f", "BBC News", null, ContentKind.MOVIE), byName]));
        // Two channels that share a synthetic ~name: id and the name HD still give no backup.
        Assert.Null(BackupFinder.Find(Ch("b", "HD", "~name:HD"), [Ch("c", "HD", "~name:HD")]));
    }

    [Fact]
    public async Task StalkerRenewsAnExpiredSession()
    {
        int handshakes = 0, links = 0;
        using var server = new TestServer(async ctx =>
        {
            var q = ctx.Request.QueryString;
            switch (q["action"])
            {
                // Each handshake issues the next token, T1 then T2, and Interlocked keeps the
                // counts right if handlers run on other threads.
                case "handshake": await ctx.Reply("{\"js\":{\"token\":\"T" + Interlocked.Increment(ref handshakes) + "\"}}"); break;
                // The first session has expired by the time the channel plays.
                case "create_link" when ctx.Request.Headers["Authorization"] == "Bearer T1": Interlocked.Increment(ref links); await ctx.Reply("Unauthorized", 401); break;
                case "create_link": Interlocked.Increment(ref links); await ctx.Reply("""{"js":{"cmd":"ffrt http://real/7"}}"""); break;
                default: await ctx.Reply("""{"js":{}}"""); break;
            }
        });
        var stalker = new StalkerClient(server.Url, "00:1A:79:00:00:01");
        // The returned link is the cmd without its leading ffrt word.
        Assert.Equal("http://real/7", await stalker.CreateLinkAsync("ffrt http://stream/7"));
        // One create_link refused with T1, a second handshake, and a retried create_link with T2
        // make two of each.
        Assert.Equal((2, 2), (handshakes, links));
    }

    [Fact]
    public async Task JellyfinPrefersTheLocalAddress()
    {
        var hits = new List<string>();
        TestServer Server(string name) => new(async ctx =>
        {
            // Handlers may run concurrently, so the shared list is locked.
            lock (hits) hits.Add(name + ctx.Request.Url!.AbsolutePath);
            await ctx.Reply(ctx.Request.Url.AbsolutePath == "/Users/AuthenticateByName" ? """{"AccessToken":"t","User":{"Id":"u"}}""" : "{}");
        });
        using var local = Server("local");
        using var remote = Server("remote");
        await new JellyfinClient(local.Url, remote.Url, "me", "pw", "dev").AuthenticateAsync();
        // The local address answers its /System/Info/Public probe, so authentication goes there
        // and the remote server sees no request.
        Assert.Equal(["local/System/Info/Public", "local/Users/AuthenticateByName"], hits);

        hits.Clear();
        // A free port with nothing listening, so the probe of the local address fails.
        var gone = "http://127.0.0.1:" + TestSetup.FreePort();
        await new JellyfinClient(gone, remote.Url, "me", "pw", "dev").AuthenticateAsync();
        // The client falls back to the remote address and authenticates there without probing it
        // first.
        Assert.Equal(["remote/Users/AuthenticateByName"], hits);
    }
}
