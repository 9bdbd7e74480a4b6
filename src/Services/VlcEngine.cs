using LibVLCSharp.Shared;
using Nova.Data;

namespace Nova.Services;

/// <summary>
/// The process-wide LibVLC and the media every player opens: with the user's playback settings,
/// the stream headers, and LocalProxy carrying every HTTP(S) stream, so the proxy, the WireGuard
/// tunnel and the kill switch reach the players too.
/// </summary>
public static class VlcEngine
{
    private static readonly object Gate = new();
    private static LibVLC? _lib;

    public static LibVLC Lib
    {
        get { lock (Gate) return _lib ??= Create(); }
    }

    /// <summary>libVLC from the program's folder when it ships one, else from the installed VLC
    /// (64-bit, in its usual folder).</summary>
    private static LibVLC Create()
    {
        var own = AppContext.BaseDirectory;
        var dir = File.Exists(Path.Combine(own, "libvlc.dll")) ? own
            : new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                      Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }
                .Select(d => Path.Combine(d, "VideoLAN", "VLC")).FirstOrDefault(d => File.Exists(Path.Combine(d, "libvlc.dll")));
        Core.Initialize(dir);
        return new LibVLC("--no-video-title-show", "--no-snapshot-preview", App.Debug ? "--verbose=1" : "--quiet");
    }

    /// <summary>A media for <paramref name="url"/>. A backup playlist hands in its own headers.</summary>
    public static Media NewMedia(string url, Settings settings, bool liveTuning, string? userAgent = null, string? referer = null)
    {
        // LocalProxy's relay form (http://127.0.0.1:port/r/https/host/path): a loopback http URL
        // reaches the relay whichever of VLC's HTTP modules opens it (not all of them take
        // --http-proxy), and the relay brings a playlist's segments back through itself.
        var http = url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        var media = new Media(Lib, http ? LocalProxy.Shared.Wrap(url) : url, FromType.FromLocation);
        var caching = CachingMs(settings.BufferPreset);
        media.AddOption($":network-caching={caching}");
        if (liveTuning)
        {
            media.AddOption($":live-caching={caching}");
            media.AddOption(":http-reconnect");
        }
        media.AddOption(":avcodec-hw=" + (settings.HardwareDecoding ? "any" : "none"));
        media.AddOption(settings.Deinterlace ? ":deinterlace=-1" : ":deinterlace=0");
        if (settings.Deinterlace) media.AddOption(":deinterlace-mode=yadif");
        if (int.TryParse(settings.MaxQuality, out var height)) media.AddOption($":adaptive-maxheight={height}");
        if (settings.EvenLoudness) media.AddOption(":audio-filter=normvol");
        media.AddOption(":http-user-agent=" + (J.NullIfBlank(userAgent) ?? Http.StreamUserAgent));
        if ((J.NullIfBlank(referer) ?? Http.StreamReferer) is { } r) media.AddOption(":http-referrer=" + r);
        return media;
    }

    /// <summary>A track's codec as its four letters, e.g. "h264".</summary>
    public static string FourCC(uint codec) => new string(
        [(char)(codec & 0xFF), (char)(codec >> 8 & 0xFF), (char)(codec >> 16 & 0xFF), (char)(codec >> 24 & 0xFF)]).Trim('\0', ' ');

    /// <summary>The network buffer of Settings › Playback: Fast, Balanced or Smooth.</summary>
    public static int CachingMs(string bufferPreset) => bufferPreset switch
    {
        "LOW" => 400,
        "HIGH" => 5000,
        _ => 1500,
    };
}
