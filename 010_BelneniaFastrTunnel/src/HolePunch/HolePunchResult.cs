using System.Net;

namespace Belnenia.Fastr.Tunnel.HolePunch;

/// <summary>
/// Describes a peer candidate for hole-punching, including its NAT type.
/// </summary>
public class HolePunchCandidate
{
    /// <summary>
    /// The external endpoint to reach the peer.
    /// </summary>
    public required IPEndPoint Endpoint { get; set; }

    /// <summary>
    /// The NAT type of the peer.
    /// </summary>
    public Signaling.NatType NatType { get; set; } = Signaling.NatType.None;

    /// <summary>
    /// True if this candidate is a LAN/private IP endpoint (no NAT).
    /// </summary>
    public bool IsLocal { get; set; }
}

/// <summary>
/// Result of a UDP hole-punch operation.
/// </summary>
public record HolePunchResult(
    bool Success,
    IPEndPoint? ReachableEndpoint,
    string Technique,
    TimeSpan Duration);
