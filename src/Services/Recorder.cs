using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Nova.Data;
using Nova.Models;
using VlcMedia = LibVLCSharp.Shared.Media;
using VlcPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace Nova.Services;

public sealed class ActiveRecording
{
    public required string Id { get; init; }
    public required string ChannelName { get; init; }
    public required string Title { get; init; }
    public required string FilePath { get; init; }
    public DateTime? EndsAt { get; init; }
    public DateTime StartedAt { get; init; } = DateTime.Now;

    internal VlcPlayer? Player;
    internal VlcMedia? Media;
    internal PlaylistEntity? Playlist;
    internal bool NeedsStalker;
    internal string RawUrl = "";
    internal int Reconnects;
    internal bool Reconnecting;
    internal long LastBytes = -1;
    internal int StalledTicks;

    /// <summary>What the Recordings list shows under the title: how the recording is going.</summary>
    public string Status
    {
        get
        {
            var pre = Reconnecting ? "Reconnecting… " : "";
            return pre + (EndsAt is { } end ? $"Recording until {end:HH:mm}" : "Recording until you stop it");
        }
    }

    /// <summary>The size of the recording's file so far, or 0 if it doesn't exist yet.</summary>
    public long Bytes => File.Exists(FilePath) ? new FileInfo(FilePath).Length : 0;
}

public sealed class Recorder
{
    /// <summary>Keep having another go at a brief outage, so a long recording isn't lost to a hiccup; after that, keep what was recorded and say so.</summary>
    private const int MaxReconnects = 30;

    private readonly AppState _app;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(10) };

    public ObservableCollection<ActiveRecording> Active { get; } = [];

    /// <summary>Something started or stopped, or a schedule line changed: refresh the Record tab and the guide marks.</summary>
    public event Action? Changed;

    public Recorder(AppState app)
    {
        _app = app;
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
    }

    public string Folder
    {
        get
        {
            var p = J.NullIfBlank(_app.Settings.RecordingsFolder)
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Nova IPTV Recordings");
            Directory.CreateDirectory(p);
            return p;
        }
    }

    public bool IsRecording(string channelName) => Active.Any(a => a.ChannelName == channelName);

    /// <summary>Begin a recording right now. `until` is when it should stop (Wall-clock local time); `id` ties it back to the schedule.</summary>
    public async Task<ActiveRecording?> StartAsync(PlaylistEntity playlist, string channelName, string rawUrl,
        bool needsStalker, string title, DateTime? until, string? id = null)
    {
        if (Http.NetworkBlocked)
        {
            _app.ShowToast("Can't record: the kill switch is blocking the internet");
            return null;
        }

        try
        {
            // Splitting on invalid file-name characters and joining again deletes them; the time
            // uses dots because a colon is invalid in file names.
            var safe = string.Concat($"{channelName} {DateTime.Now:yyyy-MM-dd HH.mm} {title}"
                .Split(Path.GetInvalidFileNameChars())).Trim();
            var file = Path.Combine(Folder, safe + ".ts");
            var n = 2;
            // Never overwrites: the second file becomes "name (2).ts", then "(3)", and so on.
            while (File.Exists(file))
            {
                file = Path.Combine(Folder, $"{safe} ({n}).ts");
                n++;
            }

            // A scheduled recording keeps the schedule's id, which lets Tick see it is already
            // running and Notifier reuse the same toast tag.
            ActiveRecording rec = new()
            {
                Id = id ?? Guid.NewGuid().ToString("N"),
                ChannelName = channelName,
                Title = title,
                FilePath = file,
                EndsAt = until,
                Playlist = playlist,
                RawUrl = rawUrl,
                NeedsStalker = needsStalker,
            };
            // Added to Active only after the player has started, so a failed start leaves nothing
            // to stop or watch for stalls.
            await StartSegmentAsync(rec, append: false);
            Active.Add(rec);
            Changed?.Invoke();
            _app.ShowToast(until is { } u ? $"● Recording {channelName} until {u:HH:mm}" : $"● Recording {channelName}");
            Notify("● Recording: " + title, until is { } u2 ? $"{channelName}, until {u2:HH:mm}" : channelName, rec.Id);
            return rec;
        }
        catch (Exception ex)
        {
            _app.ShowToast("Couldn't start recording: " + AppState.Friendly(ex));
            Notify("Recording didn't start: " + title, channelName + ": " + AppState.Friendly(ex), id ?? channelName);
            return null;
        }
    }

    /// <summary>
    /// (Re)starts VLC's sout-only player for this recording, writing into its .ts file: "append" so a second one carries on where the last stopped rather than starting the file over.
    /// </summary>
    private async Task StartSegmentAsync(ActiveRecording rec, bool append)
    {
        // Stalker links only work for a short time, so resolve them when recording starts, not when it was scheduled.
        var url = await Task.Run(() => _app.Repo.ResolveStreamUrlAsync(rec.Playlist!, rec.RawUrl, rec.NeedsStalker, CancellationToken.None));
        var media = VlcEngine.NewMedia(url, _app.Settings, true);
        // Quotes are stripped from the path because they would end the dst value inside the sout
        // string early.
        media.AddOption($":sout=#std{{access=file,mux=ts,dst=\"{rec.FilePath.Replace("\"", "")}\"}}");
        media.AddOption(":sout-keep");
        media.AddOption(":sout-all");
        if (append)
        {
            media.AddOption(":sout-file-append");
        }
        VlcPlayer mp = new(VlcEngine.Lib) { Mute = true };
        // VLC raises these on its own threads; moving them to the dispatcher keeps Active and the
        // rec's fields touched only from the window's thread.
        mp.EncounteredError += (_, _) => Application.Current.Dispatcher.BeginInvoke(() => OnDropped(rec, mp));
        mp.EndReached += (_, _) => Application.Current.Dispatcher.BeginInvoke(() => OnDropped(rec, mp));
        rec.Player = mp;
        rec.Media = media;
        // -1 can never equal a file size, so the first stall check after a restart counts as
        // growth and resets the count.
        rec.LastBytes = -1;
        rec.StalledTicks = 0;
        // Off the window's thread: opening a stream to record it can block.
        await Task.Run(() => mp.Play(media));
    }

    private async void OnDropped(ActiveRecording rec, VlcPlayer from)
    {
        // Stopped on purpose, already gone, or being dealt with: nothing to do (The player's error and end events aren't one call, so one could follow the other).
        if (!Active.Contains(rec) || !ReferenceEquals(rec.Player, from) || rec.Reconnecting)
        {
            return;
        }

        // Over its window: the schedule stops it, so there's nothing to come back from.
        if (rec.EndsAt is { } end && DateTime.Now >= end)
        {
            Stop(rec);
            return;
        }

        // The count is never reset after a good reconnect, so the cap is 30 drops across the whole
        // recording, not 30 in a row.
        if (++rec.Reconnects > MaxReconnects)
        {
            _app.ShowToast("Recording of " + rec.ChannelName + " stopped: the stream kept failing. What was recorded is saved");
            Notify("Recording stopped early: " + rec.Title, rec.ChannelName + ": the stream kept failing. What was recorded is saved", rec.Id);
            Stop(rec, quiet: true);
            return;
        }

        // Set before awaiting, so stall checks and repeat drop events skip this rec until the new
        // segment is up.
        rec.Reconnecting = true;
        Changed?.Invoke();
        if (rec.Reconnects == 1)
        {
            _app.ShowToast("Recording of " + rec.ChannelName + ": the stream dropped. Reconnecting…");
        }

        DisposePlayer(rec);
        // The wait grows 3 seconds a try and tops out at 30: 3, 6, 9 … 30 seconds.
        await Task.Delay(TimeSpan.FromSeconds(Math.Min(MaxReconnects, 3 * rec.Reconnects)));
        if (!Active.Contains(rec))
        {
            return; // stopped while dropped
        }

        try
        {
            await StartSegmentAsync(rec, append: true);
        }
        catch
        {
            // Cleared first, or the recursive call would return at the Reconnecting check and the
            // recording would hang with no player.
            rec.Reconnecting = false;
            // Player is null here since DisposePlayer ran, so the retry path needs rec.Player to
            // still equal this null for the check to pass.
            OnDropped(rec, rec.Player!); // let the cap decide what happens next
            return;
        }

        if (!Active.Contains(rec))
        {
            DisposePlayer(rec); // stopped while the new segment was starting
            return;
        }

        rec.Reconnecting = false;
        Changed?.Invoke();
    }

    private static void DisposePlayer(ActiveRecording rec)
    {
        var mp = rec.Player;
        var m = rec.Media;
        rec.Player = null;
        rec.Media = null;
        // Stopping and disposing a VLC player can block, so it happens off the window's thread;
        // the fields are cleared first so nothing keeps using the old player.
        _ = Task.Run(() =>
        {
            try
            {
                mp?.Stop();
                mp?.Dispose();
                m?.Dispose();
            }
            catch
            {
            }
        });
    }

    public void Stop(ActiveRecording rec, bool quiet = false)
    {
        // Remove fails if it was already stopped, which makes Stop safe to call twice from both
        // the timer and a drop.
        if (!Active.Remove(rec))
        {
            return;
        }

        DisposePlayer(rec);
        Changed?.Invoke();
        if (!quiet)
        {
            _app.ShowToast("Saved recording: " + Path.GetFileName(rec.FilePath));
        }

        if (!quiet)
        {
            Notify("Recording saved: " + rec.Title, rec.ChannelName + " · " + Path.GetFileName(rec.FilePath), rec.Id);
        }
    }

    /// <summary>On each tick, check that every running recording is still growing: a stream that has gone silent is treated as dropped.</summary>
    private void CheckStalls()
    {
        // ToList copies the list first, since OnDropped can stop a recording and change Active
        // during the loop.
        foreach (var rec in Active.Where(r => !r.Reconnecting && r.Player is not null).ToList())
        {
            var bytes = rec.Bytes;
            if (bytes != rec.LastBytes)
            {
                rec.LastBytes = bytes;
                rec.StalledTicks = 0;
            }
            else if (++rec.StalledTicks >= 4)
            {
                // Measured only while VLC has it playing, on the timer's 10 seconds, so four in a row is 40 seconds with nothing written.
                App.Trace("recording stalled: " + rec.ChannelName);
                OnDropped(rec, rec.Player!);
            }
        }
    }

    public void StopAll()
    {
        foreach (var r in Active.ToList())
        {
            Stop(r, quiet: true);
        }
    }

    /// <summary>Schedule one programme on a channel for recording.</summary>
    public void Schedule(Channel ch, Programme p)
    {
        var pl = _app.ActivePlaylist;
        if (pl is null)
        {
            return;
        }

        if (_app.Store.ScheduledRecordings.Any(r => r.ChannelId == ch.Id && r.StartMs == p.StartMs))
        {
            return;
        }

        _app.Store.AddRecording(new ScheduledRecording
        {
            PlaylistId = pl.Id,
            ChannelId = ch.Id,
            ChannelName = ch.Name,
            StreamUrl = ch.StreamUrl,
            NeedsStalkerResolve = ch.NeedsStalkerResolve,
            Title = p.Title,
            StartMs = p.StartMs,
            StopMs = p.StopMs,
        });
        _app.ShowToast($"Will record {p.Title} on {ch.Name} at {p.StartLocal:ddd HH:mm}");
        RaiseChanged();
        // If the programme is already inside its padded window, the recording starts now instead
        // of up to 10 seconds later.
        Tick(); // In case it's already on.
    }

    public bool IsScheduled(Channel ch, Programme p) =>
        _app.Store.ScheduledRecordings.Any(r => r.ChannelId == ch.Id && r.StartMs == p.StartMs);

    public void Unschedule(Channel ch, Programme p)
    {
        foreach (var r in _app.Store.ScheduledRecordings.Where(r => r.ChannelId == ch.Id && r.StartMs == p.StartMs))
        {
            _app.Store.RemoveRecording(r.Id);
            if (r.RuleId is not null)
            {
                _app.Store.SkipRuleAiring(r.RuleId, r.ChannelId, r.StartMs);
            }
        }
        RaiseChanged();
    }

    /// <summary>Cancel one scheduled recording: removes it and marks that airing so a series rule doesn't re-create it.</summary>
    public void Cancel(ScheduledRecording r)
    {
        _app.Store.RemoveRecording(r.Id);
        if (r.RuleId is not null)
        {
            _app.Store.SkipRuleAiring(r.RuleId, r.ChannelId, r.StartMs);
        }
        RaiseChanged();
    }

    /// <summary>So a brand-new schedule shows straight away (used after adding a rule).</summary>
    public void RaiseChanged()
    {
        Changed?.Invoke();
        _app.RaiseScheduleChanged();
    }

    /// <summary>Recording notifications, when turned on in Settings.</summary>
    private void Notify(string title, string body, string tag)
    {
        if (_app.Settings.NotifyRecordings)
        {
            Notifier.Show(title, body, "rec-" + tag, ("Open recordings", "recordings", ""));
        }
    }

    /// <summary>
    /// The title of the series rule a scheduled recording came from, or null if it wasn't made by a rule.
    /// </summary>
    public string? RuleTitle(ScheduledRecording r) => r.RuleId is null ? null
        : _app.Store.AllSeriesRules.FirstOrDefault(x => x.Id == r.RuleId)?.Title;

    private async void Tick()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Padding widens both ends: with 5 minutes it starts 300,000 ms before StartMs and stops
        // 300,000 ms after StopMs. A negative setting counts as zero.
        var pad = Math.Max(0, _app.Settings.RecordingPaddingMinutes) * 60_000L;

        // Recordings past their end time stop.
        foreach (var rec in Active.Where(a => a.EndsAt is { } end && DateTime.Now >= end).ToList())
        {
            Stop(rec);
        }

        CheckStalls();

        // RemoveRecording runs inside this loop over the store's list, so the loop depends on how
        // the store hands out that collection.
        foreach (var s in _app.Store.ScheduledRecordings)
        {
            if (now >= s.StopMs + pad)
            {
                _app.Store.RemoveRecording(s.Id); // Its window has passed.
                continue;
            }

            if (now < s.StartMs - pad || Active.Any(a => a.Id == s.Id))
            {
                continue;
            }

            var pl = _app.Store.PlaylistById(s.PlaylistId);
            if (pl is null)
            {
                _app.Store.RemoveRecording(s.Id);
                continue;
            }

            // Removed before the start is awaited, so a start that fails is not retried on later
            // ticks.
            _app.Store.RemoveRecording(s.Id); // It's running now, so there's nothing left to schedule.
            var end = DateTimeOffset.FromUnixTimeMilliseconds(s.StopMs + pad).LocalDateTime;
            await StartAsync(pl, s.ChannelName!, s.StreamUrl!, s.NeedsStalkerResolve, s.Title!, end, s.Id);
        }
    }

    /// <summary>Recordings on disk that aren't being recorded right now, newest first.</summary>
    public List<FileInfo> Files()
    {
        try
        {
            // Matched ignoring case, as Windows paths are, so a file still being written is left
            // out however its path is cased.
            var active = Active.Select(a => a.FilePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            return [.. new DirectoryInfo(Folder).GetFiles("*.ts")
                .Where(f => !active.Contains(f.FullName))
                .OrderByDescending(f => f.LastWriteTimeUtc)];
        }
        catch
        {
            // A folder that can't be read gives an empty list rather than an error.
            return [];
        }
    }
}
