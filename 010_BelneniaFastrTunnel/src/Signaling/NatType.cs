namespace Belnenia.Fastr.Tunnel.Signaling;

/// <summary>
/// NAT behavior types as defined by STUN RFC 3489.
/// </summary>
public enum NatType
{
    /// <summary>No NAT - device has a public IP address.</summary>
    None = 0,

    /// <summary>Full Cone NAT - any external host can send packets to mapped port.</summary>
    FullCone = 1,

    /// <summary>Restricted Cone NAT - only hosts we've sent to can send back.</summary>
    RestrictedCone = 2,

    /// <summary>Port-Restricted Cone NAT - only exact (IP, port) we've sent to can reply.</summary>
    PortRestricted = 3,

    /// <summary>Symmetric NAT - different mapping per (internal, external) pair.</summary>
    Symmetric = 4,

    /// <summary>Not (yet) detected.</summary>
    Unknown = 5,
}

/// <summary>
/// The connection mode chosen for transferring data between peers.
/// </summary>
public enum ConnectionMode
{
    /// <summary>Direct TCP - both peers have public/directly reachable addresses.</summary>
    Direct = 0,

    /// <summary>P2P via UDP hole-punch - one or both are behind cone NAT.</summary>
    P2PHolePunched = 1,

    /// <summary>Fallback through a TURN relay.</summary>
    TurnRelay = 2,
}
