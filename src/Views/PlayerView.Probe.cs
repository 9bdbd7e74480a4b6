using System.Net;
using Nova.Data;

namespace Nova.Views;

public partial class PlayerView : IDisposable
{
    /// <summary>
    /// One request to the stream after the first playback failure. A definite refusal gives the
    /// message to show; no answer in time gives TimedOut, and the caller tries a backup playlist.
    /// </summary>
    private static async Task<(string? DeadMessage, bool TimedOut)> ProbeAsync(string url)
    {
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return (null, false);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        try
        {
            var (resp, body) = await Http.OpenStreamAsync(url, ct: cts.Token);
            resp.Dispose();
            await body.DisposeAsync();
            return (null, false);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { return (null, true); }
        catch (HttpRequestException e) when (e.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
        { return ("This channel isn't on the server any more (HTTP " + (int)e.StatusCode + ").", false); }
        catch (HttpRequestException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized)
        { return ("The server refused this stream (HTTP " + (int)e.StatusCode + "). The subscription may have ended, or too many devices are watching.", false); }
        catch { return (null, false); }
    }
}
