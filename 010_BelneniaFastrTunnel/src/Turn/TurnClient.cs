/*
 * Runs one client-side TURN relay over a single IPv4 UDP socket. AllocateAsync resolves the server
 * and sends an Allocate request. If the server answers with an error, it retries once with
 * long-term credentials, then starts a background loop that keeps refreshing the allocation and
 * the channel binding. CreatePermissionAsync and BindChannelAsync then open the path to a peer.
 * After that, SendAsync wraps payloads as ChannelData, and ReceiveAsync returns payloads from
 * ChannelData or Data indications. Requests and ReceiveAsync share the socket, so replies are
 * matched by transaction ID through a pending table. DisposeAsync stops the loop, sends a
 * zero-lifetime refresh and closes the socket.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Belnenia.Fastr.Tunnel.Signaling;
using Belnenia.Fastr.Tunnel.Stun;

namespace Belnenia.Fastr.Tunnel.Turn;

/// <summary>
/// AllocateAsync has to run first. Until it does, permission, bind, send and receive throw
/// InvalidOperationException, while RefreshAllocationAsync and DeallocateAsync return without doing
/// anything.
/// </summary>
public class TurnClient : IAsyncDisposable
{
    /// <summary>
    /// Bound to an ephemeral port in AllocateAsync. The caller's requests, the ReceiveAsync loop
    /// and the refresh loop all share this socket.
    /// </summary>
    private UdpClient? _udpClient;
    private TurnAllocation? _currentAllocation;
    private TurnChannelBinding? _currentChannelBinding;
    private IPEndPoint? _serverEndpoint;
    /// <summary>
    /// The credential fields are shared state. Username and password come from AllocateAsync. Realm
    /// and nonce stay empty until ExtractAuthChallenge reads them from an error reply, and every
    /// later request builder and ComputeLongTermKey reads the current values.
    /// </summary>
    private string _username = string.Empty;
    private string _password = string.Empty;
    private string _realm = string.Empty;
    private string _nonce = string.Empty;
    private const int StaleNonceErrorCode = 438;
    /// <summary>
    /// BindChannelAsync hands out the next channel number from here, starting at the lowest
    /// ChannelData value.
    /// </summary>
    private ushort _nextChannelNumber = 0x4000; // 16384
    /// <summary>
    /// The token source and task are created by StartRefreshLoop and are cancelled and awaited by
    /// DisposeAsync.
    /// </summary>
    private CancellationTokenSource? _refreshCts;
    private Task? _refreshTask;
    private readonly ILogger<TurnClient>? _logger;
    /// <summary>
    /// Each ReceiveStunResponseAsync call gets its own deadline of this many milliseconds, so one
    /// request waits at most this long for its reply.
    /// </summary>
    private readonly int _timeoutMs;
    // Replies a forwarding loop reads in ReceiveAsync, by transaction ID, for the request waiting on them.
    private readonly ConcurrentDictionary<string, TaskCompletionSource<StunMessage>> _pending = new();
    /// <summary>
    /// ReceiveStunResponseAsync reads this counter to decide whether to read the socket itself or
    /// wait for ReceiveAsync to hand the reply over. Two readers on one socket would split
    /// datagrams between them.
    /// </summary>
    private int _readers; // ReceiveAsync socket reads in progress

    /// <summary>
    /// This value appears only in log messages.
    /// </summary>
    public string? SessionId { get; set; }

    public TurnClient(int timeoutMs = 5000, ILogger<TurnClient>? logger = null)
    {
        _timeoutMs = timeoutMs;
        _logger = logger;
    }

    public TurnAllocation? CurrentAllocation => _currentAllocation;
    public TurnChannelBinding? CurrentChannelBinding => _currentChannelBinding;

    /// <summary>Peer (XOR-PEER-ADDRESS) of the last Data indication that ReceiveAsync returned.</summary>
    public IPEndPoint? LastPeerEndpoint { get; private set; }

    /// <summary>
    /// The credentials are stored before anything is sent so that the retry after the challenge can
    /// compute the integrity key. On a fresh instance, realm and nonce are empty, so the first
    /// request goes out without credentials. Throws if resolution finds no IPv4 address, if a reply
    /// times out, or if the final reply is not AllocateSuccess.
    /// </summary>
    public async Task<TurnAllocation> AllocateAsync(string turnServerHost, int turnServerPort, TurnCredentials credentials, CancellationToken ct = default)
    {
        _username = credentials.Username;
        _password = credentials.Credential;

        // Resolve hostname to IP address (e.g., turn.example.com:3478)
        var addresses = await Dns.GetHostAddressesAsync(turnServerHost, ct);
        // Only an IPv4 address is accepted, because the socket is IPv4 and the XOR address helpers
        // encode only IPv4. If the host has several IPv4 addresses, the first one returned is
        // used.
        var ip = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
            ?? throw new InvalidOperationException($"Could not resolve TURN server: {turnServerHost}");
        _serverEndpoint = new IPEndPoint(ip, turnServerPort);
        _logger?.LogDebug("TURN allocate: resolved {Host} to {Ip} [session={Session}]", turnServerHost, ip, SessionId);

        // Create UDP client bound to ephemeral port
        _udpClient = new UdpClient(0, AddressFamily.InterNetwork);
        var localEndpoint = (IPEndPoint)_udpClient.Client.LocalEndPoint!;
        _logger?.LogDebug("TURN allocate: UDP client bound to local port {Port} [session={Session}]", localEndpoint.Port, SessionId);

        _logger?.LogInformation("Sending TURN Allocate request to {Server} [session={Session}]", _serverEndpoint, SessionId);
        // This request carries no MESSAGE-INTEGRITY. An error reply to it supplies the realm and
        // nonce for the retry.
        var allocateRequest = CreateAllocateRequest();
        var requestData = allocateRequest.Serialize();
        _logger?.LogDebug("TURN allocate: initial request txId={TxId} size={Size} bytes [session={Session}]", Convert.ToHexString(allocateRequest.TransactionId), requestData.Length, SessionId);
        await _udpClient.SendAsync(requestData, requestData.Length, _serverEndpoint);

        // Null means the wait timed out. If the caller's token is cancelled instead, the wait
        // throws.
        var response = await ReceiveStunResponseAsync(allocateRequest.TransactionId, ct);
        if (response == null)
        {
            _logger?.LogError("TURN allocate: no response from {Endpoint} (initial request) [session={Session}]", _serverEndpoint, SessionId);
            throw new InvalidOperationException("No response from TURN server");
        }

        // Handle 401 authentication challenge
        if (response.MessageType == StunMessageType.AllocateError)
        {
            // Any AllocateError is handled as the challenge. Realm and nonce are taken from it,
            // and one more request is sent with a fresh message and integrity. If the second reply
            // is also an error, the success check below reports it.
            _logger?.LogDebug("TURN allocate: received 401 auth challenge [session={Session}]", SessionId);
            ExtractAuthChallenge(response);
            _logger?.LogDebug("TURN allocate: retrying with credentials realm={Realm} user={User} [session={Session}]", _realm, _username, SessionId);
            var authenticatedRequest = CreateAllocateRequest();
            AddMessageIntegrity(authenticatedRequest);
            var authData = authenticatedRequest.Serialize();
            _logger?.LogDebug("TURN allocate: authenticated request txId={TxId} user={User} [session={Session}]", Convert.ToHexString(authenticatedRequest.TransactionId), _username, SessionId);
            await _udpClient.SendAsync(authData, authData.Length, _serverEndpoint);
            // The reply is awaited by the new message's transaction ID. A late reply to the first
            // request does not match it.
            response = await ReceiveStunResponseAsync(authenticatedRequest.TransactionId, ct);
            if (response == null)
            {
                _logger?.LogError("TURN allocate: no response from {Endpoint} after authentication [session={Session}]", _serverEndpoint, SessionId);
                throw new InvalidOperationException("No response from TURN server after authentication");
            }
        }

        // Anything other than a success response is an error
        if (response.MessageType != StunMessageType.AllocateSuccess)
        {
            // If the reply has no ERROR-CODE attribute, the error is reported as code 0 with
            // reason "Unknown".
            var (errorCode, reason) = ExtractErrorCode(response);
            _logger?.LogError("TURN allocate failed: error {Code} {Reason} responseType={Type} [session={Session}]", errorCode, reason, response.MessageType, SessionId);
            throw new InvalidOperationException($"TURN Allocate failed: error {errorCode} {reason} (response type {response.MessageType})");
        }

        // ParseAllocateResponse throws if the relayed or mapped address is missing. The server
        // endpoint is set here because the parser does not have it.
        _currentAllocation = ParseAllocateResponse(response);
        _currentAllocation.ServerEndpoint = _serverEndpoint;

        _logger?.LogInformation(
            "TURN allocation successful: relayed={Relayed}, mapped={Mapped}, lifetime={Lifetime}s [session={Session}]",
            _currentAllocation.RelayedAddress, _currentAllocation.MappedAddress, _currentAllocation.LifetimeSeconds, SessionId);
        
        // Start refresh loop
        StartRefreshLoop();

        return _currentAllocation;
    }

    /// <summary>
    /// A permission covers the peer's IP address only. The request is signed with the credentials
    /// from the challenge. A timeout or error reply is logged and then thrown as
    /// InvalidOperationException.
    /// </summary>
    public async Task CreatePermissionAsync(IPAddress peerAddress, CancellationToken ct = default)
    {
        if (_udpClient == null || _serverEndpoint == null)
            throw new InvalidOperationException("Not connected to TURN server");

        // AddMessageIntegrity has to run after the builder has added every attribute, because the
        // HMAC covers only the attributes present when it runs.
        var request = CreatePermissionRequest(peerAddress);
        AddMessageIntegrity(request);
        var requestData = request.Serialize();
        _logger?.LogDebug("TURN CreatePermission: peer={PeerAddress} txId={TxId} [session={Session}]", peerAddress, Convert.ToHexString(request.TransactionId), SessionId);

        await _udpClient.SendAsync(requestData, requestData.Length, _serverEndpoint);
        var response = await ReceiveStunResponseAsync(request.TransactionId, ct);

        if (response is null || response.MessageType != StunMessageType.CreatePermissionSuccess)
        {
            if (response is not null)
            {
                var (errorCode, reason) = ExtractErrorCode(response);
                _logger?.LogError("TURN CreatePermission failed: error {Code} {Reason} peer={PeerAddress} [session={Session}]", errorCode, reason, peerAddress, SessionId);
            }
            else
            {
                _logger?.LogError("TURN CreatePermission failed: no response for peer={PeerAddress} [session={Session}]", peerAddress, SessionId);
            }
            throw new InvalidOperationException("TURN CreatePermission failed");
        }

        _logger?.LogInformation("TURN permission created for peer {PeerAddress} [session={Session}]", peerAddress, SessionId);
    }

    /// <summary>
    /// Only one binding is kept. Binding a new peer replaces _currentChannelBinding when it
    /// succeeds, and binding the same peer again renews it under the same number.
    /// </summary>
    public async Task<TurnChannelBinding> BindChannelAsync(IPEndPoint peerEndpoint, CancellationToken ct = default)
    {
        if (_udpClient == null || _serverEndpoint == null)
            throw new InvalidOperationException("Not connected to TURN server");

        // Re-binding the bound peer keeps its channel number (RFC 5766 §11: a server refuses the
        // same peer on another channel), which is how a binding is refreshed.
        // New channel numbers stay within 0x4000–0x7FFF. 0x7FFF is still handed out, and the
        // counter then wraps to 0x4000, so a long-lived client can reuse an earlier number.
        var rebind = _currentChannelBinding != null && _currentChannelBinding.PeerEndpoint.Equals(peerEndpoint);
        // Example: on a fresh client, binding peer A gets 0x4000 and moves the counter to 0x4001.
        // Rebinding A reuses 0x4000 and leaves the counter alone. Binding peer B then gets 0x4001.
        var channelNumber = rebind ? _currentChannelBinding!.ChannelNumber : _nextChannelNumber++;
        // The check runs on every call. After 0x7FFF is handed out, the counter reads 0x8000 and
        // is set back to 0x4000.
        if (_nextChannelNumber > 0x7FFF) // Max 32767
            _nextChannelNumber = 0x4000; // Wrap around to min

        _logger?.LogDebug("TURN BindChannel: channel=0x{Channel:X4} peer={Peer} [session={Session}]", channelNumber, peerEndpoint, SessionId);
        var request = CreateChannelBindRequest(channelNumber, peerEndpoint);
        AddMessageIntegrity(request);
        var requestData = request.Serialize();

        await _udpClient.SendAsync(requestData, requestData.Length, _serverEndpoint);
        var response = await ReceiveStunResponseAsync(request.TransactionId, ct);

        // On a timeout or error reply, the previous binding is left in place and the exception
        // reaches the caller, or the refresh loop's catch.
        if (response is null || response.MessageType != StunMessageType.ChannelBindSuccess)
        {
            if (response is not null)
            {
                var (errorCode, reason) = ExtractErrorCode(response);
                _logger?.LogError("TURN BindChannel failed: error {Code} {Reason} channel=0x{Channel:X4} peer={Peer} [session={Session}]", errorCode, reason, channelNumber, peerEndpoint, SessionId);
            }
            else
            {
                _logger?.LogError("TURN BindChannel failed: no response channel=0x{Channel:X4} peer={Peer} [session={Session}]", channelNumber, peerEndpoint, SessionId);
            }
            throw new InvalidOperationException("TURN ChannelBind failed");
        }

        // The ten-minute expiry is measured on the local clock from the moment of success. The
        // refresh loop rebinds only while this value has not passed.
        _currentChannelBinding = new TurnChannelBinding
        {
            ChannelNumber = channelNumber,
            PeerEndpoint = peerEndpoint,
            ExpiresAt = DateTime.UtcNow.AddMinutes(10)
        };

        _logger?.LogInformation("TURN channel 0x{Channel:X4} bound to peer {Peer} [session={Session}]", channelNumber, peerEndpoint, SessionId);
        return _currentChannelBinding;
    }

    /// <summary>
    /// Data goes out only through the channel. Once the binding has expired, every call throws
    /// until BindChannelAsync succeeds again.
    /// </summary>
    public async Task SendAsync(byte[] data, CancellationToken ct = default)
    {
        if (_udpClient == null || _serverEndpoint == null)
            throw new InvalidOperationException("Not connected to TURN server");

        // Wrap data in ChannelData message
        byte[] wrappedData;
        if (_currentChannelBinding != null && !_currentChannelBinding.IsExpired)
        {
            wrappedData = _currentChannelBinding.WrapData(data);
        }
        else
        {
            throw new InvalidOperationException("No active channel binding — call BindChannelAsync first");
        }

        if (_logger?.IsEnabled(LogLevel.Debug) ?? false)
            _logger.LogDebug("TURN send: payload={PayloadSize} wire={WireSize} bytes [session={Session}]",
                data.Length, wrappedData.Length, SessionId);
        // Each call sends one datagram to the TURN server, with the channel header added to the
        // payload.
        await _udpClient.SendAsync(wrappedData, wrappedData.Length, _serverEndpoint);
    }

    /// <summary>
    /// Loops until it has a payload to return. On the way, it drops datagrams from other sources,
    /// drops runts and packets that fail to unwrap, and hands every other STUN message to the
    /// request waiting for it. It throws OperationCanceledException when the token is cancelled.
    /// </summary>
    public async Task<byte[]> ReceiveAsync(CancellationToken ct = default)
    {
        if (_udpClient == null)
            throw new InvalidOperationException("Not connected to TURN server");

        // Cache debug check to avoid per-iteration overhead
        var debugEnabled = _logger?.IsEnabled(LogLevel.Debug) ?? false;

        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult result;
            // The counter goes up before the read starts, so a concurrent request sees the read in
            // progress and waits for the hand-off instead of competing for datagrams. The finally
            // block brings the count back down on cancellation or error.
            Interlocked.Increment(ref _readers);
            try { result = await _udpClient.ReceiveAsync(ct); }
            finally { Interlocked.Decrement(ref _readers); }
            var data = result.Buffer;

            if (debugEnabled)
                _logger?.LogDebug("TURN recv: {Size} bytes from {Source} [session={Session}]",
                    data.Length, result.RemoteEndPoint, SessionId);

            // Endpoint equality compares both address and port, so a datagram from the server's
            // address but a different port is dropped.
            if (_serverEndpoint == null || !_serverEndpoint.Equals(result.RemoteEndPoint))
            {
                if (debugEnabled)
                    _logger?.LogDebug("TURN recv: dropping packet from non-server endpoint {Source} [session={Session}]",
                        result.RemoteEndPoint, SessionId);
                continue;
            }

            // Four bytes is the least that holds the two-byte type or channel number plus a
            // length.
            if (data.Length < 4)
            {
                if (debugEnabled)
                    _logger?.LogDebug("TURN recv: dropping runt packet ({Size} bytes < 4) [session={Session}]",
                        data.Length, SessionId);
                continue;
            }

            // The first two bytes are read big-endian. For example, bytes 0x40 0x01 give 0x4001,
            // which is ChannelData, while bytes 0x00 0x17 give 0x0017, which is below the range
            // and is parsed as STUN.
            var messageType = (ushort)((data[0] << 8) | data[1]);

            // ChannelData: first 2 bits must be 01, message type in 0x4000-0x7FFF
            if (messageType >= 0x4000 && messageType <= 0x7FFF)
            {
                // The returned channel number is only logged. It is not compared with the current
                // binding, so a payload on any channel in the range is returned.
                var (channelNumber, payload) = TurnChannelBinding.UnwrapData(data);
                if (payload != null)
                {
                    if (debugEnabled)
                        _logger?.LogDebug("TURN recv: ChannelData channel=0x{Channel:X4} payload={Size} bytes [session={Session}]",
                            channelNumber, payload.Length, SessionId);
                    return payload;
                }
                if (debugEnabled)
                    _logger?.LogDebug("TURN recv: ChannelData unwrap failed channel=0x{Channel:X4} [session={Session}]",
                        channelNumber, SessionId);
                continue;
            }

            // STUN message: DataIndication = 0x0017
            var stunMessage = StunMessage.Deserialize(data);
            // Deserialize returns null for a datagram it cannot parse. Such a datagram falls
            // through to the final log and the loop continues.
            if (stunMessage != null && stunMessage.MessageType == StunMessageType.DataIndication)
            {
                if (stunMessage.Attributes.TryGetValue(StunAttributeType.Data, out var dataAttr))
                {
                    // Only a Data indication updates this value. If the indication has no peer
                    // attribute, the value becomes null, and a ChannelData return leaves the
                    // previous value unchanged.
                    LastPeerEndpoint = stunMessage.Attributes.TryGetValue(StunAttributeType.XorPeerAddress, out var peerAttr)
                        ? DecodeXorAddress(peerAttr, stunMessage.TransactionId) : null;
                    if (debugEnabled)
                        _logger?.LogDebug("TURN recv: DataIndication payload={Size} bytes [session={Session}]",
                            dataAttr.Length, SessionId);
                    return dataAttr;
                }
                if (debugEnabled)
                    _logger?.LogDebug("TURN recv: DataIndication without DATA attribute, skipping [session={Session}]", SessionId);
                continue;
            }

            // Any other STUN message is a reply (refresh, channel bind); it goes to its waiting request.
            if (stunMessage != null)
            {
                // This completes the task that ReceiveStunResponseAsync is awaiting for that
                // transaction ID. A second reply with the same ID is ignored, because TrySetResult
                // fails once the task has completed.
                Pending(stunMessage.TransactionId).TrySetResult(stunMessage);
                continue;
            }

            if (debugEnabled)
                _logger?.LogDebug("TURN recv: unrecognized packet type=0x{Type:X4}, skipping [session={Session}]",
                    messageType, SessionId);
        }

        // This is reached only when cancellation is noticed between reads. If cancellation happens
        // during a read, the socket's ReceiveAsync throws instead.
        throw new OperationCanceledException(ct);
    }

    /// <summary>
    /// Asks the server to keep the allocation for its current lifetime. On success, the new
    /// lifetime and expiry are stored, and the refresh loop's next delay is based on them. Error
    /// replies and timeouts are logged, not thrown. Cancellation of the token still propagates.
    /// </summary>
    public async Task RefreshAllocationAsync(CancellationToken ct = default)
    {
        if (_udpClient == null || _serverEndpoint == null || _currentAllocation == null)
            return;

        _logger?.LogDebug("TURN refresh: current lifetime={Lifetime}s expiresAt={ExpiresAt} [session={Session}]", _currentAllocation.LifetimeSeconds, _currentAllocation.ExpiresAt, SessionId);
        // Each call builds a fresh message. This gives the retry a new transaction ID, plus the
        // nonce and integrity based on whatever ExtractAuthChallenge has just stored.
        async Task<StunMessage?> SendRefreshAsync()
        {
            var request = CreateRefreshRequest(_currentAllocation.LifetimeSeconds);
            AddMessageIntegrity(request);
            var requestData = request.Serialize();

            await _udpClient.SendAsync(requestData, requestData.Length, _serverEndpoint);
            return await ReceiveStunResponseAsync(request.TransactionId, ct);
        }

        var response = await SendRefreshAsync();

        // 438 Stale Nonce: the reply carries a new nonce, and the refresh is sent once more with it.
        if (response is not null && response.MessageType != StunMessageType.RefreshSuccess && ExtractErrorCode(response).errorCode == StaleNonceErrorCode)
        {
            // The new nonce is stored in shared state, so later permission and bind requests use
            // it too.
            ExtractAuthChallenge(response);
            response = await SendRefreshAsync();
        }

        if (response is not null && response.MessageType == StunMessageType.RefreshSuccess)
        {
            // If the reply has no LIFETIME attribute, ExtractLifetime falls back to 600 seconds.
            var newLifetime = ExtractLifetime(response);
            _currentAllocation.LifetimeSeconds = newLifetime;
            _currentAllocation.ExpiresAt = DateTime.UtcNow.AddSeconds(newLifetime);
            _logger?.LogDebug("TURN allocation refreshed, new lifetime={Lifetime}s [session={Session}]", newLifetime, SessionId);
        }
        else if (response is not null)
        {
            var (errorCode, reason) = ExtractErrorCode(response);
            _logger?.LogError("TURN refresh failed: error {Code} {Reason} [session={Session}]", errorCode, reason, SessionId);
        }
        else
        {
            _logger?.LogError("TURN refresh failed: no response [session={Session}]", SessionId);
        }
    }

    /// <summary>
    /// Sends the request without waiting for a reply, because the socket is closed right after. Any
    /// exception is logged and swallowed so that disposal can continue.
    /// </summary>
    private async Task DeallocateAsync()
    {
        if (_udpClient == null || _serverEndpoint == null || _currentAllocation == null)
            return;

        _logger?.LogDebug("TURN deallocate: sending Refresh with lifetime=0 [session={Session}]", SessionId);

        try
        {
            // A lifetime of zero asks the server to delete the allocation.
            var request = CreateRefreshRequest(0);
            AddMessageIntegrity(request);
            var requestData = request.Serialize();

            await _udpClient.SendAsync(requestData, requestData.Length, _serverEndpoint);
            _logger?.LogInformation("TURN allocation deallocated [session={Session}]", SessionId);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("Failed to deallocate TURN allocation: {Error} [session={Session}]", ex.Message, SessionId);
        }
    }

    /// <summary>
    /// The refresh loop has to stop first, so that no refresh or rebind runs alongside the
    /// zero-lifetime refresh or touches the socket after it is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _logger?.LogDebug("TURN disposing, cancelling refresh loop [session={Session}]", SessionId);
        _refreshCts?.Cancel();
        if (_refreshTask != null)
        {
            try
            {
                // The loop's delay throws when it is cancelled. The task therefore ends cancelled,
                // and the OperationCanceledException is caught here.
                await _refreshTask;
            }
            catch (OperationCanceledException) { }
        }
        
        await DeallocateAsync();
        _udpClient?.Dispose();
        _refreshCts?.Dispose();
        _logger?.LogDebug("TURN disposed [session={Session}]", SessionId);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// ERROR-CODE keeps the hundreds digit in the low three bits of byte 2 and the rest in byte 3,
    /// and the UTF-8 reason text follows from byte 4. For example, bytes 00 00 04 26 give class 4
    /// and number 38, which makes 438.
    /// </summary>
    private (int errorCode, string reason) ExtractErrorCode(StunMessage response)
    {
        if (response.Attributes.TryGetValue(StunAttributeType.ErrorCode, out var errorData) && errorData is not null && errorData.Length >= 4)
        {
            var errorClass = errorData[2] & 0x07;
            var errorNumber = errorData[3];
            var errorCode = errorClass * 100 + errorNumber;
            var reason = errorData.Length > 4 ? System.Text.Encoding.UTF8.GetString(errorData, 4, errorData.Length - 4) : "Unknown";
            return (errorCode, reason);
        }
        return (0, "Unknown");
    }

    /// <summary>
    /// The delay is based on the lifetime read at the start of each pass, so a lifetime changed by
    /// a refresh changes the next wait. Example: a lifetime of 600 gives 480 seconds. A lifetime of
    /// 20 gives 16, which is raised to the 30-second floor.
    /// </summary>
    private void StartRefreshLoop()
    {
        _refreshCts = new CancellationTokenSource();
        var ct = _refreshCts.Token;

        _refreshTask = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested && _currentAllocation != null)
            {
                // Refresh at 80% of lifetime
                var delaySeconds = Math.Max(30, (int)(_currentAllocation.LifetimeSeconds * 0.8));
                _logger?.LogDebug("TURN refresh loop: next refresh in {Delay}s (lifetime={Lifetime}s) [session={Session}]", delaySeconds, _currentAllocation.LifetimeSeconds, SessionId);
                // The delay sits outside the try block. Cancellation while waiting therefore ends
                // the task, instead of being caught by the break below.
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds), ct);

                try
                {
                    await RefreshAllocationAsync(ct);

                    // Also refresh channel binding if present
                    if (_currentChannelBinding != null && !_currentChannelBinding.IsExpired)
                    {
                        _logger?.LogDebug("TURN refresh loop: rebinding channel 0x{Channel:X4} to peer {Peer} [session={Session}]", _currentChannelBinding.ChannelNumber, _currentChannelBinding.PeerEndpoint, SessionId);
                        // The rebind keeps the channel number and replaces
                        // _currentChannelBinding. The expiry is then pushed ten minutes past the
                        // rebind.
                        await BindChannelAsync(_currentChannelBinding.PeerEndpoint, ct);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during a refresh or rebind ends the loop.
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure, such as a thrown rebind error, is only logged, and the
                    // loop waits and tries again on the next pass.
                    _logger?.LogWarning("TURN refresh failed: {Error} [session={Session}]", ex.Message, SessionId);
                }
            }
        }, ct);
    }

    /// <summary>
    /// The binding-request factory supplies the message and its transaction ID, and only the
    /// message type is changed afterwards. Attributes are stored by type, so assigning one replaces
    /// any earlier value.
    /// </summary>
    private StunMessage CreateAllocateRequest()
    {
        var message = StunMessage.CreateBindingRequest();
        message.MessageType = StunMessageType.AllocateRequest;

        // REQUESTED-TRANSPORT: UDP (0x11)
        var transport = new byte[] { 0x11, 0, 0, 0 };
        message.Attributes[StunAttributeType.RequestedTransport] = transport;

        // LIFETIME: Request 600s
        var lifetime = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(lifetime, 600);
        message.Attributes[StunAttributeType.Lifetime] = lifetime;

        // EVEN-PORT
        message.Attributes[StunAttributeType.EvenPort] = Array.Empty<byte>();

        // Add credentials if we have them from a previous challenge
        if (!string.IsNullOrEmpty(_realm) && !string.IsNullOrEmpty(_nonce))
        {
            // The credentials are added only once a challenge has set both realm and nonce, which
            // is why the first Allocate on a fresh instance goes out without them.
            message.Attributes[StunAttributeType.Username] = System.Text.Encoding.UTF8.GetBytes(_username);
            message.Attributes[StunAttributeType.Realm] = System.Text.Encoding.UTF8.GetBytes(_realm);
            message.Attributes[StunAttributeType.Nonce] = System.Text.Encoding.UTF8.GetBytes(_nonce);
        }

        return message;
    }

    /// <summary>
    /// The lifetime is sent as an unsigned 32-bit big-endian value. DeallocateAsync passes 0, and
    /// refreshes pass the current allocation lifetime.
    /// </summary>
    private StunMessage CreateRefreshRequest(int lifetime)
    {
        var message = StunMessage.CreateBindingRequest();
        message.MessageType = StunMessageType.RefreshRequest;

        // LIFETIME
        var lifetimeData = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(lifetimeData, (uint)lifetime);
        message.Attributes[StunAttributeType.Lifetime] = lifetimeData;

        // Add credentials
        if (!string.IsNullOrEmpty(_realm))
        {
            message.Attributes[StunAttributeType.Username] = System.Text.Encoding.UTF8.GetBytes(_username);
            message.Attributes[StunAttributeType.Realm] = System.Text.Encoding.UTF8.GetBytes(_realm);
            message.Attributes[StunAttributeType.Nonce] = System.Text.Encoding.UTF8.GetBytes(_nonce);
        }

        return message;
    }

    /// <summary>
    /// The peer is encoded with port 0, because only its address matters for a permission.
    /// </summary>
    private StunMessage CreatePermissionRequest(IPAddress peerAddress)
    {
        var message = StunMessage.CreateBindingRequest();
        message.MessageType = StunMessageType.CreatePermissionRequest;

        // XOR-PEER-ADDRESS: TURN permissions are IP-based (RFC 5766 §9.1)
        // Port is ignored — a single permission for an IP allows all ports
        var xorPeer = EncodeXorAddress(new IPEndPoint(peerAddress, 0), message.TransactionId);
        message.Attributes[StunAttributeType.XorPeerAddress] = xorPeer;

        // Add credentials
        if (!string.IsNullOrEmpty(_realm))
        {
            message.Attributes[StunAttributeType.Username] = System.Text.Encoding.UTF8.GetBytes(_username);
            message.Attributes[StunAttributeType.Realm] = System.Text.Encoding.UTF8.GetBytes(_realm);
            message.Attributes[StunAttributeType.Nonce] = System.Text.Encoding.UTF8.GetBytes(_nonce);
        }

        return message;
    }

    /// <summary>
    /// Builds the request whose success makes BindChannelAsync record the binding.
    /// </summary>
    private StunMessage CreateChannelBindRequest(ushort channelNumber, IPEndPoint peerEndpoint)
    {
        var message = StunMessage.CreateBindingRequest();
        message.MessageType = StunMessageType.ChannelBindRequest;

        // CHANNEL-NUMBER
        var channelData = new byte[4];
        // The number fills the first two of the four bytes, and the last two stay zero. For
        // example, 0x4001 becomes 40 01 00 00.
        BinaryPrimitives.WriteUInt16BigEndian(channelData, channelNumber);
        message.Attributes[StunAttributeType.ChannelNumber] = channelData;

        // XOR-PEER-ADDRESS (with port)
        var xorPeer = EncodeXorAddress(peerEndpoint, message.TransactionId);
        message.Attributes[StunAttributeType.XorPeerAddress] = xorPeer;

        // Add credentials
        if (!string.IsNullOrEmpty(_realm))
        {
            message.Attributes[StunAttributeType.Username] = System.Text.Encoding.UTF8.GetBytes(_username);
            message.Attributes[StunAttributeType.Realm] = System.Text.Encoding.UTF8.GetBytes(_realm);
            message.Attributes[StunAttributeType.Nonce] = System.Text.Encoding.UTF8.GetBytes(_nonce);
        }

        return message;
    }

    /// <summary>
    /// The HMAC covers the serialized message, with its length field already raised to count the
    /// integrity attribute that is about to be added. It has to be the last attribute added.
    /// Example: 60 bytes of attributes after the header give a length field of 84.
    /// </summary>
    private void AddMessageIntegrity(StunMessage message)
    {
        // Compute key per RFC 5766 §10.2: MD5(username:realm:password)
        var key = ComputeLongTermKey();

        // Serialize the message to get the wire format
        // MESSAGE-INTEGRITY must be computed over the message with:
        // - The Length field set to include MESSAGE-INTEGRITY attribute (24 bytes: 4 header + 20 HMAC)
        // - All other attributes including any subsequent ones (none for this message type)
        // - The message hasn't changed yet (MESSAGE-INTEGRITY is the last attribute)
        
        // Serialize the message first (without MESSAGE-INTEGRITY)
        var rawMessage = message.Serialize();
        
        // Update the length field in the raw message to include MESSAGE-INTEGRITY attribute
        // The current length excludes MESSAGE-INTEGRITY (which hasn't been added yet)
        // Per RFC 5766 §10.2, when computing MESSAGE-INTEGRITY, the Length field must
        // reflect the full message length including the MESSAGE-INTEGRITY attribute
        // that is about to be added
        var currentLength = rawMessage.Length - StunMessage.HeaderSize; // Message length without header
        var lengthWithIntegrity = currentLength + 24; // Add 24 bytes for MESSAGE-INTEGRITY attribute (4 header + 20 HMAC)
        
        // Write the larger length into bytes 2-3 of the message
        BinaryPrimitives.WriteUInt16BigEndian(rawMessage.AsSpan(2, 2), (ushort)lengthWithIntegrity);
        
        // Now compute HMAC-SHA1 over the message with the updated length
        using var hmac = new HMACSHA1(key);
        // HMAC-SHA1 yields 20 bytes, which matches the 20 counted above.
        var hash = hmac.ComputeHash(rawMessage);

        message.Attributes[StunAttributeType.MessageIntegrity] = hash;
    }

    /// <summary>
    /// The key is recomputed on every call from the current fields, so a realm change from a new
    /// challenge takes effect on the next signed request.
    /// </summary>
    private byte[] ComputeLongTermKey()
    {
        // Per RFC 5766 §10.2: key = MD5(username:realm:password)
        var input = $"{_username}:{_realm}:{_password}";
        return MD5.HashData(System.Text.Encoding.UTF8.GetBytes(input));
    }

    /// <summary>
    /// Each field is overwritten only when its attribute is present. An error reply without REALM
    /// or NONCE leaves the earlier value in place.
    /// </summary>
    private void ExtractAuthChallenge(StunMessage response)
    {
        if (response.Attributes.TryGetValue(StunAttributeType.Realm, out var realmData))
            _realm = System.Text.Encoding.UTF8.GetString(realmData);

        if (response.Attributes.TryGetValue(StunAttributeType.Nonce, out var nonceData))
            _nonce = System.Text.Encoding.UTF8.GetString(nonceData);

        _logger?.LogDebug("TURN auth challenge: realm={Realm} nonce={Nonce} [session={Session}]", _realm, _nonce, SessionId);
    }

    /// <summary>
    /// Throws if the relayed or mapped address is missing, or if the relayed address cannot be
    /// decoded, so a returned allocation always has both addresses.
    /// </summary>
    private TurnAllocation ParseAllocateResponse(StunMessage response)
    {
        _logger?.LogDebug("TURN allocate: parsing response attributes [session={Session}]", SessionId);

        var allocation = new TurnAllocation
        {
            TransactionId = response.TransactionId
        };

        // RELAYED-ADDRESS (required)
        if (response.Attributes.TryGetValue(StunAttributeType.XorRelayedAddress, out var relayedData))
        {
            // DecodeXorAddress returns null for data shorter than eight bytes or for a non-IPv4
            // family. That case is reported here as invalid, not missing.
            allocation.RelayedAddress = DecodeXorAddress(relayedData, response.TransactionId)
                ?? throw new InvalidOperationException("Invalid XOR-RELAYED-ADDRESS in Allocate response");
        }
        else
        {
            _logger?.LogError("TURN allocate: missing XOR-RELAYED-ADDRESS in response [session={Session}]", SessionId);
            throw new InvalidOperationException("Missing XOR-RELAYED-ADDRESS in Allocate response");
        }

        // XOR-MAPPED-ADDRESS (required)
        var mapped = response.GetXorMappedAddress();
        if (mapped is null)
        {
            _logger?.LogError("TURN allocate: missing XOR-MAPPED-ADDRESS in response [session={Session}]", SessionId);
        }
        // The error is logged above before this throws, so the throw itself carries no log entry.
        allocation.MappedAddress = mapped
            ?? throw new InvalidOperationException("Missing XOR-MAPPED-ADDRESS in Allocate response");

        // LIFETIME (required)
        allocation.LifetimeSeconds = ExtractLifetime(response);
        // The expiry is measured from local receipt of the reply.
        allocation.ExpiresAt = DateTime.UtcNow.AddSeconds(allocation.LifetimeSeconds);

        return allocation;
    }

    /// <summary>
    /// The value is read as big-endian unsigned. If LIFETIME is absent or shorter than four bytes,
    /// 600 is returned.
    /// </summary>
    private int ExtractLifetime(StunMessage message)
    {
        if (message.Attributes.TryGetValue(StunAttributeType.Lifetime, out var lifetimeData) && lifetimeData.Length >= 4)
        {
            return (int)BinaryPrimitives.ReadUInt32BigEndian(lifetimeData);
        }
        return 600; // Default
    }

    private static byte[] EncodeXorAddress(IPEndPoint endpoint, byte[] transactionId)
    {
        var result = new byte[8];
        result[0] = 0; // reserved
        result[1] = 0x01; // IPv4

        // Port XOR with magic cookie high bits (RFC 8489 §14.4)
        // MAGIC_COOKIE = 0x2112A442, so the port is XORed with 0x2112
        var xorPort = (ushort)(endpoint.Port ^ 0x2112);
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(2, 2), xorPort);

        // Address XOR with magic cookie (RFC 8489 §14.4)
        var addrBytes = endpoint.Address.GetAddressBytes();
        var ip = BinaryPrimitives.ReadUInt32BigEndian(addrBytes);
        var xorIp = ip ^ StunMessage.MagicCookie;
        BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(4, 4), xorIp);

        return result;
    }

    /// <summary>
    /// This reverses EncodeXorAddress, because applying the same XOR twice restores the value. For
    /// example, 0xE242 decodes back to port 50000.
    /// </summary>
    private static IPEndPoint? DecodeXorAddress(byte[] data, byte[] transactionId)
    {
        if (data.Length < 8)
        {
            return null;
        }

        // family byte: 0x01 = IPv4, 0x02 = IPv6
        var family = data[1];
        if (family != 0x01) // currently only IPv4 supported
        {
            return null;
        }

        var xorPort = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(2, 2));
        var xorIp = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(4, 4));

        // Remove XOR with magic cookie (0x2112A442, XOR with 0x2112 for port)
        var port = (ushort)(xorPort ^ 0x2112);
        var ip = xorIp ^ StunMessage.MagicCookie;

        var ipBytes = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(ipBytes, ip);

        return new IPEndPoint(new IPAddress(ipBytes), port);
    }

    /// <summary>
    /// Waits for the response whose transaction ID matches. While ReceiveAsync is reading the
    /// socket (a relay's forwarding loop) the reply is taken from it; otherwise the socket is read
    /// here, and datagrams from other sources or with other IDs are discarded, including any
    /// ChannelData that arrives meanwhile.
    /// </summary>
    private async Task<StunMessage?> ReceiveStunResponseAsync(byte[] expectedTransactionId, CancellationToken ct)
    {
        if (_udpClient == null)
            return null;

        // This deadline belongs to this one request. The linked source ends the wait on either the
        // timeout or the caller's cancellation.
        using var timeoutCts = new CancellationTokenSource(_timeoutMs);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        // The pending entry is taken before any read, so a reply that ReceiveAsync forwards at any
        // moment lands in the task awaited here.
        var handedOver = Pending(expectedTransactionId).Task;

        try
        {
            while (!linkedCts.IsCancellationRequested)
            {
                // While a ReceiveAsync read is running, this method never touches the socket. It
                // waits for the hand-off under the same deadline.
                if (Volatile.Read(ref _readers) > 0 || handedOver.IsCompleted)
                    return await handedOver.WaitAsync(linkedCts.Token);
                var receive = _udpClient.ReceiveAsync(linkedCts.Token).AsTask();
                // The race covers a hand-off that arrives while this method is blocked on its own
                // read.
                if (await Task.WhenAny(receive, handedOver) == handedOver)
                {
                    // Cancelling stops the now unneeded socket read before the forwarded reply is
                    // returned.
                    linkedCts.Cancel();
                    return await handedOver;
                }
                var result = await receive;
                if (_serverEndpoint == null || !_serverEndpoint.Equals(result.RemoteEndPoint))
                {
                    _logger?.LogDebug("TURN: ignoring packet from non-server endpoint {Source} [session={Session}]", result.RemoteEndPoint, SessionId);
                    continue;
                }
                var response = StunMessage.Deserialize(result.Buffer);

                if (response != null && response.TransactionId.SequenceEqual(expectedTransactionId))
                    return response;
                // A reply to another in-flight request, such as a refresh-loop request racing a
                // caller's request, is passed to that request's waiter.
                if (response != null) // another request's reply goes to that request
                    Pending(response.TransactionId).TrySetResult(response);

                _logger?.LogDebug("TURN: ignoring response with mismatched txId [session={Session}]", SessionId);
            }
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
        {
            // Only the timeout is turned into a null result. Cancellation by the caller fails the
            // filter and propagates as an exception.
            _logger?.LogWarning("TURN response timed out after {Timeout}ms [session={Session}]", _timeoutMs, SessionId);
        }
        finally
        {
            // The entry is removed on every exit. A reply forwarded after this point creates a new
            // entry that no request waits on.
            _pending.TryRemove(Convert.ToHexString(expectedTransactionId), out _);
        }

        return null;
    }

    /// <summary>
    /// Keys are hex strings because byte arrays used as keys would compare by reference.
    /// Asynchronous continuations keep a waiting request's code from running inline inside the loop
    /// that called TrySetResult.
    /// </summary>
    private TaskCompletionSource<StunMessage> Pending(byte[] transactionId) =>
        _pending.GetOrAdd(Convert.ToHexString(transactionId), _ => new(TaskCreationOptions.RunContinuationsAsynchronously));
}
