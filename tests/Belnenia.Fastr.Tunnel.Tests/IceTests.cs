/*
 * Tests the ICE agent against a local STUN server and a peer socket offered as a host candidate.
 * Gathering maps the given port to a server-reflexive candidate on loopback. Connecting succeeds
 * only when the peer answers a probe, and the agent's State then reads Connected or Failed.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Belnenia.Fastr.Tunnel.HolePunch;
using Belnenia.Fastr.Tunnel.Ice;
using Belnenia.Fastr.Tunnel.Stun;

namespace Belnenia.Fastr.Tunnel.Tests;

public class IceTests
{
    private static IceAgent Agent() => new(new StunClient([Coturn.Stun1], 2000), new HolePunchService(0));

    /// <summary>
    /// The peer is passed only as a host candidate at its local endpoint, so a direct success is
    /// expected to report the Host type. Each connect attempt runs under an eight-second limit.
    /// </summary>
    private static Task<IceConnectionResult> Connect(IceAgent agent, UdpClient peer) =>
        agent.ConnectAsync([], [IceCandidate.CreateHost((IPEndPoint)peer.Client.LocalEndPoint!)], Coturn.Credentials(),
            Encoding.UTF8.GetBytes("ice-session-0001"), Encoding.UTF8.GetBytes("secret"), Coturn.FreeUdpPort(),
            TimeSpan.FromSeconds(8));

    [Fact]
    public async Task GatherThenConnect_ReachablePeer_ConnectsDirectly()
    {
        using var peer = Coturn.Socket();
        // The peer sends the first probe straight back to its sender. That single echo is all the
        // first test relies on for the agent to treat the peer as reachable.
        var echo = Task.Run(async () =>
        {
            var probe = await Coturn.ReceiveAsync(peer, 5000);
            await peer.SendAsync(probe.Buffer, probe.RemoteEndPoint);
        });
        var agent = Agent();
        var quicPort = Coturn.FreeUdpPort();

        var candidates = await agent.GatherCandidatesAsync(quicPort);
        var result = await Connect(agent, peer);

        Assert.Contains(candidates, c => c.Type == IceCandidateType.ServerReflexive
            && c.ToEndPoint().Equals(new IPEndPoint(IPAddress.Loopback, quicPort)));
        Assert.True(result.Success);
        Assert.Equal(IceCandidateType.Host, result.ConnectionType);
        Assert.Equal(peer.Client.LocalEndPoint, result.ReachableEndpoint);
        Assert.Equal(IceConnectionState.Connected, agent.State);
        await echo;
    }

    [Fact]
    public async Task Connect_SilentPeer_FailsEvenThoughTurnAllocates()
    {
        using var peer = Coturn.Socket(); // receives everything, answers nothing
        var agent = Agent();

        var result = await Connect(agent, peer);

        // Probes reach the peer but no reply comes back, so the attempt fails as a whole and
        // leaves the agent in Failed.
        Assert.False(result.Success);
        Assert.Equal(IceConnectionState.Failed, agent.State);
        Assert.True(peer.Available > 0); // the probes did arrive
    }
}
