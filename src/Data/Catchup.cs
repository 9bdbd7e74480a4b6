using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Nova.Models;

namespace Nova.Data;

/// <summary>
/// Builds a playable archive URL for a programme and channel. IPTV
/// providers replay past programmes from the live stream itself — there is
/// no separate archive file — but each one expresses it differently, so
/// this normalises the handful of real conventions into one call site.
/// </summary>
public static partial class Catchup
{
    /// <summary>True if <paramref name="ch"/> advertised catchup at all; callers check this rather than guessing per-mode.</summary>
    public static bool Supports(Channel ch) => ch.Archive && (ch.CatchupType != null || ch.CatchupSource != null);

    // XMLTV has no duration field — it has start and stop. `p.StopMs - p.StartMs`
    // is the only way to recover length, and some channels require it as a token.
    public static string? BuildUrl(Channel ch, Programme p, long nowMs)
    {
        var start = DateTimeOffset.FromUnixTimeMilliseconds(p.StartMs);
        var end = DateTimeOffset.FromUnixTimeMilliseconds(p.StopMs);
        // Unix seconds are taken from the millisecond values; now is also truncated to whole
        // seconds, so nowMs 1700000000999 gives 1700000000.
        long s = start.ToUnixTimeSeconds(), e = end.ToUnixTimeSeconds(), now = nowMs / 1000;
        // A zero or negative span, from a missing or bad stop time, is raised to one minute so
        // tokens and paths never carry a zero length. A 90-minute programme gives dur = 5400.
        long dur = Math.Max(60, e - s);

        string mode = (ch.CatchupType ?? "default").Trim().ToLowerInvariant();
        string baseUrl = ch.StreamUrl;
        // A stream URL that already has a query gets "&" so the added parameters extend it rather
        // than start a second query.
        string join = baseUrl.Contains('?') ? "&" : "?";

        switch (mode)
        {
            case "append":
                // The provider gives us the exact server-specific suffix/template
                // (e.g. xtream's "&timesh=1&utc={start}"). We append it verbatim.
                return baseUrl + Expand(ch.CatchupSource ?? (join + "utc={utc}&lutc={lutc}"), start, end, s, e, now, dur);

            case "shift":
            case "timeshift":
                return $"{baseUrl}{join}utc={s}&lutc={now}";

            case "flussonic":
            case "flussonic-hls":
            case "flussonic-ts":
            case "fs":
                // Flussonic (Ministra, most "Stalker-style" panels that actually
                // expose a plain HLS archive URL) replays a past programme by
                // swapping the live segment filename for a dated one at the same
                // path, rather than by adding query parameters. E.g. a live
                // ".../index-<token>.m3u8" becomes "...index-<start>-<dur>.m3u8".
                // The <dur> suffix makes the server return a bounded playlist.
                if (baseUrl.Contains(".m3u8"))
                    return Regex.Replace(baseUrl, @"/(index|video|mono)[^/]*\.m3u8", $"/$1-{s}-{dur}.m3u8");
                // flussonic-ts is the plain MPEG-TS variant — same dated-filename
                // idea, just ".ts" instead of a variant playlist.
                return Regex.Replace(baseUrl, @"/(mpegts|video\.ts)$", $"/timeshift_abs-{s}.ts");

            case "xc":
                // Xtream Codes' legacy path form: <base>/timeshift/<user>/<pass>/<minutes>/YYYY-MM-DD:HH-mm/<stream>.ts
                // The clock part is written in local time.
                var m = Regex.Match(baseUrl, @"^(?<base>https?://[^/]+)/(?:live/)?(?<user>[^/]+)/(?<pass>[^/]+)/(?<id>\d+)(?<ext>\.\w+)?$");
                if (!m.Success) return null; // not an Xtream URL — the general `timeshift.php` form would need client details we don't have
                string when = start.LocalDateTime.ToString("yyyy-MM-dd:HH-mm", System.Globalization.CultureInfo.InvariantCulture);
                // The minutes segment is dur / 60 with integer division, so 5400 seconds gives 90
                // and 5430 also gives 90.
                return $"{m.Groups["base"]}/timeshift/{m.Groups["user"]}/{m.Groups["pass"]}/{dur / 60}/{when}/{m.Groups["id"]}{(m.Groups["ext"].Success ? m.Groups["ext"].Value : ".ts")}";

            default:
                string? src = ch.CatchupSource;
                // With no template this uses the same utc/lutc query form as the shift modes.
                if (src == null) return $"{baseUrl}{join}utc={s}&lutc={now}";
                // Some feeds give a full replacement URL rather than a suffix to append
                if (src.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return Expand(src, start, end, s, e, now, dur);
                // A relative template is appended to the live URL as it stands; it is expected to
                // carry its own "?" or "&".
                return baseUrl + Expand(src, start, end, s, e, now, dur);
        }
    }

    /// <summary>
    /// A custom-pattern token: `{name}` or `{name:arg}`, optionally prefixed
    /// with `$`. Single-letter tokens `{Y}`, `{m}`, `{d}`, `{H}`, `{M}`, `{S}`
    /// expand to parts of the start time; named tokens carry unix seconds or,
    /// with a date pattern argument such as `{utc:YmdHis}`, a formatted date.
    /// XMLTV gives us start and stop, never a duration field, so it arrives
    /// as its own token here rather than needing every caller to derive it.
    /// </summary>
    // The optional leading `$` is consumed with the token so that `${...}` forms
    // leave no literal `$` in the URL.
    [GeneratedRegex(@"\$?\{(?<name>[a-z]+)(?::(?<arg>[^}]+))?\}", RegexOptions.IgnoreCase)]
    private static partial Regex TokenRx();

    private static string Expand(string tpl, DateTimeOffset start, DateTimeOffset end, long s, long e, long now, long dur)
        => TokenRx().Replace(tpl, m =>
        {
            string name = m.Groups["name"].Value;
            string key = name.ToLowerInvariant();
            string? arg = m.Groups["arg"].Success ? m.Groups["arg"].Value : null;
            // Every date part is written in UTC, unlike the xc path, which uses local time.
            DateTime u = start.UtcDateTime;
            // Single letters are matched case-sensitively, because "m" is month and "M" is minute.
            // Longer names are matched without case, and a letter outside the six is left as
            // written.
            return name.Length == 1 ? name switch
            {
                "Y" => u.ToString("yyyy"),
                "m" => u.ToString("MM"),
                "d" => u.ToString("dd"),
                "H" => u.ToString("HH"),
                "M" => u.ToString("mm"),
                "S" => u.ToString("ss"),
                _ => m.Value,
            } : key switch
            {
                // utc/start/timestamp all mean the programme's start. utcend uses end's.
                // A non-numeric argument such as `{utc:YmdHis}` is a date pattern;
                // otherwise the token is unix seconds.
                "utc" or "start" or "timestamp" => arg != null && !char.IsDigit(arg[0]) ? FormatDate(u, arg) : s.ToString(),
                "now" or "lutc" => now.ToString(),
                "end" or "utcend" => arg != null && !char.IsDigit(arg[0]) ? FormatDate(end.UtcDateTime, arg) : e.ToString(),
                "duration" => ScaleNum(dur, ref arg).ToString(),
                // offset from "now" — how far back the programme started relative
                // to the live edge. A few panels want this instead of an absolute
                // start, particularly where the live URL is itself a session token.
                "offset" => ScaleNum(Math.Max(0, now - s), ref arg).ToString(),
                _ => m.Value, // unknown token — pass it through rather than silently dropping it
            };
        });

    /// <summary>Maps a Y/m/d H/M/S date pattern (minutes and seconds also as PHP's i/s) onto DateTime.ToString formats; other characters are copied as they are.</summary>
    private static string FormatDate(DateTime u, string pattern)
    {
        var sb = new StringBuilder();
        // Each pattern letter expands by itself, so "Ymd-His" at 2024-03-05 07:08:09 UTC gives
        // "20240305-070809".
        foreach (char c in pattern) sb.Append(c switch
        {
            'Y' => u.ToString("yyyy"),
            'm' => u.ToString("MM"),
            'd' => u.ToString("dd"),
            'H' => u.ToString("HH"),
            'M' or 'i' => u.ToString("mm"),
            'S' or 's' => u.ToString("ss"),
            _ => c.ToString(),
        });
        return sb.ToString();
    }

    /// <summary>A numeric token with an optional divisor — `{duration:60}` gives seconds→minutes, no decimals.</summary>
    private static long ScaleNum(long v, ref string? arg) => arg != null && long.TryParse(arg, out long d) && d > 0 ? v / d : v;
}

/// <summary>
/// Versioned gzip-compressed binary caches — the workspace and the EPG each
/// live in one file under %LOCALAPPDATA% keyed by playlist id. A saved
/// playlist then opens without re-fetching or re-parsing a single line.
/// The playlist file is protected with the same DPAPI scope as accounts.
///
/// All failures are swallowed: a cold start just re-fetches, and a corrupt
/// cache must never stop the window from opening.
/// </summary>
public static class DiskCache
{
    private static readonly object Gate = new();
    public static string Dir { get; } = Path.Combine(AppPaths.Local, "cache");

    private static string ContentPath(long id) => Path.Combine(Dir, $"playlist_{id}.dat");
    private static string GuidePath(long id) => Path.Combine(Dir, $"guide_{id}.dat");

    // "NVC1"/"NVG1" — versioned so a format change reads as a miss, not garbage.
    private const int ContentMagic = 0x3143564E, GuideMagic = 0x3147564E, Version = 2;

    // ─── Playlist ───

    public static void SaveContent(long id, string sourceKey, PlaylistContent c)
    {
        try
        {
            using var raw = new MemoryStream();
            using (var gz = new GZipStream(raw, CompressionLevel.Fastest, leaveOpen: true))
            using (var w = new BinaryWriter(gz))
            {
                // The field order here must stay identical to LoadContent and to ReadChannel. Any
                // change to it needs a new Version.
                w.Write(ContentMagic); w.Write(Version);
                w.Write(DateTime.UtcNow.Ticks);
                w.Write(sourceKey);
                WriteS(w, c.DetectedEpgUrl);
                // The three lists are written in a fixed order, Live, Movies, Series; LoadContent
                // assigns them back by position.
                foreach (var list in new[] { c.Live, c.Movies, c.Series })
                {
                    w.Write(list.Count);
                    foreach (var ch in list) WriteChannel(w, ch);
                }
            }
            Write(ContentPath(id), Secure.Protect(raw.ToArray()));
        }
        catch { }
    }

    public static (PlaylistContent content, DateTime cachedUtc)? LoadContent(long id, string sourceKey)
    {
        try
        {
            string path = ContentPath(id);
            if (!File.Exists(path)) return null;
            using var gz = new GZipStream(new MemoryStream(Secure.Unprotect(File.ReadAllBytes(path))), CompressionMode.Decompress);
            using var r = new BinaryReader(new BufferedStream(gz, 128 * 1024));
            // Magic and version are checked first, so an older layout is treated as a miss before
            // any field is read in the wrong order. The trailing catch also covers truncated
            // files.
            if (r.ReadInt32() != ContentMagic || r.ReadInt32() != Version) return null;
            var cached = new DateTime(r.ReadInt64(), DateTimeKind.Utc);
            // A stored source key that differs from the requested one means the cache belongs to
            // another source, and the caller fetches again.
            if (r.ReadString() != sourceKey) return null;
            string? detected = ReadS(r);
            var lists = new List<Channel>[3];
            for (int i = 0; i < 3; i++)
            {
                int n = r.ReadInt32();
                var list = new List<Channel>(n);
                for (int j = 0; j < n; j++) list.Add(ReadChannel(r));
                lists[i] = list;
            }
            // Normalise runs on every load, so a cached list ends in the same state as a freshly
            // parsed one.
            var c = new PlaylistContent { Live = lists[0], Movies = lists[1], Series = lists[2], DetectedEpgUrl = detected }.Normalise();
            return (c, cached);
        }
        catch { return null; }
    }

    private static void WriteChannel(BinaryWriter w, Channel c)
    {
        w.Write(c.Id); w.Write(c.Name); w.Write(c.StreamUrl);
        WriteS(w, c.LogoUrl); w.Write(c.Group);
        // Save the real EPG id, never the provisional name key — a later gsub
        // rename must be able to upgrade this channel and have it stick.
        WriteS(w, c.EpgId?.StartsWith(PlaylistContent.NameKeyPrefix, StringComparison.Ordinal) == true ? null : c.EpgId);
        w.Write((byte)c.Kind);
        // Bit 1 is NeedsStalkerResolve and bit 2 is Archive. ReadChannel decodes the same bits, so
        // both sides must change together.
        byte flags = (byte)((c.NeedsStalkerResolve ? 1 : 0) | (c.Archive ? 2 : 0));
        w.Write(flags); w.Write(c.ArchiveDays);
        WriteS(w, c.StreamId); WriteS(w, c.CatchupType); WriteS(w, c.CatchupSource);
    }

    private static Channel ReadChannel(BinaryReader r)
    {
        string id = r.ReadString(), name = r.ReadString(), url = r.ReadString();
        string? logo = ReadS(r); string group = r.ReadString(); string? epg = ReadS(r);
        var kind = (ContentKind)r.ReadByte();
        byte flags = r.ReadByte();
        int days = r.ReadInt32();
        return new Channel
        {
            Id = id, Name = name, StreamUrl = url, LogoUrl = logo, Group = group, EpgId = epg, Kind = kind,
            NeedsStalkerResolve = (flags & 1) != 0, Archive = (flags & 2) != 0, ArchiveDays = days,
            StreamId = ReadS(r), CatchupType = ReadS(r), CatchupSource = ReadS(r),
        };
    }

    // ─── EPG ───

    public static void SaveGuide(long id, string sourceKey, Dictionary<string, List<Programme>> guide)
    {
        try
        {
            // Dedupe shared lists: the name fallback stores the same list
            // under every alias of a channel.
            var lists = new List<List<Programme>>();
            // Reference equality is required here: two different lists with equal contents must
            // stay separate, and only the very same list object is shared.
            var index = new Dictionary<List<Programme>, int>(ReferenceEqualityComparer.Instance);
            foreach (var p in guide.Values) if (!index.ContainsKey(p)) { index[p] = lists.Count; lists.Add(p); }

            using var raw = new MemoryStream();
            using (var gz = new GZipStream(raw, CompressionLevel.Fastest, leaveOpen: true))
            using (var w = new BinaryWriter(gz))
            {
                w.Write(GuideMagic); w.Write(Version);
                w.Write(DateTime.UtcNow.Ticks);
                w.Write(sourceKey);
                w.Write(lists.Count);
                foreach (var list in lists)
                {
                    // The channel id is taken from the first programme, so all programmes in one
                    // list are assumed to share it. An empty list stores "" and is dropped again
                    // on load.
                    w.Write(list.Count > 0 ? list[0].ChannelId : "");
                    w.Write(list.Count);
                    foreach (var p in list)
                    {
                        w.Write(p.Title); WriteS(w, p.Description);
                        w.Write(p.StartMs); w.Write(p.StopMs);
                        WriteS(w, p.Category);
                    }
                }
                w.Write(guide.Count);
                // Each key stores an index into the deduplicated lists, so aliases point back to
                // one shared list after loading.
                foreach (var (key, list) in guide) { w.Write(key); w.Write(index[list]); }
            }
            Write(GuidePath(id), raw.ToArray());
        }
        catch { }
    }

    public static (Dictionary<string, List<Programme>> guide, DateTime cachedUtc)? LoadGuide(long id, string sourceKey)
    {
        try
        {
            string path = GuidePath(id);
            if (!File.Exists(path)) return null;
            using var gz = new GZipStream(File.OpenRead(path), CompressionMode.Decompress);
            using var r = new BinaryReader(new BufferedStream(gz, 128 * 1024));
            if (r.ReadInt32() != GuideMagic || r.ReadInt32() != Version) return null;
            var cached = new DateTime(r.ReadInt64(), DateTimeKind.Utc);
            if (r.ReadString() != sourceKey) return null;

            // The cutoff is 192 hours before the current time, so the guide shrinks on each load
            // without being rewritten.
            long cutoffMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 192 * 3600_000L;
            var lists = new List<Programme>[r.ReadInt32()];
            for (int i = 0; i < lists.Length; i++)
            {
                string cid = r.ReadString();
                int n = r.ReadInt32();
                var list = new List<Programme>(n);
                for (int j = 0; j < n; j++)
                {
                    string title = r.ReadString(); string? desc = ReadS(r);
                    long a = r.ReadInt64(), b = r.ReadInt64(); string? cat = ReadS(r);
                    if (b >= cutoffMs) list.Add(new Programme(cid, title, desc, a, b, cat)); // programmes that ended before the cutoff are dropped
                }
                lists[i] = list;
            }
            int count = r.ReadInt32();
            var guide = new Dictionary<string, List<Programme>>(count, StringComparer.Ordinal);
            for (int i = 0; i < count; i++)
            {
                string key = r.ReadString();
                // An index outside the stored range throws, and the catch turns that into a cache
                // miss.
                var list = lists[r.ReadInt32()];
                // Keys whose list ends up empty after the cutoff are left out, so a lookup misses
                // instead of returning an empty guide.
                if (list.Count > 0) guide[key] = list;
            }
            return (guide, cached);
        }
        catch { return null; }
    }

    // ─── Sidecars ───
    // The channel list the background EPG refresh needs to retry a failed XMLTV
    // fetch. Without it, a session that opens before the feed answers never gets
    // programme data at all: the bucketing step needs the channel list, and that
    // only exists once the playlist finishes.

    private static string ChannelsPath(long id) => Path.Combine(Dir, $"guidechannels_{id}.dat");

    private const int SidecarVersion = 2;

    public static void SaveGuideChannels(long id, string sourceKey, IReadOnlyDictionary<string, string> channels)
    {
        try
        {
            using var raw = new MemoryStream();
            using (var gz = new GZipStream(raw, CompressionLevel.Fastest, leaveOpen: true))
            using (var w = new BinaryWriter(gz))
            {
                // This file shares GuideMagic with the guide cache, but SidecarVersion comes next
                // in the same place. Bumping one version does not invalidate the other file.
                w.Write(GuideMagic); w.Write(SidecarVersion); w.Write(sourceKey);
                w.Write(channels.Count);
                foreach (var (name, xid) in channels) { w.Write(name); w.Write(xid); }
            }
            Write(ChannelsPath(id), raw.ToArray());
        }
        catch { }
    }

    public static Dictionary<string, string>? LoadGuideChannels(long id, string sourceKey)
    {
        try
        {
            string path = ChannelsPath(id);
            if (!File.Exists(path)) return null;
            using var gz = new GZipStream(File.OpenRead(path), CompressionMode.Decompress);
            using var r = new BinaryReader(gz);
            if (r.ReadInt32() != GuideMagic || r.ReadInt32() != SidecarVersion || r.ReadString() != sourceKey) return null;
            int n = r.ReadInt32();
            // Names are looked up without case. Duplicate names that differ only in case collapse,
            // and the last one read wins.
            var d = new Dictionary<string, string>(n, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < n; i++) d[r.ReadString()] = r.ReadString();
            return d;
        }
        catch { return null; }
    }

    public static void Delete(long id)
    {
        lock (Gate)
        {
            try { File.Delete(ContentPath(id)); } catch { }
            try { File.Delete(GuidePath(id)); } catch { }
            try { File.Delete(ChannelsPath(id)); } catch { }
        }
    }

    /// <summary>Removes cache files for playlists no longer in <paramref name="liveIds"/> — called at startup so deleted playlists don't leak disk forever.</summary>
    public static void Prune(IEnumerable<long> liveIds)
    {
        try
        {
            if (!Directory.Exists(Dir)) return;
            // An empty liveIds deletes every cache file that carries an id.
            var keep = liveIds.ToHashSet();
            foreach (string f in Directory.EnumerateFiles(Dir, "*.dat"))
            {
                string name = Path.GetFileNameWithoutExtension(f);
                // The id is the text after the last underscore, so every "*_<id>.dat" file here is
                // covered, whatever its prefix. Files without a numeric suffix are left alone.
                int us = name.LastIndexOf('_');
                if (us > 0 && long.TryParse(name[(us + 1)..], out long fid) && !keep.Contains(fid))
                    try { File.Delete(f); } catch { }
            }
        }
        catch { }
    }

    public static long SizeBytes()
    {
        try { return Directory.Exists(Dir) ? new DirectoryInfo(Dir).EnumerateFiles().Sum(f => f.Length) : 0; }
        catch { return 0; }
    }

    public static void Clear()
    {
        lock (Gate)
        {
            try
            {
                if (!Directory.Exists(Dir)) return;
                foreach (string f in Directory.EnumerateFiles(Dir)) { try { File.Delete(f); } catch { } }
            }
            catch { }
        }
    }

    private static void Write(string path, byte[] data)
    {
        // Gate serialises writes against Delete and Clear. Reads don't take it and depend on
        // WriteAtomic never exposing a half-written file.
        lock (Gate)
        {
            Directory.CreateDirectory(Dir);
            AppPaths.WriteAtomic(path, data);
        }
    }

    /// <summary>
    /// A bool presence flag comes before the value, so null and "" stay distinct when read back.
    /// </summary>
    private static void WriteS(BinaryWriter w, string? s) { w.Write(s != null); if (s != null) w.Write(s); }
    private static string? ReadS(BinaryReader r) => r.ReadBoolean() ? r.ReadString() : null;
}

/// <summary>Result of parsing one or more XMLTV feeds — programmes plus how well their ids matched the playlist.</summary>
public sealed class XmltvResult
{
    /// <summary>
    /// Lookups here ignore case, unlike the Ordinal dictionary that LoadGuide rebuilds.
    /// </summary>
    public Dictionary<string, List<Programme>> ByChannel { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Old name-key → real XMLTV id, for channels whose advertised tvg-id matched no programmes.</summary>
    public Dictionary<string, string> NameMatches { get; } = new(StringComparer.Ordinal);
    /// <summary>Raw feed id → display-name, for every channel the feed declares.</summary>
    public Dictionary<string, string> Channels { get; } = new(StringComparer.OrdinalIgnoreCase);
}
