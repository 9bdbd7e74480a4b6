using System.Collections.Concurrent;
using System.Windows.Threading;
using Nova.Data;
using Nova.Models;

namespace Nova.Services;

/// <summary>
/// Films and episodes saved for watching offline. Each download resolves the playable address,
/// then runs <see cref="ResumableDownload"/> into <see cref="Folder"/> under the item's name, so a
/// connection that drops picks up where it stopped.
/// </summary>
public sealed class Downloads
{
    private sealed class Job
    {
        public readonly CancellationTokenSource Cts = new();
        public int Pct;
    }

    private readonly AppState _app;
    private readonly Dispatcher _ui;
    private readonly ConcurrentDictionary<string, Job> _jobs = new();

    public Downloads(AppState app)
    {
        _app = app;
        _ui = System.Windows.Application.Current.Dispatcher;
    }

    /// <summary>Raised on the UI thread when a download's progress, end, failure or cancelling
    /// changes something.</summary>
    public event Action? Changed;

    public static string Folder
    {
        get
        {
            var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Nova IPTV Downloads");
            Directory.CreateDirectory(p);
            return p;
        }
    }

    public bool IsActive(string channelId) => _jobs.ContainsKey(channelId);

    /// <summary>The percent done while the download runs; null otherwise.</summary>
    public int? Progress(string channelId) => _jobs.TryGetValue(channelId, out var j) ? j.Pct : null;

    public void Cancel(string channelId)
    {
        if (_jobs.TryGetValue(channelId, out var j)) j.Cts.Cancel();
    }

    /// <summary>Starts downloading a film or an episode (ids from AppState.EpisodeChannelId).</summary>
    public void Start(Channel channel)
    {
        var job = new Job();
        if (!_jobs.TryAdd(channel.Id, job)) return;
        Raise();
        _ = RunAsync(channel, job);
    }

    private async Task RunAsync(Channel channel, Job job)
    {
        string? file = null;
        try
        {
            var url = await _app.ResolveUrlAsync(channel, job.Cts.Token);
            file = Path.Combine(Folder, FileName(channel.Name, url));
            await ResumableDownload.RunAsync(url, file, pct => { job.Pct = pct; Raise(); }, job.Cts.Token);
            _app.ShowToast($"Downloaded {channel.Name}");
        }
        catch (Exception ex)
        {
            if (file != null) try { File.Delete(file); } catch { }
            _app.ShowToast(job.Cts.IsCancellationRequested
                ? $"Download of {channel.Name} cancelled"
                : $"Couldn't download {channel.Name}: {AppState.Friendly(ex)}");
        }
        finally
        {
            _jobs.TryRemove(channel.Id, out _);
            Raise();
        }
    }

    /// <summary>The item's name made safe for a file, with the extension its address carries
    /// (.mp4 when it names none).</summary>
    private static string FileName(string name, string url)
    {
        var ext = Uri.TryCreate(url, UriKind.Absolute, out var u) ? Path.GetExtension(u.AbsolutePath) : "";
        if (ext.Length is < 2 or > 5 || !ext[1..].All(char.IsLetterOrDigit)) ext = ".mp4";
        var safe = string.Concat(name.Split(Path.GetInvalidFileNameChars())).Trim();
        return (safe.Length > 0 ? safe : "Download") + ext;
    }

    private void Raise() => _ui.BeginInvoke(() => Changed?.Invoke());
}
