using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Belnenia.Fastr.Tunnel.Signaling;
using Microsoft.Extensions.Logging;

namespace Belnenia.Fastr.Tunnel.Stun;

/// <summary>
/// Detects the NAT type of the local network environment by combining
/// local endpoint enumeration and public STUN endpoint discovery.
/// </summary>
public class NatTypeDetector
{
    private readonly StunClient _stunClient;
    private readonly ILogger<NatTypeDetector>? _logger;

    /// <summary>
    /// Creates a new NAT type detector.
    /// </summary>
    public NatTypeDetector(
        StunClient stunClient,
        ILogger<NatTypeDetector>? logger = null)
    {
        _stunClient = stunClient;
        _logger = logger;
    }

    /// <summary>
    /// Performs full NAT detection by:
    /// 1. Enumerating local network interfaces with IPv4 addresses
    /// 2. Sending STUN requests to obtain the public endpoint
    /// 3. Calling DetectNatTypeAsync to classify the NAT type
    /// </summary>
    public async Task<NatDetectionResult> DetectAsync(
        int quicPort,
        CancellationToken ct = default)
    {
        var result = new NatDetectionResult();

        _logger?.LogDebug(
            "NAT detection: gathering local endpoints for QUIC port {Port}",
            quicPort);

        result.LocalEndpoints = GetLocalEndpoints(quicPort);

        // Log discovered local endpoints for diagnostics
        _logger?.LogInformation(
            "Discovered {Count} local endpoints: {Endpoints}",
            result.LocalEndpoints.Length,
            string.Join(", ", result.LocalEndpoints.Select(e => e.ToString())));

        IPEndPoint? localBind = null;

        // If quicPort > 0, try binding to the QUIC port for endpoint-independent mapping.
        // This ensures the STUN detection uses the same source port as QUIC,
        // which is required for Full Cone and Restricted Cone NAT detection.
        // If the port is in use (e.g., by Kestrel), fall back to ephemeral port.
        if (quicPort > 0)
        {
            try
            {
                // Verify bindability by binding a temporary socket
                using var testSocket = new UdpClient(AddressFamily.InterNetwork);
                testSocket.Client.SetSocketOption(
                    SocketOptionLevel.Socket,
                    SocketOptionName.IpTimeToLive,
                    true);
                testSocket.Client.Bind(new IPEndPoint(IPAddress.Any, quicPort));

                // Port is available — bind the real STUN client to it
                localBind = new IPEndPoint(IPAddress.Any, quicPort);
            }
            catch (SocketException)
            {
                _logger?.LogWarning(
                    "NAT detection: cannot bind to QUIC port {Port} (in use by Kestrel), using ephemeral port for STUN",
                    quicPort);
                localBind = null; // Fall back to ephemeral port
            }
        }

        _logger?.LogDebug(
            "NAT detection: STUN bind endpoint={BindDescription}",
            localBind != null ? localBind.ToString() : "null (any available)");

        // A null localBind lets the STUN client pick any free port, which can give a mapping that
        // differs from the one QUIC will get.
        var stunResult = await _stunClient.DiscoverEndpointAsync(localBind, ct);

        // Any failure to reach STUN is treated as the worst case, so IsHolePunchLikely is false
        // and the caller falls back to relaying. PublicEndpoint is left null.
        if (stunResult is null)
        {
            _logger?.LogWarning("STUN discovery failed — assuming symmetric NAT");
            result.NatType = NatType.Symmetric;
            return result;
        }

        result.PublicEndpoint = stunResult.PublicEndpoint;
        // The same bind is passed again so the classification uses the same source port as the
        // discovery.
        result.NatType = await _stunClient.DetectNatTypeAsync(localBind, ct);

        _logger?.LogInformation(
            "NAT detection complete: type={NatType}, public={PublicEndpoint}, " +
            "behindNat={BehindNat}, holePunchLikely={HolePunchLikely}",
            result.NatType, result.PublicEndpoint,
            result.IsBehindNat, result.IsHolePunchLikely);

        return result;
    }

    /// <summary>
    /// Enumerates all active network interfaces and collects their IPv4 addresses,
    /// combining each with the QUIC port to form a local endpoint.
    /// Link-local addresses and IPv6 are excluded.
    /// </summary>
    private IPEndPoint[] GetLocalEndpoints(int port)
    {
        var endpoints = new List<IPEndPoint>();

        try
        {
            foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
            {
                _logger?.LogDebug(
                    "NAT detection: examining interface '{Name}' ({Type}), status={Status}",
                    iface.Name, iface.NetworkInterfaceType, iface.OperationalStatus);

                // Down and loopback interfaces are skipped, because their addresses cannot be
                // reached by a remote peer.
                if (iface.OperationalStatus != OperationalStatus.Up ||
                    iface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                foreach (var addr in iface.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;

                    // Skip link-local (169.254.x.x)
                    var bytes = addr.Address.GetAddressBytes();
                    if (bytes[0] == 169 && bytes[1] == 254)
                        continue;

                    endpoints.Add(new IPEndPoint(addr.Address, port));
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(
                "NAT detection: network interface enumeration failed: {Error}, falling back to DNS",
                ex.Message);

            // Fallback: try DNS resolution for the hostname
            try
            {
                var hostName = Dns.GetHostName();
                var addresses = Dns.GetHostAddresses(hostName);
                _logger?.LogDebug(
                    "NAT detection: DNS fallback for hostname '{HostName}', found {Count} addresses",
                    hostName, addresses.Length);
                foreach (var addr in addresses)
                {
                    if (addr.AddressFamily == AddressFamily.InterNetwork &&
                        !IPAddress.IsLoopback(addr))
                    {
                        endpoints.Add(new IPEndPoint(addr, port));
                    }
                }
            }
            catch (Exception dnsEx)
            {
                _logger?.LogWarning(
                    "NAT detection: DNS fallback also failed: {Error}", dnsEx.Message);
            }
        }

        // An empty array is a valid result when no usable IPv4 address is found.
        return endpoints.ToArray();
    }
}
