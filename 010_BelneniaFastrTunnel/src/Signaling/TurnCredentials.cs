namespace Belnenia.Fastr.Tunnel.Signaling;

/// <summary>
/// Time-limited TURN credentials for NAT relay.
/// Returned by Cloud Connect so clients can fall back to TURN when P2P fails.
/// </summary>
public class TurnCredentials
{
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Time-limited HMAC credential (expires based on TtlSeconds)
    /// </summary>
    public string Credential { get; set; } = string.Empty;

    /// <summary>
    /// TTL in seconds from issuance (tokens expire after this duration)
    /// </summary>
    public int TtlSeconds { get; set; }

    /// <summary>
    /// STUN URLs for address discovery (e.g. stun.l.google.com:19302)
    /// </summary>
    public string[] StunUrls { get; set; } = Array.Empty<string>();

    /// <summary>
    /// TURN URLs for relay allocation
    /// </summary>
    public string[] TurnUrls { get; set; } = Array.Empty<string>();
}
