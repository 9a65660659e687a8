using System.Net;
using Belnenia.Fastr.Tunnel.Signaling;

namespace Belnenia.Fastr.Tunnel.Ice;

/// <summary>
/// Result of ICE connectivity check: the reachable endpoint and connection type.
/// </summary>
public record IceConnectionResult(
    bool Success,
    IPEndPoint? ReachableEndpoint,
    IceCandidateType ConnectionType,
    string Technique,
    TimeSpan Duration,
    string? FailureReason = null);
