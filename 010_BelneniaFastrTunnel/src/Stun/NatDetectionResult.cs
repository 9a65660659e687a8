using System.Net;
using Belnenia.Fastr.Tunnel.Signaling;

namespace Belnenia.Fastr.Tunnel.Stun;

/// <summary>
/// Comprehensive detection result associating NAT type, public endpoint,
/// and local network endpoints for a QUIC connection.
/// </summary>
public class NatDetectionResult
{
    /// <summary>Detected NAT type classification.</summary>
    public NatType NatType { get; set; }

    /// <summary>Public endpoint as seen by external STUN servers.</summary>
    public IPEndPoint? PublicEndpoint { get; set; }

    /// <summary>Local endpoints discovered from network interfaces (IPv4 only).</summary>
    public IPEndPoint[] LocalEndpoints { get; set; } = [];

    /// <summary>Timestamp when the detection was performed.</summary>
    public DateTime DetectedAt { get; set; } = DateTime.UtcNow;

    /// <summary>Whether NAT traversal is needed (not an open internet connection).</summary>
    public bool IsBehindNat => NatType != NatType.None;

    /// <summary>Whether P2P hole punching is likely feasible (Full Cone or Restricted Cone).</summary>
    public bool IsHolePunchLikely => NatType is NatType.FullCone or NatType.RestrictedCone or NatType.PortRestricted;
}
