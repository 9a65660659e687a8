namespace Belnenia.Fastr.Tunnel.Ice;

/// <summary>
/// State of ICE connectivity checks for a peer connection.
/// </summary>
public enum IceConnectionState
{
    /// <summary>Initial state.</summary>
    New = 0,

    /// <summary>Gathering candidates via STUN and local interfaces.</summary>
    GatheringCandidates = 1,

    /// <summary>Performing connectivity checks.</summary>
    Checking = 2,

    /// <summary>Connection established.</summary>
    Connected = 3,

    /// <summary>Connection is fully established with nominated candidate pair.</summary>
    Completed = 4,

    /// <summary>Connection failed.</summary>
    Failed = 5,

    /// <summary>Connection closed.</summary>
    Closed = 6,
}
