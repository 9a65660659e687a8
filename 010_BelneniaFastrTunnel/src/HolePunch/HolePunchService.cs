using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace Belnenia.Fastr.Tunnel.HolePunch;

/// <summary>
/// UDP hole-punching orchestrator. Sends bidirectional punch packets to discover
/// a reachable path through NATs.
/// </summary>
public class HolePunchService
{
    private readonly ILogger<HolePunchService>? _logger;
    private readonly int _portPredictionRange;

    /// <summary>
    /// Creates a new hole-punch service.
    /// </summary>
    /// <param name="portPredictionRange">Port prediction range for port-restricted and symmetric NATs (default 100).</param>
    /// <param name="logger">Optional logger.</param>
    public HolePunchService(int portPredictionRange = 100, ILogger<HolePunchService>? logger = null)
    {
        // A value of zero or less disables prediction: the loop below then adds no extra targets.
        // Each unit adds two send loops per qualifying candidate, so the default of 100 means 200
        // extra loops for each such candidate.
        _portPredictionRange = portPredictionRange;
        _logger = logger;
    }

    /// <summary>
    /// Performs a hole-punch to the peer's endpoints. Sends punch packets simultaneously
    /// from both sides and listens for an incoming punch packet.
    /// </summary>
    /// <param name="localSocket">The UDP socket bound to the STUN-discovered port.</param>
    /// <param name="peerCandidates">Peer candidates with NAT type info.</param>
    /// <param name="sessionId">The session ID to embed in punch packets.</param>
    /// <param name="sharedSecret">HMAC secret shared by both peers.</param>
    /// <param name="timeout">Maximum time to attempt punching.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A <see cref="HolePunchResult"/> with the first reachable endpoint.</returns>
    public async Task<HolePunchResult> PunchAsync(
        UdpClient localSocket,
        HolePunchCandidate[] peerCandidates,
        byte[] sessionId,
        byte[] sharedSecret,
        TimeSpan timeout,
        CancellationToken ct = default)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var sessionHex = Convert.ToHexString(sessionId);

        // Build punch packet
        var punchPacket = PunchPacket.Create(sessionId, sharedSecret);
        var packetBytes = punchPacket.Serialize();
        _logger?.LogDebug("HolePunch: created packet, sessionId={SessionHex}, {Size}B [session={Session}]",
            sessionHex, packetBytes.Length, sessionHex);
        _logger?.LogInformation("Starting hole-punch with {Count} candidates, timeout={Timeout}s",
            peerCandidates.Length, timeout.TotalSeconds);

        // The timeout is linked with the caller's token so that one cancellation stops both the
        // receiver and every send loop; the catch below checks ct to tell a caller cancel from a
        // timeout.
        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        // Start receiving punch packets; the peer sends the same padded/cut 16-byte id
        var receiveTask = ReceivePunchPacketsAsync(localSocket, sharedSecret, punchPacket.SessionId, linkedCts.Token, sessionHex);

        // Build send tasks for all candidates
        var sendTasks = new List<Task>();
        foreach (var candidate in peerCandidates)
        {
            _logger?.LogDebug("HolePunch: starting punch to {Endpoint} (isLocal={IsLocal}, natType={NatType}) [session={Session}]",
                candidate.Endpoint, candidate.IsLocal, candidate.NatType, sessionHex);
            sendTasks.Add(SendPunchLoopAsync(localSocket, candidate.Endpoint, packetBytes,
                candidate.IsLocal ? "local" : "stun-reflexive", linkedCts.Token, sessionHex));

            // If port-restricted or symmetric NAT, add port prediction
            if (!candidate.IsLocal && candidate.NatType >= Signaling.NatType.PortRestricted)
            {
                var portStart = candidate.Endpoint.Port - _portPredictionRange;
                var portEnd = candidate.Endpoint.Port + _portPredictionRange;
                var predictedCount = 0;
                // Offsets run from -range to +range; with the default of 100 and a peer port of
                // 40000 this targets 39900 to 40100, skipping 40000, which already has its own
                // loop.
                for (var port = -_portPredictionRange; port <= _portPredictionRange; port++)
                {
                    if (port == 0) continue; // already included
                    var predictedPort = candidate.Endpoint.Port + port;
                    // Ports outside 1 to 65535 are dropped, so near the ends of the range fewer
                    // targets are sent to than the logged start and end suggest.
                    if (predictedPort > 0 && predictedPort < 65536)
                    {
                        predictedCount++;
                        var predictedEp = new IPEndPoint(candidate.Endpoint.Address, predictedPort);
                        sendTasks.Add(SendPunchLoopAsync(localSocket, predictedEp, packetBytes,
                            "port-prediction", linkedCts.Token, sessionHex));
                    }
                }
                _logger?.LogDebug("HolePunch: port prediction for {Endpoint}: range {StartPort}-{EndPort} ({Count} targets) [session={Session}]",
                    candidate.Endpoint, portStart, portEnd, predictedCount, sessionHex);
            }
        }

        // Wait for either successful receive or timeout
        try
        {
            // Only the receiver decides success; the send tasks are never awaited and stop when
            // the linked token is cancelled below.
            var (receivedEndpoint, technique) = await receiveTask;
            linkedCts.Cancel();
            stopwatch.Stop();

            // The reported endpoint is the source of the first valid packet, which may be a
            // predicted port rather than any listed candidate.
            _logger?.LogInformation("Hole-punch succeeded! Endpoint={Endpoint}, Technique={Technique}, Duration={Duration}ms",
                receivedEndpoint, technique, stopwatch.ElapsedMilliseconds);

            return new HolePunchResult(true, receivedEndpoint, technique, stopwatch.Elapsed);
        }
        catch (OperationCanceledException)
        {
            stopwatch.Stop();
            if (ct.IsCancellationRequested)
            {
                _logger?.LogInformation("Hole-punch cancelled");
                return new HolePunchResult(false, null, "cancelled", stopwatch.Elapsed);
            }

            _logger?.LogWarning("Hole-punch timed out after {Duration}ms", stopwatch.ElapsedMilliseconds);
            return new HolePunchResult(false, null, "timeout", stopwatch.Elapsed);
        }
        catch (SocketException ex)
        {
            stopwatch.Stop();
            _logger?.LogWarning("Hole-punch failed with SocketException {Code}: {Message} after {Duration}ms",
                ex.SocketErrorCode, ex.Message, stopwatch.ElapsedMilliseconds);
            return new HolePunchResult(false, null, "socket-error", stopwatch.Elapsed);
        }
    }

    /// <summary>
    /// Sends punch packets every 100 ms to a target endpoint until cancelled.
    /// </summary>
    private async Task SendPunchLoopAsync(
        UdpClient socket,
        IPEndPoint target,
        byte[] packetBytes,
        string technique,
        CancellationToken ct,
        string sessionHex)
    {
        var firstSent = false;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await socket.SendAsync(packetBytes, packetBytes.Length, target);
                    if (!firstSent)
                    {
                        firstSent = true;
                        _logger?.LogDebug("HolePunch: first packet sent to {Target} [session={Session}]", target, sessionHex);
                    }
                }
                catch (SocketException) { /* ignore send errors, keep trying */ }

                // Cancellation during this delay ends the loop; the 100 ms spacing sets the probe
                // rate per target.
                await Task.Delay(100, ct);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when overall timeout expires or success
        }
    }

    /// <summary>
    /// Receives UDP datagrams until a valid punch packet is found.
    /// </summary>
    private async Task<(IPEndPoint Endpoint, string Technique)> ReceivePunchPacketsAsync(
        UdpClient socket,
        byte[] sharedSecret,
        byte[] expectedSessionId,
        CancellationToken ct,
        string sessionHex)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult result;
            try
            {
                result = await socket.ReceiveAsync(ct);
            }
            catch (SocketException ex)
            {
                _logger?.LogDebug("HolePunch: SocketException {Code} during receive, continuing [session={Session}]", ex.SocketErrorCode, sessionHex);
                // Socket errors, for example from an ICMP unreachable reply to an earlier probe,
                // do not end the receive loop; only cancellation or a valid packet does.
                continue; // Transient socket errors - keep trying
            }

            _logger?.LogDebug("HolePunch: received {Size}B from {Endpoint} [session={Session}]",
                result.Buffer.Length, result.RemoteEndPoint, sessionHex);

            var receivedPacket = PunchPacket.Deserialize(result.Buffer);
            if (receivedPacket == null)
            {
                _logger?.LogDebug("HolePunch: non-punch packet ({Size}B) from {Endpoint}, skipping [session={Session}]",
                    result.Buffer.Length, result.RemoteEndPoint, sessionHex);
                continue; // Not our protocol
            }

            // Validate HMAC
            if (!receivedPacket.ValidateHmac(sharedSecret))
            {
                _logger?.LogWarning("Received punch packet with invalid HMAC from {Source}", result.RemoteEndPoint);
                continue;
            }

            // Validate session ID
            if (!receivedPacket.SessionId.SequenceEqual(expectedSessionId))
            {
                _logger?.LogDebug("Received punch packet with different session ID from {Source}", result.RemoteEndPoint);
                continue;
            }

            _logger?.LogInformation("Received valid punch packet from {Source}", result.RemoteEndPoint);
            return (result.RemoteEndPoint, "hole-punch");
        }

        // Reached only when the token was cancelled between receives; it is reported the same way
        // as a timeout or cancel.
        throw new OperationCanceledException(ct);
    }
}
