/*
 * Unit tests for how LinkNetwork accepts peer addresses, renders its CIDR, picks a network
 * automatically and quotes labels, plus a loopback UDP round trip against LocalDiscovery. Only the
 * Home network is shared between tests.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace MiviVel.Tests;

public class NetworkTests
{
    private static readonly LinkNetwork Home = new("wifi", "Wi-Fi", IPAddress.Parse("192.168.1.20"), 20, false, 3, 0);

    [Fact]
    public void AllowsLoopbackAlwaysAndOthersOnlyFromTheSubnet()
    {
        Assert.True(Home.Allows(IPAddress.Loopback));
        // Third octet 15 masks to 0 under 0xF0, so this address is still inside the /20.
        Assert.True(Home.Allows(IPAddress.Parse("192.168.15.200")));
        // Third octet 16 masks to 16, one block past the subnet.
        Assert.False(Home.Allows(IPAddress.Parse("192.168.16.1")));
        Assert.False(Home.Allows(IPAddress.IPv6Any));
        Assert.False(Home.Allows(null));
        // The Loopback network accepts no LAN address, even one right next to Home's.
        Assert.False(LinkNetwork.Loopback.Allows(IPAddress.Parse("192.168.1.21")));
        Assert.Equal("192.168.0.0/20", Home.Cidr);
        // 101 & 0xC0 = 64, so the network address becomes 100.64.0.0.
        Assert.Equal("100.64.0.0/10", new LinkNetwork("ts", "Tailscale", IPAddress.Parse("100.101.2.3"), 10, true).Cidr);
    }

    [Fact]
    public void AutomaticChoiceTakesAGatewayNetworkFirstAndTailscaleAfter()
    {
        var tailnet = new LinkNetwork("ts", "Tailscale", IPAddress.Parse("100.101.2.3"), 10, true, 4, 2);
        var noGateway = Home with { Id = "usb", Label = "USB", Priority = 1 };
        // Automatic and Loopback lose to any real network, and Home beats noGateway, which differs
        // from it only in id, label and Priority.
        Assert.Equal(Home, LinkNetwork.SelectAutomatic([LinkNetwork.Automatic, LinkNetwork.Loopback, tailnet, noGateway, Home]));
        Assert.Equal(noGateway, LinkNetwork.SelectAutomatic([tailnet, noGateway]));
        Assert.Equal(tailnet, LinkNetwork.SelectAutomatic([LinkNetwork.Loopback, tailnet]));
        // Loopback is chosen only when no other network is offered.
        Assert.Equal(LinkNetwork.Loopback, LinkNetwork.SelectAutomatic([LinkNetwork.Automatic, LinkNetwork.Loopback]));

        Assert.True(LinkNetwork.UsesAutomatic(SavedState.Empty));
        // Loopback without a saved address still counts as automatic, while pinning an address or
        // naming another network does not.
        Assert.True(LinkNetwork.UsesAutomatic(SavedState.Empty with { Network = "loopback" }));
        Assert.False(LinkNetwork.UsesAutomatic(SavedState.Empty with { Network = "loopback", NetworkAddress = "127.0.0.1" }));
        Assert.False(LinkNetwork.UsesAutomatic(SavedState.Empty with { Network = "wifi" }));
    }

    [Fact]
    public void QuoteDoublesEverySingleQuoteKind()
    {
        // The ASCII apostrophe and both curly single quotes are each doubled, and the whole result
        // is wrapped in ASCII quotes.
        Assert.Equal("'Ali''s ‘‘ev’’ ağı'", LinkNetwork.Quote("Ali's ‘ev’ ağı"));
    }

    [Fact]
    public async Task DiscoveryAnswersAWellFormedProbeWithThePin()
    {
        string pin = new('c', 64);
        await using var discovery = new LocalDiscovery(LinkNetwork.Loopback, pin);
        // Port 0 lets the OS pick a free client port.
        using var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var target = new IPEndPoint(IPAddress.Loopback, LocalDiscovery.Port);

        // A malformed probe gets no answer (and is not counted against the sender's rate).
        await client.SendAsync(Encoding.ASCII.GetBytes("KL-DISCOVER/1 " + new string('z', 32)), target);
        // The receive must end by cancellation after one second, not by a reply.
        using (var quiet = new CancellationTokenSource(TimeSpan.FromSeconds(1)))
            await Assert.ThrowsAnyAsync<OperationCanceledException>(async () => await client.ReceiveAsync(quiet.Token));

        // 16 Guid bytes give a 32-character lowercase hex nonce, the same length as the rejected
        // probe.
        string nonce = Convert.ToHexStringLower(Guid.NewGuid().ToByteArray());
        await client.SendAsync(Encoding.ASCII.GetBytes("KL-DISCOVER/1 " + nonce), target);
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // The reply is a single JSON datagram that echoes the nonce and carries the pin and a
        // port.
        var answer = JsonDocument.Parse((await client.ReceiveAsync(wait.Token)).Buffer).RootElement;
        Assert.Equal(nonce, answer.GetProperty("nonce").GetString());
        Assert.Equal(pin, answer.GetProperty("pin").GetString());
        Assert.Equal(48172, answer.GetProperty("port").GetInt32());
    }
}
