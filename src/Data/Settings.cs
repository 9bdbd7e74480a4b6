using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nova.Data;

/// <summary>Remembered per channel.</summary>
public sealed class ChannelPrefs
{
    public long AudioDelayUs { get; set; }
    public int Aspect { get; set; }
    public long UsedAt { get; set; }
}

/// <summary>Plain JSON in Roaming AppData, with the secrets in a separate encrypted file.</summary>
public sealed class Settings
{
    private readonly object _saveLock = new();
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    private static string PlainPath => Path.Combine(AppPaths.Roaming, "settings.json");
    private static string SecurePath => Path.Combine(AppPaths.Roaming, "secure.dat");

    // Plain values.
    public bool DisclaimerAccepted { get; set; }
    public HashSet<string> LockedGroups { get; set; } = new();
    public int AutoRefreshHours { get; set; } = 12;
    public bool ShowStatsDefault { get; set; }
    public bool AutoReconnect { get; set; }
    public bool ChannelPreviewEnabled { get; set; } = true;
    public string BufferPreset { get; set; } = "BALANCED";
    public string MaxQuality { get; set; } = "AUTO";
    public bool IsGridView { get; set; } = true;
    public bool ImageCachingEnabled { get; set; } = true;
    public int ImageCacheLimitMb { get; set; } = 200;
    public string? TmdbApiKey { get; set; }
    public long LastPlaylistId { get; set; } = -1;
    public bool GuidePreviewExpanded { get; set; } = true;
    public string? HomeOrder { get; set; }
    public string? PlaylistOrder { get; set; }
    public long AccentColor { get; set; } = 0xFF00E5A0;
    public bool OpenLastChannelOnStart { get; set; }
    public bool StartFullscreen { get; set; }

    // ── Proxy ────────────────────────────────────────────────────────────────
    /// <summary>NONE | HTTP | SOCKS. Decides whether a proxy is used at all; the host/port fields below
    /// are what it points at.</summary>
    public string ProxyType { get; set; } = "NONE";
    public string? ProxyHost { get; set; }
    public int ProxyPort { get; set; } = 8080;

    public bool BlockWithoutProxy { get; set; }

    // ── WireGuard ────────────────────────────────────────────────────────────
    public bool WireGuardEnabled { get; set; }
    /// <summary>Label shown in the nav. The config itself lives encrypted in <see cref="WireGuardConf"/>.</summary>
    public string? WireGuardName { get; set; }
    public bool WireGuardBypassLan { get; set; } = true;

    // ── Organisation ─────────────────────────────────────────────────────────
    /// <summary>Group title -> hidden, across every source.</summary>
    public HashSet<string> HiddenGroups { get; set; } = new();

    // ── Recording ────────────────────────────────────────────────────────────
    /// <summary>Empty means the default folder.</summary>
    public string? RecordingsFolder { get; set; }
    /// <summary>Each recording starts this early and finishes this late, so a broadcast that runs long isn't
    /// cut off. The EPG times are scheduled listings and drift against the real transmission.</summary>
    public int RecordingPaddingMinutes { get; set; } = 2;

    // ── Multi-view ───────────────────────────────────────────────────────────
    /// <summary>Channel ids shown on startup.</summary>
    public List<string> MultiViewChannels { get; set; } = new();

    /// <summary>Secret, so kept in the encrypted file - see <see cref="Load"/>/<see cref="Save"/>.</summary>
    [JsonIgnore] public string? ParentalPin { get; set; }

    [JsonIgnore] public string? ProxyUser { get; set; }
    [JsonIgnore] public string? ProxyPass { get; set; }

    /// <summary>The full .conf text. It contains the WireGuard private key, so it never sits in the
    /// JSON settings file.</summary>
    [JsonIgnore] public string? WireGuardConf { get; set; }

    public int Volume { get; set; } = 100;
    public bool HardwareDecoding { get; set; } = true;
    public bool Deinterlace { get; set; } = true;
    public string UiScale { get; set; } = "AUTO";
    public bool SkipToNextEarly { get; set; } = true;
    public bool UseBackupStreams { get; set; } = true;
    public int ReminderLeadMinutes { get; set; } = 1;
    public bool ReminderSound { get; set; } = true;
    public bool NotifyWindows { get; set; } = true;
    public bool NotifyRecordings { get; set; } = true;
    /// <summary>Switching to the programme means switching off what the user is already watching - which is
    /// the behaviour they set a reminder to get, but really is one they should have agreed to rather than
    /// discover.</summary>
    public bool ReminderAutoSwitch { get; set; }

    // ── Updates ──────────────────────────────────────────────────────────────
    public string   UpdateCheck        { get; set; } = "AUTO";
    public bool     WindowMaximized    { get; set; }
    public long     UpdateLastCheck    { get; set; }
    /// <summary>Main-build stamp the user said "skip" on - never nagged about again.</summary>
    public long     UpdateSkippedStamp { get; set; }
    /// <summary>Main-build stamp of the snoozed release, and when asking for it again is allowed.</summary>
    public long     UpdateSnoozedStamp { get; set; }
    public long     UpdateSnoozeUntil  { get; set; }
    /// <summary>A downloaded installer waiting for the player to close.</summary>
    public long     UpdatePendingStamp { get; set; }
    public long     UpdatePendingBuild { get; set; }
    /// <summary>Main-build stamp the desktop last updated to. 0 until it has been updated once.</summary>
    public long     UpdateInstalledStamp { get; set; }
    public Dictionary<string, ChannelPrefs> ChannelPrefs { get; set; } = new();
    public double WindowWidth { get; set; } = 1360;
    public double WindowHeight { get; set; } = 820;
    /// <summary>
    /// "Even loudness": boost quiet streams toward a common level so you aren't reaching for the volume
    /// between channels.
    /// </summary>
    public bool EvenLoudness { get; set; }

    /// <summary>
    /// Which audio/subtitle track to pick when a stream opens. ISO 639 code or bare language name
    /// ("English"/"eng") matching is case-insensitive. <c>null</c> = don't auto-pick; the user's last
    /// manual track choice stays in effect.
    /// </summary>
    public string? PreferredAudioLanguage { get; set; }

    /// <summary>
    /// Subtitle equivalent. "Off" is a valid value here and means "prefer no subtitles" - distinct from
    /// <c>null</c>, which means "don't auto-pick one", leaving whatever the user last chose untouched.
    /// </summary>
    public string? PreferredSubtitleLanguage { get; set; }

    public static Settings Load()
    {
        Settings s;
        // An unreadable or malformed settings.json falls back to defaults instead of failing
        // startup.
        try { s = File.Exists(PlainPath) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(PlainPath), JsonOpts) ?? new() : new(); }
        catch { s = new(); }

        try
        {
            if (File.Exists(SecurePath))
            {
                // Decryption fails for a blob from another user or machine; the catch then leaves
                // the secret properties at null.
                var bag = JsonSerializer.Deserialize<Dictionary<string, string>>(
                    Encoding.UTF8.GetString(Secure.Unprotect(File.ReadAllBytes(SecurePath))));
                if (bag != null)
                {
                    s.ParentalPin = bag.GetValueOrDefault("pin");
                    s.ProxyUser = bag.GetValueOrDefault("proxy_user");
                    s.ProxyPass = bag.GetValueOrDefault("proxy_pass");
                    s.WireGuardConf = bag.GetValueOrDefault("wg_conf");
                }
            }
        }
        catch { /* corrupt or foreign-machine blob */ }
        return s;
    }

    public void Save()
    {
        lock (_saveLock)
        {
            try
            {
                // The plain file is written first. If encryption fails afterwards, the plain
                // settings are saved but the secrets are left as they were, and the error is
                // swallowed.
                AppPaths.WriteAtomic(PlainPath, JsonSerializer.SerializeToUtf8Bytes(this, JsonOpts));

                var bag = new Dictionary<string, string?>
                {
                    ["pin"] = ParentalPin,
                    ["proxy_user"] = ProxyUser,
                    ["proxy_pass"] = ProxyPass,
                    ["wg_conf"] = WireGuardConf
                };
                AppPaths.WriteAtomic(SecurePath, Secure.Protect(JsonSerializer.SerializeToUtf8Bytes(bag)));
            }
            catch { }
        }
    }

    public ProxyConfig? ProxyConfig()
    {
        // Any value other than HTTP or SOCKS, including "NONE" or a misspelling, turns the proxy
        // off.
        var type = ProxyType switch { "HTTP" => Nova.Data.ProxyType.HTTP, "SOCKS" => Nova.Data.ProxyType.SOCKS, _ => (Nova.Data.ProxyType?)null };
        if (type is null) return null;
        var host = ProxyHost?.Trim() ?? "";
        // A missing host or a port outside 1-65535 means no proxy, rather than an invalid
        // configuration.
        if (host.Length == 0 || ProxyPort is < 1 or > 65535) return null;
        return new(type.Value, host, ProxyPort,
            J.NullIfBlank(ProxyUser?.Trim()), J.NullIfBlank(ProxyPass), false);
    }

    /// <summary>
    /// Back to a fresh install's look - reflection rather than a hand-written copy, so a <i>new</i> setting
    /// added next month is reset too instead of silently surviving the button it forgot.
    /// </summary>
    public void ResetToDefaults()
    {
            // Values copied here survive a reset: secrets, window geometry, playlist choice and
            // update bookkeeping. Everything else goes back to its initialiser.
            var fresh = new Settings
            {
                // The disclaimer is not a preference.
                DisclaimerAccepted = DisclaimerAccepted,
                LastPlaylistId = LastPlaylistId,
                PlaylistOrder = PlaylistOrder,
                ParentalPin = ParentalPin,
                ProxyUser = ProxyUser,
                ProxyPass = ProxyPass,
                WireGuardConf = WireGuardConf,
                WireGuardName = WireGuardName,
                WindowWidth = WindowWidth,
                WindowHeight = WindowHeight,
                WindowMaximized = WindowMaximized,
                UpdateLastCheck = UpdateLastCheck,
                UpdateSkippedStamp = UpdateSkippedStamp,
                UpdateSnoozedStamp = UpdateSnoozedStamp,
                UpdateSnoozeUntil = UpdateSnoozeUntil,
                UpdatePendingStamp = UpdatePendingStamp,
                UpdatePendingBuild = UpdatePendingBuild,
                UpdateInstalledStamp = UpdateInstalledStamp
            };
        // This copies every public writable property, including the [JsonIgnore] secrets, which is
        // why they are carried over into fresh above. Collections are assigned from fresh, not
        // copied.
        foreach (var p in GetType().GetProperties())
        {
            if (p.CanWrite) p.SetValue(this, p.GetValue(fresh));
        }
    }
}
