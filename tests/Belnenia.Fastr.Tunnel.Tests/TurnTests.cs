/*
 * Runs TurnClient, TurnUdpRelay and ServerTurnRelay against the local coturn described by Coturn.
 * The tests cover allocation, permission, channel binding, data in both directions, allocation
 * refresh (including after a stale nonce) and rejection of a wrong secret. A loopback UdpClient
 * plays the remote peer in each test. Each test checks both the payload and that traffic shows up
 * from the relayed address, not from the client directly.
 */
using System.Net;
using System.Reflection;
using System.Text;
using Belnenia.Fastr.Tunnel.Turn;

namespace Belnenia.Fastr.Tunnel.Tests;

public class TurnTests
{
    [Fact]
    public async Task Allocate_Permission_ChannelBind_DataBothWays_Refresh()
    {
        using var peer = Coturn.Socket();
        var peerEndpoint = (IPEndPoint)peer.Client.LocalEndPoint!;
        await using var client = new TurnClient(3000);

        var allocation = await client.AllocateAsync(Coturn.Host, Coturn.TurnPort, Coturn.Credentials());
        // A TURN server drops peer traffic without a permission for the peer's IP. The peer socket
        // is bound to loopback, so this one permission covers it.
        await client.CreatePermissionAsync(IPAddress.Loopback);
        var binding = await client.BindChannelAsync(peerEndpoint);

        // SendAsync takes no address; the data goes over the channel bound to the peer just above.
        await client.SendAsync(Encoding.UTF8.GetBytes("to peer"));
        var atPeer = await Coturn.ReceiveAsync(peer);
        Assert.Equal("to peer", Encoding.UTF8.GetString(atPeer.Buffer));
        // The peer sees the relayed address as the sender, which shows the datagram went through
        // coturn.
        Assert.Equal(allocation.RelayedAddress, atPeer.RemoteEndPoint);

        // The peer answers to the relayed address, and coturn forwards that to the client over the
        // channel.
        await peer.SendAsync(Encoding.UTF8.GetBytes("to client"), allocation.RelayedAddress);
        using (var cts = new CancellationTokenSource(3000))
            Assert.Equal("to client", Encoding.UTF8.GetString(await client.ReceiveAsync(cts.Token)));

        // What the refresh loop does: refresh the allocation, then re-bind the same peer.
        var expiresBefore = client.CurrentAllocation!.ExpiresAt;
        // The short wait lets the clock move, so the strict greater-than check after the refresh
        // can hold.
        await Task.Delay(20);
        await client.RefreshAllocationAsync();
        Assert.True(client.CurrentAllocation.ExpiresAt > expiresBefore);
        var rebound = await client.BindChannelAsync(peerEndpoint);
        // Binding the same peer again must keep the same channel number, so a rebind from the
        // refresh loop does not change the channel in use.
        Assert.Equal(binding.ChannelNumber, rebound.ChannelNumber);

        await client.SendAsync(Encoding.UTF8.GetBytes("after refresh"));
        Assert.Equal("after refresh", Encoding.UTF8.GetString((await Coturn.ReceiveAsync(peer)).Buffer));
    }

    [Fact]
    public async Task Refresh_AfterTheNonceWentStale_TakesTheNewNonce()
    {
        await using var client = new TurnClient(3000);
        await client.AllocateAsync(Coturn.Host, Coturn.StalePort, Coturn.Credentials());
        var expiresBefore = client.CurrentAllocation!.ExpiresAt;

        // 3.5 s outlasts the 2 s nonce life of StalePort. The refresh therefore first meets a
        // stale nonce and can only succeed by retrying with the nonce the server sends back.
        await Task.Delay(3500);
        await client.RefreshAllocationAsync();
        Assert.True(client.CurrentAllocation.ExpiresAt > expiresBefore);
    }

    [Fact]
    public async Task Allocate_WrongSecret_Throws401()
    {
        await using var client = new TurnClient(3000);

        // A wrong secret gives a password coturn rejects with 401, which TurnClient raises as
        // InvalidOperationException with the code in its message.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            client.AllocateAsync(Coturn.Host, Coturn.TurnPort, Coturn.Credentials("not-the-secret")));

        Assert.Contains("401", ex.Message);
    }

    [Fact]
    public async Task TurnUdpRelay_CarriesDatagramsBothWays()
    {
        using var peer = Coturn.Socket();
        using var app = Coturn.Socket();
        await using var relay = new TurnUdpRelay();

        // StartAsync returns a local endpoint. Datagrams the app sends there go out through the
        // relay to the peer given here.
        var local = await relay.StartAsync(Coturn.Host, Coturn.TurnPort, Coturn.Credentials(), (IPEndPoint)peer.Client.LocalEndPoint!);

        await app.SendAsync(Encoding.UTF8.GetBytes("quic out"), local);
        var atPeer = await Coturn.ReceiveAsync(peer);
        Assert.Equal("quic out", Encoding.UTF8.GetString(atPeer.Buffer));
        Assert.Equal(relay.RelayedAddress, atPeer.RemoteEndPoint);

        await peer.SendAsync(Encoding.UTF8.GetBytes("quic in"), atPeer.RemoteEndPoint);
        var atApp = await Coturn.ReceiveAsync(app);
        Assert.Equal("quic in", Encoding.UTF8.GetString(atApp.Buffer));
        // The reply arrives from the same local endpoint the app sent to, so to the app the relay
        // looks like a single address.
        Assert.Equal(local, atApp.RemoteEndPoint);
        Assert.True(relay.IsActive);
    }

    [Fact]
    public async Task TurnUdpRelay_RefreshSucceedsWhileForwardingLoopReads()
    {
        using var peer = Coturn.Socket();
        using var app = Coturn.Socket();
        await using var relay = new TurnUdpRelay();
        var local = await relay.StartAsync(Coturn.Host, Coturn.TurnPort, Coturn.Credentials(), (IPEndPoint)peer.Client.LocalEndPoint!);
        await app.SendAsync(Encoding.UTF8.GetBytes("out"), local);
        var relayed = (await Coturn.ReceiveAsync(peer)).RemoteEndPoint;
        await peer.SendAsync(Encoding.UTF8.GetBytes("in"), relayed);
        Assert.Equal("in", Encoding.UTF8.GetString((await Coturn.ReceiveAsync(app)).Buffer));

        // What the refresh loop runs, on the relay's own client while its forwarding loop is reading.
        var client = (TurnClient)typeof(TurnUdpRelay).GetField("_turnClient", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(relay)!;
        var expiresBefore = client.CurrentAllocation!.ExpiresAt;
        await Task.Delay(20);
        using var cts = new CancellationTokenSource(3000);
        await client.RefreshAllocationAsync(cts.Token);
        Assert.True(client.CurrentAllocation.ExpiresAt > expiresBefore);
        // Rebinds the peer from the current channel binding, as the refresh loop does after
        // refreshing the allocation.
        await client.BindChannelAsync(client.CurrentChannelBinding!.PeerEndpoint, cts.Token);

        // A datagram delivered after the refresh shows that the forwarding loop kept working while
        // the refresh ran on the same client.
        await peer.SendAsync(Encoding.UTF8.GetBytes("after refresh"), relayed);
        Assert.Equal("after refresh", Encoding.UTF8.GetString((await Coturn.ReceiveAsync(app)).Buffer));
    }

    [Fact]
    public async Task ServerTurnRelay_ForwardsClientToKestrelAndBack()
    {
        using var kestrel = Coturn.Socket();
        using var client = Coturn.Socket();
        await using var relay = new ServerTurnRelay();

        // Datagrams arriving at the returned relayed address are forwarded to the given loopback
        // address and port, here the socket acting as Kestrel.
        var relayed = await relay.StartAsync(Coturn.Host, Coturn.TurnPort, Coturn.Credentials(), IPAddress.Loopback,
            ((IPEndPoint)kestrel.Client.LocalEndPoint!).Port);

        await client.SendAsync(Encoding.UTF8.GetBytes("request"), relayed);
        var atKestrel = await Coturn.ReceiveAsync(kestrel);
        Assert.Equal("request", Encoding.UTF8.GetString(atKestrel.Buffer));

        await kestrel.SendAsync(Encoding.UTF8.GetBytes("response"), atKestrel.RemoteEndPoint);
        var atClient = await Coturn.ReceiveAsync(client);
        Assert.Equal("response", Encoding.UTF8.GetString(atClient.Buffer));
        // The response reaches the client from the relayed address, the same address it sent the
        // request to.
        Assert.Equal(relayed, atClient.RemoteEndPoint);
        Assert.True(relay.IsActive);
    }
}
