/*
 * Finds Jellyfin servers by running a UDP broadcast query and an HTTP sweep of the local /24
 * subnets at the same time, then merging the two result lists. Both probes catch every exception
 * and return whatever they had collected, so DiscoverAsync completes with a list that may be
 * empty. Entries are deduplicated by address and sorted by name.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace Nova.Data;

/// <summary>Finds Jellyfin servers already on the network.</summary>
public static class JellyfinDiscovery
{
    public sealed record DiscoveredServer(string Name, string Address);

    public static async Task<List<DiscoveredServer>> DiscoverAsync()
    {
        var found = new Dictionary<string, DiscoveredServer>(StringComparer.OrdinalIgnoreCase);
        var tasks = new[] { UdpAsync(), ScanAsync() };
        await Task.WhenAll(tasks);
        // UDP results are enumerated first and TryAdd keeps the first entry, so when both probes
        // report the same address the UDP reply's name is kept.
        foreach (var add in tasks[0].Result.Concat(tasks[1].Result))
            found.TryAdd(add.Address.TrimEnd('/'), add);
        return found.Values.OrderBy(s => s.Name).ToList();
    }

    /// <summary>Jellyfin announces itself: broadcast "Who is JellyfinServer?" on port 7359 and collect replies.</summary>
    private static async Task<List<DiscoveredServer>> UdpAsync()
    {
        var list = new List<DiscoveredServer>();
        try
        {
            using var client = new UdpClient { EnableBroadcast = true };
            var msg = Encoding.UTF8.GetBytes("Who is JellyfinServer?");
            await client.SendAsync(msg, msg.Length, new IPEndPoint(IPAddress.Broadcast, 7359));

            // Replies are gathered for 2.5 seconds in total. Each receive gets a token for only
            // the time left, and a cancelled or failed receive ends the loop.
            var until = DateTime.UtcNow.AddSeconds(2.5);
            while (DateTime.UtcNow < until)
            {
                using var cts = new CancellationTokenSource(until - DateTime.UtcNow);
                UdpReceiveResult r;
                try { r = await client.ReceiveAsync(cts.Token); } catch { break; }
                try
                {
                    // A reply that is not JSON, or that has no Address field, is skipped without
                    // ending the loop.
                    var doc = JsonExtensions.Parse(Encoding.UTF8.GetString(r.Buffer));
                    if (doc.Str("Address") is { } addr) list.Add(new DiscoveredServer(doc.Str("Name") ?? "Jellyfin", addr));
                }
                catch { }
            }
        }
        catch { }
        return list;
    }

    /// <summary>Probe the local subnets for the self-describing Jellyfin public-info endpoint on port 8096.</summary>
    private static async Task<List<DiscoveredServer>> ScanAsync()
    {
        var results = new ConcurrentBag<DiscoveredServer>();
        var prefixes = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !a.Address.ToString().StartsWith("169.254"))
            .Select(a => string.Join('.', a.Address.ToString().Split('.').Take(3)))
            .Distinct().Take(3).ToList();

        // Each probe gets 900 ms and at most 48 run at once. Three prefixes mean 3 × 254 = 762
        // requests.
        using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(900) };
        using var throttle = new SemaphoreSlim(48);
        await Task.WhenAll(prefixes.SelectMany(p => Enumerable.Range(1, 254).Select(async i =>
        {
            await throttle.WaitAsync();
            try
            {
                var url = $"http://{p}.{i}:8096";
                var doc = JsonExtensions.Parse(await http.GetStringAsync(url + "/System/Info/Public"));
                // A host counts if its product name mentions Jellyfin or if it reports any server
                // name. Refused connections, timeouts and non-JSON bodies all end in the catch
                // below.
                if (doc.Str("ProductName")?.Contains("Jellyfin", StringComparison.OrdinalIgnoreCase) == true
                    || doc.Str("ServerName") != null)
                    results.Add(new DiscoveredServer(doc.Str("ServerName") ?? "Jellyfin", url));
            }
            catch { }
            finally { throttle.Release(); }
        })));
        return results.ToList();
    }
}
