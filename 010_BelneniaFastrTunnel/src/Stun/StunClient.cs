using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Belnenia.Fastr.Tunnel.Signaling;
using Microsoft.Extensions.Logging;

namespace Belnenia.Fastr.Tunnel.Stun;

/// <summary>
/// STUN client that discovers the local machine's public endpoint (IP:port) as seen
/// by the internet. Uses RFC 5389 STUN/TURN protocol over UDP.
///
/// Typical flow:
///   1. Call DiscoverEndpointAsync() with a known STUN server
///   2. Parse XOR-MAPPED-ADDRESS from the response
///   3. Return the public IP:port so other machines can reach us
/// </summary>
public class StunClient
{
    private readonly ILogger<StunClient>? _logger;
    private readonly string[] _stunServers;
    private readonly int _timeoutMs;

    /// <summary>
    /// Default STUN servers when none are specified in config.
    /// </summary>
    public static readonly string[] DefaultStunServers = new[]
    {
        "stun.l.google.com:19302",
        "stun1.l.google.com:19302",
        "stun.cloudflare.com:3478"
    };

    public StunClient(string[]? stunServers = null, int timeoutMs = 3000, ILogger<StunClient>? logger = null)
    {
        // A null list falls back to the shared DefaultStunServers array; an empty array is kept,
        // so discovery then fails at once and NAT detection takes the single-query path.
        _stunServers = stunServers ?? DefaultStunServers;
        _timeoutMs = timeoutMs;
        _logger = logger;
    }

    /// <summary>
    /// Discover the public endpoint by sending a STUN Binding Request.
    /// Tries each configured STUN server in order until one responds.
    /// </summary>
    /// <param name="localEndpoint">Optional specific local endpoint to bind to (null = any)</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Discovery result containing public IP:port and NAT type estimate</returns>
    public async Task<StunResult?> DiscoverEndpointAsync(IPEndPoint? localEndpoint = null, CancellationToken ct = default)
    {
        // Servers are tried strictly in configured order and the first non-null result wins; later
        // servers are never queried once one answers.
        foreach (var serverAddress in _stunServers)
        {
            try
            {
                // A null result covers timeouts, wrong message types, transaction ID mismatches
                // and missing address attributes, so those move on to the next server without a
                // warning here.
                var result = await QueryStunServerAsync(serverAddress, localEndpoint, ct);
                if (result != null)
                {
                    _logger?.LogInformation(
                        "STUN discovery succeeded via {Server}: public={Public}, local={Local}, nat={NatType}",
                        serverAddress, result.PublicEndpoint, result.LocalEndpoint, result.NatType);
                    return result;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger?.LogWarning("STUN query to {Server} failed: {Error}", serverAddress, ex.Message);
                continue;
            }
        }

        _logger?.LogError("All STUN servers failed");
        return null;
    }

    /// <summary>
    /// Detect NAT behavior using dual STUN queries (RFC 5389, 3.2).
    /// Sends a request to the first server; if the mapped address differs from
    /// the local address, sends a second request to a different server to check
    /// whether the external mapping is consistent (Endpoint-Independent Mapping).
    /// </summary>
    /// <returns>Detected NAT type: None, RestrictedCone (Full/Restricted/Port-Restricted), PortRestricted, or Symmetric</returns>
    public async Task<NatType> DetectNatTypeAsync(IPEndPoint? localEndpoint = null, CancellationToken ct = default)
    {
        // Two distinct servers are needed to compare mappings; with fewer, this only tells "no
        // NAT" from "some NAT" and reports the latter as PortRestricted.
        if (_stunServers.Length < 2)
        {
            _logger?.LogDebug("NAT detection: only {Count} STUN servers available, using single-query fallback", _stunServers.Length);
            // Can't do proper NAT detection with one server, fall back to public endpoint check
            var result = await DiscoverEndpointAsync(localEndpoint, ct);
            // No answer at all is treated as the most restrictive case.
            if (result == null) return NatType.Symmetric;
            // Here the whole endpoint, port included, must match, whereas the two-server path
            // below compares addresses only.
            return result.PublicEndpoint.Equals(result.LocalEndpoint)
                || (result.LocalEndpoint.Address.Equals(IPAddress.Any) && result.PublicEndpoint.Port == result.LocalEndpoint.Port
                    && IsLocalAddress(result.PublicEndpoint.Address))
                ? NatType.None : NatType.PortRestricted;
        }

        // Query 1: to the first STUN server
        var result1 = await QueryStunServerAsync(_stunServers[0], localEndpoint, ct);
        if (result1 == null)
        {
            _logger?.LogWarning("NAT detection: first STUN query to {Server} returned null, assuming Symmetric", _stunServers[0]);
            return NatType.Symmetric;
        }

        // If mapped address equals local address, no NAT is present
        if (result1.PublicEndpoint.Address.Equals(result1.LocalEndpoint.Address)
            || (result1.LocalEndpoint.Address.Equals(IPAddress.Any) && IsLocalAddress(result1.PublicEndpoint.Address)))
        {
            _logger?.LogInformation("No NAT detected — public IP matches local IP");
            return NatType.None;
        }

        // Query 2: to a DIFFERENT STUN server
        var result2 = await QueryStunServerAsync(_stunServers[1], localEndpoint, ct);
        if (result2 == null)
        {
            _logger?.LogWarning("NAT detection: second STUN query to {Server} returned null, assuming PortRestricted", _stunServers[1]);
            return NatType.PortRestricted; // Can't determine, assume port-restricted (safest for try-then-assess)
        }

        // If both queries return the same mapped endpoint → Endpoint-Independent Mapping (Cone NAT)
        if (result1.PublicEndpoint.Equals(result2.PublicEndpoint))
        {
            _logger?.LogInformation("Endpoint-Independent Mapping detected (Full/Restricted/Port-Restricted Cone)");
            return NatType.RestrictedCone;
        }

        // Different mapped endpoints → Endpoint-Dependent Mapping (Symmetric NAT)
        _logger?.LogInformation("Symmetric NAT detected: {Ep1} vs {Ep2}", result1.PublicEndpoint, result2.PublicEndpoint);
        return NatType.Symmetric;
    }

    /// <summary>
    /// True if the address is assigned to one of this machine's network interfaces.
    /// </summary>
    private static bool IsLocalAddress(IPAddress address) =>
        NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Any(u => u.Address.Equals(address));

    /// <summary>
    /// Send a STUN Binding Request to the specified server and parse the response.
    /// </summary>
    private async Task<StunResult?> QueryStunServerAsync(
        string serverAddress,
        IPEndPoint? localEndpoint,
        CancellationToken ct)
    {
        // Parse host:port
        var parts = serverAddress.Replace("stun:", "").Split(':');
        var host = parts[0];
        // IPv6 literals would split on their own colons, so only host or IPv4 forms parse as
        // intended.
        var port = parts.Length > 1 ? int.Parse(parts[1]) : 3478;

        _logger?.LogDebug("STUN query: parsed server={Host}:{Port} from '{ServerAddress}'", host, port, serverAddress);

        // Resolve to IPv4 address if hostname
        var addresses = await Dns.GetHostAddressesAsync(host, ct);
        // Only IPv4 is used because the socket is IPv4 and only IPv4 mapped addresses are parsed.
        var serverAddr = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                         ?? throw new InvalidOperationException($"Could not resolve STUN server: {host}");

        _logger?.LogDebug("STUN query: resolved {Host} to {Ip}", host, serverAddr);

        var remoteEp = new IPEndPoint(serverAddr, port);
        using var udpClient = localEndpoint != null
            ? new UdpClient(localEndpoint)
            : new UdpClient(0, AddressFamily.InterNetwork);
        // ReceiveTimeout does not apply to ReceiveAsync; the timeout is enforced by the linked
        // token below.
        udpClient.Client.ReceiveTimeout = _timeoutMs;

        // Get actual bound local endpoint for NAT detection comparison
        var actualLocalEndpoint = (IPEndPoint)udpClient.Client.LocalEndPoint!;
        _logger?.LogDebug("STUN query: socket bound to local={LocalEndpoint}, sending to {ServerEndpoint}", actualLocalEndpoint, remoteEp);

        // Build and send Binding Request
        var request = StunMessage.CreateBindingRequest();
        var requestBytes = request.Serialize();

        _logger?.LogDebug("STUN query: sending BindingRequest txId={TxIdHex}, {Size}B to {ServerEndpoint}",
            Convert.ToHexString(request.TransactionId), requestBytes.Length, remoteEp);

        await udpClient.SendAsync(requestBytes, requestBytes.Length, remoteEp);

        // Wait for response with timeout
        using var timeoutCts = new CancellationTokenSource(_timeoutMs);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        try
        {
            // Only one datagram is read; a stray packet from anywhere ends this query with null
            // rather than waiting for the real reply.
            var response = await udpClient.ReceiveAsync(linkedCts.Token);

            _logger?.LogDebug("STUN query: received {Size}B from {RemoteEndpoint}",
                response.Buffer.Length, response.RemoteEndPoint);

            var stunResponse = StunMessage.Deserialize(response.Buffer);

            if (stunResponse == null || stunResponse.MessageType != StunMessageType.BindingResponse)
            {
                _logger?.LogDebug("STUN query: unexpected response type={Type}, expected BindingResponse", stunResponse?.MessageType);
                return null;
            }

            // The transaction ID ties the reply to this request, so a late reply to an earlier
            // request is rejected.
            if (!stunResponse.TransactionId.AsSpan().SequenceEqual(request.TransactionId))
            {
                _logger?.LogWarning(
                    "STUN query: transaction ID mismatch, expected={Expected}, received={Received}",
                    Convert.ToHexString(request.TransactionId), Convert.ToHexString(stunResponse.TransactionId));
                return null;
            }

            var publicEndpoint = stunResponse.GetXorMappedAddress();
            if (publicEndpoint == null)
            {
                _logger?.LogWarning("STUN query: response has no XOR-MAPPED-ADDRESS attribute");
                return null;
            }

            // A single query can only tell "no NAT" from "some NAT"; RestrictedCone here is a
            // placeholder estimate, not a measured type.
            var natType = publicEndpoint.Address.Equals(actualLocalEndpoint.Address)
                || (actualLocalEndpoint.Address.Equals(IPAddress.Any) && IsLocalAddress(publicEndpoint.Address))
                ? NatType.None
                : NatType.RestrictedCone;

            _logger?.LogDebug("STUN query: result mapped={Mapped}, local={Local}",
                publicEndpoint, actualLocalEndpoint);

            return new StunResult(publicEndpoint, actualLocalEndpoint, natType);
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
        {
            _logger?.LogWarning("STUN request to {Server} timed out after {Timeout}ms", serverAddress, _timeoutMs);
            return null;
        }
    }
}
