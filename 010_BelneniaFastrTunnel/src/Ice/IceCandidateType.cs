using Belnenia.Fastr.Tunnel.Signaling;

namespace Belnenia.Fastr.Tunnel.Ice;

/// <summary>
/// Type of ICE candidate.
/// </summary>
public enum IceCandidateType
{
    /// <summary>Host candidate - local/LAN address.</summary>
    Host = 0,

    /// <summary>Server reflexive candidate - external address discovered via STUN.</summary>
    ServerReflexive = 1,

    /// <summary>Relay candidate - address on a TURN relay server.</summary>
    Relay = 2,
}
