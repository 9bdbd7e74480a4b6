using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Nova.Data;

namespace Nova.Services;

/// <summary>
/// New versions of Nova from GarveRia.com: checks the release feed on the schedule of
/// Settings.UpdateCheck, offers a release newer than this build, downloads it, checks it against
/// the published size and SHA-256, and runs the installer.
/// </summary>
public sealed class Updater
{
    /// <summary>The release feed: one JSON object with the fields of <see cref="UpdateRelease"/>.</summary>
    public const string FeedUrl = "https://garveria.com/nova/release.json";

    private readonly AppState _app;
    private readonly Dispatcher _ui;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMinutes(30) };
    private CancellationTokenSource? _download;
    private string? _file;

    public Updater(AppState app)
    {
        _app = app;
        _ui = Application.Current.Dispatcher;
        RecordInstalled();
        // The first look comes shortly after start, then every half hour whether one is due.
        var first = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        first.Tick += (_, _) => { first.Stop(); CheckIfDue(atStart: true); };
        first.Start();
        _timer.Tick += (_, _) => CheckIfDue(atStart: false);
        _timer.Start();
    }

    /// <summary>The running version, as major.minor.patch.</summary>
    public static Version Current { get; } = Three(typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0));

    /// <summary>Versions compare as three numbers: "1.6" and "1.6.0.0" are both 1.6.0.</summary>
    private static Version Three(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));

    /// <summary>When this copy was built, in unix seconds; 0 when unknown.</summary>
    public static long BuildStamp { get; } =
        long.TryParse(typeof(Updater).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildStamp")?.Value, out var s) ? s : 0;

    /// <summary>Installed in Program Files (or the user's Programs folder), not a portable copy.</summary>
    public static bool IsInstalledCopy { get; } = new[]
    {
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
    }.Any(d => d.Length > 0 && AppContext.BaseDirectory.StartsWith(d, StringComparison.OrdinalIgnoreCase));

    /// <summary>The first line of the release notes, or null.</summary>
    public static string? Headline(UpdateRelease release) =>
        release.Notes.Split('\n').Select(l => l.Trim().TrimStart('#', '-', '*', '•', ' ')).FirstOrDefault(l => l.Length > 0);

    public UpdatePhase Phase { get; private set; }
    public UpdateRelease? Release { get; private set; }
    /// <summary>0 to 1 while downloading.</summary>
    public double Progress { get; private set; }
    /// <summary>What the phase has to say beyond its title, such as why a check failed.</summary>
    public string Status { get; private set; } = "";

    public bool IsSkipped => Release != null && Release.Stamp == _app.Settings.UpdateSkippedStamp;
    /// <summary>A release waits for the user: the dot on Settings.</summary>
    public bool Waiting => Release != null && (Phase is UpdatePhase.Available or UpdatePhase.Ready) && !IsSkipped;
    private bool IsSnoozed => Release != null && Release.Stamp == _app.Settings.UpdateSnoozedStamp
                              && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < _app.Settings.UpdateSnoozeUntil;

    /// <summary>Raised on the UI thread whenever the phase, the release, the progress or a skip
    /// changes.</summary>
    public event Action? Changed;
    /// <summary>A release to offer: MainWindow shows its banner.</summary>
    public event Action<UpdateRelease>? Alert;

    /// <summary>A release downloaded before the last close that now runs: it was installed.</summary>
    private void RecordInstalled()
    {
        var s = _app.Settings;
        if (s.UpdatePendingStamp == 0 || BuildStamp == 0 || BuildStamp == s.UpdatePendingBuild) return;
        s.UpdateInstalledStamp = s.UpdatePendingStamp;
        s.UpdatePendingStamp = s.UpdatePendingBuild = 0;
        s.Save();
    }

    /// <summary>OFF never, STARTUP once per start, DAILY and WEEKLY when that long has passed.
    /// AUTO, the default that no chip shows, checks daily.</summary>
    private void CheckIfDue(bool atStart)
    {
        var every = _app.Settings.UpdateCheck switch
        {
            "OFF" => (TimeSpan?)null,
            "STARTUP" => atStart ? TimeSpan.Zero : null,
            "WEEKLY" => TimeSpan.FromDays(7),
            _ => TimeSpan.FromDays(1),
        };
        if (every is { } e && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _app.Settings.UpdateLastCheck >= e.TotalMilliseconds)
            _ = CheckAsync(user: false);
    }

    /// <summary>Reads the feed. A check the user didn't start stays quiet about a release that is
    /// skipped or snoozed.</summary>
    public async Task CheckAsync(bool user)
    {
        if (Phase is UpdatePhase.Checking or UpdatePhase.Downloading) return;
        Set(UpdatePhase.Checking, "");
        UpdateRelease? rel;
        try { rel = Parse(await Http.GetStringAsync(FeedUrl, null, default, 30)); }
        catch (Exception ex)
        {
            Set(UpdatePhase.Failed, AppState.Friendly(ex));
            return;
        }
        _app.Settings.UpdateLastCheck = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        _app.Settings.Save();

        if (!IsNewer(rel))
        {
            Release = null;
            Set(UpdatePhase.UpToDate, $"Checked {DateTime.Now:HH:mm}. Version {Current} is the newest");
            return;
        }
        if (Release?.Stamp != rel.Stamp) _file = null;
        Release = rel;
        Set(_file != null ? UpdatePhase.Ready : UpdatePhase.Available, Headline(rel) ?? "");
        if (!user && (IsSkipped || IsSnoozed)) return;
        _ = _ui.BeginInvoke(() => Alert?.Invoke(rel));
        if (!user)
            Notifier.Show("Nova IPTV " + rel.Label.Replace("Version ", ""), Headline(rel) ?? "An update is ready to download",
                "update", ("Update now", "update", ""), ("What's new", "updates", ""));
    }

    /// <summary>A higher version, or this version built later ("new build"; unknown when this
    /// copy carries no build time).</summary>
    private bool IsNewer(UpdateRelease rel) => rel.Version > Current
        || (rel.Version == Current && BuildStamp > 0 && rel.Stamp > Math.Max(BuildStamp, _app.Settings.UpdateInstalledStamp));

    private static UpdateRelease Parse(string json)
    {
        var r = J.Parse(json);
        string Req(string name) => J.Str(r, name) ?? throw new InvalidDataException($"The release feed has no {name}");
        long Num(string name) => J.Long(r, name) ?? throw new InvalidDataException($"The release feed has no {name}");
        return new UpdateRelease(Req("file"), Req("url"), Three(Version.Parse(Req("version"))),
            DateTimeOffset.Parse(Req("published"), System.Globalization.CultureInfo.InvariantCulture),
            Num("stamp"), Num("size"), Req("sha256"), J.Str(r, "notes") ?? "");
    }

    /// <summary>Snoozes the offered release for a day.</summary>
    public void Later()
    {
        if (Release == null) return;
        _app.Settings.UpdateSnoozedStamp = Release.Stamp;
        _app.Settings.UpdateSnoozeUntil = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeMilliseconds();
        _app.Settings.Save();
        Raise();
    }

    public void Skip() => SetSkipped(Release?.Stamp ?? 0);
    public void Unskip() => SetSkipped(0);

    private void SetSkipped(long stamp)
    {
        _app.Settings.UpdateSkippedStamp = stamp;
        _app.Settings.Save();
        Raise();
    }

    public void CancelDownload() => _download?.Cancel();

    /// <summary>Fetches the release's file, then checks its size and fingerprint.</summary>
    public async Task DownloadAsync()
    {
        if (Release is not { } rel || Phase is UpdatePhase.Downloading or UpdatePhase.Ready) return;
        var cts = _download = new CancellationTokenSource();
        var dir = Path.Combine(AppPaths.Local, "updates");
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, string.Concat(Path.GetFileName(rel.File).Split(Path.GetInvalidFileNameChars())));
        Progress = 0;
        Set(UpdatePhase.Downloading, "");
        try
        {
            await ResumableDownload.RunAsync(rel.Url, file, pct => { Progress = pct / 100.0; Raise(); }, cts.Token);
            var ok = await Task.Run(() =>
            {
                using var fs = File.OpenRead(file);
                return fs.Length == rel.Size && Convert.ToHexString(SHA256.HashData(fs)).Equals(rel.Sha256.Trim(), StringComparison.OrdinalIgnoreCase);
            });
            if (!ok)
            {
                File.Delete(file);
                Set(UpdatePhase.Failed, "The download didn't match the published fingerprint, so it was deleted");
                return;
            }
            _file = file;
            _app.Settings.UpdatePendingStamp = rel.Stamp;
            _app.Settings.UpdatePendingBuild = BuildStamp;
            _app.Settings.Save();
            Set(UpdatePhase.Ready, "");
        }
        catch (Exception ex)
        {
            Set(cts.IsCancellationRequested ? UpdatePhase.Available : UpdatePhase.Failed,
                cts.IsCancellationRequested ? "Download cancelled" : "The download failed: " + AppState.Friendly(ex));
        }
    }

    /// <summary>Downloads if need be, then installs.</summary>
    public async Task UpdateNowAsync()
    {
        if (Phase == UpdatePhase.Available) await DownloadAsync();
        if (Phase == UpdatePhase.Ready) Install();
    }

    /// <summary>The banner's and the toast's "Update now".</summary>
    public void StartUpdate() => _ = UpdateNowAsync();

    /// <summary>An installed copy runs the installer (Windows asks for permission) and closes;
    /// a portable copy opens the full installer.</summary>
    private void Install()
    {
        if (_file is null || !File.Exists(_file)) { _file = null; Set(UpdatePhase.Available, ""); return; }
        try
        {
            if (IsInstalledCopy)
            {
                Process.Start(new ProcessStartInfo(_file) { UseShellExecute = true, Verb = "runas", Arguments = "/SILENT" });
                Application.Current.MainWindow?.Close();
            }
            else Process.Start(new ProcessStartInfo(_file) { UseShellExecute = true });
        }
        catch (Exception ex) { Set(UpdatePhase.Ready, "The installer didn't start: " + ex.Message); }
    }

    private void Set(UpdatePhase phase, string status)
    {
        Phase = phase;
        Status = status;
        Raise();
    }

    private void Raise() => _ui.BeginInvoke(() => Changed?.Invoke());
}
