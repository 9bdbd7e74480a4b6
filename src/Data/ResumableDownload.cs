using System.Net;

namespace Nova.Data;

/// <summary>
/// Downloads to <c>destination</c> by streaming, notes how far it got, and when the connection drops asks for
/// the rest with a Range header at the byte it stopped on. A server that can't resume answers 200 instead of
/// 206 and we simply start the file again, so this is never worse than having no resume at all.
/// </summary>
public static class ResumableDownload
{
    public const int DefaultRetries = 8;

    /// <param name="stallTimeout">How long the stream may sit with no bytes arriving before we treat the
    /// connection as dead. A misbehaving CDN can hold a socket open and send nothing for minutes, which looks
    /// exactly like a slow connection and exactly as bad as a dropped one.</param>
    public static async Task RunAsync(string url, string destination, Action<int>? progress,
        CancellationToken ct, int maxRetries = DefaultRetries,
        TimeSpan? stallTimeout = null,
        Func<int, TimeSpan>? retryDelay = null)
    {
        // With no stall timeout given, a read may sit idle for 45 seconds before it is abandoned
        // and retried.
        var stall = stallTimeout ?? TimeSpan.FromSeconds(45);
        // Delay doubles with each attempt and is capped at 30 seconds: attempt 0 waits 2s, 1 waits
        // 4s, 2 waits 8s, 3 waits 16s, and from attempt 4 on it waits 30s.
        retryDelay ??= attempt => TimeSpan.FromSeconds(Math.Min(30, 2 << attempt));
        // FileMode.Create truncates any existing file, so resuming only works within one call; a
        // fresh call always starts from byte zero.
        using var fs = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, useAsync: true);
        var buf = new byte[1 << 20];
        long done = 0, total = 0;
        int lastPct = -1, attempt = 0;

        while (true)
        {
            try
            {
                // The first request carries no Range header; after a drop, the request asks for
                // the bytes from the count already written, e.g. "bytes=5000000-".
                var headers = done > 0 ? new Dictionary<string, string> { ["Range"] = $"bytes={done}-" } : null;
                var (resp, body) = await Http.OpenStreamAsync(url, headers, ct);
                using (resp)
                await using (body)
                {
                    // Anything but 206 on a ranged request means the body starts at byte zero, so
                    // the partial file is discarded before the new body is written over it.
                    if (done > 0 && resp.StatusCode != HttpStatusCode.PartialContent)
                    {
                        fs.SetLength(0);
                        fs.Position = 0;
                        done = 0;
                    }
                    var len = resp.Content.Headers.ContentLength ?? 0;
                    // Content-Length on a 206 counts only the remaining bytes, so the total adds
                    // back what is already on disk. When the length is unknown, total stays as it
                    // was and progress may report 0.
                    if (len > 0) total = done + len;

                    using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    while (true)
                    {
                        // A stall timeout, not the caller's token, is what cancels this read - so it is
                        // retried instead of escaping as a cancellation.
                        idle.CancelAfter(stall);
                        var n = await body.ReadAsync(buf, idle.Token);
                        if (n <= 0) break;
                        await fs.WriteAsync(buf.AsMemory(0, n), ct);
                        done += n;
                        // Example: 30,000,000 of 120,000,000 bytes reports 25. Progress fires only
                        // when the whole percentage changes, not on every chunk.
                        var pct = total > 0 ? (int)(done * 100 / total) : 0;
                        if (pct != lastPct) { lastPct = pct; progress?.Invoke(pct); }
                    }
                }
                // A body that ends before the expected total is turned into an IOException so it
                // goes through the retry path instead of returning as complete.
                if (total > 0 && done < total) throw new IOException("The connection closed early");
                await fs.FlushAsync(ct);
                return;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && attempt < maxRetries
                && ex is IOException or HttpRequestException or OperationCanceledException)
            {
                App.Trace($"download: {ex.GetType().Name} at {done} bytes, retry {attempt + 1}");
                await Task.Delay(retryDelay(attempt), ct);
            }
            // A failure that the filter does not catch (caller cancelled, retries used up, or
            // another exception type) propagates out of the loop, so this increment runs only
            // after a handled retry.
            attempt++;
        }
    }
}
