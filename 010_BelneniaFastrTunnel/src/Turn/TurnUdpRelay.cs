using System.Net;
using System.Net.Sockets;
using Belnenia.Fastr.Tunnel.Signaling;
using Microsoft.Extensions.Logging;

namespace Belnenia.Fastr.Tunnel.Turn;

/// <summary>
/// Bridges a local QUIC HTTP/3 server/client with a remote peer via a TURN relay.
/// Creates a local UDP listener that QUIC can connect to, and bidirectionally
/// forwards all UDP datagrams to/from the TURN relay, which relays them to
/// the remote peer (fastr-server) via ChannelData or Send/Data.
///
/// This enables HTTP/3 to work when both NAT types prevent direct P2P:
///   HTTP/3 client → local UDP listener → TurnUdpRelay → TURN server (coturn)
///       → fastr-server public endpoint → fastr-server HTTP/3
/// </summary>
public class TurnUdpRelay : IAsyncDisposable
{
    private readonly ILogger? _logger;
    private readonly TurnClient _turnClient;
    private UdpClient? _localListener;
    private IPEndPoint? _quicClientEndpoint;
    private CancellationTokenSource? _relayCts;
    private Task? _forwardTask;
    private bool _disposed;
    private string? _sessionId;

    /// <summary>
    /// Local UDP endpoint where QUIC can connect to the relay (e.g., 127.0.0.1:54321).
    /// </summary>
    public IPEndPoint LocalEndpoint { get; private set; }

    /// <summary>
    /// Public IP:port assigned by the TURN server for this allocation.
    /// </summary>
    public IPEndPoint? RelayedAddress => _turnClient.CurrentAllocation?.RelayedAddress;

    /// <summary>
    /// Whether the relay is active and forwarding.
    /// </summary>
    public bool IsActive => _forwardTask is { IsCompleted: false } && !_disposed;

    /// <summary>
    /// Creates a new TURN UDP relay.
    /// </summary>
    public TurnUdpRelay(ILogger? logger = null)
    {
        _logger = logger;
        // This relay owns the TURN client and disposes it in DisposeAsync.
        _turnClient = new TurnClient(10000, null);
    }

    /// <summary>
    /// Starts the TURN relay:
    /// 1. Allocates a relay address on coturn
    /// 2. Creates a local UDP listener for QUIC
    /// 3. Starts bidirectional forwarding between QUIC and TURN
    /// </summary>
    /// <param name="turnServerHost">TURN server hostname or IP.</param>
    /// <param name="turnServerPort">TURN server port (typically 3478).</param>
    /// <param name="credentials">TURN credentials from the session.</param>
    /// <param name="fastrServerEndpoint">fastr-server's public endpoint to relay to.</param>
    /// <param name="sessionId">Session ID for log correlation.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>
    /// Local endpoint where QUIC should connect (127.0.0.1:X).
    /// The relay's public endpoint from the TURN server is available
    /// via RelayedAddress.
    /// </returns>
    public async Task<IPEndPoint> StartAsync(
        string turnServerHost,
        int turnServerPort,
        TurnCredentials credentials,
        IPEndPoint fastrServerEndpoint,
        string? sessionId = null,
        CancellationToken ct = default)
    {
        _sessionId = sessionId;
        _logger?.LogInformation(
            "Starting TURN relay: server={TurnServer}:{Port}, peer={Peer} [session={Session}]",
            turnServerHost, turnServerPort, fastrServerEndpoint, _sessionId);

        // 1. Allocate on the TURN server
        var allocation = await _turnClient.AllocateAsync(
            turnServerHost, turnServerPort, credentials, ct);

        _logger?.LogInformation(
            "TURN allocation: relayed={Relayed}, mapped={Mapped} [session={Session}]",
            allocation.RelayedAddress, allocation.MappedAddress, _sessionId);

        // 2. Create permission for fastr-server
        await _turnClient.CreatePermissionAsync(fastrServerEndpoint.Address, ct);

        // 3. Bind channel for efficient relaying
        await _turnClient.BindChannelAsync(fastrServerEndpoint, ct);

        // 4. Create local UDP listener so QUIC can connect
        //    Use 127.0.0.1 to avoid firewall issues on loopback
        _localListener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Port 0 lets the OS choose a free port; the real number is only known after binding, so
        // it is read back here.
        LocalEndpoint = (IPEndPoint)_localListener.Client.LocalEndPoint!;

        _logger?.LogInformation(
            "TurnUdpRelay: local listener bound to {LocalEndpoint} [session={Session}]",
            LocalEndpoint, _sessionId);

        // 5. Start bidirectional forwarding
        _relayCts = new CancellationTokenSource();
        // No caller token is linked here, so cancelling ct after StartAsync returns does not stop
        // forwarding; only DisposeAsync does.
        var linked = _relayCts.Token;

        // Both loops share one token; a loop that fails cancels it, so WhenAll completes and
        // IsActive turns false when either direction stops.
        _forwardTask = Task.WhenAll(
            ForwardLocalToTurnAsync(linked),
            ForwardTurnToLocalAsync(linked));

        _logger?.LogInformation(
            "TurnUdpRelay: bidirectional forwarding started (local:{LocalEndpoint} <-> coturn relay) [session={Session}]",
            LocalEndpoint, _sessionId);

        return LocalEndpoint;
    }

    /// <summary>
    /// Forwards UDP datagrams from QUIC (local listener) to the TURN relay.
    /// Each datagram received locally is sent to coturn's relayed address,
    /// which coturn forwards to fastr-server via ChannelData or Send/Data.
    /// </summary>
    private async Task ForwardLocalToTurnAsync(CancellationToken ct)
    {
        if (_localListener == null) return;

        try
        {
            _logger?.LogDebug(
                "TurnUdpRelay: local->coturn forwarder started [session={Session}]", _sessionId);

            // Track the last QUIC client endpoint so we know where to send responses
            // This lets us handle QUIC connection migration gracefully.
            var quicClientDiscovered = false;

            while (!ct.IsCancellationRequested)
            {
                var result = await _localListener.ReceiveAsync(ct);

                // Track the QUIC client endpoint for response relaying
                if (_quicClientEndpoint == null || !_quicClientEndpoint.Equals(result.RemoteEndPoint))
                {
                    _quicClientEndpoint = result.RemoteEndPoint;
                    if (!quicClientDiscovered)
                    {
                        quicClientDiscovered = true;
                        _logger?.LogDebug(
                            "TurnUdpRelay: discovered QUIC client at {Endpoint} [session={Session}]",
                            result.RemoteEndPoint, _sessionId);
                    }
                }

                // Each datagram is sent whole and in order; a failed send leaves the loop through
                // the general catch, which cancels the shared token and so stops both directions.
                await _turnClient.SendAsync(result.Buffer, ct);

                if (_logger?.IsEnabled(LogLevel.Debug) == true)
                {
                    _logger.LogDebug(
                        "TurnUdpRelay: local->coturn: {Size}B [session={Session}]",
                        result.Buffer.Length, _sessionId);
                }
            }
        }
        catch (OperationCanceledException)
        {
            _logger?.LogDebug(
                "TurnUdpRelay: local->coturn forwarder stopped [session={Session}]", _sessionId);
        }
        catch (ObjectDisposedException)
        {
            _logger?.LogDebug(
                "TurnUdpRelay: local->coturn forwarder stopped [session={Session}]", _sessionId);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(
                "TURN local->relay forwarding error: {Error} [session={Session}]", ex.Message, _sessionId);
            if (!_disposed) _relayCts?.Cancel();
        }
    }

    /// <summary>
    /// Forwards UDP datagrams received from the TURN relay to the local
    /// QUIC listener (and therefore to the QUIC connection).
    /// </summary>
    private async Task ForwardTurnToLocalAsync(CancellationToken ct)
    {
        if (_localListener == null) return;

        try
        {
            _logger?.LogDebug(
                "TurnUdpRelay: coturn->local forwarder started [session={Session}]", _sessionId);

            while (!ct.IsCancellationRequested)
            {
                var data = await _turnClient.ReceiveAsync(ct);

                // Forward to the QUIC client endpoint
                if (_quicClientEndpoint != null && data.Length > 0)
                {
                    // This reads the shared _quicClientEndpoint that the other loop writes, so a
                    // reply can go to the previous endpoint for one datagram after a migration.
                    await _localListener.SendAsync(data, data.Length, _quicClientEndpoint);

                    if (_logger?.IsEnabled(LogLevel.Debug) == true)
                    {
                        _logger.LogDebug(
                            "TurnUdpRelay: coturn->local: {Size}B [session={Session}]",
                            data.Length, _sessionId);
                    }
                }
                else if (_quicClientEndpoint == null && data.Length > 0)
                {
                    // QUIC hasn't connected yet; drop
                    _logger?.LogDebug(
                        "TurnUdpRelay: received {Size}B from coturn but no QUIC client endpoint yet, dropping [session={Session}]",
                        data.Length, _sessionId);
                }
            }
        }
        catch (OperationCanceledException)
        {
            _logger?.LogDebug(
                "TurnUdpRelay: coturn->local forwarder stopped [session={Session}]", _sessionId);
        }
        catch (ObjectDisposedException)
        {
            _logger?.LogDebug(
                "TurnUdpRelay: coturn->local forwarder stopped [session={Session}]", _sessionId);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(
                "TURN relay->local forwarding error: {Error} [session={Session}]", ex.Message, _sessionId);
            if (!_disposed) _relayCts?.Cancel();
        }
    }

    /// <summary>
    /// Gracefully shuts down the relay, canceling forwarding tasks
    /// and freeing TURN resources.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // A second call returns at once, which makes disposal idempotent.
        if (_disposed) return;
        _disposed = true;

        _logger?.LogDebug("TurnUdpRelay: disposing [session={Session}]", _sessionId);

        // Cancel first, then dispose the listener, so that a ReceiveAsync blocked on the socket is
        // woken by either path.
        _relayCts?.Cancel();
        _localListener?.Dispose();

        if (_forwardTask != null)
        {
            try
            {
                // After five seconds the wait gives up and disposal goes on, so the TURN client
                // can be closed while a forwarding loop is still unwinding.
                await _forwardTask.WaitAsync(TimeSpan.FromSeconds(5));
            }
            catch
            {
                _logger?.LogWarning(
                    "TurnUdpRelay: forwarding tasks did not complete within timeout [session={Session}]", _sessionId);
            }
        }

        // The TURN client is disposed only after the forwarding wait, so the loops are not
        // normally still using it.
        await _turnClient.DisposeAsync();
        _relayCts?.Dispose();

        _logger?.LogDebug("TurnUdpRelay: disposed [session={Session}]", _sessionId);

        GC.SuppressFinalize(this);
    }
}
