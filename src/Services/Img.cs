using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Nova.Data;

namespace Nova.Services;

/// <summary>
/// Logos and posters for Image controls: fetched through Http (so the proxy and the kill switch
/// apply) and decoded off the UI thread, kept in memory, and on disk in AppPaths.ImageCache while
/// the disk cache is on. A control that was handed another address meanwhile keeps that one.
/// </summary>
public static class Img
{
    private const int MemoryItems = 400;
    private static readonly ConcurrentDictionary<string, BitmapSource> Memory = new();
    private static readonly ConcurrentQueue<string> Order = new();

    /// <summary>The address each Image was last asked to show.</summary>
    private static readonly DependencyProperty UrlProperty =
        DependencyProperty.RegisterAttached("NovaUrl", typeof(string), typeof(Img));

    public static bool DiskCacheEnabled { get; set; } = true;

    /// <summary>Shows the picture at <paramref name="url"/>; null or empty clears the control.</summary>
    public static void SetUrl(Image target, string? url)
    {
        target.SetValue(UrlProperty, url);
        if (string.IsNullOrWhiteSpace(url)) { target.Source = null; return; }
        if (Memory.TryGetValue(url, out var hit)) { target.Source = hit; return; }
        target.Source = null;
        _ = LoadIntoAsync(target, url);
    }

    private static async Task LoadIntoAsync(Image target, string url)
    {
        BitmapSource? bmp;
        try { bmp = await Task.Run(() => LoadAsync(url)); }
        catch { return; }   // unreachable or not a picture: the control stays empty
        if (Memory.TryAdd(url, bmp))
        {
            Order.Enqueue(url);
            while (Order.Count > MemoryItems && Order.TryDequeue(out var old)) Memory.TryRemove(old, out _);
        }
        if ((string?)target.GetValue(UrlProperty) == url) target.Source = bmp;
    }

    private static async Task<BitmapSource> LoadAsync(string url)
    {
        // A picture on this PC is read where it is; only downloads go to the disk cache.
        if (Uri.TryCreate(url, UriKind.Absolute, out var u) && u.IsFile) return Decode(await File.ReadAllBytesAsync(u.LocalPath));

        var file = Path.Combine(AppPaths.ImageCache, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..32]);
        if (DiskCacheEnabled && File.Exists(file))
        {
            var cached = await File.ReadAllBytesAsync(file);
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow);   // recently used: trimmed last
            return Decode(cached);
        }
        byte[] bytes;
        var (resp, body) = await Http.OpenStreamAsync(url);
        using (resp)
        await using (body)
        {
            using var ms = new MemoryStream();
            await body.CopyToAsync(ms);
            bytes = ms.ToArray();
        }
        var bmp = Decode(bytes);   // only a picture that decodes is kept
        // Two loads of one new address write the same file at once; the one that loses still
        // shows its picture.
        if (DiskCacheEnabled) try { AppPaths.WriteAtomic(file, bytes); } catch { }
        return bmp;
    }

    /// <summary>Frozen, so any thread may hand it to the UI; pictures wider than 1280 pixels are
    /// decoded at that width.</summary>
    private static BitmapSource Decode(byte[] bytes)
    {
        var frame = BitmapFrame.Create(new MemoryStream(bytes), BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = new MemoryStream(bytes);
        if (frame.PixelWidth > 1280) bmp.DecodePixelWidth = 1280;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    private static IEnumerable<FileInfo> Files() =>
        Directory.Exists(AppPaths.ImageCache) ? new DirectoryInfo(AppPaths.ImageCache).EnumerateFiles() : [];

    /// <summary>Deletes the least recently used pictures until the cache fits.</summary>
    public static void TrimDiskCache(long maxBytes)
    {
        try
        {
            var files = Files().OrderByDescending(f => f.LastWriteTimeUtc).ToList();
            long total = 0;
            foreach (var f in files)
            {
                total += f.Length;
                if (total > maxBytes) try { f.Delete(); } catch { }
            }
        }
        catch { }
    }

    public static long DiskCacheBytes()
    {
        try { return Files().Sum(f => f.Length); }
        catch { return 0; }
    }

    /// <summary>Empties both caches.</summary>
    public static void PurgeAll()
    {
        Memory.Clear();
        try { foreach (var f in Files()) try { f.Delete(); } catch { } }
        catch { }
    }
}
