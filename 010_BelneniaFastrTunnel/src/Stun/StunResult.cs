using System.Net;
using Belnenia.Fastr.Tunnel.Signaling;

namespace Belnenia.Fastr.Tunnel.Stun;

/// <summary>
/// STUN result combining public endpoint with local endpoint and NAT type.
/// </summary>
public record StunResult(
    IPEndPoint PublicEndpoint,
    IPEndPoint LocalEndpoint,
    NatType NatType);
