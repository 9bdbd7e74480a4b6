using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Nova.Models;

namespace Nova.Data;

/// <summary>
/// EPG fetch + cache + NOW/NEXT for XMLTV sources.
/// </summary>
public sealed partial class EpgRepository
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(6);

    private readonly Dictionary<long, (Dictionary<string, List<Programme>> Guide, DateTime FetchedAt, string Key)> _cache = new();
    private readonly Dictionary<long, (Dictionary<string, string> Map, string Key)> _channels = new();   // playlist → (source channel id → display name, source key)

    /// <summary>
    /// Separators between guide URLs: line breaks, a comma that starts another
    /// URL or drive path, or a pipe with spaces around it.
    /// </summary>
    [GeneratedRegex(@"[\r\n]+|\s*,\s*(?=(?:https?|ftp|file)://|[a-zA-Z]:\\)|\s+\|\s+")]
    private static partial Regex SplitRegex();

    /// <summary>
    /// Guide URLs of a playlist: explicit epg_url wins (may hold several URLs)
    /// > Xtream xmltv.php auto-derived > caller-supplied detected url-tvg header.
    /// </summary>
    public static List<string> SourceUrls(PlaylistEntity p, string? detectedUrlTvg)
    {
        string? raw = J.NullIfBlank(p.EpgUrl)
            ?? (p.Type == SourceType.XTREAM
                ? $"{p.Url.Trim().TrimEnd('/')}/xmltv.php?username={Uri.EscapeDataString(p.Username ?? "")}&password={Uri.EscapeDataString(p.Password ?? "")}"
                : detectedUrlTvg);
        if (raw == null) return new List<string>();
        // Duplicate URLs are read only once; blank pieces between separators are dropped.
        return SplitRegex().Split(raw).Select(s => s.Trim()).Where(s => s.Length > 0).Distinct().ToList();
    }

    /// <summary>SHA-256 (truncated) over sources + offset. Provider URLs carry
    /// credentials, so the source part is hashed.</summary>
    public static string SourceKey(PlaylistEntity p, string? detectedUrlTvg)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join("\n", SourceUrls(p, detectedUrlTvg)) + "\n" + p.EpgOffsetMinutes)))[..24];

    /// <summary>The cached guide for the playlist's current sources: memory first,
    /// then the disk cache. Null on a miss.</summary>
    public (Dictionary<string, List<Programme>> Guide, DateTime FetchedAt)? Cached(PlaylistEntity p, string? detectedUrlTvg)
    {
        string key = SourceKey(p, detectedUrlTvg);
        // A memory entry for stale sources is ignored and falls through to the disk cache under
        // the current key.
        lock (_cache) if (_cache.TryGetValue(p.Id, out var hit) && hit.Key == key) return (hit.Guide, hit.FetchedAt);
        if (DiskCache.LoadGuide(p.Id, key) is not (var guide, var fetchedAt)) return null;
        // A disk hit is promoted to memory so the next lookup skips the disk.
        lock (_cache) _cache[p.Id] = (guide, fetchedAt, key);
        return (guide, fetchedAt);
    }

    /// <summary>
    /// Download (or read) every source, parse streaming, and keep only the
    /// programmes for our channels. Result is keyed by each channel's EpgId.
    /// </summary>
    public async Task<Dictionary<string, List<Programme>>> FetchAsync(
        PlaylistEntity p, string? detectedUrlTvg, IReadOnlyList<Channel> live, CancellationToken ct = default)
    {
        List<string> sources = SourceUrls(p, detectedUrlTvg);
        string key = SourceKey(p, detectedUrlTvg);
        if (sources.Count == 0 || live.Count == 0)
            return new Dictionary<string, List<Programme>>();

        var keepIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Keys from Normalise are already lower-cased, so ordinal comparison is enough.
        var wantedNames = new HashSet<string>(StringComparer.Ordinal); // folded names never case-differ
        var targets = new List<(string EpgId, string? Stated, string[] Keys)>(live.Count);
        foreach (var c in live)
        {
            var id = c.EpgId;
            if (id is not { Length: > 0 }) continue;
            // Ids stamped "~name:" are not guide ids; such channels match by name only.
            var stated = id.StartsWith(PlaylistContent.NameKeyPrefix, StringComparison.Ordinal) ? null : id;
            if (stated != null) keepIds.Add(stated);
            var names = new[] { EpgNames.Normalise(c.Name), stated != null ? EpgNames.Normalise(EpgNames.IdStem(stated)) : "" };
            // Keys shorter than two characters are dropped because they would match too many
            // unrelated channels.
            var keys = names.Where(n => n.Length >= 2).Distinct().ToArray();
            foreach (var n in keys) wantedNames.Add(n);
            targets.Add((id, stated, keys));
        }

        var final = new Dictionary<string, List<Programme>>(StringComparer.Ordinal);
        var channels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Exception? lastError = null;
        bool anySource = false;
        foreach (var url in sources)
        {
            XmltvResult parsed;
            try
            {
                // keepIds and wantedNames are shared across sources; the parser copies keepIds, so
                // name matches from one source do not carry over to the next.
                parsed = await ReadSourceAsync(p.Id, url, keepIds, wantedNames, ct);
                anySource = true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e) { lastError = e; continue; }   // one dead feed mustn't kill the rest

            foreach (var (k, v) in parsed.Channels) channels.TryAdd(k, v);

            // Each channel resolves to exactly one guide — its own id, else the first of its
            // names that a source carried under a different id. Lists are never merged; the
            // first source that has a guide for the channel wins.
            foreach (var t in targets)
            {
                // An earlier source has already given this channel its guide.
                if (final.ContainsKey(t.EpgId)) continue;
                if (t.Stated != null && parsed.ByChannel.TryGetValue(t.Stated, out var own) && own.Count > 0)
                { final[t.EpgId] = own; continue; }
                foreach (var n in t.Keys)
                    if (parsed.NameMatches.TryGetValue(n, out var mappedId)
                        && parsed.ByChannel.TryGetValue(mappedId, out var byName) && byName.Count > 0)
                    { final[t.EpgId] = byName; break; }
            }
        }
        // An exception surfaces only when every source failed; one readable source that matched
        // nothing still yields an empty guide.
        if (!anySource) throw lastError ?? new IOException("No guide source could be read");

        // Per-playlist time correction; a list shared by several channels is shifted once.
        if (p.EpgOffsetMinutes != 0 && final.Count > 0)
        {
            long shift = p.EpgOffsetMinutes * 60000L;
            // Keyed by reference so a list shared by several channels is copied and shifted once,
            // not once per channel.
            var shifted = new Dictionary<List<Programme>, List<Programme>>(ReferenceEqualityComparer.Instance);
            foreach (var k in final.Keys.ToList())
            {
                var src = final[k];
                if (!shifted.TryGetValue(src, out var list))
                    shifted[src] = list = src.Select(x => x with { StartMs = x.StartMs + shift, StopMs = x.StopMs + shift }).ToList();
                final[k] = list;
            }
        }

        // The memory and disk caches are both written under the same key that Cached later checks.
        lock (_cache) _cache[p.Id] = (final, DateTime.UtcNow, key);
        lock (_channels) _channels[p.Id] = (channels, key);
        DiskCache.SaveGuide(p.Id, key, final);
        DiskCache.SaveGuideChannels(p.Id, key, channels);
        return final;
    }

    /// <summary>Channel map of the source the current cache entry came from. Survives
    /// a restart through the disk cache.</summary>
    public IReadOnlyDictionary<string, string> GuideChannels(PlaylistEntity p, string? detectedUrlTvg)
    {
        // A memory entry for earlier sources is passed over for the disk copy under the current key.
        string key = SourceKey(p, detectedUrlTvg);
        lock (_channels) if (_channels.TryGetValue(p.Id, out var m) && m.Key == key) return m.Map;
        var disk = DiskCache.LoadGuideChannels(p.Id, key)
            ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        lock (_channels) _channels[p.Id] = (disk, key);
        return disk;
    }

    /// <summary>http(s) → download into a temp file then parse.
    /// file:/local paths → parse in place, no copy.</summary>
    private static async Task<XmltvResult> ReadSourceAsync(long playlistId, string url,
        ISet<string> keepIds, ISet<string> wantedNames, CancellationToken ct)
    {
        // A string with no scheme, such as a drive path, is treated as a local file.
        bool local = !url.Contains("://") || url.StartsWith("file:", StringComparison.OrdinalIgnoreCase);
        if (local)
        {
            string path = url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url;
            if (!File.Exists(path)) throw new FileNotFoundException("Guide file not found", path);
            return await Task.Run(() => { using var fs = File.OpenRead(path); return XmltvParser.Parse(fs, keepIds, wantedNames, ct); }, ct);
        }

        string tmp = Path.Combine(Path.GetTempPath(), $"nova_epg_{playlistId}_{Guid.NewGuid():N}.xml");
        try
        {
            var (resp, net) = await Http.OpenStreamAsync(url, ct: ct);
            using (resp)
            await using (net)
            await using (var fs = File.Create(tmp)) await net.CopyToAsync(fs, ct);
            return await Task.Run(() => { using var fs = File.OpenRead(tmp); return XmltvParser.Parse(fs, keepIds, wantedNames, ct); }, ct);
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    /// <summary>
    /// NOW/NEXT from the (possibly stale) cache — never blocks; the caller
    /// triggers <see cref="FetchAsync"/> separately when stale.
    /// </summary>
    public static NowNext NowNext(Dictionary<string, List<Programme>> guide, string? epgId)
    {
        if (epgId == null || !guide.TryGetValue(epgId, out var list) || list.Count == 0) return new(null, null);
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // List is sorted ascending by StartMs and non-overlapping, so StopMs is
        // also ascending — binary search finds the first entry still live.
        int lo = 0, hi = list.Count - 1, idx = list.Count;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            // Finds the first programme whose stop is after now; on a tie the earlier index wins.
            if (list[mid].StopMs > now) { idx = mid; hi = mid - 1; }
            else lo = mid + 1;
        }
        if (idx >= list.Count) return new(null, null);              // whole schedule is in the past
        var current = list[idx];
        // The first unfinished programme may not have started yet, which means a gap in the
        // schedule.
        return !current.IsLiveNow(now)
            ? new(null, current)                                     // next programme hasn't started yet
            : new(current, idx + 1 < list.Count ? list[idx + 1] : null);
    }

    /// <summary>The programme on now, from <see cref="NowNext"/>.</summary>
    public static Programme? Now(Dictionary<string, List<Programme>> guide, string? epgId) => NowNext(guide, epgId).Now;

    /// <summary>
    /// Only the memory entry is removed; a later Cached call can reload it from disk.
    /// </summary>
    public void Invalidate(long playlistId) { lock (_cache) _cache.Remove(playlistId); }
}
