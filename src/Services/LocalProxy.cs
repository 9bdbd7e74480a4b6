using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Nova.Data;

namespace Nova.Services;

/// <summary>
/// One loopback port for everything the app contacts - the built-in players use it as a plain
/// HTTP proxy (CONNECT for HTTPS, absolute-form GETs for plain HTTP), and anything that should be
/// fetched by the relay asks for an http://127.0.0.1:port/r/... URL, which the relay replays
/// upstream through its own HttpClient.
/// </summary>
public sealed class LocalProxy : IDisposable
{
    static LocalProxy? _shared;
    static readonly object Gate = new();

    /// <summary>The process-wide loopback. Resolves the process-wide route per accepted
    /// connection, so a proxy switch reaches in-flight players without rebuilding them.</summary>
    public static LocalProxy Shared
    {
        // Created once on first use and reused for the life of the process.
        get { lock (Gate) return _shared ??= new LocalProxy(() => Http.ActiveProxy, () => Http.NetworkBlocked); }
    }

    static readonly int OwnPid = Environment.ProcessId;
    static readonly HashSet<string> HopByHop = new(StringComparer.OrdinalIgnoreCase)
    {
        "Host", "Connection", "Keep-Alive", "Proxy-Connection", "Proxy-Authorization",
        "Proxy-Authenticate", "TE", "Trailer", "Transfer-Encoding", "Upgrade",
        // a rewritten manifest no longer has the origin's length
        "Content-Length",
        // the relay's handler negotiates and decodes the codings itself
        "Accept-Encoding"
    };

    /// <summary>
    /// The match stops at whitespace, quotes and angle brackets, so a quoted URI="..." attribute
    /// ends at its closing quote.
    /// </summary>
    static readonly Regex AbsoluteUrl = new(@"https?://[^\s""'<>]+", RegexOptions.Compiled);

    readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    readonly CancellationTokenSource _cts = new();
    private readonly Func<ProxyConfig?> _route;
    private readonly Func<bool> _blocked;

    /// <summary>Origin-form requests under this prefix ARE this proxy's own scheme map, not
    /// origin paths - '/r/https/host/path' replays 'https://host/path'.</summary>
    const string RelayPrefix = "/r/";

    HttpClient? _relayClient;
    ProxyConfig? _relayRoute;
    bool _relayBuilt;

    /// <param name="route">Where an upstream connection goes, resolved PER CONNECTION - a
    /// long-lived shared instance (the app-wide one) must follow live changes like the proxy
    /// switch; null or NONE connects straight.</param>
    /// <param name="blocked">Polled per request once the listener exists: a network can open
    /// between a constructor check and the listener coming up, and this is how 'offline' stays
    /// true for the whole life of the instance.</param>
    public LocalProxy(Func<ProxyConfig?> route, Func<bool>? blocked = null)
    {
        _route = route;
        _blocked = blocked ?? (() => false);
        _listener.Start(64);
        // Port 0 lets the OS pick a free port, which is read back here.
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // The accept loop starts here, so the instance serves as soon as the constructor returns.
        _ = Task.Run(AcceptLoopAsync);
    }

    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}/";

    async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch { break; }
            // Each connection runs on its own task, so a slow one never holds up the accept.
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            // The head read and the body relay would otherwise sit in different Nagle buckets.
            client.NoDelay = true;
            var stream = client.GetStream();
            try
            {
                // The listener is loopback-only, so what matters is WHO on this machine may use
                // it: only this process. Checked before a byte is read.
                if (!FromOwnProcess(client))
                {
                    App.Trace("localproxy: refused a connection from another process");
                    await ReplyAsync(stream, "403 Forbidden"); return;
                }
                var (head, extra) = await ReadHeadAsync(stream);
                if (head is null) return;
                var lines = head.Split("\r\n");
                var request = lines[0].Split(' ');
                if (request.Length < 3) { await ReplyAsync(stream, "400 Bad Request"); return; }
                var method = request[0];
                var target = request[1];
                var version = request[2];

                // Re-checked per request, not just when the listener came up: a network can
                // open between the constructor check and this point, and the proxy must then
                // refuse rather than carry.
                if (_blocked()) { await ReplyAsync(stream, "403 Forbidden"); return; }
                if (target.StartsWith(RelayPrefix, StringComparison.Ordinal))
                {
                    await RelayAsync(stream, method, target, lines);
                    return;
                }

                if (method.Equals("CONNECT", StringComparison.OrdinalIgnoreCase))
                {
                    var (chost, cport) = SplitHostPort(target, 443);
                    using var upstream = await OpenAsync(chost, cport);
                    if (upstream is null) { await ReplyAsync(stream, "502 Bad Gateway"); return; }
                    // Sent only after the upstream dial succeeds, so a failed dial can still be
                    // answered with 502.
                    await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
                    var up = upstream.GetStream();
                    // A client may send its first tunnel bytes, such as a TLS hello, right behind
                    // the CONNECT head.
                    if (extra.Length > 0) await up.WriteAsync(extra);
                    await PipeAsync(stream, up);
                    return;
                }

                // Only plain http is accepted in absolute form. https must arrive as a CONNECT.
                if (!Uri.TryCreate(target, UriKind.Absolute, out var uri)
                    || uri.Scheme != Uri.UriSchemeHttp)
                { await ReplyAsync(stream, "400 Bad Request"); return; }

                using var server = await OpenAsync(uri.Host, uri.Port);
                if (server is null) { await ReplyAsync(stream, "502 Bad Gateway"); return; }
                // The upstream server gets origin form: path and query only, without the scheme
                // and host.
                var sb = new StringBuilder($"{method} {uri.PathAndQuery} {version}\r\n");
                foreach (var line in lines.Skip(1))
                {
                    if (line.Length == 0) continue;
                    var name = line.Split(':', 2)[0].Trim();
                    if (name.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("Connection", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("Keep-Alive", StringComparison.OrdinalIgnoreCase))
                        continue;
                    sb.Append(line).Append("\r\n");
                }
                // One exchange per connection, because the pipe ends when either side closes.
                sb.Append("Connection: close\r\n\r\n");
                var net = server.GetStream();
                await net.WriteAsync(Encoding.Latin1.GetBytes(sb.ToString()));
                if (extra.Length > 0) await net.WriteAsync(extra);
                await PipeAsync(stream, net);
            }
            catch { /* one bad connection must not kill the listener */ }
        }
    }

    /// <summary>The loopback URL for an upstream one: same host, same path and query, the
    /// origin spelled in the path under the reserved '/r/' prefix.</summary>
    public string Wrap(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)
            || !(u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)) return url;
        // Host AND port, so the inner scheme's default cannot spell a different endpoint.
        // The userinfo rides in its own segment: it is part of the origin, and the relay sends
        // it as a Basic credential.
        var host = u.GetComponents(UriComponents.HostAndPort, UriFormat.UriEscaped);
        if (u.UserInfo.Length > 0)
            host = Uri.EscapeDataString(Uri.UnescapeDataString(u.UserInfo)) + "@" + host;
        var path = u.GetComponents(UriComponents.PathAndQuery, UriFormat.UriEscaped);
        return $"http://127.0.0.1:{Port}{RelayPrefix}{u.Scheme}/{host}{path}";
    }

    /// <summary>The inverse of <see cref="Wrap"/>: '/r/https/host/path' to an absolute URL,
    /// with any percent-encoded userinfo separated back out. Null for anything that is not
    /// such a path.</summary>
    internal static Uri? Unwrap(string target, out string? userInfo)
    {
        userInfo = null;
        // Callers must pass a target that starts with RelayPrefix. A shorter string throws here.
        var s = target[RelayPrefix.Length..];
        var slash = s.IndexOf('/');
        if (slash <= 0) return null;
        var scheme = s[..slash];
        if (scheme is not ("http" or "https")) return null;
        s = s[(slash + 1)..];
        var cut = s.IndexOfAny(['/', '?']);
        var authority = cut < 0 ? s : s[..cut];
        var rest = cut < 0 ? "/" : s[cut..];
        var at = authority.LastIndexOf('@');
        // Wrap escapes every '@' inside the userinfo, so the last '@' is always the separator.
        if (at >= 0) { userInfo = Uri.UnescapeDataString(authority[..at]); authority = authority[(at + 1)..]; }
        // A query straight after the authority gets a '/' in front, so "host?x" becomes "host/?x".
        return Uri.TryCreate(scheme + "://" + authority + (rest.StartsWith('?') ? "/" + rest : rest), UriKind.Absolute, out var u)
            ? u : null;
    }

    HttpClient RelayClient()
    {
        var route = _route();
        lock (this)
        {
            // Rebuilt when the route changes; the previous client is left alone, so a player
            // mid-stream is never closed under.
            if (_relayBuilt && Equals(route, _relayRoute)) return _relayClient!;
            var handler = new SocketsHttpHandler
            {
                AllowAutoRedirect = false, // relayed verbatim
                UseCookies = false,
                // The handler owns the content codings ('Accept-Encoding' is stripped from the
                // forwarded request), so the body reaches the player decoded.
                AutomaticDecompression = DecompressionMethods.All,
                ConnectTimeout = TimeSpan.FromSeconds(20),
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                MaxConnectionsPerServer = 32
            };
            // Origins are relayed only with a certificate the system trusts.
            handler.SslOptions.RemoteCertificateValidationCallback = (_, _, _, errors) => errors == SslPolicyErrors.None;
            if (route is not null && route.Type != ProxyType.NONE)
            {
                handler.Proxy = new NovaWebProxy(route);
                handler.UseProxy = true;
            }
            else handler.UseProxy = false;
            // Infinite because a relayed media body can stream for as long as it plays. RelayAsync
            // bounds each request with its own token instead.
            _relayClient = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            _relayRoute = route;
            _relayBuilt = true;
            return _relayClient;
        }
    }

    /// <summary>A /r/-relayed request: the URL is this proxy's own scheme map (RelayPrefix), never an
    /// origin path. Headers are forwarded minus hop-by-hop and Host; the body streams through
    /// unchanged, except HLS playlists and DASH manifests, whose URLs are rewritten to come back
    /// through this relay.</summary>
    async Task RelayAsync(Stream client, string method, string target, string[] lines)
    {
        var url = Unwrap(target, out var userInfo);
        if (url is null) { await ReplyAsync(client, "400 Bad Request"); return; }

        var req = new HttpRequestMessage(new HttpMethod(method), url);
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var name = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            if (HopByHop.Contains(name)) continue;
            req.Headers.TryAddWithoutValidation(name, value);
        }
        // Userinfo carried in the /r/ path goes upstream as a Basic credential.
        if (userInfo is not null)
            req.Headers.TryAddWithoutValidation("Authorization", "Basic "
                + Convert.ToBase64String(Encoding.UTF8.GetBytes(userInfo)));

        // This token covers sending up to the response headers and buffering a manifest. The plain
        // body copy below gets no token, so a long stream is not cut off at 30 s.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        HttpResponseMessage resp;
        try { resp = await RelayClient().SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token); }
        catch (Exception ex) { App.Trace($"relay: {Http.Redact(url.ToString())}: {ex.GetType().Name}"); await ReplyAsync(client, "502 Bad Gateway"); return; }
        using (resp)
        {
            var head = new StringBuilder($"HTTP/1.1 {(int)resp.StatusCode} {resp.ReasonPhrase}\r\n");
            // The SAME hop-by-hop handling for BOTH groups; a redirect's Location is wrapped
            // so the client comes back through this relay.
            void Forward(HttpHeaders hs)
            {
                foreach (var (name, values) in hs)
                {
                    // Content-Encoding is dropped because the handler has already decoded the
                    // body.
                    if (HopByHop.Contains(name) || name.Equals("Content-Encoding", StringComparison.OrdinalIgnoreCase)) continue;
                    if (name.Equals("Location", StringComparison.OrdinalIgnoreCase))
                    {
                        var loc = values.FirstOrDefault();
                        // A relative Location is resolved against the upstream URL before it is
                        // wrapped. One that cannot be resolved is dropped.
                        if (loc is not null && Uri.TryCreate(url, loc, out var abs))
                            head.Append($"Location: {Wrap(abs.ToString())}\r\n");
                        continue;
                    }
                    foreach (var v in values) head.Append($"{name}: {v}\r\n");
                }
            }
            Forward(resp.Headers);
            Forward(resp.Content.Headers);

            // The URLs inside a manifest are relative to it; relayed verbatim they would
            // resolve against this proxy instead of the origin.
            var body = await resp.Content.ReadAsStreamAsync(cts.Token);
            // A HEAD reply carries no body to rewrite, so it takes the plain path and gets only
            // the headers.
            if (IsManifest(url, resp) && method != "HEAD")
            {
                using var ms = new MemoryStream();
                await body.CopyToAsync(ms, cts.Token);
                var text = Encoding.UTF8.GetString(ms.ToArray());
                var rewritten = Encoding.UTF8.GetBytes(RewriteManifest(text, url));
                // The length is counted from the rewritten bytes, since the origin's
                // Content-Length was stripped.
                head.Append($"Content-Length: {rewritten.Length}\r\nConnection: close\r\n\r\n");
                await client.WriteAsync(Encoding.Latin1.GetBytes(head.ToString()));
                await client.WriteAsync(rewritten);
                return;
            }

            // Without a known length, the body ends when the connection closes, which the
            // Connection: close header announces.
            if (resp.Content.Headers.ContentLength is { } length
                && !resp.Content.Headers.Contains("Content-Encoding"))
                head.Append($"Content-Length: {length}\r\n");
            head.Append("Connection: close\r\n\r\n");

            await client.WriteAsync(Encoding.Latin1.GetBytes(head.ToString()));
            if (method != "HEAD")
                await body.CopyToAsync(client);
        }
    }

    /// <summary>An HLS playlist or DASH manifest, by declared type or by path.</summary>
    static bool IsManifest(Uri url, HttpResponseMessage resp)
    {
        var type = resp.Content.Headers.ContentType?.MediaType?.ToLowerInvariant() ?? "";
        var path = url.AbsolutePath.ToLowerInvariant();
        return type.Contains("mpegurl") || type.Contains("dash+xml")
               || path.EndsWith(".m3u8") || path.EndsWith(".m3u") || path.EndsWith(".mpd");
    }

    /// <summary>Every URL the player has to fetch must come back to this proxy. HLS (every
    /// absolute URL wrapped, and every root-relative line or <c>URI="/…"</c> attribute resolved
    /// against the manifest's own <paramref name="url"/> and wrapped; plain relative ones already
    /// resolve under the relay) and DASH (<c>BaseURL</c> elements and the
    /// <c>media</c>/<c>initialization</c>/<c>sourceURL</c> attributes).</summary>
    internal string RewriteManifest(string text, Uri url)
    {
        if (text.TrimStart().StartsWith("#EXTM3U", StringComparison.Ordinal))
            return Regex.Replace(AbsoluteUrl.Replace(text, m => Wrap(m.Value)), @"(?m)^/[^\s]*|(?<=URI="")/[^""]*",
                m => Wrap(new Uri(url, m.Value).ToString()));
        // Absolute URLs in an MPD: BaseURL elements AND media/initialization/sourceURL attributes.
        text = Regex.Replace(text, @"(<BaseURL[^>]*>)\s*(https?://[^<\s]+)\s*(</BaseURL>)",
            m => m.Groups[1].Value + Wrap(m.Groups[2].Value) + m.Groups[3].Value);
        return Regex.Replace(text, @"\b(media|initialization|sourceURL)=""(https?://[^""]+)""",
            m => m.Groups[1].Value + "=\"" + Wrap(m.Groups[2].Value) + "\"");
    }

    /// <summary>Dial the host directly, or through the configured SOCKS5 or HTTP proxy.</summary>
    async Task<TcpClient?> OpenAsync(string host, int port)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Resolved per dial: a proxy switch must reach plain relayed connections exactly as it
        // reaches https ones.
        var route = _route();
        var c = new TcpClient { NoDelay = true };
        try
        {
            if (route is null || route.Type == ProxyType.NONE || route.Bypasses(host))
            {
                await c.ConnectAsync(host, port, cts.Token);
                return c;
            }
            await c.ConnectAsync(route.Host, route.Port, cts.Token);
            var s = c.GetStream();
            // Every proxy type other than SOCKS is dialled with an HTTP CONNECT, even for plain
            // http targets.
            if (route.Type == ProxyType.SOCKS) await Socks5ConnectAsync(s, route, host, port, cts.Token);
            else await HttpConnectAsync(s, route, host, port, cts.Token);
            return c;
        }
        catch { c.Dispose(); return null; }
    }

    /// <summary>SOCKS5 CONNECT through the user's own proxy. Hostname type, so the proxy
    /// resolves.</summary>
    internal static async Task Socks5ConnectAsync(Stream s, ProxyConfig p, string host, int port, CancellationToken ct)
    {
        var auth = !string.IsNullOrEmpty(p.User);
        // Greeting: version 5, the number of methods, then the methods. 0 is no authentication and
        // 2 is username/password, which is offered only when a user is set.
        await s.WriteAsync(auth ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 }, ct);
        var greet = await ReadExactAsync(s, 2, ct);
        // 0xFF means the proxy accepted none of the offered methods.
        if (greet[0] != 5 || greet[1] == 0xFF) throw new IOException("SOCKS proxy refused");
        if (greet[1] == 2)
        {
            var (u, pw) = (Encoding.UTF8.GetBytes(p.User ?? ""), Encoding.UTF8.GetBytes(p.Pass ?? ""));
            // Username/password sub-negotiation, version 1. Each field is preceded by its one-byte
            // length.
            await s.WriteAsync(new byte[] { 1, (byte)u.Length }.Concat(u).Concat(new[] { (byte)pw.Length }).Concat(pw).ToArray(), ct);
            if ((await ReadExactAsync(s, 2, ct))[1] != 0) throw new IOException("SOCKS proxy rejected the login");
        }
        // An IP literal goes out as an ADDRESS type.
        byte[] dest;
        if (IPAddress.TryParse(host, out var ip))
            dest = (ip.AddressFamily == AddressFamily.InterNetwork
                    ? new byte[] { 1 }.Concat(ip.GetAddressBytes())
                    : new byte[] { 4 }.Concat(ip.GetAddressBytes())).ToArray();
        else
        {
            var h = Encoding.ASCII.GetBytes(host);
            dest = new byte[] { 3, (byte)h.Length }.Concat(h).ToArray();
        }
        // Version 5, command 1 (CONNECT), reserved 0, the destination, then the port in big-endian
        // order.
        await s.WriteAsync(new byte[] { 5, 1, 0 }.Concat(dest).Concat(new[] { (byte)(port >> 8), (byte)port }).ToArray(), ct);
        var rep = await ReadExactAsync(s, 4, ct);
        if (rep[1] != 0) throw new IOException($"SOCKS connect failed ({rep[1]})");
        // Byte 3 is the bound address type. IPv4 has 4 bytes, IPv6 has 16, and a hostname has one
        // length byte followed by the name. The 2-byte port is consumed together with the address
        // on the next line.
        int skip = rep[3] switch { 1 => 4, 4 => 16, 3 => (await ReadExactAsync(s, 1, ct))[0], _ => throw new IOException("Bad SOCKS reply") };
        await ReadExactAsync(s, skip + 2, ct);
    }

    static async Task HttpConnectAsync(Stream s, ProxyConfig p, string host, int port, CancellationToken ct)
    {
        var sb = new StringBuilder($"CONNECT {host}:{port} HTTP/1.1\r\nHost: {host}:{port}\r\n");
        if (!string.IsNullOrEmpty(p.User))
            sb.Append($"Proxy-Authorization: Basic {Convert.ToBase64String(Encoding.UTF8.GetBytes(p.User + ":" + p.Pass))}\r\n");
        await s.WriteAsync(Encoding.ASCII.GetBytes(sb.Append("\r\n").ToString()), ct);
        var (head, _) = await ReadHeadAsync(s, ct);
        // The status code is the second word of the status line, and only 200 opens the tunnel.
        if (head is null || head.Split(' ').ElementAtOrDefault(1) != "200")
            throw new IOException("HTTP proxy refused CONNECT");
    }

    static async Task PipeAsync(Stream a, Stream b)
    {
        // WhenAny returns as soon as either direction ends. The caller's using blocks then dispose
        // both sockets, which ends the other copy.
        var up = a.CopyToAsync(b);
        var down = b.CopyToAsync(a);
        await Task.WhenAny(up, down);
    }

    static Task ReplyAsync(Stream s, string status)
        => s.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n")).AsTask();

    static async Task<(string? head, byte[] extra)> ReadHeadAsync(Stream s, CancellationToken ct = default)
    {
        // A head over 16384 bytes returns null, and the caller closes the connection without
        // replying.
        var buf = new byte[16384];
        var n = 0;
        while (n < buf.Length)
        {
            var read = await s.ReadAsync(buf.AsMemory(n), ct);
            if (read <= 0) return (null, Array.Empty<byte>());
            n += read;
            var end = buf.AsSpan(0, n).IndexOf("\r\n\r\n"u8);
            if (end >= 0)
                return (Encoding.Latin1.GetString(buf, 0, end), buf[(end + 4)..n]);
        }
        return (null, Array.Empty<byte>());
    }

    static async Task<byte[]> ReadExactAsync(Stream s, int count, CancellationToken ct)
    {
        var b = new byte[count];
        await s.ReadExactlyAsync(b, ct);
        return b;
    }

    /// <summary>"host:port", "host" or "[v6]:port" - without a port the default is used.</summary>
    static (string host, int port) SplitHostPort(string target, int defaultPort)
    {
        if (target.StartsWith('['))
        {
            var end = target.IndexOf(']');
            // Example: "[::1]:8443" has ']' at index 4, so the port is read from index 6.
            return (target[1..end],
                end + 2 <= target.Length && int.TryParse(target[(end + 2)..], out var p) ? p : defaultPort);
        }
        var i = target.LastIndexOf(':');
        // i > 0 leaves a bare "host" with the default port.
        return i > 0 && int.TryParse(target[(i + 1)..], out var port)
            ? (target[..i], port)
            : (target, defaultPort);
    }

    [DllImport("iphlpapi.dll", SetLastError = true)]
    static extern uint GetExtendedTcpTable(nint table, ref int size, bool order, int af, int tableClass, uint reserved);

    [StructLayout(LayoutKind.Sequential)]
    struct MIB_TCPROW_OWNER_PID { public uint State, LocalAddr, LocalPort, RemoteAddr, RemotePort, OwningPid; }

    /// <summary>GetExtendedTcpTable ports are in network byte order in the low word of their DWORD.</summary>
    internal static int NetworkToHostPort(uint networkOrder) => ((int)networkOrder & 0xFF) << 8 | (int)networkOrder >>> 8 & 0xFF;

    /// <summary>Owner PID of the IPv4 TCP connection with these endpoints, from the OS's
    /// connection table; -1 when there is none.</summary>
    static int OwnerPid(int localPort, int remotePort)
    {
        var size = 0;
        // Sizing call with a null buffer: it only writes the needed size. 2 is AF_INET, so only
        // IPv4 rows are listed, which covers the IPv4 loopback listener.
        GetExtendedTcpTable(0, ref size, false, 2, 5 /*TCP_TABLE_OWNER_PID_CONNECTIONS*/, 0);
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            uint rc;
            // A connection opened since the sizing call makes the table larger: grow to the size given and ask again.
            while ((rc = GetExtendedTcpTable(buffer, ref size, false, 2, 5, 0)) == 122 /*ERROR_INSUFFICIENT_BUFFER*/)
                buffer = Marshal.ReAllocHGlobal(buffer, size);
            if (rc != 0) throw new System.ComponentModel.Win32Exception((int)rc);
            // The table starts with a DWORD row count, and the rows follow at offset 4.
            var rows = Marshal.ReadInt32(buffer);
            var rowSize = Marshal.SizeOf<MIB_TCPROW_OWNER_PID>();
            for (var i = 0; i < rows; i++)
            {
                var row = Marshal.PtrToStructure<MIB_TCPROW_OWNER_PID>(buffer + 4 + i * rowSize);
                if (NetworkToHostPort(row.LocalPort) == localPort && NetworkToHostPort(row.RemotePort) == remotePort)
                    return (int)row.OwningPid;
            }
            return -1;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>Did THIS process open the connection? Another local client must not ride the
    /// relay.</summary>
    bool FromOwnProcess(TcpClient client)
    {
        if (client.Client.RemoteEndPoint is not IPEndPoint remote) return false;
        // The client's side of the socket is the row whose local port is the client's port and
        // whose remote port is this listener's Port. The listener's own row has the two ports
        // swapped, so it never matches. A lookup failure refuses the connection rather than
        // letting it through.
        try { return OwnerPid(remote.Port, Port) == OwnPid; }
        catch { return false; }
    }

    public void Dispose() { _cts.Cancel(); try { _listener.Stop(); } catch { } }
}
