using Belnenia.Fastr.Tunnel.Ice;

namespace Belnenia.Fastr.Tunnel.Signaling;

/// <summary>
/// Client → CC: Register a NitroControl server after STUN discovery
/// </summary>
public class ServerRegistrationRequest
{
    public Guid CloudAccountId { get; set; }

    public string LicenseKey { get; set; } = string.Empty;

    /// <summary>
    /// Endpoints and URLs are carried as strings in these messages; parsing is left to the
    /// receiver.
    /// </summary>
    public string? StunEndpoint { get; set; }

    public NatType NatType { get; set; }

    public int QuicPort { get; set; }

    public string? ServiceUrl { get; set; }

    public string MachineId { get; set; } = string.Empty;

    public string[] LocalEndpoints { get; set; } = Array.Empty<string>();

    public string[] ServiceUrlCandidates { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Client/Client response to server from CC
/// </summary>
public class ServerRegistrationResponse
{
    public bool Success { get; set; }

    public TurnCredentials? TurnCredentials { get; set; }

    public string? ObservedPublicIp { get; set; }
}

/// <summary>
/// Client/Client → CC: Request to connect to their NitroControl server
/// </summary>
public class ConnectionInitiationRequest
{
    public Guid CloudAccountId { get; set; }

    public string? ClientStunEndpoint { get; set; }

    public NatType ClientNatType { get; set; }

    public string[] ClientLocalEndpoints { get; set; } = Array.Empty<string>();
}

/// <summary>
/// CC → Client/Client: Response with server's connection information
/// </summary>
public class ConnectionInitiationResponse
{
    public bool ServerOnline { get; set; }

    public TurnCredentials? TurnCredentials { get; set; }

    public NatType ServerNatType { get; set; }

    public string? ServerPublicIp { get; set; }

    public string? ServiceUrl { get; set; }

    public string? SessionId { get; set; }

    /// <summary>
    /// Candidates the server offers for connectivity checks.
    /// </summary>
    public IceCandidate[] ServerCandidates { get; set; } = Array.Empty<IceCandidate>();

    public string[] ServiceUrlCandidates { get; set; } = Array.Empty<string>();
}

/// <summary>
/// CC → Server: Break NAT punch / indicate they're ready to connect
/// </summary>
public class PeerConnectionRequest
{
    public Guid ClientUserId { get; set; }

    public string? ClientStunEndpoint { get; set; }

    public NatType ClientNatType { get; set; }

    public string[] ClientEndpoints { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Ties the later ServerRelayReport to this connection attempt.
    /// </summary>
    public string SessionId { get; set; } = string.Empty;
}


/// <summary>
/// Client/Server → CC: Server authentication request
/// </summary>
public class FastrServerAuthRequest
{
    public string LicenseKey { get; set; } = string.Empty;

    public string MachineId { get; set; } = string.Empty;
}

/// <summary>
/// Server → CC: Report relay allocation details after allocating a TURN relay port
/// </summary>
public class ServerRelayReport
{
    public string SessionId { get; set; } = string.Empty;

    public string? RelayAddress { get; set; }

    /// <summary>
    /// Meaningful only when RelayAddress is set.
    /// </summary>
    public int RelayPort { get; set; }

    public bool HolePunchSucceeded { get; set; }

    public string? ServerMappedAddress { get; set; }

    public int ServerMappedPort { get; set; }
}

/// <summary>
/// CC → Client: Highest level of info about server, and all the information we need to send to the server
/// </summary>
public class ServerRelayInfo
{
    public bool Available { get; set; }

    public string? RelayAddress { get; set; }

    public int RelayPort { get; set; }

    public string? ServerMappedAddress { get; set; }

    public int ServerMappedPort { get; set; }
}

/// <summary>
/// Client → CC: Report connection establishment result for analytics and troubleshooting
/// </summary>
public class ConnectionResultReport
{
    public Guid CloudAccountId { get; set; }

    public Guid ClientUserId { get; set; }

    public ConnectionMode ConnectionMode { get; set; }

    public NatType ServerNatType { get; set; }

    public NatType ClientNatType { get; set; }

    /// <summary>
    /// Which fallback technique was used: "direct_stun", "direct_local", "turn_relay", or "failed"
    /// </summary>
    public string? Technique { get; set; }

    public int NegotiationDurationMs { get; set; }

    public string? ServerEndpoint { get; set; }

    public string? ClientEndpoint { get; set; }

    public bool Success { get; set; }

    public string? FailureReason { get; set; }
}
