/*
 * Holds the whole library (playlists, favorites, recents, reminders, scheduled recordings, series
 * rules and per-channel overrides) in one in-memory snapshot guarded by a single lock, and
 * persists it as JSON passed through Secure.Protect to library.dat. Load reads the file once. Each
 * mutator changes the snapshot under the lock, then calls Touch, which restarts a one-shot timer
 * so a burst of edits ends in one SaveNow write, and raises Changed. Deleting a playlist or a
 * series rule also removes the rows that reference it. Playlist and override queries return Clone
 * or Copy results per row, while the other queries return new lists holding the stored objects
 * themselves.
 */
using Nova.Models;
using System.Text.Json;

namespace Nova.Data;

public sealed class Store
{
    /// <summary>
    /// The serialized shape of the file. NextId is the counter that AddPlaylist draws playlist ids
    /// from, starting at 1.
    /// </summary>
    private sealed class Snapshot
    {
        public long NextId { get; set; } = 1;
        public List<PlaylistEntity> Playlists { get; set; } = new();
        public List<FavoriteEntity> Favorites { get; set; } = new();
        public List<RecentEntity> Recents { get; set; } = new();
        public List<ReminderEntity> Reminders { get; set; } = new();
        public List<ScheduledRecording> Recordings { get; set; } = new();
        public List<SeriesRule> Rules { get; set; } = new();
        public List<ChannelOverride> Overrides { get; set; } = new();
    }

    /// <summary>
    /// Per-playlist cap that UpsertRecent enforces by dropping the oldest entries by WatchedAt.
    /// </summary>
    private const int MaxRecentsPerPlaylist = 150;

    private readonly object _lock = new();
    private Snapshot _data = new();
    /// <summary>
    /// Debounce timer for saving; Touch disposes it and replaces it on every change.
    /// </summary>
    private Timer? _saveTimer;

    private static string FilePath => Path.Combine(AppPaths.Roaming, "library.dat");

    public event Action? Changed;

    /// <summary>
    /// A missing file yields an empty store. A read or deserialize failure also leaves the empty
    /// snapshot and copies the bad file to library.dat.corrupt; the next save then overwrites the
    /// original.
    /// </summary>
    public static Store Load()
    {
        var s = new Store();
        try
        {
            // A file that deserializes to null also falls back to an empty snapshot.
            if (File.Exists(FilePath))
                s._data = JsonSerializer.Deserialize<Snapshot>(Secure.Unprotect(File.ReadAllBytes(FilePath))) ?? new Snapshot();
        }
        catch
        {
            // Corrupt store: start fresh rather than crash; keep a backup.
            try { File.Copy(FilePath, FilePath + ".corrupt", overwrite: true); } catch { }
        }
        return s;
    }

    /// <summary>
    /// Called after every mutation, outside the caller's lock. Changed is raised after the lock is
    /// released, so handlers don't run while it is held.
    /// </summary>
    private void Touch()
    {
        lock (_lock)
        {
            _saveTimer?.Dispose();
            // The due time is 600 ms and the period is infinite, so the timer fires once.
            // Disposing the previous timer cancels its pending save; for example, edits at 0, 300
            // and 500 ms give a single save at about 1100 ms.
            _saveTimer = new Timer(_ => SaveNow(), null, 600, Timeout.Infinite);
        }
        Changed?.Invoke();
    }

    public void SaveNow()
    {
        byte[] bytes;
        // The snapshot is serialized under the lock so the bytes are consistent. The file write
        // happens outside the lock, and write failures are swallowed, which leaves the changes
        // only in memory until a later save succeeds.
        lock (_lock) bytes = JsonSerializer.SerializeToUtf8Bytes(_data);
        try { AppPaths.WriteAtomic(FilePath, Secure.Protect(bytes)); } catch { }
    }

    // ---------- playlists ----------
    public List<PlaylistEntity> Playlists { get { lock (_lock) return _data.Playlists.Select(p => p.Clone()).ToList(); } }
    public PlaylistEntity? PlaylistById(long id) { lock (_lock) return _data.Playlists.FirstOrDefault(p => p.Id == id)?.Clone(); }

    public PlaylistEntity AddPlaylist(PlaylistEntity p)
    {
        // The new id is written onto the caller's object, which is returned. The stored row is a
        // Clone taken after the id is set.
        lock (_lock) { p.Id = _data.NextId++; _data.Playlists.Add(p.Clone()); }
        Touch();
        return p;
    }

    public void UpdatePlaylist(PlaylistEntity p)
    {
        lock (_lock)
        {
            var i = _data.Playlists.FindIndex(x => x.Id == p.Id);
            // An unknown id replaces nothing, but Touch still saves and raises Changed.
            if (i >= 0) _data.Playlists[i] = p.Clone();
        }
        Touch();
    }

    public void RestorePlaylist(PlaylistEntity p)
    {
        lock (_lock)
        {
            // Replaces any row with the same id and appends the restored one at the end. For
            // example, restoring id 7 while NextId is 5 raises NextId to 8.
            _data.Playlists.RemoveAll(x => x.Id == p.Id);
            _data.Playlists.Add(p.Clone());
            // Ids handed out later must not collide with the restored playlist's id.
            _data.NextId = Math.Max(_data.NextId, p.Id + 1);
        }
        Touch();
    }

    public void DeletePlaylist(long id)
    {
        lock (_lock)
        {
            // Cascade: every row tied to the playlist id goes in the same locked step, so no
            // orphans are saved.
            _data.Playlists.RemoveAll(x => x.Id == id);
            _data.Favorites.RemoveAll(x => x.PlaylistId == id);
            _data.Recents.RemoveAll(x => x.PlaylistId == id);
            _data.Reminders.RemoveAll(x => x.PlaylistId == id);
            _data.Recordings.RemoveAll(x => x.PlaylistId == id);
            _data.Rules.RemoveAll(x => x.PlaylistId == id);
            _data.Overrides.RemoveAll(x => x.PlaylistId == id);
        }
        Touch();
    }

    // ---------- series rules ----------
    public List<SeriesRule> SeriesRules(long pid) { lock (_lock) return _data.Rules.Where(r => r.PlaylistId == pid).ToList(); }
    public List<SeriesRule> AllSeriesRules { get { lock (_lock) return _data.Rules.ToList(); } }
    public void AddSeriesRule(SeriesRule r) { lock (_lock) _data.Rules.Add(r); Touch(); }
    public void RemoveSeriesRule(string id)
    {
        lock (_lock)
        {
            _data.Rules.RemoveAll(r => r.Id == id);
            // Cascade: anything it spawned goes with it.
            _data.Recordings.RemoveAll(r => r.RuleId == id);
            _data.Reminders.RemoveAll(r => r.RuleId == id);
        }
        Touch();
    }

    public void SkipRuleAiring(string ruleId, string channelId, long startMs)
    {
        lock (_lock)
        {
            var r = _data.Rules.FirstOrDefault(x => x.Id == ruleId);
            if (r == null) return;
            // Skip keys have the form "channelId|startMs".
            r.Skipped.Add($"{channelId}|{startMs}");
            // Trim skips of long-past airings so the list doesn't grow forever.
            var cutoff = DateTimeOffset.UtcNow.AddDays(-14).ToUnixTimeMilliseconds();
            // Only the part after the last '|' is parsed as the start time; keys that don't parse
            // are kept. A skip just added for an airing older than the cutoff is removed again
            // straight away.
            r.Skipped.RemoveAll(s => long.TryParse(s.Split('|').LastOrDefault(), out var t) && t < cutoff);
        }
        Touch();
    }

    // ---------- per-playlist channel edits ----------
    public List<ChannelOverride> Overrides(long pid)
    {
        lock (_lock) return _data.Overrides.Where(o => o.PlaylistId == pid).Select(Copy).ToList();
    }

    /// <summary>Applies a mutation to a channel's override row, creating the row on demand and
    /// dropping it when the channel is back to its original defaults.</summary>
    public void UpdateOverride(long pid, string channelId, string originalName, Action<ChannelOverride> change)
    {
        lock (_lock)
        {
            // A row is identified by playlist id plus channel id. OriginalName is set only when
            // the row is created here.
            var o = _data.Overrides.FirstOrDefault(x => x.PlaylistId == pid && x.ChannelId == channelId);
            if (o == null) _data.Overrides.Add(o = new ChannelOverride { PlaylistId = pid, ChannelId = channelId, OriginalName = originalName });
            change(o);
            // The change callback runs under the store lock, and a row it leaves empty is removed
            // rather than stored.
            if (o.IsEmpty) _data.Overrides.Remove(o);
        }
        Touch();
    }

    private static ChannelOverride Copy(ChannelOverride o) => new()
    {
        PlaylistId = o.PlaylistId, ChannelId = o.ChannelId, Name = o.Name, EpgId = o.EpgId,
        Hidden = o.Hidden, OriginalName = o.OriginalName
    };

    // ---------- favorites ----------
    public List<FavoriteEntity> AllFavorites { get { lock (_lock) return _data.Favorites.ToList(); } }
    public List<FavoriteEntity> Favorites(long pid) { lock (_lock) return _data.Favorites.Where(f => f.PlaylistId == pid).ToList(); }
    public HashSet<string> FavoriteIds(long pid) { lock (_lock) return _data.Favorites.Where(f => f.PlaylistId == pid).Select(f => f.ChannelId).ToHashSet(); }

    /// <summary>Toggles a favorite for a channel; returns true when it is now a favorite.</summary>
    public bool ToggleFavorite(long pid, Channel ch)
    {
        bool added;
        lock (_lock)
        {
            // RemoveAll returns the number removed. Zero means the channel was not a favorite, so
            // it is added; otherwise the call only removes it.
            added = _data.Favorites.RemoveAll(f => f.PlaylistId == pid && f.ChannelId == ch.Id) == 0;
            if (added)
                _data.Favorites.Add(new FavoriteEntity
                {
                    PlaylistId = pid, ChannelId = ch.Id, Name = ch.Name, StreamUrl = ch.StreamUrl,
                    LogoUrl = ch.LogoUrl, Group = ch.Group, Kind = ch.Kind.ToString(),
                    NeedsStalkerResolve = ch.NeedsStalkerResolve
                });
        }
        Touch();
        return added;
    }

    /// <summary>Adds a favorite, replacing an existing one for the same channel.</summary>
    public void AddFavorite(FavoriteEntity f)
    {
        lock (_lock)
        {
            // Removing first keeps at most one favorite per playlist and channel pair.
            _data.Favorites.RemoveAll(x => x.PlaylistId == f.PlaylistId && x.ChannelId == f.ChannelId);
            _data.Favorites.Add(f);
        }
        Touch();
    }

    // ---------- recents ----------
    public List<RecentEntity> AllRecents { get { lock (_lock) return _data.Recents.ToList(); } }

    public List<RecentEntity> Recents(long pid)
    {
        lock (_lock) return _data.Recents.Where(r => r.PlaylistId == pid).OrderByDescending(r => r.WatchedAt).ToList();
    }

    /// <summary>The persisted recent entry for one channel.</summary>
    public RecentEntity? Recent(long pid, string channelId)
    {
        lock (_lock) return _data.Recents.FirstOrDefault(r => r.PlaylistId == pid && r.ChannelId == channelId);
    }

    public void UpsertRecent(RecentEntity r)
    {
        lock (_lock)
        {
            // Upsert: any existing entry for the channel is replaced, not duplicated.
            _data.Recents.RemoveAll(x => x.PlaylistId == r.PlaylistId && x.ChannelId == r.ChannelId);
            _data.Recents.Add(r);
            // The playlist's recents are sorted newest first and everything past the first 150 is
            // removed; for example, a 151st entry drops the oldest one. ToList materializes the
            // victims so the list isn't changed while it is being enumerated. An added entry with
            // the oldest WatchedAt is itself trimmed.
            foreach (var old in _data.Recents.Where(x => x.PlaylistId == r.PlaylistId)
                                             .OrderByDescending(x => x.WatchedAt)
                                             .Skip(MaxRecentsPerPlaylist).ToList())
                _data.Recents.Remove(old);
        }
        Touch();
    }

    public void RemoveRecent(long pid, string channelId)
    {
        lock (_lock) _data.Recents.RemoveAll(x => x.PlaylistId == pid && x.ChannelId == channelId);
        Touch();
    }

    // ---------- scheduled recordings ----------
    public List<ScheduledRecording> ScheduledRecordings { get { lock (_lock) return _data.Recordings.OrderBy(r => r.StartMs).ToList(); } }
    public void AddRecording(ScheduledRecording r) { lock (_lock) _data.Recordings.Add(r); Touch(); }
    public void RemoveRecording(string id) { lock (_lock) _data.Recordings.RemoveAll(r => r.Id == id); Touch(); }

    // ---------- reminders ----------
    public List<ReminderEntity> Reminders(long pid) { lock (_lock) return _data.Reminders.Where(r => r.PlaylistId == pid).ToList(); }
    public List<ReminderEntity> AllReminders { get { lock (_lock) return _data.Reminders.ToList(); } }

    public bool ToggleReminder(ReminderEntity r)
    {
        bool added;
        lock (_lock)
        {
            // Reminders are matched by ChannelId and StartMs only, regardless of PlaylistId, so a
            // toggle can remove a matching reminder saved under another playlist.
            added = _data.Reminders.RemoveAll(x => x.ChannelId == r.ChannelId && x.StartMs == r.StartMs) == 0;
            if (added) _data.Reminders.Add(r);
        }
        Touch();
        return added;
    }

    /// <summary>Adds a reminder only if it doesn't exist yet; returns false otherwise.</summary>
    public bool AddReminder(ReminderEntity r)
    {
        lock (_lock)
        {
            // Uses the same channel and start identity as ToggleReminder.
            if (_data.Reminders.Any(x => x.ChannelId == r.ChannelId && x.StartMs == r.StartMs)) return false;
            _data.Reminders.Add(r);
        }
        Touch();
        return true;
    }

    /// <summary>Removes a reminder by identity (channel and start time). No-op if it doesn't
    /// exist locally.</summary>
    public void RemoveReminder(ReminderEntity r)
    {
        lock (_lock) _data.Reminders.RemoveAll(x => x.ChannelId == r.ChannelId && x.StartMs == r.StartMs);
        Touch();
    }

    public void MarkReminderNotified(ReminderEntity r)
    {
        lock (_lock)
        {
            // Marks every stored reminder that matches by channel and start time, not just one.
            foreach (var x in _data.Reminders.Where(x => x.ChannelId == r.ChannelId && x.StartMs == r.StartMs))
                x.Notified = true;
        }
        Touch();
    }

    /// <summary>Removes a reminder once it has fired and drops any reminders whose start is more
    /// than six hours past so the store doesn't grow forever.</summary>
    public void MarkReminderFired(ReminderEntity r)
    {
        lock (_lock)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _data.Reminders.RemoveAll(x => x.ChannelId == r.ChannelId && x.StartMs == r.StartMs);
            // 6 × 3,600,000 ms is 21,600,000 ms; every reminder starting earlier than that before
            // now is pruned, whichever playlist it belongs to.
            _data.Reminders.RemoveAll(x => x.StartMs < now - 6 * 3_600_000L);
        }
        Touch();
    }
}
