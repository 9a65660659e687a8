using System.Net;
using System.Net.Sockets;
using Belnenia.Fastr.Tunnel.Signaling;
using Microsoft.Extensions.Logging;

namespace Belnenia.Fastr.Tunnel.Turn;

/// <summary>
/// Server-side TURN relay manager.
/// 
/// Allocates a relay address on a TURN server through a TurnClient and
/// forwards traffic in both directions between that relay and Kestrel's
/// QUIC listener on the loopback interface:
///
///   TURN server ──TURN──► TurnClient ──UDP──► Kestrel (127.0.0.1:kestrelQuicPort)
///   Kestrel ──UDP──► local UdpClient ──TURN──► TURN server
///
/// To Kestrel, the relayed QUIC packets simply arrive as UDP datagrams from
/// a local port on 127.0.0.1. Whatever Kestrel sends back to that port is
/// passed to the TurnClient and relayed to the client.
/// </summary>
public class ServerTurnRelay : IAsyncDisposable
{
    private readonly ILogger _logger;
    private readonly TurnClient _turnClient;
    private UdpClient _kestrelClient;
    private IPEndPoint _kestrelEndpoint;
    private CancellationTokenSource _relayCts;
    private Task _forwardTask;
    private bool _disposed;
    private string _sessionId;

    public IPEndPoint RelayedAddress => _turnClient.CurrentAllocation?.RelayedAddress;
    public IPEndPoint MappedAddress => _turnClient.CurrentAllocation?.MappedAddress;
    public bool IsActive => _forwardTask != null && !_forwardTask.IsCompleted && !_disposed;

    public ServerTurnRelay(ILogger logger = null)
    {
        _logger = logger;
        // The TurnClient exists for the object's lifetime; StartAsync allocates on it and
        // DisposeAsync releases it.
        _turnClient = new TurnClient(10000, null);
    }

    /// <summary>
    /// Allocate a TURN relay address, create a permission for the client's
    /// IP address and start forwarding traffic.
    /// 
    /// After calling StartAsync, packets received from the TURN server are
    /// sent to 127.0.0.1:kestrelQuicPort, and Kestrel's replies are relayed
    /// back through the TURN server.
    /// </summary>
    public async Task<IPEndPoint> StartAsync(
        string turnServerHost,
        int turnServerPort,
        TurnCredentials credentials,
        IPAddress clientPublicAddress,
        int kestrelQuicPort,
        string sessionId = null,
        CancellationToken ct = default)
    {
        _sessionId = sessionId;

        _logger?.LogInformation(
            "Starting server-side TURN relay: turnServer={TurnServer}:{Port}, clientIp={ClientIp}, kestrelPort={KestrelPort} [session={Session}]",
            turnServerHost, turnServerPort, clientPublicAddress, kestrelQuicPort, _sessionId);

        // 1. Allocate TURN relay address
        var allocation = await _turnClient.AllocateAsync(turnServerHost, turnServerPort, credentials, ct);

        _logger?.LogInformation(
            "Server TURN allocation: relayed={Relayed}, mapped={Mapped} [session={Session}]",
            allocation.RelayedAddress, allocation.MappedAddress, _sessionId);

        // 2. Create permission for the client's IP address
        await _turnClient.CreatePermissionAsync(clientPublicAddress, ct);

        // 3. Kestrel client — send datagrams to Kestrel's QUIC listener on 127.0.0.1:{kestrelQuicPort}
        _kestrelEndpoint = new IPEndPoint(IPAddress.Loopback, kestrelQuicPort);
        // Port 0 lets the OS pick a free ephemeral port; Kestrel sees every relayed packet as
        // coming from this one port, so all its replies land back on this socket.
        _kestrelClient = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int localPort = ((IPEndPoint)_kestrelClient.Client.LocalEndPoint!).Port;

        _logger?.LogInformation(
            "ServerTurnRelay: kestrel UDP client bound to local port {Port} [session={Session}]",
            localPort, _sessionId);

        // 4. Start forwarding loops
        _relayCts = new CancellationTokenSource();
        var relayToken = _relayCts.Token;

        // The two loops run concurrently and share one token; a loop that fails cancels it, so
        // WhenAll completes and IsActive turns false when either direction stops.
        _forwardTask = Task.WhenAll(
            ForwardTurnToKestrelAsync(relayToken),
            ForwardKestrelToTurnAsync(relayToken));

        _logger?.LogInformation(
            "ServerTurnRelay: bidirectional forwarding started (coturn <-> kestrel:{KestrelPort}) [session={Session}]",
            kestrelQuicPort, _sessionId);

        // Also reachable later through RelayedAddress while the allocation lasts.
        return allocation.RelayedAddress!;
    }

    /// <summary>
    /// Forward packets received from the TURN server to Kestrel's
    /// loopback listener.
    /// 
    /// To Kestrel, these are just UDP datagrams arriving from
    /// 127.0.0.1:{localPort}.
    /// </summary>
    private async Task ForwardTurnToKestrelAsync(CancellationToken ct)
    {
        // Guards against running before StartAsync has created the socket and endpoint.
        if (_kestrelClient == null || _kestrelEndpoint == null) return;

        try
        {
            _logger?.LogDebug("ServerTurnRelay: coturn->kestrel forwarder started [session={Session}]",
                _sessionId);

            while (!ct.IsCancellationRequested)
            {
                var data = await _turnClient.ReceiveAsync(ct);
                // Empty reads are skipped rather than forwarded, so a zero-length datagram never
                // reaches Kestrel.
                if (data.Length == 0) continue;

                // Kestrel's replies go out on a channel, so the client that sent this datagram (a
                // Data indication names it) is bound before Kestrel can answer.
                var peer = _turnClient.LastPeerEndpoint;
                if (peer != null && !peer.Equals(_turnClient.CurrentChannelBinding?.PeerEndpoint))
                    await _turnClient.BindChannelAsync(peer, ct);

                await _kestrelClient.SendAsync(data, data.Length, _kestrelEndpoint);

                if (_logger?.IsEnabled(LogLevel.Debug) == true)
                    _logger.LogDebug(
                        "ServerTurnRelay: coturn->kestrel: {Size}B [session={Session}]",
                        data.Length, _sessionId);
            }
        }
        catch (OperationCanceledException)
        {
            _logger?.LogDebug("ServerTurnRelay: coturn->kestrel forwarder stopped [session={Session}]",
                _sessionId);
        }
        catch (ObjectDisposedException)
        {
            _logger?.LogDebug("ServerTurnRelay: coturn->kestrel forwarder stopped [session={Session}]",
                _sessionId);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(
                "Server TURN relay coturn->kestrel forwarding error: {Error} [session={Session}]",
                ex.Message, _sessionId);
            if (!_disposed) _relayCts?.Cancel();
        }
    }

    /// <summary>
    /// Forward packets sent by Kestrel to the local UDP client on to the
    /// TURN server, which relays them to the client.
    /// </summary>
    private async Task ForwardKestrelToTurnAsync(CancellationToken ct)
    {
        if (_kestrelClient == null) return;

        try
        {
            _logger?.LogDebug("ServerTurnRelay: kestrel->coturn forwarder started [session={Session}]",
                _sessionId);

            while (!ct.IsCancellationRequested)
            {
                var result = await _kestrelClient.ReceiveAsync(ct);

                if (result.Buffer.Length == 0) continue;

                await _turnClient.SendAsync(result.Buffer, ct);

                if (_logger?.IsEnabled(LogLevel.Debug) == true)
                    _logger.LogDebug(
                        "ServerTurnRelay: kestrel->coturn: {Size}B [session={Session}]",
                        result.Buffer.Length, _sessionId);
            }
        }
        catch (OperationCanceledException)
        {
            _logger?.LogDebug("ServerTurnRelay: kestrel->coturn forwarder stopped [session={Session}]",
                _sessionId);
        }
        catch (ObjectDisposedException)
        {
            _logger?.LogDebug("ServerTurnRelay: kestrel->coturn forwarder stopped [session={Session}]",
                _sessionId);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(
                "Server TURN relay kestrel->coturn forwarding error: {Error} [session={Session}]",
                ex.Message, _sessionId);
            if (!_disposed) _relayCts?.Cancel();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A second call returns at once, so disposing twice does not dispose the TURN client or
        // token source again.
        if (_disposed) return;
        _disposed = true;

        _logger?.LogDebug("ServerTurnRelay: disposing [session={Session}]", _sessionId);

        // Cancel before disposing the socket so the loops leave through their cancellation or
        // ObjectDisposedException handlers and log a stop rather than an error.
        _relayCts?.Cancel();
        _kestrelClient?.Dispose();

        if (_forwardTask != null)
        {
            // Waits at most five seconds for both loops; on timeout or any fault the exception is
            // swallowed so the TURN client and token source are still disposed.
            try { await _forwardTask.WaitAsync(TimeSpan.FromSeconds(5)); }
            catch { _logger?.LogWarning("ServerTurnRelay: forwarding tasks did not complete within timeout [session={Session}]", _sessionId); }
        }

        await _turnClient.DisposeAsync();
        _relayCts?.Dispose();

        _logger?.LogDebug("ServerTurnRelay: disposed [session={Session}]", _sessionId);
        GC.SuppressFinalize(this);
    }
}
