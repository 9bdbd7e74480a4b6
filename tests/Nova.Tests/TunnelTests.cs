using Nova.Data;
using Nova.Services;

namespace Nova.Tests;

/// <summary>The WireGuard tunnel run by the wireproxy stand-in that the test build puts beside it.</summary>
public class TunnelTests
{
    private const string Key = "YBnVbHV9OItkz/j8GnJbmnNZt2QxNCHb4qX2C2yBm1Y=";

    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 150 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }

    [Fact]
    public async Task TrafficGoesThroughTheTunnel()
    {
        using var server = new TestServer(ctx => ctx.Reply(ctx.Request.Url!.AbsolutePath == "/ip" ? "203.0.113.7\n" : "hello through the tunnel"));
        var cfg = WireGuardConfig.Parse($"[Interface]\nPrivateKey = {Key}\nAddress = 10.0.0.2/32\n[Peer]\nPublicKey = {Key}\nEndpoint = vpn.example.com:51820\n");
        var tunnel = new WireGuardTunnel();
        int proxyChanges = 0;
        tunnel.ProxyChanged += () => Interlocked.Increment(ref proxyChanges);
        var exit = Http.ExitAddressUrl;
        try
        {
            tunnel.Start(cfg, bypassLan: false);
            // Nova never goes out directly while the tunnel connects.
            Assert.Equal(TunnelState.Connecting, tunnel.State);
            Assert.NotNull(tunnel.Proxy);
            await Until(() => tunnel.State == TunnelState.Connected);
            Assert.Equal((ProxyType.SOCKS, "127.0.0.1"), (tunnel.Proxy!.Type, tunnel.Proxy.Host));
            Assert.Equal("Connected to vpn.example.com:51820.", tunnel.Status);

            // As AppState does when the tunnel's proxy changes.
            Http.ApplyProxy(tunnel.Proxy);
            Assert.Equal("hello through the tunnel", await Http.GetStringAsync(server.Url + "/hello", null, default, 10));
            await Until(() => tunnel.TxBytes > 0 && tunnel.RxBytes > 0);
            Assert.NotNull(tunnel.LastHandshake);

            Http.ExitAddressUrl = server.Url + "/ip";
            Assert.Equal("203.0.113.7", await tunnel.ExitAddressAsync());

            tunnel.Stop();
            Assert.Null(tunnel.Proxy);
            Assert.Equal(TunnelState.Off, tunnel.State);
            await Until(() => proxyChanges == 2);
            await Assert.ThrowsAsync<InvalidOperationException>(tunnel.ExitAddressAsync);
        }
        finally
        {
            tunnel.Stop();
            Http.ApplyProxy(null);
            Http.ExitAddressUrl = exit;
        }
    }
}
