using System.Net;
using System.Net.Sockets;
using System.Text;
using Nova.Data;

namespace Nova.Tests;

/// <summary>The proxy and the kill switch in Http, downloads that resume, TMDB and WireGuard configs.</summary>
public class NetworkTests
{
    /// <summary>An HTTP proxy of the test's own that answers every request itself, telling what it was asked.</summary>
    private sealed class FakeProxy : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public List<string> Seen { get; } = [];
        /// <summary>"user:password" that the proxy asks for, if any.</summary>
        public string? Login { get; set; }

        public FakeProxy()
        {
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient c;
                    try { c = await _listener.AcceptTcpClientAsync(); } catch { return; }
                    using (c)
                    {
                        var s = c.GetStream();
                        var head = new StringBuilder();
                        var buf = new byte[4096];
                        while (!head.ToString().Contains("\r\n\r\n")) head.Append(Encoding.ASCII.GetString(buf, 0, await s.ReadAsync(buf)));
                        var line = head.ToString().Split("\r\n")[0];
                        lock (Seen) Seen.Add(line);
                        if (Login != null && !head.ToString().Contains("Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(Login))))
                        {
                            await s.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"p\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                            continue;
                        }
                        var body = "via proxy: " + line;
                        await s.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
                    }
                }
            });
        }

        public void Dispose() => _listener.Stop();
    }

    [Fact]
    public async Task ProxyIsAppliedAndKillSwitchBlocks()
    {
        using var proxy = new FakeProxy();
        using var server = TestServer.Routes(new() { ["/hello"] = "direct" });
        int changes = 0;
        void Count() => changes++;
        Http.ProxyChanged += Count;
        try
        {
            Http.ApplyProxy(new ProxyConfig(ProxyType.HTTP, "127.0.0.1", proxy.Port, null, null, false));
            Assert.Equal(1, changes);
            Assert.Equal(proxy.Port, Http.ActiveProxy!.Port);
            Assert.Equal("via proxy: GET http://media.invalid/list.m3u HTTP/1.1", await Http.GetStringAsync("http://media.invalid/list.m3u", null, default, 10));

            // Settings' "Test" asks the exit-address service through the proxy being tried.
            var exit = Http.ExitAddressUrl;
            Http.ExitAddressUrl = "http://exit.invalid/";
            try
            {
                Assert.True(await Http.ProbeAsync(new ProxyConfig(ProxyType.HTTP, "127.0.0.1", proxy.Port, null, null, false)));
                Assert.Equal("GET http://exit.invalid/ HTTP/1.1", proxy.Seen[^1]);
                // A wrong login is the proxy's answer, not its silence.
                proxy.Login = "alice:right";
                var refused = await Assert.ThrowsAsync<HttpRequestException>(() => Http.ProbeAsync(new ProxyConfig(ProxyType.HTTP, "127.0.0.1", proxy.Port, "alice", "wrong", false)));
                Assert.Equal(HttpStatusCode.ProxyAuthenticationRequired, refused.StatusCode);
                Assert.True(await Http.ProbeAsync(new ProxyConfig(ProxyType.HTTP, "127.0.0.1", proxy.Port, "alice", "right", false)));
            }
            finally { Http.ExitAddressUrl = exit; proxy.Login = null; }
            proxy.Seen.Clear();

            // Local addresses go direct when the proxy lets them.
            Http.ApplyProxy(new ProxyConfig(ProxyType.HTTP, "127.0.0.1", proxy.Port, null, null, true));
            Assert.Equal("direct", await Http.GetStringAsync(server.Url + "/hello", null, default, 10));
            Assert.Empty(proxy.Seen);

            // The kill switch: nothing goes out, whichever call.
            Http.NetworkBlocked = true;
            await Assert.ThrowsAsync<InvalidOperationException>(() => Http.GetStringAsync(server.Url + "/hello", null, default, 10));
            await Assert.ThrowsAsync<InvalidOperationException>(() => Http.OpenStreamAsync(server.Url + "/hello"));
            Assert.False(await Http.ServerReachableAsync(server.Url + "/hello", 2000));
        }
        finally
        {
            Http.NetworkBlocked = false;
            Http.ApplyProxy(null);
            Http.ProxyChanged -= Count;
        }
        Assert.Null(Http.ActiveProxy);
        Assert.True(await Http.ServerReachableAsync(server.Url + "/missing", 2000));
    }

    [Fact]
    public void ManifestUrlsComeBackThroughTheRelay()
    {
        using var relay = new Nova.Services.LocalProxy(() => null);
        var r = $"http://127.0.0.1:{relay.Port}/r/http/";
        var playlist = new Uri("http://tv.example:8080/live/abc/index.m3u8");
        var text = relay.RewriteManifest("#EXTM3U\n#EXT-X-KEY:METHOD=AES-128,URI=\"/keys/k1\"\n#EXTINF:6,\n/hls/abc/seg1.ts?t=1\n#EXTINF:6,\nseg2.ts\n#EXTINF:6,\nhttp://cdn.example/seg3.ts\n", playlist);
        Assert.Equal($"#EXTM3U\n#EXT-X-KEY:METHOD=AES-128,URI=\"{r}tv.example:8080/keys/k1\"\n#EXTINF:6,\n{r}tv.example:8080/hls/abc/seg1.ts?t=1\n#EXTINF:6,\nseg2.ts\n#EXTINF:6,\n{r}cdn.example:80/seg3.ts\n", text);
        // A relative line resolves under the playlist's relay address, at the origin's own path.
        Assert.Equal("http://tv.example:8080/live/abc/seg2.ts",
            Nova.Services.LocalProxy.Unwrap(new Uri(new Uri(relay.Wrap(playlist.ToString())), "seg2.ts").PathAndQuery, out _)!.ToString());
    }

    [Fact]
    public async Task SpeedTest()
    {
        var payload = new byte[2_000_000];
        using var server = new TestServer(async ctx => { ctx.Response.ContentLength64 = payload.Length; await ctx.Response.OutputStream.WriteAsync(payload); });
        var url = Http.SpeedTestUrl;
        Http.SpeedTestUrl = server.Url + "/down";
        try
        {
            var r = await Http.SpeedTestAsync();
            Assert.True(r.DownloadMbps > 0 && r.LatencyMs >= 0);
        }
        finally { Http.SpeedTestUrl = url; }
        Assert.Equal(4, server.Requests.Count);
    }

    [Fact]
    public async Task RequestsCarryThePlaylistHeaders()
    {
        string? ua = null, referer = null;
        using var server = new TestServer(async ctx =>
        {
            (ua, referer) = (ctx.Request.UserAgent, ctx.Request.Headers["Referer"]);
            await ctx.Reply("ok");
        });
        try
        {
            Http.SetStreamHeaders("MyBox/1.0", " http://portal/ ");
            await Http.GetStringAsync(server.Url + "/", null, default, 10);
            Assert.Equal(("MyBox/1.0", "http://portal/"), (ua, referer));
            await Http.GetStringAsync(server.Url + "/", new() { ["User-Agent"] = "Portal" }, default, 10);
            Assert.Equal("Portal", ua);
        }
        finally { Http.SetStreamHeaders(null, null); }
        Assert.Equal((Http.DefaultUserAgent, null), (Http.StreamUserAgent, Http.StreamReferer));
    }

    [Fact]
    public void RedactHidesLogins()
    {
        Assert.Equal("http://***@host/live/***/***/1.ts?token=***&x=1",
            Http.Redact("http://me:pw@host/live/user/pass/1.ts?token=abc&x=1"));
        Assert.Equal("http://h/player_api.php?username=***&password=***", Http.Redact("http://h/player_api.php?username=u&password=p"));
    }

    [Fact]
    public async Task DownloadResumesWithRange()
    {
        var payload = new byte[300_000];
        new Random(1).NextBytes(payload);
        var ranges = new List<string?>();
        using var server = new TestServer(async ctx =>
        {
            var range = ctx.Request.Headers["Range"];
            lock (ranges) ranges.Add(range);
            if (range is null)
            {
                // The first answer promises the whole file and breaks off a third of the way in.
                ctx.Response.ContentLength64 = payload.Length;
                await ctx.Response.OutputStream.WriteAsync(payload.AsMemory(0, 100_000));
                await ctx.Response.OutputStream.FlushAsync();
                await Task.Delay(200);
                ctx.Response.Abort();
                return;
            }
            var from = int.Parse(range["bytes=".Length..].TrimEnd('-'));
            ctx.Response.StatusCode = 206;
            ctx.Response.ContentLength64 = payload.Length - from;
            await ctx.Response.OutputStream.WriteAsync(payload.AsMemory(from));
        });
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mkv");
        var progress = new List<int>();

        await ResumableDownload.RunAsync(server.Url + "/film.mkv", file, progress.Add, default, retryDelay: _ => TimeSpan.Zero);

        Assert.Equal(payload, await File.ReadAllBytesAsync(file));
        Assert.Equal([null, "bytes=100000-"], ranges);
        Assert.Equal(100, progress[^1]);
        File.Delete(file);
    }

    [Fact]
    public async Task DownloadStartsAgainWhenTheServerCannotResume()
    {
        var payload = Encoding.ASCII.GetBytes(new string('x', 50_000));
        int calls = 0;
        using var server = new TestServer(async ctx =>
        {
            if (ctx.Request.Url!.AbsolutePath == "/gone") { await ctx.Reply("", 404); return; }
            ctx.Response.ContentLength64 = payload.Length;
            if (Interlocked.Increment(ref calls) == 1)
            {
                await ctx.Response.OutputStream.WriteAsync(payload.AsMemory(0, 20_000));
                await ctx.Response.OutputStream.FlushAsync();
                await Task.Delay(200);
                ctx.Response.Abort();
                return;
            }
            await ctx.Response.OutputStream.WriteAsync(payload);   // 200 whatever the Range
        });
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");
        await ResumableDownload.RunAsync(server.Url + "/f", file, null, default, retryDelay: _ => TimeSpan.Zero);
        Assert.Equal(payload, await File.ReadAllBytesAsync(file));

        // Out of retries, the failure reaches the caller.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            ResumableDownload.RunAsync(server.Url + "/gone", file, null, default, maxRetries: 1, retryDelay: _ => TimeSpan.Zero));
        File.Delete(file);
    }

    [Fact]
    public async Task TmdbDetails()
    {
        var asked = new List<string>();
        using var server = new TestServer(async ctx =>
        {
            var path = ctx.Request.Url!.AbsolutePath;
            lock (asked) asked.Add(ctx.Request.Url.PathAndQuery);
            await ctx.Reply(path switch
            {
                "/3/search/movie" when ctx.Request.QueryString["year"] == "2021" => """{"results":[]}""",
                "/3/search/movie" => """{"results":[{"id":438631}]}""",
                "/3/movie/438631" => """
                    {"title":"Dune","overview":"Sand.","poster_path":"/p.jpg","backdrop_path":"/b.jpg","vote_average":7.8,
                     "release_date":"2021-09-15","runtime":155,"genres":[{"name":"Science Fiction"}],
                     "credits":{"cast":[{"name":"Timothée"}]},
                     "videos":{"results":[{"site":"YouTube","type":"Teaser","key":"t"},{"site":"YouTube","type":"Trailer","key":"abc"}]},
                     "recommendations":{"results":[{"title":"Arrival","poster_path":"/a.jpg"}]}}
                    """,
                _ => "{}",
            });
        });
        var api = TmdbClient.Api;
        TmdbClient.Api = server.Url + "/3";
        try
        {
            var info = await TmdbClient.FetchAsync("k", "EN - Dune 2021 1080p WEB-DL", isSeries: false);
            Assert.NotNull(info);
            Assert.Equal(("Dune", "2021", 155, 7.8), (info.Title, info.Year, info.RuntimeMins, info.Rating));
            Assert.Equal("https://image.tmdb.org/t/p/w500/p.jpg", info.PosterUrl);
            Assert.Equal("https://www.youtube.com/watch?v=abc", info.TrailerUrl);
            Assert.Equal(["Science Fiction"], info.Genres);
            Assert.Equal("Arrival", Assert.Single(info.Recommendations).Title);
            // The year on the file name was wrong for the search, so it was asked again without it.
            Assert.Equal(["/3/search/movie?api_key=k&query=Dune&year=2021", "/3/search/movie?api_key=k&query=Dune"], asked.Take(2));
        }
        finally { TmdbClient.Api = api; }
    }

    private const string Key = "YBnVbHV9OItkz/j8GnJbmnNZt2QxNCHb4qX2C2yBm1Y=";

    [Fact]
    public void WireGuardConfigBecomesWireproxyConfig()
    {
        var cfg = WireGuardConfig.Parse($"""
            # from the provider
            [Interface]
            PrivateKey = {Key}
            Address = 10.0.0.2/24
            address = fd00::2/64
            DNS = 10.0.0.1, search.lan
            MTU = 1380

            [Peer]
            PublicKey = {Key}
            Endpoint = vpn.example.com:51820
            AllowedIPs = 0.0.0.0/0, ::/0
            PersistentKeepalive = 300
            """);
        Assert.Equal(["10.0.0.2/32", "fd00::2/128"], cfg.Addresses);
        Assert.True(cfg.RoutesEverything);
        Assert.Equal(["10.0.0.2/24", "fd00::2/64"], cfg.TunnelNetworks);
        Assert.Equal(120, cfg.Peers[0].PersistentKeepalive);

        var text = cfg.ToWireproxy(1080, "nova", "pw");
        Assert.Contains("DNS = 10.0.0.1\n", text.Replace("\r", ""));
        Assert.EndsWith("[Socks5]\nBindAddress = 127.0.0.1:1080\nUsername = nova\nPassword = pw\n", text.Replace("\r", ""));

        void Bad(string conf, string message) => Assert.Contains(message, Assert.Throws<FormatException>(() => WireGuardConfig.Parse(conf)).Message);
        Bad($"[Interface]\nPrivateKey = {Key}\nAddress = 10.0.0.2/32", "no [Peer]");
        Bad($"[Interface]\nPrivateKey = abc\nAddress = 10.0.0.2/32\n[Peer]\nPublicKey = {Key}\nEndpoint = h:1", "PrivateKey isn't a valid");
        Bad($"[Interface]\nPrivateKey = {Key}\nAddress = 10.0.0.2/32\nMTU = 100\n[Peer]\nPublicKey = {Key}\nEndpoint = h:1", "MTU");
        Bad($"[Interface]\nPrivateKey = {Key}\nAddress = 10.0.0.2/32\n[Peer]\nPublicKey = {Key}\nEndpoint = nohost", "Endpoint must look like");
        Bad("PrivateKey = x", "comes before [Interface]");
    }
}
