using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Nova.Data;
using Nova.Models;

namespace Nova.Services;

/// <summary>
/// App-wide state shared by the views: the active playlist, its channels and guide, and the
/// user's library. The last fetch of a playlist is disk-cached, so a launch without network
/// still shows it.
/// </summary>
public sealed class AppState : ObservableObject
{
    private readonly Dispatcher _ui;
    private readonly DispatcherTimer _reminderTimer;

    public Settings Settings { get; }
    public Store Store { get; }
    public Repository Repo { get; }
    public Downloads Downloads { get; }
    public Recorder Recorder { get; }
    public Updater Updater { get; }

    public AppState()
    {
        _ui = Application.Current.Dispatcher;
        Settings = Settings.Load();
        Store = Store.Load();
        Repo = new Repository(Settings);
        Downloads = new Downloads(this);
        Recorder = new Recorder(this);
        Img.DiskCacheEnabled = Settings.ImageCachingEnabled;
        ApplyAccent(Settings.AccentColor);
        Tunnel = new WireGuardTunnel();
        // Whenever the tunnel's proxy changes, push it to the HTTP client. If WireGuard is off or
        // its profile can't be started, the configured proxy (or none) is used instead.
        Tunnel.ProxyChanged += ApplyProxySettings;
        // The handler is attached before the tunnel starts, so the proxy it reports reaches the
        // HTTP client; the tunnel names its proxy as soon as it starts, so it is applied at once
        // and no start-up request goes out directly.
        if (Settings.WireGuardEnabled) StartWireGuard();
        ApplyProxySettings();

        // The kill switch is evaluated after the proxy is in place, and again whenever it changes,
        // so blocking follows the proxy actually in use.
        Http.ProxyChanged += ApplyKillSwitch;
        ApplyKillSwitch();

        // Library listeners always run on the UI thread, whichever thread changed the store.
        Store.Changed += () => _ui.BeginInvoke(() => LibraryChanged?.Invoke());

        _reminderTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _reminderTimer.Tick += (_, _) => CheckReminders();
        _reminderTimer.Start();

        // Housekeeping off the UI thread: cap the artwork cache, drop cached data for playlists
        // that no longer exist.
        Task.Run(() => { Img.TrimDiskCache(Settings.ImageCacheLimitMb * 1024L * 1024); });
        // The ids are read here, before the background task starts, so pruning works on a fixed
        // list.
        var playlistIds = Store.Playlists.Select(p => p.Id).ToList();
        Task.Run(() => DiskCache.Prune(playlistIds));
        Updater = new Updater(this);
    }

    // ── Playlists ────────────────────────────────────────────────
    private PlaylistEntity? _active;
    private PlaylistContent? _content;
    private bool _loading;
    private string? _error;
    private Dictionary<string, List<Programme>> _guide = new();

    public PlaylistEntity? ActivePlaylist
    {
        get => _active;
        private set => SetProperty(ref _active, value);
    }
    public PlaylistContent? Content
    {
        get => _content;
        private set
        {
            using var _ = App.Time("ContentChanged");
            SetProperty(ref _content, value);
            ContentChanged?.Invoke();
        }
    }
    public bool IsLoading
    {
        get => _loading;
        private set => SetProperty(ref _loading, value);
    }
    public string? LoadError
    {
        get => _error;
        private set => SetProperty(ref _error, value);
    }
    /// <summary>Actual-broadcast schedule, keyed by guide channel id.</summary>
    public Dictionary<string, List<Programme>> Guide
    {
        get => _guide;
        private set { using var _ = App.Time("GuideChanged"); _guide = value; GuideChanged?.Invoke(); }
    }

    public event Action? ContentChanged;
    public event Action? GuideChanged;
    public event Action? LibraryChanged;
    public event Action<string>? Toast;

    public void ShowToast(string msg) => _ui.BeginInvoke(() => Toast?.Invoke(msg));

    /// <summary>
    /// Tint the UI by replacing the accent brushes in the application resources.
    /// </summary>
    public static void ApplyAccent(long argb)
    {
        var full = Color.FromArgb((byte)(argb >> 24 & 255), (byte)(argb >> 16 & 255),
            (byte)(argb >> 8 & 255), (byte)(argb & 255));
        // A colour stored with alpha 0 would be invisible, so it's made opaque: 0x00FF8000 becomes
        // opaque orange.
        if (full.A == 0) full.A = 255;
        // Deeper, not lighter: pressed states are darker, and this leaves white text readable.
        var dim = Color.FromRgb((byte)(full.R * 0.78), (byte)(full.G * 0.78), (byte)(full.B * 0.78));
        var r = Application.Current.Resources;
        r["Nova.Accent"] = Frozen(full);
        r["Nova.AccentDim"] = Frozen(dim);
        // Alpha 38 of 255 is about 15% opacity, a faint wash of the accent.
        r["Nova.AccentSoft"] = Frozen(Color.FromArgb(38, full.R, full.G, full.B));
    }

    /// <summary>A frozen brush, so it can be shared.</summary>
    private static SolidColorBrush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        // Frozen brushes can be shared between elements, which resource dictionary entries are.
        b.Freeze();
        return b;
    }

    public void SetAccent(long argb)
    {
        Settings.AccentColor = argb;
        Settings.Save();
        ApplyAccent(argb);
    }

    // ── Streams ─
    /// <summary>Never go online except through the configured proxy.</summary>
    public void SetKillSwitch(bool on)
    {
        Settings.BlockWithoutProxy = on;
        Settings.Save();
        ApplyKillSwitch();
    }

    private void ApplyKillSwitch()
    {
        // The network is blocked only while the kill switch is on and no proxy is active; with it
        // off, traffic is never blocked.
        var block = Settings.BlockWithoutProxy && Http.ActiveProxy is null;
        Http.NetworkBlocked = block;
        // The bindable flag is set through the dispatcher so the UI property changes on the UI
        // thread; the HTTP client is blocked immediately, before that.
        _ui.BeginInvoke(() => InternetBlocked = block);
    }

    private bool _internetBlocked;

    public bool InternetBlocked
    {
        get => _internetBlocked;
        private set => SetProperty(ref _internetBlocked, value);
    }

    /// <summary>Push the current proxy (or none) into the HTTP client.</summary>
    public void ApplyProxySettings() => Http.ApplyProxy(Tunnel.Proxy ?? Settings.ProxyConfig());

    public WireGuardTunnel Tunnel { get; }

    /// <summary>The stored profile, parsed; null when none is saved (or it's corrupt).</summary>
    public WireGuardConfig? WireGuardConfig
    {
        get
        {
            if (Settings.WireGuardConf is not { } text) return null;
            // A stored profile that fails to parse is treated as none, so startup never fails on
            // it.
            try { return Data.WireGuardConfig.Parse(text); } catch { return null; }
        }
    }

    /// <summary>Bring the tunnel up; false when no valid profile is saved.</summary>
    private bool StartWireGuard()
    {
        var cfg = WireGuardConfig;
        if (cfg is null) return false;
        Tunnel.Start(cfg, Settings.WireGuardBypassLan);
        return true;
    }

    /// <summary>Save a pasted or file-loaded config and bring it up. Throws on a bad config so the
    /// caller can show what's wrong with an entry line.</summary>
    public WireGuardConfig ImportWireGuard(string text, string name)
    {
        var cfg = Data.WireGuardConfig.Parse(text);     // throws before we save anything
        // The profile is saved trimmed, and only after parsing succeeded.
        Settings.WireGuardConf = text.Trim();
        Settings.WireGuardName = name;
        Settings.Save();
        if (Settings.WireGuardEnabled) StartWireGuard();
        return cfg;
    }

    public void SetWireGuard(bool on)
    {
        // WireGuard can't be switched on without a valid saved profile; the toast then reports it
        // off.
        Settings.WireGuardEnabled = on && WireGuardConfig is not null;
        Settings.Save();
        if (Settings.WireGuardEnabled) StartWireGuard(); else Tunnel.Stop();
        ShowToast(Settings.WireGuardEnabled
            ? "WireGuard on: Nova's traffic now goes through your tunnel"
            : "WireGuard off: Nova connects directly (or through your proxy)");
    }

    /// <summary>Local-network bypass only exists at all because the tunnel does, so flipping it
    /// restarts the tunnel rather than waiting for the next natural reconnect.</summary>
    public void SetWireGuardBypassLan(bool on)
    {
        Settings.WireGuardBypassLan = on;
        Settings.Save();
        if (Settings.WireGuardEnabled) StartWireGuard();
    }

    public void RemoveWireGuard()
    {
        Tunnel.Stop();
        Settings.WireGuardEnabled = false;
        // The config and its name are cleared together, so a name never remains without a profile.
        Settings.WireGuardConf = Settings.WireGuardName = null;
        Settings.Save();
        ShowToast("WireGuard config removed");
    }

    /// <summary>Playlists in the user's order: custom order first, then by creation time.</summary>
    public List<PlaylistEntity> OrderedPlaylists()
    {
        var all = Store.Playlists;
        var rank = (Settings.PlaylistOrder ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => long.TryParse(s, out var id) ? id : -1).ToList();
        // Listed ids come first in list order; unlisted playlists share `int.MaxValue` and are
        // sorted by creation time. For example, order "7,3" gives 7, 3, then the rest oldest
        // first.
        return all.OrderBy(p => { var i = rank.IndexOf(p.Id); return i < 0 ? int.MaxValue : i; })
            .ThenBy(p => p.CreatedAt).ToList();
    }

    public void SavePlaylistOrder(IEnumerable<long> ids)
    {
        Settings.PlaylistOrder = string.Join(',', ids);
        Settings.Save();
    }

    /// <summary>
    /// Switch and load a playlist. Cache-first: anything already fetched shows immediately, from
    /// disk if need be, and the network only refreshes it once it's stale. Re-entrant
    /// safe: the newest selection wins, so fast channel-surfing or a stale callback from the
    /// playlist you just left can never overwrite what's on screen.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    private DateTime _contentAtUtc;

    public async void SelectPlaylist(PlaylistEntity p, bool forceRefresh = false, bool save = true)
    {
        // Cancelling the previous load first is what makes the newest selection win: every await
        // below checks its own token, so an older call returns without touching state.
        _loadCts?.Cancel();
        // The local copy is kept because `_loadCts` may be replaced by a later selection while
        // this call is still awaiting; checks must use this call's own source.
        var cts = _loadCts = new CancellationTokenSource();
        ActivePlaylist = p;
        // save: false leaves the remembered playlist as it is (a start, or a reminder's switch).
        if (save) { Settings.LastPlaylistId = p.Id; Settings.Save(); }
        Http.SetStreamHeaders(p.UserAgent, p.HttpReferrer);
        // Pre-resolved URLs carry the previous playlist's tokens, so they must not be served for
        // the new one.
        _resolved.Clear();
        _episodeQueue = null;
        IsLoading = true;
        // A refresh of the playlist left behind no longer clears the flag, so it is cleared here.
        IsRefreshing = false;
        LoadError = null;
        ContentNote = null;
        // Content and guide are cleared before any await, so the previous playlist's channels
        // never stay on screen under the new selection.
        SetContent(null);
        Guide = new Dictionary<string, List<Programme>>();

        try
        {
            var cached = await Task.Run(() => Repo.Cached(p), cts.Token);
            // Checked after every await: a newer selection may have started while the cache was
            // read.
            if (cts.IsCancellationRequested) return;
            if (cached is { } hit)
            {
                _contentAtUtc = hit.At;
                SetContent(hit.Content);
                IsLoading = false;
                _ = LoadGuideAsync(p, forceNetwork: false, cts.Token);
                // A cache hit is shown first and refreshed only when forced or when it's at least
                // `Repo.MaxAge` old; a younger copy is used as-is.
                if (forceRefresh || DateTime.UtcNow - hit.At >= Repo.MaxAge)
                    await RefreshInBackgroundAsync(p, hit.Content, hit.At, forceRefresh, cts.Token);
            }
            else
            {
                // Nothing cached: a full network load, with the spinner kept up until it finishes.
                var content = await Task.Run(() => Repo.LoadAsync(p, true, cts.Token), cts.Token);
                if (cts.IsCancellationRequested) return;
                _contentAtUtc = DateTime.UtcNow;
                SetContent(content);
                IsLoading = false;
                _ = LoadGuideAsync(p, forceNetwork: false, cts.Token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // A failure from a load that has since been superseded is dropped, so an error never
            // lands on a different playlist.
            if (cts.IsCancellationRequested) return;
            IsLoading = false;
            // Out-of-memory gets its own message because its text would mean nothing to the user.
            LoadError = ex is OutOfMemoryException ? "Playlist too large to load" : Friendly(ex);
        }
    }

    private bool _refreshing;
    private string? _contentNote;

    /// <summary>Fetching a fresh copy of a playlist that's already on screen.</summary>
    public bool IsRefreshing
    {
        get => _refreshing;
        private set => SetProperty(ref _refreshing, value);
    }

    /// <summary>"Offline: showing your copy from yesterday at 18:04" and the reason the fetch
    /// failed, when the network didn't deliver. Null when what's on screen is as fresh as we could get.</summary>
    public string? ContentNote
    {
        get => _contentNote;
        private set => SetProperty(ref _contentNote, value);
    }

    private async Task RefreshInBackgroundAsync(PlaylistEntity p, PlaylistContent shown,
        DateTime savedUtc, bool announce, CancellationToken ct)
    {
        // IsRefreshing is only cleared in the finally block when this playlist is still active, so
        // a refresh for a playlist the user left can't reset the flag of the one now shown.
        IsRefreshing = true;
        if (announce) ShowToast($"Refreshing {p.Name}…");
        try
        {
            var fresh = await Task.Run(() => Repo.LoadAsync(p, true, ct), ct);
            // Both checks are needed: the token covers a new selection, the id check covers the
            // result arriving after the active playlist changed by another path.
            if (ct.IsCancellationRequested || ActivePlaylist?.Id != p.Id) return;
            ContentNote = null;
            _contentAtUtc = DateTime.UtcNow;
            // An unchanged refresh leaves the current content object in place, so views aren't
            // rebuilt.
            var changed = !SameContent(shown, fresh);
            if (changed) SetContent(fresh);
            // Also when it's UNCHANGED and they asked for a refresh: the guide is re-fetched too.
            if (changed || announce) _ = LoadGuideAsync(p, forceNetwork: true, ct);
            if (announce)
                ShowToast(changed ? $"{p.Name} updated" : $"{p.Name} is up to date");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // A failed refresh of a playlist no longer shown is ignored; otherwise the offline
            // note would attach to the wrong list.
            if (ct.IsCancellationRequested || ActivePlaylist?.Id != p.Id) return;
            // The cached copy stays on screen; the note says how old it is, e.g. "Offline: showing
            // your copy from yesterday at 18:04. Couldn't reach the server…".
            ContentNote = $"Offline: showing your copy from {When(savedUtc)}. {Friendly(ex)}.";
            if (announce) ShowToast($"Couldn't refresh {p.Name}: {Friendly(ex)}");
        }
        finally { if (ActivePlaylist?.Id == p.Id) IsRefreshing = false; }
    }

    /// <summary>A cheap "did anything actually change" check so a refresh that changed nothing
    /// doesn't rebuild what's on screen.</summary>
    private static bool SameContent(PlaylistContent a, PlaylistContent b)
    {
        // Only the fields compared here count as a change; any other field that differs between
        // two fetches doesn't trigger a rebuild.
        if (a.DetectedEpgUrl != b.DetectedEpgUrl) return false;
        foreach (var kind in new[] { ContentKind.LIVE, ContentKind.MOVIE, ContentKind.SERIES })
        {
            var x = a.ByKind(kind); var y = b.ByKind(kind);
            // Same order is required too: a reordered list with identical items counts as changed.
            if (x.Count != y.Count) return false;
            for (var i = 0; i < x.Count; i++)
            {
                var (m, n) = (x[i], y[i]);
                if (m.Id != n.Id || m.Name != n.Name || m.StreamUrl != n.StreamUrl
                    || m.Group != n.Group || m.LogoUrl != n.LogoUrl || m.EpgId != n.EpgId
                    || m.Archive != n.Archive) return false;
            }
        }
        return true;
    }

    public static string When(DateTime utc)
    {
        var d = utc.ToLocalTime();
        // Whole calendar days in local time, e.g. a copy saved at 23:50 and read at 00:10 the next
        // day is "yesterday", not "today".
        var days = (DateTime.Today - d.Date).Days;
        return days switch
        {
            0 => $"today at {d:HH:mm}",
            1 => $"yesterday at {d:HH:mm}",
            < 7 => $"{d:dddd} at {d:HH:mm}",
            _ => $"{d:d MMM} at {d:HH:mm}",
        };
    }

    private bool _guideLoading;

    /// <summary>The guide is re-fetched on every switch when it's stale, but a fresh disk copy is
    /// used at once.</summary>
    public bool IsGuideLoading
    {
        get => _guideLoading;
        private set { if (SetProperty(ref _guideLoading, value)) GuideChanged?.Invoke(); }
    }

    private CancellationTokenSource? _guideCts;

    private async Task LoadGuideAsync(PlaylistEntity p, bool forceNetwork, CancellationToken loadCt)
    {
        // Starting a guide load cancels the previous one, so two loads never race to set `Guide`.
        _guideCts?.Cancel();
        // Linked to the playlist load's token, so switching playlists also cancels the guide
        // fetch.
        var cts = _guideCts = CancellationTokenSource.CreateLinkedTokenSource(loadCt);
        var ct = cts.Token;
        try
        {
            // On a forced fetch a guide already on screen stays visible, so no loading indicator
            // is shown.
            var haveGuide = forceNetwork && Guide.Count > 0;
            if (!forceNetwork)
            {
                var cached = await Task.Run(() => Repo.CachedEpg(p), ct);
                if (ct.IsCancellationRequested || ActivePlaylist?.Id != p.Id) return;
                if (cached is { } c)
                {
                    // The disk copy is shown at once and rules run against it, before any network
                    // fetch.
                    Guide = c.Guide; ApplySeriesRules();
                    haveGuide = c.Guide.Count > 0;
                    // A disk copy younger than `EpgRepository.MaxAge` is final; the network is not
                    // used.
                    if (DateTime.UtcNow - c.At < EpgRepository.MaxAge) return;
                }
            }
            // The loading indicator appears only when there is no guide at all to show meanwhile.
            IsGuideLoading = !haveGuide;
            var live = Content?.Live;
            var fresh = await Task.Run(() => Repo.FetchEpgAsync(p, live, ct), ct);
            if (ct.IsCancellationRequested || ActivePlaylist?.Id != p.Id) return;
            // An empty fetch replaces the guide only when nothing was shown, so a failed or empty
            // download never wipes a working guide.
            if (fresh.Count > 0 || !haveGuide) { Guide = fresh; ApplySeriesRules(); }
        }
        catch { }
        finally
        {
            // Only the most recent guide load may clear the flag; an older, cancelled one
            // finishing late would otherwise hide the indicator while a newer load still runs.
            if (_guideCts == cts && ActivePlaylist?.Id == p.Id) IsGuideLoading = false;
        }
    }

    /// <summary>Refresh the selected playlist now: content and guide, from the network.</summary>
    public void Refresh()
    {
        var p = ActivePlaylist;
        if (p is null) return;
        // Already on screen → refresh in the background WITHOUT cancelling the current load.
        if (_raw is { } shown && !IsLoading && !IsRefreshing && _loadCts is { IsCancellationRequested: false } cts)
        {
            Repo.Invalidate(p.Id, false, true);
            _ = RefreshInBackgroundAsync(p, shown, _contentAtUtc, announce: true, cts.Token);
        }
        else
        {
            // Otherwise the whole select path runs again with a forced refresh, which cancels any
            // load in progress.
            Repo.Invalidate(p.Id);          // nothing loaded yet
            SelectPlaylist(p, forceRefresh: true);
        }
    }

    public static string Friendly(Exception e)
    {
        // Faults from `Task.Run` arrive wrapped; the first inner exception is shown, falling back
        // to the wrapper when it has none.
        var ex = e is AggregateException ag ? ag.Flatten().InnerException ?? e : e;
        // Order matters: a status code is preferred, then a message already naming the HTTP
        // status, then the generic connection text.
        return ex switch
        {
            TaskCanceledException => "The server took too long to respond",
            HttpRequestException h when h.StatusCode is not null =>
                $"Server returned HTTP {(int)h.StatusCode}",
            HttpRequestException h when h.Message.Contains("HTTP ") => h.Message,
            HttpRequestException => "Couldn't reach the server — check the URL and your connection",
            _ => ex.Message,
        };
    }

    /// <summary>
    /// Save a new playlist, or updated credentials, after proving they work. The check runs with
    /// the playlist's own stream headers, which are restored afterwards.
    /// </summary>
    public async Task<PlaylistEntity> AddOrUpdatePlaylistAsync(PlaylistEntity p)
    {
        // A Jellyfin playlist gets a device id once; an existing one is never replaced.
        if (p.Type == SourceType.JELLYFIN && string.IsNullOrEmpty(p.JellyfinDeviceId))
            p.JellyfinDeviceId = $"nova-{Guid.NewGuid()}";
        // The stream headers are global, so the previous ones are saved and restored even if
        // verification throws.
        var prevUa = Http.StreamUserAgent; var prevRef = Http.StreamReferer;
        Http.SetStreamHeaders(p.UserAgent, p.HttpReferrer);
        try { await Task.Run(() => Repo.VerifyAsync(p)); }
        finally { Http.SetStreamHeaders(prevUa, prevRef); }
        // Id 0 marks a playlist not yet stored; it's only saved once verification has passed.
        if (p.Id == 0) return Store.AddPlaylist(p);
        Store.UpdatePlaylist(p);
        Repo.Invalidate(p.Id);
        // Edited credentials take effect on screen at once by reloading the active playlist.
        if (ActivePlaylist?.Id == p.Id) SelectPlaylist(p, forceRefresh: true);
        return p;
    }

    public void DeletePlaylist(PlaylistEntity p)
    {
        Store.DeletePlaylist(p.Id);
        Repo.Invalidate(p.Id, dropDisk: true);
        // -1 marks that no playlist is remembered for the next launch.
        if (Settings.LastPlaylistId == p.Id) { Settings.LastPlaylistId = -1; Settings.Save(); }
        if (ActivePlaylist?.Id == p.Id)
        {
            // Its load or refresh in progress is cancelled, so nothing of it lands afterwards.
            _loadCts?.Cancel();
            IsLoading = IsRefreshing = false;
            ActivePlaylist = null;
            SetContent(null);
            Guide = new Dictionary<string, List<Programme>>();
        }
    }

    /// <summary>Account summary, Xtream only, loaded lazily.</summary>
    public async Task<AccountInfo?> AccountInfoAsync()
    {
        var p = ActivePlaylist;
        if (p is null || p.Type != SourceType.XTREAM) return null;
        try { return await Repo.Xtream(p).AccountInfoAsync(); }
        catch { return null; }
    }

    // ── Lookups the views use ─
    private readonly Dictionary<ContentKind, string> _browseGroups = new();

    public string BrowseGroup(ContentKind k)
        => _browseGroups.GetValueOrDefault(k, "All");

    public void SetBrowseGroup(ContentKind k, string g) => _browseGroups[k] = g;

    public List<Channel> ChannelsFor(ContentKind k) => Content?.ByKind(k) ?? new();

    public HashSet<string> FavoriteIds()
        => ActivePlaylist is { } p ? Store.FavoriteIds(p.Id) : new();

    public bool IsFavorite(Channel ch)
        => ActivePlaylist is { } p && Store.FavoriteIds(p.Id).Contains(ch.Id);

    public void ToggleFavorite(Channel ch)
    {
        if (ActivePlaylist is not { } p) return;
        var added = Store.ToggleFavorite(p.Id, ch);
        ShowToast(added
            ? $"★ Added {ch.Name} to favourites"
            : $"Removed {ch.Name} from favourites");
    }

    public List<RecentEntity> Recents()
        => ActivePlaylist is { } p ? Store.Recents(p.Id) : new();

    /// <summary>Archive replays are recaps, not "channels": don't let resuming one displace a real
    /// channel from Recently Used.</summary>
    private static bool IsCatchup(Channel ch) => ch.Id.Contains("_cu_");

    public void MarkWatched(Channel ch)
    {
        if (ActivePlaylist is not { } p || IsCatchup(ch)) return;
        var existing = Store.Recent(p.Id, ch.Id);
        // Marking as watched keeps any resume position already stored rather than resetting it.
        Store.UpsertRecent(new RecentEntity
        {
            PlaylistId = p.Id, ChannelId = ch.Id, Name = ch.Name, StreamUrl = ch.StreamUrl,
            LogoUrl = ch.LogoUrl, Group = ch.Group, Kind = ch.Kind.ToString(),
            NeedsStalkerResolve = ch.NeedsStalkerResolve,
            PositionMs = existing?.PositionMs ?? 0, DurationMs = existing?.DurationMs ?? 0,
        });
    }

    /// <summary>Resume point for a channel, 0 if live/unknown.</summary>
    public long ResumePosition(Channel ch)
        => ch.IsLive || ActivePlaylist is not { } p ? 0 : Store.Recent(p.Id, ch.Id)?.PositionMs ?? 0;

    public void SaveProgress(Channel ch, long posMs, long durMs)
    {
        // Live channels, catch-up replays and the first 3 seconds never store a resume point.
        if (ch.IsLive || IsCatchup(ch) || posMs <= 3000) return;
        if (ActivePlaylist is not { } p) return;
        // Past 95% counts as finished: with a 60-minute duration, a stop at 58 minutes stores 0.
        // Unknown duration (0) never resets.
        var pos = durMs > 0 && posMs > durMs * 0.95 ? 0 : posMs;        // finished: next play starts over
        Store.UpsertRecent(new RecentEntity
        {
            PlaylistId = p.Id, ChannelId = ch.Id, Name = ch.Name, StreamUrl = ch.StreamUrl,
            LogoUrl = ch.LogoUrl, Group = ch.Group, Kind = ch.Kind.ToString(),
            NeedsStalkerResolve = ch.NeedsStalkerResolve, PositionMs = pos,
            DurationMs = Math.Max(0, durMs),
        });
    }

    /// <summary>Short-lived URL cache: lets neighbour pre-resolution help the next Page Up without
    /// ever serving a token stale enough to die mid-play. Cleared on playlist switch.</summary>
    private readonly ConcurrentDictionary<string, (string Url, DateTime At)> _resolved = new();
    private static readonly TimeSpan ResolveTtl = TimeSpan.FromSeconds(20);

    private static bool NeedsResolve(Channel ch)
        => ch.NeedsStalkerResolve || ch.StreamUrl.StartsWith("jellyfin://")
            || ch.StreamUrl.StartsWith("plex://")
            || ch.StreamUrl.StartsWith("xtream-series://");

    public Task<string> ResolveUrlAsync(Channel ch, CancellationToken ct = default)
    {
        if (!NeedsResolve(ch)) return Task.FromResult(ch.StreamUrl);
        var p = ActivePlaylist ?? throw new InvalidOperationException("No playlist selected");
        return Task.Run(() => Repo.ResolveStreamUrlAsync(p, ch.StreamUrl, ch.NeedsStalkerResolve, ct), ct);
    }

    /// <summary>
    /// The player's usual path: take a pre-fetched URL while it's fresh, else resolve now.
    /// Consumes the cache entry, so a pre-fetched URL is handed over only once.
    /// </summary>
    public Task<string> ResolveUrlPreferCacheAsync(Channel ch, CancellationToken ct = default)
    {
        // The entry is removed even when it's too old, so a stale URL is never handed out later; a
        // fresh one is served once.
        if (_resolved.TryRemove(ch.Id, out var hit) && DateTime.UtcNow - hit.At <= ResolveTtl)
            return Task.FromResult(hit.Url);
        return ResolveUrlAsync(ch, ct);
    }

    /// <summary>Warm URL-resolution cache for channels near the selection (Page Up/Down neighbours).</summary>
    public void PrefetchUrls(IEnumerable<Channel> channels)
    {
        if (ActivePlaylist is not { } p) return;
        foreach (var ch in channels)
        {
            // Channels with a URL under 20 seconds old are skipped, so repeated prefetching
            // doesn't re-resolve.
            if (_resolved.TryGetValue(ch.Id, out var hit) && DateTime.UtcNow - hit.At <= ResolveTtl) continue;
            if (!NeedsResolve(ch)) continue;
            _ = Task.Run(async () =>
            {
                try
                {
                    // Resolved against the playlist captured at the start; failures are ignored,
                    // since the player resolves again on demand.
                    var url = await Repo.ResolveStreamUrlAsync(p, ch.StreamUrl, ch.NeedsStalkerResolve);
                    // Kept only while its playlist is still the one selected; a switch cleared the cache.
                    if (ActivePlaylist?.Id == p.Id) _resolved[ch.Id] = (url, DateTime.UtcNow);
                }
                catch { }
            });
        }
    }

    public NowNext NowNext(Channel ch) => EpgRepository.NowNext(Guide, ch.EpgId);

    public List<Programme> ProgrammesFor(Channel ch)
        => ch.EpgId is { } id && Guide.TryGetValue(id, out var l) ? l : new();

    /// <summary>The active playlist is an Xtream account.</summary>
    public bool IsXtream => ActivePlaylist?.Type == SourceType.XTREAM;

    /// <summary>
    /// Channel detail (programme description, duration, ratings) where the playlist is one of the
    /// kinds that have it. A plain M3U entry is name, logo and group, nothing more.
    /// </summary>
    public bool SupportsDetail
        => ActivePlaylist?.Type is SourceType.XTREAM or SourceType.STALKER or SourceType.JELLYFIN or SourceType.PLEX;

    /// <summary>
    /// The archived copy of a programme as a playable item, or null if the provider keeps no
    /// archive for this channel (an M3U `catchup-source` template is supported too).
    /// </summary>
    public Channel? CatchupChannel(Channel ch, Programme prog)
    {
        if (ActivePlaylist is not { } p || !ch.Archive) return null;
        string? url;
        if (IsXtream && ch.StreamId is not null)
            url = Repo.Xtream(p).CatchupUrl(ch.StreamId, prog.StartMs, (int)Math.Max(1, (prog.StopMs - prog.StartMs) / 60000));
        else if (Catchup.Supports(ch))
            url = Catchup.BuildUrl(ch, prog, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        else
            return null;
        if (url is null) return null;
        // Its own id, so resume positions and favourites never collide with the live channel's.
        return ch with
        {
            Id = $"{ch.Id}_cu_{prog.StartMs}",
            Name = prog.Title + " · " + ch.Name,
            StreamUrl = url,
            NeedsStalkerResolve = false,
            Kind = ContentKind.MOVIE,       // finite, seekable: gets a bar and keys instead of the live treatment
        };
    }

    /// <summary>Catchup only offers finished programmes, and only from the archive window.</summary>
    public bool CanCatchup(Channel ch, Programme prog)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // When the channel doesn't state its archive length, 7 days is assumed.
        var days = ch.ArchiveDays > 0 ? ch.ArchiveDays : 7;
        var playable = (IsXtream && ch.StreamId is not null) || Catchup.Supports(ch);
        // Finished programmes only, starting within the window: with 7 days, one that started 8
        // days ago isn't offered.
        return ch.Archive && playable
               && prog.StopMs <= now
               && prog.StartMs >= now - days * 86_400_000L;
    }

    // ── Reminders: alert when a programme is about to start ─
    public bool HasReminder(Channel ch, Programme prog)
        => ActivePlaylist is { } p
           && Store.Reminders(p.Id).Any(r => r.ChannelId == ch.Id && r.StartMs == prog.StartMs);

    /// <summary>Raised whenever a rule, a programme reminder or a manual recording is added or
    /// removed, so the Schedule tab rebuilds.</summary>
    public event Action? ScheduleChanged;

    public void RaiseScheduleChanged() => _ui.BeginInvoke(() => ScheduleChanged?.Invoke());

    public void ToggleReminder(Channel ch, Programme prog)
    {
        if (ActivePlaylist is not { } p) return;
        var existing = Store.Reminders(p.Id).FirstOrDefault(r => r.ChannelId == ch.Id && r.StartMs == prog.StartMs);
        if (existing is not null)
        {
            RemoveReminder(existing);
            ShowToast($"Reminder for {prog.Title} removed");
            return;
        }
        Store.AddReminder(new ReminderEntity
        {
            ChannelId = ch.Id, StartMs = prog.StartMs, StopMs = prog.StopMs, PlaylistId = p.Id,
            ChannelName = ch.Name, StreamUrl = ch.StreamUrl, LogoUrl = ch.LogoUrl, Group = ch.Group,
            Kind = ch.Kind.ToString(), NeedsStalkerResolve = ch.NeedsStalkerResolve,
            EpgId = ch.EpgId, ProgrammeTitle = prog.Title, TriggerAt = prog.StartMs,
        });
        RaiseScheduleChanged();
        var lead = Settings.ReminderLeadMinutes;
        ShowToast(lead > 0
            ? $"⏰ Nova will remind you {lead} min before {prog.Title} ({prog.StartLocal:ddd HH:mm})"
            : $"⏰ Nova will remind you when {prog.Title} starts ({prog.StartLocal:ddd HH:mm})");
    }

    public void RemoveReminder(ReminderEntity r)
    {
        Store.RemoveReminder(r);
        // A removed rule airing is remembered, or the rule planner would add it again.
        if (r.RuleId is not null) Store.SkipRuleAiring(r.RuleId, r.ChannelId, r.StartMs);
        Notifier.Remove(ReminderKey(r));
        RaiseScheduleChanged();
    }

    public static string ReminderKey(ReminderEntity r) => $"{r.PlaylistId}|{r.ChannelId}|{r.StartMs}";

    /// <summary>The reminder behind a toast, if it was alerted in this session. Read when the user
    /// acts on the toast.</summary>
    public ReminderEntity? AlertedReminder(string key)
        => _alerted.GetValueOrDefault(key);

    private void CheckReminders()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A negative lead counts as zero.
        var leadMs = Math.Max(0, Settings.ReminderLeadMinutes) * 60_000L;
        foreach (var r in Store.AllReminders)
        {
            if (now >= r.StartMs)
            {   // Past its start: mark it fired, but only alert if it started in the last 15 minutes.
                Store.MarkReminderFired(r);
                // Reminders missed by more than 15 minutes (for example while the app was closed)
                // are marked fired silently instead of alerting late.
                if (r.StartMs > now - 15 * 60_000) Alert(r, startingNow: true);
            }
            else if (leadMs > 0 && !r.Notified && now >= r.StartMs - leadMs)
            {
                Store.MarkReminderNotified(r);
                Alert(r, startingNow: false);
            }
        }
    }

    private readonly Dictionary<string, ReminderEntity> _alerted = new();

    private void Alert(ReminderEntity r, bool startingNow)
    {
        var key = ReminderKey(r);
        // Kept by key so acting on the toast later can find the reminder.
        _alerted[key] = r;
        var startLocal = DateTimeOffset.FromUnixTimeMilliseconds(r.StartMs).LocalDateTime;
        // Rounded up: a start 4.2 minutes away reads "In 5 min".
        var minsAway = (int)Math.Ceiling((r.StartMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 60000.0);
        // Switching is only announced when auto-switch is on and the main window isn't minimised.
        var switching = startingNow && Settings.ReminderAutoSwitch
                        && Application.Current?.MainWindow is { } w && !Ui.Native.IsMinimised(w);
        Notifier.ShowReminder(
            startingNow ? $"Starting now: {r.ProgrammeTitle}" : $"In {minsAway} min: {r.ProgrammeTitle}",
            $"{r.ChannelName} · {startLocal:HH:mm}" + (switching ? " · Nova is switching to it" : ""),
            key,
            ("Watch", "watch", key));
        ReminderDue?.Invoke(r, startingNow);
    }
    public event Action<ReminderEntity, bool>? ReminderDue;

    /// <summary>A title rule with the given action that covers this programme on this channel, if one exists.</summary>
    public SeriesRule? RuleFor(Channel ch, Programme prog, string action)
    {
        if (ActivePlaylist is not { } p) return null;
        return Store.SeriesRules(p.Id).FirstOrDefault(r =>
            r.Action == action && r.Match == SeriesRule.ByTitle
            && SeriesScheduler.Matches(r, prog.Title)
            && (r.ChannelId is null || r.ChannelId == ch.Id));
    }

    public void ToggleRemindRule(Channel ch, Programme prog)
    {
        if (ActivePlaylist is not { } p) return;
        var rule = RuleFor(ch, prog, SeriesRule.Remind);
        if (rule is not null)
        {
            RemoveRule(rule);
            ShowToast("No more reminders for " + rule.Title);
            return;
        }
        var r = new SeriesRule { PlaylistId = p.Id, Action = SeriesRule.Remind, Title = prog.Title, ChannelId = ch.Id, ChannelName = ch.Name };
        Store.AddSeriesRule(r);
        var upcoming = ApplySeriesRules(r.Id);
        ShowToast($"⏰ Nova will remind you of every episode of {prog.Title} on {ch.Name}" + (upcoming > 0 ? $" ({upcoming} so far)" : ""));
    }

    /// <summary>Remind on every programme whose title contains a word, on any channel.</summary>
    public int AddKeywordAlert(string words)
    {
        // Text with no search tokens creates no rule.
        if (ActivePlaylist is not { } p || SearchText.Tokens(words).Length == 0) return 0;
        var r = new SeriesRule { PlaylistId = p.Id, Action = SeriesRule.Remind, Match = SeriesRule.ByKeyword,
                                 Title = words.Trim(), ChannelId = null, ChannelName = "any channel" };
        Store.AddSeriesRule(r);
        return ApplySeriesRules(r.Id);
    }

    public void RemoveRule(SeriesRule rule)
    {
        Store.RemoveSeriesRule(rule.Id);
        Recorder.RaiseChanged();
        RaiseScheduleChanged();
    }

    /// <summary>
    /// TMDB metadata for a title, cached per (kind, title) including misses. Null when no key is
    /// set, which is the default and costs nothing.
    /// </summary>
    public async Task<TmdbInfo?> TmdbInfoAsync(string name, bool isSeries = false)
    {
        var key = Settings.TmdbApiKey?.Trim();
        if (string.IsNullOrEmpty(key)) return null;
        // Case- and space-insensitive per kind: " Dune " as a movie is "mv|dune".
        var cacheKey = (isSeries ? "tv" : "mv") + "|" + name.Trim().ToLowerInvariant();
        if (_tmdbCache.TryGetValue(cacheKey, out var hit)) return hit;
        TmdbInfo? result = null;
        try { result = await Task.Run(() => TmdbClient.FetchAsync(key, name, isSeries)); }
        catch { }
        _tmdbCache[cacheKey] = result;      // a null is cached too: don't re-ask for a miss
        return result;
    }

    /// <summary>
    /// Movie metadata from the provider, loaded on demand.
    /// </summary>
    public async Task<VodInfo?> VodInfoAsync(Channel ch)
    {
        if (ActivePlaylist is not { } p || ch.StreamId is null) return null;
        try { return await Task.Run(() => Repo.Metadata(p).GetVodInfoAsync(ch.StreamId)); }
        catch { return null; }
    }

    public async Task<SeriesInfo?> SeriesInfoAsync(Channel ch)
    {
        if (ActivePlaylist is not { } p || ch.StreamId is null) return null;
        try { return await Task.Run(() => Repo.Metadata(p).GetSeriesInfoAsync(ch.StreamId)); }
        catch { return null; }
    }

    /// <summary>The channel an episode plays as (stable id, so its resume position lives in Recently Used).</summary>
    public static string EpisodeChannelId(Episode ep) => "xt_ep_" + ep.Id;

    public Channel EpisodeChannel(Channel parent, SeriesInfo info, Episode ep)
    {
        return parent with
        {
            Id = EpisodeChannelId(ep),
            Name = $"{info.Name} S{ep.Season}E{ep.Number}"
                   + (string.IsNullOrWhiteSpace(ep.Title) || ep.Title.StartsWith("Episode ") ? "" : $" · {ep.Title}"),
            StreamUrl = Repo.Metadata(ActivePlaylist!).EpisodeUrl(ep),
            Kind = ContentKind.SERIES,           // finite: gets a seek bar and episode keys
            NeedsStalkerResolve = false,
        };
    }

    // ── Binge queue: a series plays episode after episode until you stop ──
    private (Channel Parent, SeriesInfo Info, List<Episode> All)? _episodeQueue;

    private static List<Episode> Flatten(SeriesInfo info)
        => info.Seasons.OrderBy(k => k.Key).SelectMany(k => k.Value.OrderBy(e => e.Number)).ToList();

    public Channel PlayEpisode(Channel series, SeriesInfo info, Episode ep)
    {
        // Episodes are ordered by season key, then episode number, across the whole series.
        _episodeQueue = (series, info, Flatten(info));
        return EpisodeChannel(series, info, ep);
    }

    /// <summary>The next episode after the current one, or null at the end of the series.</summary>
    public Channel? NextEpisode(string currentEpisodeChannelId)
    {
        // Without a queue (nothing played via `PlayEpisode`, or after a playlist switch) there is
        // no next episode.
        if (_episodeQueue is not var (parent, info, all)) return null;
        var i = all.FindIndex(e => EpisodeChannelId(e) == currentEpisodeChannelId);
        // An id not in the queue, or the last episode, gives null.
        return i >= 0 && i < all.Count - 1 ? EpisodeChannel(parent, info, all[i + 1]) : null;
    }

    /// <summary>Recently Used entry per episode, for the series browser's progress outline.</summary>
    public Dictionary<string, RecentEntity> EpisodeProgress(IEnumerable<Episode> eps)
    {
        if (ActivePlaylist is not { } p) return new();
        var ids = eps.Select(EpisodeChannelId).ToHashSet();
        // Only the first entry per episode is kept if duplicates exist.
        return Store.Recents(p.Id).Where(r => ids.Contains(r.ChannelId))
            .GroupBy(r => r.ChannelId).ToDictionary(g => g.Key, g => g.First());
    }

    /// <summary>
    /// Where to continue a series: the episode watched last when it was left mid-way, otherwise
    /// the episode after it. Null when there's no history for the series or nothing to play next.
    /// </summary>
    public ResumeTarget? GetResumeTarget(SeriesInfo info)
    {
        var all = Flatten(info);
        if (all.Count == 0) return null;
        var progress = EpisodeProgress(all);
        // The most recently watched episode decides; earlier progress elsewhere is ignored.
        var last = progress.Values.OrderByDescending(r => r.WatchedAt).FirstOrDefault();
        if (last is null) return null;                 // never watched
        var i = all.FindIndex(e => EpisodeChannelId(e) == last.ChannelId);
        if (i < 0) return null;
        // A stored position above 0 means left mid-way; `SaveProgress` stores 0 on finishing,
        // which moves on to the next episode.
        var resume = last.PositionMs > 0;              // left mid-episode: continue that one
        var target = resume ? all[i] : i + 1 < all.Count ? all[i + 1] : null;
        return target is null ? null : new ResumeTarget(target, $"S{target.Season} E{target.Number}", resume);
    }

    public sealed record ResumeTarget(Episode Episode, string Label, bool Resume);

    // ── Library ──────────────────────────────────────────────────
    public bool IsHidden(string group) => Settings.HiddenGroups.Contains(group);

    public bool IsExcluded(string group) => IsHidden(group) || IsGroupLocked(group);

    public void SetHidden(string group, bool hidden)
    {
        if (hidden) Settings.HiddenGroups.Add(group); else Settings.HiddenGroups.Remove(group);
        Settings.Save();
        ContentChanged?.Invoke();
        ShowToast(hidden
            ? $"Hid \"{group}\". Show it again from Settings › Library."
            : $"\"{group}\" is visible again");
    }

    /// <summary>Channel ids of the 2x2 multi-view wall (at most 4).</summary>
    public List<string> MultiView => Settings.MultiViewChannels;

    public void AddToMultiView(Channel ch)
    {
        var l = Settings.MultiViewChannels;
        // Re-adding a channel moves it to the newest slot instead of duplicating it.
        l.Remove(ch.Id);
        // Holds at most 4: adding a fifth drops the oldest, e.g. [A,B,C,D] + E → [B,C,D,E].
        if (l.Count >= 4) l.RemoveAt(0);
        l.Add(ch.Id);
        Settings.Save();
    }

    // ── Channel renaming / hiding / guide overrides ─────────────
    // Every id Nova stores (recents, favourites, reminders…) is the provider's stream id, so a
    // rename doesn't move anything. The raw playlist is kept alongside the applied one so renames
    // are instant and reversible without ever refetching.
    private PlaylistContent? _raw;

    private void SetContent(PlaylistContent? raw)
    {
        _raw = raw;
        // Overrides are applied on top of the raw list, which is kept so later changes re-apply
        // without a fetch.
        Content = raw is null || ActivePlaylist is not { } p ? raw
            : ChannelCustomiser.Apply(raw, Store.Overrides(p.Id));
    }

    public ChannelOverride? OverrideFor(Channel ch)
        => ActivePlaylist is { } p
            ? Store.Overrides(p.Id).FirstOrDefault(o => o.ChannelId == ch.Id)
            : null;

    /// <summary>The provider's own name for a channel, whatever it's currently been renamed to.</summary>
    public string OriginalName(Channel ch)
        => _raw?.ByKind(ch.Kind).FirstOrDefault(c => c.Id == ch.Id)?.Name
           ?? OverrideFor(ch)?.OriginalName ?? ch.Name;

    private void ChangeChannel(Channel ch, Action<ChannelOverride> change, bool guideChanged)
    {
        if (ActivePlaylist is not { } p) return;
        Store.UpdateOverride(p.Id, ch.Id, OriginalName(ch), change);
        SetContent(_raw);                               // applies the change to what's on screen
        // Guide changes reload the guide under the current load token, so a playlist switch
        // cancels it.
        if (guideChanged && _loadCts is { } cts)
            _ = LoadGuideAsync(p, forceNetwork: true, cts.Token);
    }

    public void RenameChannel(Channel ch, string? name)
    {
        var original = OriginalName(ch);
        // A blank name, or one equal to the provider's, clears the rename instead of storing a
        // copy.
        var n = string.IsNullOrWhiteSpace(name) || name.Trim() == original ? null : name.Trim();
        ChangeChannel(ch, o => o.Name = n, guideChanged: false);
        ShowToast(n is null ? $"\"{original}\" has its original name again" : $"Renamed to \"{n}\"");
    }

    /// <summary>Point a channel at the guide listings of another. Applied to the schedule once the
    /// guide (which is keyed by guide id) is re-read with the new id.</summary>
    public void SetChannelGuide(Channel ch, string? epgId, string label)
    {
        ChangeChannel(ch, o => o.EpgId = epgId, guideChanged: true);
        ShowToast(epgId is null ? $"{ch.Name}: guide matched automatically again"
            : epgId.Length == 0 ? $"{ch.Name}: no guide"
            : $"{ch.Name}: guide set to {label}. Updating the guide…");
    }

    public void SetChannelHidden(Channel ch, bool hidden)
    {
        ChangeChannel(ch, o => o.Hidden = hidden, guideChanged: false);
        ShowToast(hidden ? $"Hid {ch.Name}. Show it again from Settings › Library and cache" : $"{ch.Name} is back");
    }

    public void ResetChannel(ChannelOverride o)
    {
        if (ActivePlaylist is not { } p) return;
        Store.UpdateOverride(p.Id, o.ChannelId, o.OriginalName, x => { x.Name = x.EpgId = null; x.Hidden = false; });
        SetContent(_raw);
        // The guide is re-read only when the reset removed a guide override.
        if (o.EpgId is not null && _loadCts is { } cts)
            _ = LoadGuideAsync(p, forceNetwork: true, cts.Token);
    }

    // Guide channel id → display name, for the active playlist
    public IReadOnlyDictionary<string, string> GuideChannels()
        => ActivePlaylist is { } p ? Repo.GuideChannels(p)
                                   : new Dictionary<string, string>();


    /// <summary>Apply every rule against the guide loaded for the active playlist. Safe to
    /// call any time; it returns how many recordings and reminders were newly planned (for one
    /// rule when <paramref name="ruleId"/> is given).</summary>
    public int ApplySeriesRules(string? ruleId = null)
    {
        // Without a guide or content nothing can be planned; 0 is returned.
        if (ActivePlaylist is not { } p || Content is not { } c || Guide.Count == 0) return 0;
        var rules = Store.SeriesRules(p.Id);
        if (rules.Count == 0) return 0;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var plan = SeriesScheduler.Plan(rules, c.Live, Guide, Store.ScheduledRecordings, now);
        foreach (var r in plan) Store.AddRecording(r);
        var reminders = SeriesScheduler.PlanReminders(rules, c.Live, Guide, Store.Reminders(p.Id), now);
        foreach (var r in reminders) Store.AddReminder(r);
        if (plan.Count + reminders.Count > 0)
        {
            App.Trace($"rules: scheduled {plan.Count} recordings, {reminders.Count} reminders");
            Recorder.RaiseChanged();
            RaiseScheduleChanged();
        }
        // With a rule id, only items planned for that rule are counted, though all rules are
        // applied.
        return ruleId is null ? plan.Count + reminders.Count
            : plan.Count(r => r.RuleId == ruleId) + reminders.Count(r => r.RuleId == ruleId);
    }

    /// <summary>The rule that would cover this programme, if one exists: the button's on/off state.</summary>
    public SeriesRule? SeriesRuleFor(Channel ch, Programme prog)
        => RuleFor(ch, prog, SeriesRule.Record);

    public void ToggleSeriesRule(Channel ch, Programme prog)
    {
        if (ActivePlaylist is not { } p) return;
        var rule = SeriesRuleFor(ch, prog);
        if (rule is not null)
        {
            RemoveRule(rule);
            ShowToast($"Stopped recording every episode of {rule.Title}. Its upcoming recordings were cancelled");
        }
        else
        {
            var r = new SeriesRule { PlaylistId = p.Id, Title = prog.Title, ChannelId = ch.Id, ChannelName = ch.Name };
            Store.AddSeriesRule(r);
            var fromGuide = ApplySeriesRules(r.Id);
            Recorder.RaiseChanged();
            RaiseScheduleChanged();
            ShowToast(fromGuide > 0
                ? $"Recording every episode of {prog.Title} on {ch.Name}: {fromGuide} scheduled so far"
                : $"Recording every episode of {prog.Title} on {ch.Name} as soon as the guide lists one");
        }
    }

    /// <summary>
    /// A DIFFERENT playlist (never the one currently shown) that carries this channel, when backup
    /// streams are turned on. Only disk-cached channel lists are searched, so this never touches
    /// the network; uncached playlists are skipped.
    /// </summary>
    public async Task<(PlaylistEntity Playlist, Channel Channel)?> FindBackupAsync(Channel ch)
    {
        if (!Settings.UseBackupStreams) return null;
        if (ActivePlaylist is not { } current) return null;   // nothing selected: no backups
        // Playlists are searched in the user's order; the first with a match wins.
        foreach (var p in OrderedPlaylists().Where(x => x.Id != current.Id))
        {
            var cached = await Task.Run(() => Repo.Cached(p));
            if (cached?.Content is not { } content) continue;
            if (BackupFinder.Find(ch, content.Live) is { } backup) return (p, backup);
        }
        return null;
    }

    /// <summary>Resolve a channel's URL against ANOTHER playlist (its token & MAC).</summary>
    public Task<string> ResolveBackupUrlAsync(PlaylistEntity p, Channel ch, CancellationToken ct = default)
        => Task.Run(() => Repo.ResolveStreamUrlAsync(p, ch.StreamUrl, ch.NeedsStalkerResolve, ct), ct);

    /// <summary>
    /// Groups count as locked only while a PIN is set; clearing the PIN unlocks every group.
    /// </summary>
    public bool IsGroupLocked(string group) => Settings.ParentalPin is not null && Settings.LockedGroups.Contains(group);

    public bool CheckPin(string pin) => Settings.ParentalPin == pin;

    private readonly ConcurrentDictionary<string, TmdbInfo?> _tmdbCache = new();
}
