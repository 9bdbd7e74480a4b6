using Nova.Models;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Nova.Data;

/// <summary>
/// Minimal Stalker Middleware client (MAG portals) covering what is needed to get channel
/// lists: handshake → get_profile → itv/get_all_channels (+ get_genres) → create_link when a
/// channel is opened. A failed call re-handshakes once, and an endpoint fallback is handled.
/// </summary>
public sealed partial class StalkerClient
{
    private readonly string _base;
    private readonly string _mac;
    private string? _token;
    private readonly string[] _endpoints;
    private string _endpoint;
    public const string MagUserAgent = "Mozilla/5.0 (QtEmbedded; U; Linux; C) AppleWebKit/533.3 (KHTML, like Gecko) MAG200 stbapp ver: 2 rev: 250 Safari/533.3";

    /// <summary>Serializes handshakes so parallel callers share one session.</summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public StalkerClient(string portalUrl, string mac)
    {
        _base = portalUrl.Trim().TrimEnd('/');
        if (_base.EndsWith("/c", StringComparison.OrdinalIgnoreCase)) _base = _base[..^2];
        _mac = mac.Trim();
        _endpoints = new[]
        {
            _base + "/portal.php",
            _base + "/stalker_portal/server/load.php",
            _base + "/server/load.php"
        };
        // Used until a call succeeds; CallAsync then pins whichever endpoint answered.
        _endpoint = _endpoints[0];
    }

    private Dictionary<string, string> Headers(bool withToken)
    {
        var h = new Dictionary<string, string>
        {
            ["User-Agent"] = MagUserAgent,
            ["X-User-Agent"] = "Model: MAG250; Link: WiFi",
            ["Cookie"] = "mac=" + Uri.EscapeDataString(_mac) + "; stb_lang=en; timezone=Europe/London",
            ["Referer"] = _base + "/c/",
            ["Accept"] = "*/*"
        };
        // The handshake itself goes out without a bearer token, and nothing is sent before one
        // exists.
        if (withToken && _token != null) h["Authorization"] = "Bearer " + _token;
        return h;
    }

    private async Task<JsonElement> CallAsync(string query, bool withToken = true, CancellationToken ct = default)
    {
        Exception? lastError = null;
        // With no session yet, every known endpoint is probed in order. Once a token exists, only
        // the endpoint that issued it is used, since the token belongs to that endpoint.
        var eps = _token == null ? _endpoints : new[] { _endpoint };
        foreach (var ep in eps)
        {
            try
            {
                var json = await Http.GetStringAsync(ep + "?" + query + "&JsHttpRequest=1-xml", Headers(withToken), ct, 45);
                var root = J.Parse(json);
                // Only a response that parses as JSON pins the endpoint, so an HTML error page
                // moves on to the next candidate.
                _endpoint = ep;
                return root;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { lastError = ex; }
        }
        throw lastError ?? new InvalidOperationException("Portal unreachable");
    }

    public async Task HandshakeAsync(CancellationToken ct = default)
    {
        // The empty token parameter asks the portal to issue a new one.
        var r = await CallAsync("type=stb&action=handshake&token=", withToken: false, ct: ct);
        var js = J.Obj(r, "js");
        _token = J.Str(js.GetValueOrDefault(), "token")
                 ?? throw new InvalidOperationException("Stalker handshake failed — no token returned");
        // get_profile finalizes the session for some portals (best effort).
        try { await CallAsync("type=stb&action=get_profile&hd=1&auth_second_step=0&num_banks=1&stb_type=MAG250", ct: ct); }
        catch { /* non-critical */ }
    }

    /// <summary>Establishes the session unless it already exists. Takes _lock itself, so it must
    /// not be called while holding it.</summary>
    private async Task EnsureSessionAsync(CancellationToken ct)
    {
        // Fast path without the lock; the second null check inside the lock stops parallel callers
        // from each running a handshake.
        if (_token != null) return;
        await _lock.WaitAsync(ct);
        try { if (_token == null) await HandshakeAsync(ct); }
        finally { _lock.Release(); }
    }

    /// <summary>Fetches the full channel list (live). Groups are resolved from genres.</summary>
    public Task<PlaylistContent> LoadAllAsync(CancellationToken ct = default) =>
        WithSessionAsync(() => LoadAllOnceAsync(ct), ct);

    private async Task<PlaylistContent> LoadAllOnceAsync(CancellationToken ct)
    {
        var genres = new Dictionary<string, string>();
        try
        {
            var g = J.Arr(await CallAsync("type=itv&action=get_genres", ct: ct), "js");
            foreach (var item in g)
            {
                var id = J.Str(item, "id");
                // A genre without a title still maps, so its channels land in "Uncategorized"
                // instead of being lost.
                if (id != null) genres[id] = J.Str(item, "title") ?? "Uncategorized";
            }
        }
        catch { /* some portals don't expose genres */ }

        var js = J.Obj(await CallAsync("type=itv&action=get_all_channels", ct: ct), "js");
        if (js == null) throw new InvalidOperationException("The portal didn't return a channel list");
        var live = new List<Channel>();
        var chans = J.Arr(js.Value, "data");
        foreach (var ch in chans)
        {
            var cmd = J.Str(ch, "cmd");
            // A channel without a cmd has nothing to pass to create_link, so it is dropped.
            if (cmd == null) continue;
            var logo = J.NullIfBlank(J.Str(ch, "logo"));
            // Relative logo names are resolved against the portal's logo folder, e.g. "12.png"
            // becomes "<base>/stalker_portal/misc/logos/320/12.png"; a path from the root, against
            // the portal's host.
            if (logo != null && !logo.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                logo = logo.StartsWith('/') ? new Uri(new Uri(_base), logo).ToString() : _base + "/stalker_portal/misc/logos/320/" + logo;
            live.Add(new Channel
            {
                Id = "stk_" + J.Str(ch, "id"),
                Name = J.Str(ch, "name") ?? "Channel",
                StreamUrl = cmd, // "ffmpeg <url>" — resolved lazily via create_link on play
                LogoUrl = logo,
                Group = genres.GetValueOrDefault(J.Str(ch, "tv_genre_id") ?? "", "Uncategorized"),
                Kind = ContentKind.LIVE,
                NeedsStalkerResolve = true
            });
        }
        return new PlaylistContent { Live = live };
    }

    /// <summary>Runs a Stalker call, re-handshaking once if it fails (e.g. an expired token).
    /// The re-handshake is serialized on _lock so parallel callers share one new session.</summary>
    private async Task<T> WithSessionAsync<T>(Func<Task<T>> call, CancellationToken ct)
    {
        await EnsureSessionAsync(ct);
        // Remembers which session this attempt used. If another caller has already replaced it by
        // the time this one fails, it just retries on the new session instead of handshaking
        // again.
        var token = _token;
        try { return await call(); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch
        {
            await _lock.WaitAsync(ct);
            try
            {
                if (_token == token) { _token = null; await HandshakeAsync(ct); }
            }
            finally { _lock.Release(); }
            // Only one retry; a second failure propagates to the caller.
            return await call();
        }
    }

    /// <summary>Creates a playable URL for a channel cmd ("ffmpeg http://..." style).</summary>
    public Task<string> CreateLinkAsync(string cmd, CancellationToken ct = default) =>
        WithSessionAsync(() => CreateLinkOnceAsync(cmd, ct), ct);

    private async Task<string> CreateLinkOnceAsync(string cmd, CancellationToken ct)
    {
        var q = "type=itv&action=create_link&cmd=" + Uri.EscapeDataString(cmd) +
                "&series=&forced_storage=undefined&disable_ad=0&download=0";
        var js = J.Obj(await CallAsync(q, ct: ct), "js");
        var url = J.Str(js.GetValueOrDefault(), "cmd")
                  ?? throw new InvalidOperationException("Portal refused to create stream link");
        var idx = url.IndexOf("http", StringComparison.OrdinalIgnoreCase);
        if (idx > 0) url = url[idx..];
        return url.Trim();
    }

    [GeneratedRegex("^([0-9A-Fa-f]{2}:){5}[0-9A-Fa-f]{2}$")]
    private static partial Regex MacRegex();

    /// <summary>
    /// Accepts six colon-separated hex pairs, e.g. "00:1A:2B:3C:4D:5E". Surrounding whitespace is
    /// ignored, matching the trim in the constructor.
    /// </summary>
    public static bool IsValidMac(string mac) => MacRegex().IsMatch(mac.Trim());
}
