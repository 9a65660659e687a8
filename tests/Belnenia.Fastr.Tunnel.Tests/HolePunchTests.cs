/*
 * Tests the UDP hole punch between two local sockets, where each side sends punch packets carrying
 * a session id and a shared secret to the other's local endpoint. On success, the result names the
 * endpoint that answered. With a mismatched secret, the punch ends in a timeout.
 */
using System.Net;
using System.Text;
using Belnenia.Fastr.Tunnel.HolePunch;

namespace Belnenia.Fastr.Tunnel.Tests;

public class HolePunchTests
{
    private static readonly byte[] Secret = Encoding.UTF8.GetBytes("pairing-secret");

    /// <summary>
    /// The target is offered as a single local candidate, with a three-second limit, so the failing
    /// test takes about that long.
    /// </summary>
    private static Task<HolePunchResult> Punch(System.Net.Sockets.UdpClient from, System.Net.Sockets.UdpClient to, byte[] sessionId, byte[] secret) =>
        new HolePunchService(0).PunchAsync(from,
            [new HolePunchCandidate { Endpoint = (IPEndPoint)to.Client.LocalEndPoint!, IsLocal = true }],
            sessionId, secret, TimeSpan.FromSeconds(3));

    [Fact]
    public async Task TwoSocketsPunchingEachOther_BothSucceed_WithShortSessionId()
    {
        using var a = Coturn.Socket();
        using var b = Coturn.Socket();
        var sessionId = Encoding.UTF8.GetBytes("session8"); // not 16 bytes: padded in the packet

        // Both sides punch at once, so each one's packets arrive while the other is already
        // listening.
        var results = await Task.WhenAll(Punch(a, b, sessionId, Secret), Punch(b, a, sessionId, Secret));

        Assert.True(results[0].Success);
        Assert.Equal(b.Client.LocalEndPoint, results[0].ReachableEndpoint);
        Assert.True(results[1].Success);
        Assert.Equal(a.Client.LocalEndPoint, results[1].ReachableEndpoint);
    }

    [Fact]
    public async Task AfterSuccess_NoMorePunchPacketsAreSent()
    {
        using var a = Coturn.Socket();
        using var b = Coturn.Socket();
        var sessionId = new byte[16];
        var punch = Punch(a, b, sessionId, Secret);
        // Only a punches here, and b stands in for the peer by sending one hand-built packet with
        // the same session id and secret. That packet is enough for a to succeed.
        var packet = PunchPacket.Create(sessionId, Secret).Serialize();
        await b.SendAsync(packet, packet.Length, (IPEndPoint)a.Client.LocalEndPoint!);
        Assert.True((await punch).Success);

        // The first wait lets packets sent before success land, and the loop drains them. Anything
        // still arriving in the next 500 ms would mean a kept punching.
        await Task.Delay(300);
        while (b.Available > 0) await b.ReceiveAsync();
        await Task.Delay(500);
        Assert.Equal(0, b.Available);
    }

    [Fact]
    public async Task PeerWithOtherSecret_TimesOut()
    {
        using var a = Coturn.Socket();
        using var b = Coturn.Socket();
        var sessionId = new byte[16];

        // b signs with a different secret, so a never accepts its packets and gives up with
        // Technique "timeout".
        var results = await Task.WhenAll(Punch(a, b, sessionId, Secret), Punch(b, a, sessionId, Encoding.UTF8.GetBytes("other")));

        Assert.False(results[0].Success);
        Assert.Equal("timeout", results[0].Technique);
    }
}
