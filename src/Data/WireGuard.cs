using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Nova.Data;

/// <summary>
/// One [Peer] section from a WireGuard .conf — the server Nova tunnels into.
/// </summary>
public sealed record WireGuardPeer(
    string PublicKey,
    /// <summary>An optional pre-shared key: a second, symmetric secret stirred into the key agreement.</summary>
    string? PresharedKey,
    /// <summary>Where the server listens — host:port, exactly as written in the file.</summary>
    string Endpoint,
    /// <summary>The networks routed through this peer, exactly as written (comma-joined).</summary>
    string AllowedIPs,
    /// <summary>Seconds between keepalive packets. NAT needs them to stay reachable.</summary>
    int PersistentKeepalive);

/// <summary>
/// A WireGuard client config: the subset Nova needs to tunnel a connection through one, plus the
/// wireproxy config built from it and which peers' networks therefore belong in the routing table.
///
/// A standard .conf is an INI file: [Interface] and one or more [Peer] sections, keys case-insensitive,
/// '#' and ';' comments, '=' separated. Beyond that Nova relies on:
///   • key fields are 32 raw bytes, base64-encoded (the form WireGuard itself prints and imports);
///   • AllowedIPs is comma-separated; a /0 network counts as everything, which excludes it from the tunnel-routes list;
///   • Endpoint is host:port, where the host may be a DNS name — wireproxy does the lookups itself.
/// </summary>
public sealed class WireGuardConfig
{
    /// <summary>This device's key.</summary>
    public required string PrivateKey { get; init; }

    /// <summary>Host addresses with a full-length prefix (/32 or /128): the shape wireproxy wants.</summary>
    public required IReadOnlyList<string> Addresses { get; init; }
    public IReadOnlyList<string> Dns { get; init; } = Array.Empty<string>();
    public int? Mtu { get; init; }
    /// <summary>Every peer in file order — ordinarily one; a mesh split may list more.</summary>
    public required IReadOnlyList<WireGuardPeer> Peers { get; init; }

    /// <summary>The server of the first peer: its address and port, as written.</summary>
    public string Endpoint => Peers[0].Endpoint;

    /// <summary>AllowedIPs across every peer plus the interface's own networks, deduplicated, in file order, CIDRs only and no /0. What route pinning needs.</summary>
    public IReadOnlyList<string> TunnelNetworks { get; init; } = Array.Empty<string>();

    /// <summary>True when some peer carries the whole internet (0.0.0.0/0 or ::/0) — the Mullvad/Proton/IVPN shape, as
    /// opposed to a split config that names one network.</summary>
    public bool RoutesEverything => Peers.Any(p => p.AllowedIPs.Split(',', StringSplitOptions.RemoveEmptyEntries)
        .Any(a => { string n = a.Trim(); return n is "0.0.0.0/0" or "::/0"; }));

    public static WireGuardConfig Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw new FormatException("The file is empty");

        string? section = null;
        var iface = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var peerFields = new List<Dictionary<string, string>>();
        Dictionary<string, string>? current = null;

        int lineNo = 0;
        foreach (string raw in text.Replace("\r", "").Split('\n'))
        {
            lineNo++;
            string line = raw;
            // Everything after the first '#' or ';' is a comment. A value that contains either
            // character is cut there, which is harmless for base64 keys and addresses.
            int hash = line.IndexOfAny(new[] { '#', ';' });
            if (hash >= 0)
                line = line[..hash];
            line = line.Trim();
            if (line.Length == 0)
                continue;

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // Section names are case-insensitive; unknown sections set current to null so
                // their keys are skipped instead of landing in the previous section.
                section = line[1..^1].Trim().ToLowerInvariant();
                if (section == "interface") current = iface;
                else if (section == "peer") peerFields.Add(current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                else current = null;
                continue;
            }

            int eq = line.IndexOf('=');
            // eq of 0 means "=value" with no key, which is rejected along with lines that have no
            // '='.
            if (eq <= 0)
                throw new FormatException($"Line {lineNo} isn't a setting: \"{Shorten(raw.Trim())}\"");
            if (current == null)
            {
                // Keys before any section header mean the file isn't this format. Keys under an
                // unknown header are tolerated.
                if (section == null)
                    throw new FormatException($"Line {lineNo} comes before [Interface]. Is this a WireGuard config?");
                continue;   // a key in a section other than [Interface] or [Peer] — ignored
            }

            // Splitting at the first '=' keeps base64 padding in the value: "PrivateKey = abc="
            // gives key "PrivateKey" and value "abc=".
            string key = line[..eq].Trim(), value = line[(eq + 1)..].Trim();

            // Addresses and networks read as lists whether the file writes "A, B" on one line or
            // repeats the key — some generators emit one Address/AllowedIPs line per address, so
            // lifting only the first would leave a dual-stack peer IPv6-less without a word.
            current[key] = current.TryGetValue(key, out var prev)
                && key.ToLowerInvariant() is "allowedips" or "address" or "dns"
                    ? prev + ", " + value : value;
        }

        if (iface.Count == 0)
            throw new FormatException("There's no [Interface] section. Is this a WireGuard config?");
        if (peerFields.Count == 0)
            throw new FormatException("There's no [Peer] section, so there's no server to connect to");

        string privateKey = iface.GetValueOrDefault("PrivateKey") ?? throw new FormatException("[Interface] has no PrivateKey");
        if (!IsKey(privateKey)) throw new FormatException("The PrivateKey isn't a valid WireGuard key");

        var addresses = List(iface.GetValueOrDefault("Address")).ToList();
        var bare = addresses.Select(HostAddress).ToList();
        if (bare.Count == 0)
            throw new FormatException("[Interface] has no Address (the tunnel's own IP, e.g. 10.0.0.2/32)");

        int? mtu = null;
        if (iface.GetValueOrDefault("MTU") is { } mtuText)
        {
            // Values outside 576..9000 are rejected, not clamped. 576 is the minimum datagram size
            // every IPv4 host must accept.
            if (!int.TryParse(mtuText, out var n) || n is < 576 or > 9000)
                throw new FormatException("MTU must be a number between 576 and 9000");
            mtu = n;
        }

        var peers = new List<WireGuardPeer>();
        for (int i = 0; i < peerFields.Count; i++)
        {
            var p = peerFields[i];
            // Peers are numbered from 1 in messages only when there is more than one, so a
            // single-peer file reads just "[Peer]".
            string tag = peerFields.Count > 1 ? $"[Peer] {i + 1}" : "[Peer]";

            string publicKey = p.GetValueOrDefault("PublicKey") ?? throw new FormatException($"{tag} has no PublicKey");
            if (!IsKey(publicKey)) throw new FormatException($"{tag} PublicKey isn't a valid WireGuard key");

            string? preshared = p.GetValueOrDefault("PresharedKey");
            if (preshared != null && !IsKey(preshared))
                throw new FormatException($"{tag} PresharedKey isn't a valid WireGuard key");

            string endpoint = p.GetValueOrDefault("Endpoint") ?? throw new FormatException($"{tag} has no Endpoint (the server's address and port)");
            if (!IsEndpoint(endpoint)) throw new FormatException($"{tag} Endpoint must look like vpn.example.com:51820");

            // Absent means everything, as WireGuard itself decides.
            string allowed = string.Join(", ", List(p.GetValueOrDefault("AllowedIPs")));
            // Written back as both families, so RoutesEverything sees a /0 entry and
            // TunnelNetworks drops it.
            if (allowed.Length == 0) allowed = "0.0.0.0/0, ::/0";

            // A missing or unparsable keepalive, or 0, becomes 25 seconds. Larger values are
            // capped at 120, so 300 gives 120.
            _ = int.TryParse(p.GetValueOrDefault("PersistentKeepalive"), out int keepalive);
            peers.Add(new WireGuardPeer(publicKey, preshared, endpoint, allowed, keepalive > 0 ? Math.Min(keepalive, 120) : 25));
        }

        // Every network routed through the tunnel, from every peer, order kept and duplicates dropped:
        // what route pinning must exempt from the default route. Deliberately not "Endpoints" — an
        // endpoint can be a DNS name, which can't be pinned; the peer carrying it is needed as a whole,
        // not just where it happens to be listening.
        var networks = peers.SelectMany(p => List(p.AllowedIPs))
            .Concat(addresses.Where(a => a.Contains('/')))   // an address on the tunnel is a network that must reach it
            .Where(n => n.Contains('/') && !n.EndsWith("/0"))
            .Distinct()
            .ToList();

        return new WireGuardConfig
        {
            PrivateKey = privateKey,
            Addresses = bare,
            Dns = List(iface.GetValueOrDefault("DNS")).ToList(),
            Mtu = mtu,
            Peers = peers,
            TunnelNetworks = networks
        };
    }

    /// <summary>
    /// wireproxy's config: WireGuard itself on the tunnel's side of it and a localhost SOCKS5 listener
    /// that connections inside it exit through.
    /// </summary>
    public string ToWireproxy(int socksPort, string user, string password)
    {
        var sb = new StringBuilder();
        sb.AppendLine("[Interface]")
          .AppendLine($"PrivateKey = {PrivateKey}")
          .AppendLine($"Address = {string.Join(", ", Addresses)}");

        // Only literal IP entries are passed on. Other DNS entries, such as search domains, are
        // left out of the wireproxy config.
        var dns = Dns.Where(d => IPAddress.TryParse(d, out _)).ToList();
        if (dns.Count > 0) sb.AppendLine($"DNS = {string.Join(", ", dns)}");
        if (Mtu is { } mtu) sb.AppendLine($"MTU = {mtu}");

        foreach (var p in Peers)
        {
            sb.AppendLine().AppendLine("[Peer]")
              .AppendLine($"PublicKey = {p.PublicKey}");
            if (p.PresharedKey != null) sb.AppendLine($"PresharedKey = {p.PresharedKey}");
            sb.AppendLine($"Endpoint = {p.Endpoint}")
              .AppendLine($"AllowedIPs = {p.AllowedIPs}")
              .AppendLine($"PersistentKeepalive = {p.PersistentKeepalive}");
        }

        // The SOCKS listener binds to loopback only; the user and password are written as given,
        // so they must not contain line breaks.
        sb.AppendLine().AppendLine("[Socks5]")
          .AppendLine($"BindAddress = 127.0.0.1:{socksPort}")
          .AppendLine($"Username = {user}")
          .AppendLine($"Password = {password}");
        return sb.ToString();
    }

    /// <summary>
    /// Any comma-separated WireGuard list (AllowedIPs, Address, DNS): entries trimmed, empty ones dropped.
    /// </summary>
    private static IEnumerable<string> List(string? v) => (v ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Address = 10.0.0.2/24 — the tunnel gets the host address with a full-length prefix.</summary>
    private static string HostAddress(string a)
    {
        string host = a.Split('/')[0].Trim();
        if (!IPAddress.TryParse(host, out var ip))
            throw new FormatException($"Address \"{a}\" isn't an IP address");
        return host + (ip.AddressFamily == AddressFamily.InterNetworkV6 ? "/128" : "/32");
    }

    /// <summary>WireGuard keys are always 32 bytes, base64-encoded to 44 characters.</summary>
    private static bool IsKey(string k)
    {
        // Surrounding whitespace is ignored. Any malformed base64 throws, and that counts as not a
        // key, the same as a decoded length other than 32.
        try { return Convert.FromBase64String(k.Trim()).Length == 32; }
        catch { return false; }
    }

    /// <summary>host:port, where a bracketed [IPv6] host keeps its own colons.</summary>
    private static bool IsEndpoint(string e)
    {
        // The last colon separates the port, so "[fd00::1]:51820" gives host "fd00::1" and port
        // 51820. A bare IPv6 address without brackets also passes, with its final group taken as
        // the port.
        int colon = e.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(e[(colon + 1)..], out int port) || port is < 1 or > 65535)
            return false;
        string host = e[..colon].Trim('[', ']');
        // The host itself isn't resolved or validated beyond being non-empty and free of spaces,
        // since a DNS name is allowed.
        return host.Length > 0 && !host.Contains(' ');
    }

    private static string Shorten(string s) => s.Length <= 40 ? s : s[..40] + "…";
}
