/*
 * Establishes a UDP path to a remote peer by trying four methods in a fixed order and stopping at
 * the first that works, and gathers the local candidates to advertise to a peer. ConnectAsync
 * sorts the remote candidates by priority and probes the host ones, then the server-reflexive
 * ones, through TryDirectConnectivityAsync. It then hands every non-relay candidate to the
 * hole-punch service on a socket bound to the QUIC port, and finally tries TURN relays through
 * TryTurnRelayAsync. All phases share one cancellation token that ends when the caller cancels or
 * the overall timeout runs out. Every state change goes through SetState, which raises
 * StateChanged only when the value actually changes.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Belnenia.Fastr.Tunnel.HolePunch;
using Belnenia.Fastr.Tunnel.Signaling;
using Belnenia.Fastr.Tunnel.Stun;
using Belnenia.Fastr.Tunnel.Turn;

namespace Belnenia.Fastr.Tunnel.Ice;

/// <summary>
/// ICE connection agent that attempts connectivity checks across multiple techniques:
/// 1. Host candidates (direct LAN)
/// 2. Server-reflexive candidates (STUN-discovered public endpoints)
/// 3. Hole-punch (simultaneous UDP send)
/// 4. TURN relay fallback
///
/// Runs the checks one after another within a configurable timeout
/// and returns the first working endpoint.
/// </summary>
public class IceAgent(
    StunClient stunClient,
    HolePunchService holePunchService,
    ILogger<IceAgent>? logger = null)
{
    /// <summary>
    /// Used only by GatherCandidatesAsync, to build a NAT type detector.
    /// </summary>
    private readonly StunClient _stunClient = stunClient;
    private readonly HolePunchService _holePunchService = holePunchService;
    private readonly ILogger<IceAgent>? _logger = logger;

    /// <summary>
    /// Current ICE connection state.
    /// </summary>
    public IceConnectionState State => _state;
    /// <summary>
    /// Written only through SetState, so each transition is logged and raised exactly once.
    /// </summary>
    private IceConnectionState _state = IceConnectionState.New;

    /// <summary>
    /// Event fired when ICE state changes.
    /// </summary>
    public event Action<IceConnectionState>? StateChanged;

    /// <summary>
    /// Attempts ICE connectivity with a client's advertised candidates.
    /// Returns the first reachable endpoint, or a failed result if all techniques fail.
    /// </summary>
    public async Task<IceConnectionResult> ConnectAsync(
        IceCandidate[] localCandidates,
        IceCandidate[] remoteCandidates,
        TurnCredentials turnCredentials,
        byte[] sessionId,
        byte[] sharedSecret,
        int quicPort,
        TimeSpan timeout,
        CancellationToken ct = default)
    {
        // One clock measures both each phase's share and the total Duration put into every
        // returned result.
        var stopwatch = Stopwatch.StartNew();
        // The hex form of the session id only tags log lines.
        var sessionHex = Convert.ToHexString(sessionId);
        SetState(IceConnectionState.Checking);

        // The linked source fires when either the caller cancels or the whole ICE budget expires.
        // Every phase receives this token, so time spent in early phases shortens what later
        // phases get.
        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        _logger?.LogInformation(
            "Starting ICE connectivity check: {LocalCount} local, {RemoteCount} remote candidates, timeout={Timeout}s",
            localCandidates.Length, remoteCandidates.Length, timeout.TotalSeconds);

        // A phase overwrites its summary only when it runs and fails, so a phase with no
        // candidates stays "skipped" in the final failure log.
        string hostResult = "skipped";
        string srflxResult = "skipped";
        string hpResult = "skipped";
        string turnResult = "skipped";

        // Sort remote candidates by priority (highest first)
        var sortedRemote = remoteCandidates.OrderByDescending(c => c.Priority).ToArray();

        // Phase 1: Try host candidates (direct LAN)
        var hostCandidates = sortedRemote.Where(c => c.Type == IceCandidateType.Host).ToArray();
        if (hostCandidates.Length > 0)
        {
            _logger?.LogDebug("ICE: trying {Count} host candidates [session={Session}]: {CandidateList}",
                hostCandidates.Length, sessionHex,
                string.Join(", ", hostCandidates.Select(c => c.ToEndPoint().ToString())));

            var hostStart = stopwatch.ElapsedMilliseconds;
            // Host probing gets its own 3 second cap inside the shared budget. A non-null result
            // means some candidate answered a probe.
            var hostConnection = await TryDirectConnectivityAsync(hostCandidates, quicPort, TimeSpan.FromSeconds(3), linkedCts.Token, sessionHex);
            var hostMs = stopwatch.ElapsedMilliseconds - hostStart;

            if (hostConnection != null)
            {
                _logger?.LogDebug("ICE: host phase completed in {ElapsedMs}ms, result=success [session={Session}]",
                    hostMs, sessionHex);
                stopwatch.Stop();
                SetState(IceConnectionState.Connected);
                // The probe result carries a zero Duration. The with-expression replaces it with
                // the time of the whole attempt, not just this phase.
                return hostConnection with { Duration = stopwatch.Elapsed };
            }
            else
            {
                // Each silent candidate waits up to 1 second, so two silent host candidates give
                // roughly "0/2 responded in 2000ms".
                hostResult = $"0/{hostCandidates.Length} responded in {hostMs}ms";
                _logger?.LogDebug("ICE: host phase completed in {ElapsedMs}ms, result=no-response [session={Session}]",
                    hostMs, sessionHex);
            }
        }

        // Phase 2: Try server-reflexive candidates (STUN-discovered public endpoints)
        var srflxCandidates = sortedRemote.Where(c => c.Type == IceCandidateType.ServerReflexive).ToArray();
        if (srflxCandidates.Length > 0)
        {
            _logger?.LogDebug("ICE: trying {Count} server-reflexive candidates [session={Session}]: {CandidateList}",
                srflxCandidates.Length, sessionHex,
                string.Join(", ", srflxCandidates.Select(c => c.ToEndPoint().ToString())));

            var srflxStart = stopwatch.ElapsedMilliseconds;
            // Same 3 second cap and probing as the host phase, now over the STUN-discovered public
            // endpoints.
            var srflxConnection = await TryDirectConnectivityAsync(srflxCandidates, quicPort, TimeSpan.FromSeconds(3), linkedCts.Token, sessionHex);
            var srflxMs = stopwatch.ElapsedMilliseconds - srflxStart;

            if (srflxConnection != null)
            {
                _logger?.LogDebug("ICE: srflx phase completed in {ElapsedMs}ms, result=success [session={Session}]",
                    srflxMs, sessionHex);
                stopwatch.Stop();
                SetState(IceConnectionState.Connected);
                return srflxConnection with { Duration = stopwatch.Elapsed };
            }
            else
            {
                srflxResult = $"0/{srflxCandidates.Length} responded in {srflxMs}ms";
                _logger?.LogDebug("ICE: srflx phase completed in {ElapsedMs}ms, result=no-response [session={Session}]",
                    srflxMs, sessionHex);
            }
        }

        // Phase 3: Try hole-punch
        var punchableCandidates = sortedRemote.Where(c => c.Type != IceCandidateType.Relay).ToArray();
        if (punchableCandidates.Length > 0)
        {
            // Host and server-reflexive candidates alike become punch targets. Every target is
            // given the PortRestricted NAT type, and IsLocal marks the host ones.
            var punchTargets = punchableCandidates.Select(c => new HolePunchCandidate
            {
                Endpoint = c.ToEndPoint(),
                NatType = NatType.PortRestricted,
                IsLocal = c.Type == IceCandidateType.Host
            }).ToArray();

            try
            {
                // Bound to the QUIC port on IPv4. If the port is busy, the constructor throws a
                // SocketException, which the catch below records before moving on to TURN. The
                // using disposes the socket whenever the block exits, including after a success.
                using var punchSocket = new UdpClient(quicPort, AddressFamily.InterNetwork);
                // Enable the IP TTL socket option for hole-punch control
                punchSocket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);

                // Give hole-punch between 1 and 10 seconds, reserving 5 seconds of the ICE budget for TURN fallback
                var holePunchTimeout = TimeSpan.FromSeconds(Math.Min(10, Math.Max(1, timeout.TotalSeconds - stopwatch.Elapsed.TotalSeconds - 5)));
                // Worked values for the timeout computed above: a 15s budget with 4s spent gives
                // 15-4-5 = 6s. A 30s budget with 1s spent gives 24, clamped to 10. An 8s budget
                // with 6s spent gives -3, raised to 1.
                _logger?.LogDebug("ICE: hole-punch timeout={TimeoutSec}s (budget remaining: {RemainingBudgetSec}s) [session={Session}]",
                    holePunchTimeout.TotalSeconds, timeout.TotalSeconds - stopwatch.Elapsed.TotalSeconds, sessionHex);

                var hpStart = stopwatch.ElapsedMilliseconds;
                // The shared token still applies, so the ICE budget can end the punch before its
                // own timeout. That surfaces as the OperationCanceledException handled below.
                var punchResult = await _holePunchService.PunchAsync(
                    punchSocket,
                    punchTargets,
                    sessionId,
                    sharedSecret,
                    timeout: holePunchTimeout,
                    ct: linkedCts.Token);
                var hpMs = stopwatch.ElapsedMilliseconds - hpStart;

                // A punch counts only when it reports success and also names an endpoint.
                if (punchResult.Success && punchResult.ReachableEndpoint != null)
                {
                    _logger?.LogDebug("ICE: hole-punch phase completed in {ElapsedMs}ms, technique={Technique} [session={Session}]",
                        hpMs, punchResult.Technique, sessionHex);
                    stopwatch.Stop();
                    SetState(IceConnectionState.Connected);
                    // This result is built here, so Duration is filled directly. It is always
                    // tagged ServerReflexive, whichever target answered.
                    return new IceConnectionResult(
                        true,
                        punchResult.ReachableEndpoint,
                        IceCandidateType.ServerReflexive,
                        punchResult.Technique,
                        stopwatch.Elapsed,
                        null);
                }
                else
                {
                    // Records the granted timeout next to the time actually taken, for example
                    // "timeout 6s in 6012ms".
                    hpResult = $"timeout {holePunchTimeout.TotalSeconds}s in {hpMs}ms";
                    _logger?.LogDebug("ICE: hole-punch phase completed in {ElapsedMs}ms, technique=none [session={Session}]",
                        hpMs, sessionHex);
                }
            }
            catch (SocketException se)
            {
                // Socket errors from binding, the socket option or the punch itself are not fatal.
                // They are logged and TURN is still tried.
                hpResult = $"error: {se.Message}";
                _logger?.LogWarning("Hole-punch socket error: {Error}", se.Message);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The filter lets only budget-driven cancellation fall through to TURN. If the
                // caller's own token was cancelled, the exception leaves ConnectAsync.
                hpResult = $"timeout {stopwatch.ElapsedMilliseconds}ms";
                _logger?.LogDebug("Hole-punch phase timed out, proceeding to TURN");
            }
        }

        // Phase 4: Fall back to TURN relay
        if (turnCredentials != null && turnCredentials.TurnUrls.Length > 0)
        {
            _logger?.LogDebug("ICE: TURN relay fallback, {Count} TURN URLs available [session={Session}]",
                turnCredentials.TurnUrls.Length, sessionHex);
            // Passes the unsorted remote list, since TryTurnRelayAsync skips relay candidates
            // itself. This phase runs on whatever remains of the shared budget, which is why the
            // hole-punch timeout holds 5 seconds back.
            var turnConnection = await TryTurnRelayAsync(turnCredentials, remoteCandidates, linkedCts.Token, sessionHex);

            if (turnConnection != null)
            {
                stopwatch.Stop();
                SetState(IceConnectionState.Connected);
                // The relay result also carries a zero Duration, which is replaced with the total
                // elapsed time.
                return turnConnection with { Duration = stopwatch.Elapsed };
            }
            else
            {
                // Reported in the summary as, for example, "0/2 URLs succeeded" when neither of
                // two URLs yields an answering peer.
                turnResult = $"0/{turnCredentials.TurnUrls.Length} URLs succeeded";
            }
        }

        // All methods exhausted
        stopwatch.Stop();
        SetState(IceConnectionState.Failed);
        _logger?.LogWarning(
            "ICE connection FAILED [session={Session}]. Host: {HostResult}. SRflx: {SrflxResult}. HolePunch: {HpResult}. TURN: {TurnResult}. Total: {TotalMs}ms",
            sessionHex, hostResult, srflxResult, hpResult, turnResult, stopwatch.ElapsedMilliseconds);
        // Failure results carry no endpoint, the technique "all-failed", the Host type and an
        // error message.
        return new IceConnectionResult(
            false,
            null,
            IceCandidateType.Host,
            "all-failed",
            stopwatch.Elapsed,
            "All connectivity methods exhausted");
    }

    /// <summary>
    /// Generates local ICE candidates by gathering host and server-reflexive endpoints.
    /// </summary>
    public async Task<IceCandidate[]> GatherCandidatesAsync(
        int quicPort,
        string sessionHex = "",
        CancellationToken ct = default)
    {
        // This method leaves the state at GatheringCandidates. The next change comes from
        // ConnectAsync.
        SetState(IceConnectionState.GatheringCandidates);
        var candidates = new List<IceCandidate>();
        _logger?.LogDebug("ICE: starting candidate gathering for QUIC port {Port} [session={Session}]", quicPort, sessionHex);

        // Host candidates from NAT detector
        var detector = new NatTypeDetector(_stunClient);
        // Detection is run for quicPort. Its LocalEndpoints become host candidates, and its
        // PublicEndpoint, when present, becomes the single server-reflexive candidate.
        var natResult = await detector.DetectAsync(quicPort, ct);

        foreach (var ep in natResult.LocalEndpoints)
        {
            // Host candidates get the highest priority, so a peer's descending sort tries them
            // first.
            candidates.Add(IceCandidate.CreateHost(ep));
        }

        // Server-reflexive candidate from STUN
        if (natResult.PublicEndpoint != null)
        {
            candidates.Add(IceCandidate.CreateServerReflexive(natResult.PublicEndpoint));
            _logger?.LogDebug("ICE: added server-reflexive candidate {Endpoint} [session={Session}]",
                natResult.PublicEndpoint, sessionHex);
        }

        // With no public endpoint, only host candidates are returned. The array is empty if
        // detection also found no local endpoints.
        _logger?.LogInformation(
            "Gathered {Count} ICE candidates: {Candidates}",
            candidates.Count,
            string.Join(", ", candidates.Select(c => c.ToString())));

        return candidates.ToArray();
    }

    /// <summary>
    /// Probes candidates in the given order, each from a fresh unbound UdpClient rather than the
    /// QUIC port, and returns on the first datagram received. Returns null when every candidate
    /// stays silent or fails with a socket error. The timeout caps the whole loop while each
    /// candidate waits at most 1 second, so a 3 second cap fully waits on about three silent
    /// candidates.
    /// </summary>
    private async Task<IceConnectionResult?> TryDirectConnectivityAsync(
        IceCandidate[] candidates,
        int localPort,
        TimeSpan timeout,
        CancellationToken ct,
        string sessionHex)
    {
        // Phase cap linked with the ICE token; whichever fires first ends the remaining waits.
        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        foreach (var candidate in candidates)
        {
            try
            {
                var endpoint = candidate.ToEndPoint();
                _logger?.LogDebug("ICE: probing {Endpoint} (type={Type}) [session={Session}]",
                    endpoint, candidate.Type, sessionHex);

                using var udpClient = new UdpClient();
                // ReceiveTimeout governs synchronous receives; the awaited receive below is
                // bounded by the cancellation tokens.
                udpClient.Client.ReceiveTimeout = (int)timeout.TotalMilliseconds;

                // Send a connectivity-check probe packet
                byte[] probePacket = new byte[] { 0xFA, 0x57, 0x50, 0x52, 0x42 };
                // Sent without a token. A send failure raises SocketException, which skips only
                // this candidate.
                await udpClient.SendAsync(probePacket, probePacket.Length, endpoint);

                // Wait for a response with a short timeout
                using var probeCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(1000));
                // Each candidate waits at most 1 second, or less if the phase cap or the ICE
                // budget expires first. After those fire, later candidates are still sent a probe,
                // but their receive is cancelled at once.
                using var probeLinkedCts = CancellationTokenSource.CreateLinkedTokenSource(linkedCts.Token, probeCts.Token);
                try
                {
                    // Any datagram from any sender ends the wait; neither the sender nor the
                    // payload is compared with the probe target.
                    await udpClient.ReceiveAsync(probeLinkedCts.Token);
                    _logger?.LogInformation("Direct connectivity succeeded to {Endpoint} ({Type})",
                        endpoint, candidate.Type);
                    // Duration is zero here; ConnectAsync fills in the real elapsed time.
                    return new IceConnectionResult(
                        true,
                        endpoint,
                        candidate.Type,
                        candidate.Type == IceCandidateType.Host ? "direct-host" : "direct-srflx",
                        TimeSpan.Zero,
                        null);
                }
                catch (OperationCanceledException)
                {
                    // No response received - endpoint might not be reachable
                    _logger?.LogDebug("ICE: no response from {Endpoint} within timeout [session={Session}]",
                        endpoint, sessionHex);
                }
            }
            catch (SocketException se)
            {
                // A socket error moves on to the next candidate without ending the phase.
                _logger?.LogDebug("ICE: socket error for {Endpoint}: {Error} [session={Session}]",
                    candidate.ToEndPoint(), se.Message, sessionHex);
            }
        }

        _logger?.LogDebug("ICE: all {Count} direct probes failed [session={Session}]", candidates.Length, sessionHex);
        return null;
    }

    /// <summary>
    /// Tries each TURN URL in turn. For each one it allocates a relay, grants permissions for every
    /// non-relay remote address, then probes those candidates through the relay until one answers.
    /// An exception from parsing, allocation or probing releases that URL's client and moves to the
    /// next URL. Null means no URL produced an answering peer.
    /// </summary>
    private async Task<IceConnectionResult?> TryTurnRelayAsync(
        TurnCredentials credentials,
        IceCandidate[] remoteCandidates,
        CancellationToken ct,
        string sessionHex)
    {
        foreach (var turnUrl in credentials.TurnUrls)
        {
            TurnClient? turnClient = null;
            try
            {
                var (host, port) = ParseTurnUrl(turnUrl);
                _logger?.LogDebug("ICE: trying TURN URL '{Url}' -> host={Host}, port={Port} [session={Session}]",
                    turnUrl, host, port, sessionHex);
                // A fresh client per URL, so a failed allocation leaves nothing behind for the
                // next URL.
                turnClient = new TurnClient(5000);
                var allocation = await turnClient.AllocateAsync(host, port, credentials, ct);
                _logger?.LogDebug("ICE: TURN allocation succeeded: relayed={Relayed}, mapped={Mapped} [session={Session}]",
                    allocation.RelayedAddress, allocation.MappedAddress, sessionHex);

                // Create permissions for the remote candidate addresses
                foreach (var remote in remoteCandidates.Where(c => c.Type != IceCandidateType.Relay))
                {
                    try
                    {
                        // Permission failures, including an address that does not parse, are
                        // logged and skipped, so one bad address does not abandon the relay.
                        var remoteIp = IPAddress.Parse(remote.Address);
                        await turnClient.CreatePermissionAsync(remoteIp, ct);
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogDebug("ICE: TURN CreatePermission for {Address} failed [session={Session}]",
                            remote.Address, sessionHex);
                        _logger?.LogWarning("Failed to create TURN permission for {Address}: {Error}", remote.Address, ex.Message);
                    }
                }

                // Classification is by substring: any URL containing "turns:" is reported as
                // turn-tls, and every other URL as turn-udp.
                var technique = turnUrl.Contains("turns:") ? "turn-tls" : "turn-udp";
                _logger?.LogDebug("ICE: TURN relay ready, technique={Technique} [session={Session}]",
                    technique, sessionHex);

                // The relay counts only once a remote candidate answers a probe sent through it.
                foreach (var remote in remoteCandidates.Where(c => c.Type != IceCandidateType.Relay))
                {
                    // Candidates are tried in their given order. A false result moves to the next
                    // candidate, and the first true result returns.
                    if (!await ProbeThroughTurnAsync(turnClient, remote.ToEndPoint(), ct))
                        continue;
                    _logger?.LogInformation("TURN relay established: relayed={Relayed}, peer={Peer}", allocation.RelayedAddress, remote.ToEndPoint());
                    // The endpoint reported is the relay's allocated address, not the peer's, with
                    // a zero Duration for ConnectAsync to replace.
                    return new IceConnectionResult(true, allocation.RelayedAddress, IceCandidateType.Relay, technique, TimeSpan.Zero, null);
                }
                _logger?.LogWarning("TURN relay via {Url}: no remote candidate answered", turnUrl);
                // No peer answered, so this allocation is released before the next URL is tried.
                await turnClient.DisposeAsync();
            }
            catch (Exception ex)
            {
                _logger?.LogWarning("TURN allocation failed for {Url}: {Error}", turnUrl, ex.Message);
                // turnClient is still null if URL parsing failed, leaving nothing to release.
                if (turnClient != null) await turnClient.DisposeAsync();
                continue;
            }
        }
        return null;
    }

    /// <summary>
    /// Binds a channel to the peer, sends the probe through the relay and waits 1s for any reply.
    /// </summary>
    private async Task<bool> ProbeThroughTurnAsync(TurnClient turnClient, IPEndPoint peer, CancellationToken ct)
    {
        try
        {
            // SendAsync takes no destination, so the channel bound here decides which peer
            // receives the probe.
            await turnClient.BindChannelAsync(peer, ct);
            await turnClient.SendAsync(new byte[] { 0xFA, 0x57, 0x50, 0x52, 0x42 }, ct);
            using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Linked to the caller's token and cut to 1 second, so a silent peer costs at most a
            // second per candidate.
            probeCts.CancelAfter(1000);
            // Any received data counts as an answer; its content is not checked.
            await turnClient.ReceiveAsync(probeCts.Token);
            return true;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Timeouts and TURN errors become false while the outer token is live. Once that token
            // is cancelled, the exception propagates to TryTurnRelayAsync's catch.
            _logger?.LogDebug("ICE: no answer from {Peer} through TURN: {Error}", peer, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Strips the scheme and any query, then splits on ':'. For example,
    /// "turns:host:5349?transport=tcp" yields host and 5349. Without a port, the standard 3478 is
    /// used. A non-numeric port makes int.Parse throw, and the caller treats that as a failed URL.
    /// </summary>
    private static (string host, int port) ParseTurnUrl(string turnUrl)
    {
        // Format: turn:host:port or turns:host:port?transport=
        var cleaned = turnUrl.Replace("turns:", "").Replace("turn:", "");

        // Strip query parameters (e.g., ?transport=tcp)
        var queryIndex = cleaned.IndexOf('?');
        if (queryIndex >= 0)
        {
            cleaned = cleaned[..queryIndex];
        }

        var parts = cleaned.Split(':');
        var host = parts[0];
        var port = parts.Length > 1 ? int.Parse(parts[1]) : 3478;
        return (host, port);
    }

    private void SetState(IceConnectionState newState)
    {
        // Setting the same state again does nothing. Handlers run synchronously on the caller's
        // thread, inside ConnectAsync or GatherCandidatesAsync.
        if (_state != newState)
        {
            _state = newState;
            _logger?.LogDebug("ICE state changed: {State}", newState);
            StateChanged?.Invoke(newState);
        }
    }
}

/// <summary>
/// ICE candidate representing a potential connection endpoint.
/// </summary>
public class IceCandidate
{
    public IceCandidateType Type { get; set; }
    /// <summary>
    /// Kept as text and parsed on every ToEndPoint call, which throws if the text is not an IP
    /// literal.
    /// </summary>
    public string Address { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Transport { get; set; } = "udp";
    /// <summary>
    /// Read only by ConnectAsync's descending sort, where a larger value comes first.
    /// </summary>
    public int Priority { get; set; }

    public IPEndPoint ToEndPoint() => new(IPAddress.Parse(Address), Port);

    /// <summary>
    /// 126 &lt;&lt; 24 = 2113929216, still below int.MaxValue. With server-reflexive at 100
    /// &lt;&lt; 24 = 1677721600 and relay at 0, the order is host, then server-reflexive, then
    /// relay.
    /// </summary>
    public static IceCandidate CreateHost(IPEndPoint endpoint) => new()
    {
        Type = IceCandidateType.Host,
        Address = endpoint.Address.ToString(),
        Port = endpoint.Port,
        Priority = 126 << 24 // Highest priority
    };

    public static IceCandidate CreateServerReflexive(IPEndPoint endpoint) => new()
    {
        Type = IceCandidateType.ServerReflexive,
        Address = endpoint.Address.ToString(),
        Port = endpoint.Port,
        Priority = 100 << 24
    };

    public static IceCandidate CreateRelay(IPEndPoint endpoint) => new()
    {
        Type = IceCandidateType.Relay,
        Address = endpoint.Address.ToString(),
        Port = endpoint.Port,
        Priority = 0 // Lowest priority
    };

    /// <summary>
    /// Used for the list of gathered candidates in the log.
    /// </summary>
    public override string ToString() =>
        $"{Type}:{Address}:{Port} (priority={Priority})";
}
