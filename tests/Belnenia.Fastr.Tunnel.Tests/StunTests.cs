/*
 * Tests STUN endpoint discovery and NAT detection against local servers. Because the tests run
 * locally, the mapped address is always loopback and the NAT type is expected to be None. A server
 * that never answers is skipped in favour of the next server in the list, and a list holding only
 * that silent server gives null.
 */
using System.Net;
using Belnenia.Fastr.Tunnel.Signaling;
using Belnenia.Fastr.Tunnel.Stun;

namespace Belnenia.Fastr.Tunnel.Tests;

public class StunTests
{
    [Fact]
    public async Task DiscoverEndpoint_ReturnsMappedAddressOfTheSocket()
    {
        var client = new StunClient([Coturn.Stun1], 2000);

        var result = await client.DiscoverEndpointAsync();

        Assert.NotNull(result);
        Assert.Equal(IPAddress.Loopback, result.PublicEndpoint.Address);
        // No translation happens locally, so the mapped port must match the port the socket is
        // bound to.
        Assert.Equal(result.LocalEndpoint.Port, result.PublicEndpoint.Port);
        // Bound to 0.0.0.0, the mapped 127.0.0.1 is this host's own address: no NAT, with one server too.
        Assert.Equal(NatType.None, result.NatType);
        Assert.Equal(NatType.None, await client.DetectNatTypeAsync());
    }

    [Fact]
    public async Task DiscoverEndpoint_SilentServer_FallsThroughToNextAndThenNull()
    {
        using var silent = Coturn.Socket();
        // A bound socket that never replies acts as a STUN server that stays silent, so each query
        // to it ends only when the 500 limit runs out.
        var silentServer = $"127.0.0.1:{((IPEndPoint)silent.Client.LocalEndPoint!).Port}";

        // With the silent server listed first, discovery moves on to Stun1 and succeeds. With the
        // silent server alone, discovery returns null.
        Assert.NotNull(await new StunClient([silentServer, Coturn.Stun1], 500).DiscoverEndpointAsync());
        Assert.Null(await new StunClient([silentServer], 500).DiscoverEndpointAsync());
    }

    [Fact]
    public async Task DetectNat_BoundToWildcard_MappedLocalAddressIsNoNat()
    {
        var port = Coturn.FreeUdpPort();
        var detector = new NatTypeDetector(new StunClient([Coturn.Stun1, Coturn.Stun2], 2000));

        var result = await detector.DetectAsync(port);

        // The public endpoint keeps the port passed to DetectAsync, which shows the detector
        // queries from that port.
        Assert.Equal(new IPEndPoint(IPAddress.Loopback, port), result.PublicEndpoint);
        // Bound to 0.0.0.0, the mapped 127.0.0.1 is an address of this host, so there is no NAT.
        Assert.Equal(NatType.None, result.NatType);
    }

    [Fact]
    public async Task DetectNatType_BoundToLoopback_IsNoNat()
    {
        var client = new StunClient([Coturn.Stun1, Coturn.Stun2], 2000);

        var natType = await client.DetectNatTypeAsync(new IPEndPoint(IPAddress.Loopback, Coturn.FreeUdpPort()));

        Assert.Equal(NatType.None, natType);
    }
}
