using System.Collections.Concurrent;
using System.Net.Http;
using Belnenia.Fastr.Tunnel.Turn;

namespace TorraRix.Cloud.Providers.LocalHttp;

/// <summary>
/// In-memory connection state for a single cloud account.
/// One instance per account, shared across all file transfers.
/// </summary>
internal class AccountConnectionState
{
    /// <summary>
    /// The service URL to use.
    /// </summary>
    public string? ResolvedEndpoint { get; set; }
    
    /// <summary>
    /// The connection mode for the resolved endpoint.
    /// </summary>
    public CachedConnectionMode Mode { get; set; }
    
    /// <summary>
    /// Whether direct connection was tried and failed.
    /// </summary>
    public bool DirectFailed { get; set; }
    
    /// <summary>
    /// When DirectFailed was set. Used to retry direct after a cooldown.
    /// </summary>
    public DateTime DirectFailedAt { get; set; }
    
    /// <summary>
    /// Whether HTTP/3 (QUIC) was tried and failed.
    /// </summary>
    public bool Http3Failed { get; set; }
    
    /// <summary>
    /// When HTTP/3 failed. Used to retry HTTP/3 after a cooldown.
    /// </summary>
    public DateTime Http3FailedAt { get; set; }
    
    /// <summary>
    /// When the endpoint was last resolved.
    /// </summary>
    public DateTime ResolvedAt { get; set; }
    
    /// <summary>
    /// When the last P2P negotiation was attempted.
    /// Used for cooldown to not keep retrying too frequently.
    /// </summary>
    public DateTime LastNegotiationAt { get; set; }
    
    /// <summary>
    /// Whether we've ever attempted negotiation for this account.
    /// Used to distinguish "never attempted, proceed immediately" from "negotiation is in cooldown".
    /// </summary>
    public bool NegotiationAttempted { get; set; }

    /// <summary>
    /// Connected P2P HttpClient for reuse across multiple transfers.
    /// Disposed when endpoint is cleared.
    /// </summary>
    public HttpClient? P2PClient { get; set; }

    /// <summary>
    /// TURN relay for reuse across multiple transfers.
    /// Disposed when endpoint is cleared.
    /// </summary>
    public TurnUdpRelay? TurnRelay { get; set; }

    /// <summary>
    /// Whether there's a valid cached endpoint ready for use.
    /// </summary>
    public bool HasResolvedEndpoint => !string.IsNullOrEmpty(ResolvedEndpoint);
    
    /// <summary>
    /// Clear the resolved endpoint and reset connection state.
    /// Disposes P2PClient and TurnRelay if they exist.
    /// </summary>
    public void ClearEndpoint()
    {
        ResolvedEndpoint = null;
        // Resets to Direct but leaves DirectFailed and its timestamp alone, so the direct cooldown
        // still applies after clearing.
        Mode = CachedConnectionMode.Direct;
        NegotiationAttempted = false;
        // The client and relay are owned by this state, so they are disposed here before the
        // references are dropped.
        P2PClient?.Dispose();
        P2PClient = null;
        if (TurnRelay != null)
        {
            // Blocks on async disposal; the async variant below exists for callers that can await.
            TurnRelay.DisposeAsync().AsTask().GetAwaiter().GetResult();
            TurnRelay = null;
        }
    }

    /// <summary>
    /// Clear the resolved endpoint and reset connection state (async version).
    /// </summary>
    public async Task ClearEndpointAsync()
    {
        ResolvedEndpoint = null;
        Mode = CachedConnectionMode.Direct;
        NegotiationAttempted = false;
        P2PClient?.Dispose();
        P2PClient = null;
        if (TurnRelay != null)
        {
            await TurnRelay.DisposeAsync();
            TurnRelay = null;
        }
    }
    
    /// <summary>
    /// Lock object for synchronizing access to this account's state.
    /// </summary>
    public readonly object Lock = new();
}

/// <summary>
/// Static in-memory cache of per-account connection state.
/// This cache is shared across all instances within the same process.
/// </summary>
internal static class CloudAccountConnectionCache
{
    /// <summary>
    /// Static, so state lives for the whole process and is shared by every caller that uses the
    /// same account id.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, AccountConnectionState> _states = new();
    
    /// <summary>
    /// Cooldown duration before retrying a failed direct connection.
    /// Default: 5 minutes.
    /// </summary>
    public static TimeSpan DirectRetryInterval { get; set; } = TimeSpan.FromMinutes(5);
    
    /// <summary>
    /// Cooldown duration after a negotiation attempt before allowing another.
    /// </summary>
    public static TimeSpan NegotiationCooldown { get; set; } = TimeSpan.FromMinutes(2);
    
    /// <summary>
    /// Cooldown duration before retrying HTTP/3 after a failure.
    /// </summary>
    public static TimeSpan Http3RetryInterval { get; set; } = TimeSpan.FromMinutes(30);
    
    /// <summary>
    /// Get or create the connection state for an account.
    /// </summary>
    public static AccountConnectionState GetOrCreate(Guid accountId)
    {
        // The factory may run more than once under contention, but only one state object is ever
        // stored per account.
        return _states.GetOrAdd(accountId, _ => new AccountConnectionState());
    }
    
    /// <summary>
    /// Mark that direct connection failed for this account.
    /// </summary>
    public static void MarkDirectFailed(Guid accountId)
    {
        var state = GetOrCreate(accountId);
        lock (state.Lock)
        {
            state.DirectFailed = true;
            state.DirectFailedAt = DateTime.UtcNow;
        }
    }
    
    /// <summary>
    /// Store a resolved endpoint after successful connection.
    /// </summary>
    public static void SetResolvedEndpoint(Guid accountId, string endpoint, CachedConnectionMode mode, HttpClient? p2pClient = null, TurnUdpRelay? turnRelay = null)
    {
        var state = GetOrCreate(accountId);
        lock (state.Lock)
        {
            // Dispose old connections before replacing
            if (state.P2PClient != null && !ReferenceEquals(state.P2PClient, p2pClient))
            {
                state.P2PClient.Dispose();
            }
            if (state.TurnRelay != null && !ReferenceEquals(state.TurnRelay, turnRelay))
            {
                // Runs a synchronous wait on async disposal while holding the account lock, so a
                // slow relay teardown blocks other callers for this account.
                state.TurnRelay.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
            
            state.ResolvedEndpoint = endpoint;
            state.Mode = mode;
            state.ResolvedAt = DateTime.UtcNow;
            // Setting an endpoint also starts the direct cooldown: with the 5 minute default,
            // ShouldRetryDirect returns false until 5 minutes pass.
            state.DirectFailed = true; // Direct won't work, don't try it next time
            state.DirectFailedAt = DateTime.UtcNow;
            state.P2PClient = p2pClient;
            state.TurnRelay = turnRelay;
        }
    }

    /// <summary>
    /// Mark that HTTP/3 failed for this account.
    /// </summary>
    public static void MarkHttp3Failed(Guid accountId)
    {
        var state = GetOrCreate(accountId);
        lock (state.Lock)
        {
            state.Http3Failed = true;
            state.Http3FailedAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Check if HTTP/3 should be attempted for this account.
    /// Returns false if HTTP/3 failed recently.
    /// </summary>
    public static bool ShouldAttemptHttp3(Guid accountId)
    {
        var state = GetOrCreate(accountId);
        lock (state.Lock)
        {
            // If HTTP/3 never failed, always attempt it
            if (!state.Http3Failed)
                return true;
            
            // If HTTP/3 failed, check if cooldown has passed
            return (DateTime.UtcNow - state.Http3FailedAt) > Http3RetryInterval;
        }
    }
    
    /// <summary>
    /// Mark HTTP/3 as successful for this account (clears the failed flag).
    /// </summary>
    public static void MarkHttp3Recovered(Guid accountId)
    {
        var state = GetOrCreate(accountId);
        lock (state.Lock)
        {
            // Http3FailedAt is left stale, which is harmless because it is read only while
            // Http3Failed is true.
            state.Http3Failed = false;
        }
    }
    
    /// <summary>
    /// Mark that a negotiation was attempted for this account. Sets the cooldown timer.
    /// </summary>
    public static void MarkNegotiationAttempted(Guid accountId)
    {
        var state = GetOrCreate(accountId);
        lock (state.Lock)
        {
            state.NegotiationAttempted = true;
            state.LastNegotiationAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Check if direct connection should be retried for this account.
    /// Returns true if direct never failed, or if the cooldown has passed.
    /// </summary>
    public static bool ShouldRetryDirect(Guid accountId)
    {
        var state = GetOrCreate(accountId);
        lock (state.Lock)
        {
            // If direct never failed, always try it
            if (!state.DirectFailed)
                return true;
            
            // If direct failed, check if cooldown has passed
            return (DateTime.UtcNow - state.DirectFailedAt) > DirectRetryInterval;
        }
    }

    /// <summary>
    /// Gets whether direct retry is allowed, the time since the last failure and the cooldown interval.
    /// Time since last attempt is TimeSpan.Zero if direct never failed.
    /// </summary>
    public static (bool AllowDirect, TimeSpan TimeSinceLastAttempt, TimeSpan CooldownInterval) GetDirectRetryInfo(Guid accountId)
    {
        var state = GetOrCreate(accountId);
        lock (state.Lock)
        {
            // A zero elapsed time here means "never failed", not "failed just now".
            if (!state.DirectFailed)
                return (true, TimeSpan.Zero, DirectRetryInterval);
            
            var elapsed = DateTime.UtcNow - state.DirectFailedAt;
            var allowed = elapsed > DirectRetryInterval;
            return (allowed, elapsed, DirectRetryInterval);
        }
    }

    /// <summary>
    /// Check if a negotiation attempt is allowed (not in cooldown).
    /// </summary>
    public static bool ShouldAttemptNegotiation(Guid accountId)
    {
        var state = GetOrCreate(accountId);
        lock (state.Lock)
        {
            // Never attempted — allow immediately (no cooldown)
            if (!state.NegotiationAttempted)
                return true;
            
            // Previously attempted — check cooldown
            return (DateTime.UtcNow - state.LastNegotiationAt) > NegotiationCooldown;
        }
    }

    /// <summary>
    /// Gets the time since last negotiation and cooldown interval.
    /// </summary>
    public static (bool AllowNegotiation, TimeSpan TimeSinceLastAttempt, TimeSpan CooldownInterval) GetNegotiationRetryInfo(Guid accountId)
    {
        var state = GetOrCreate(accountId);
        lock (state.Lock)
        {
            if (!state.NegotiationAttempted)
                return (true, TimeSpan.Zero, NegotiationCooldown);
            
            // With the 2 minute default, an attempt 90 s ago gives (false, 90 s, 2 min).
            var elapsed = DateTime.UtcNow - state.LastNegotiationAt;
            var allowed = elapsed > NegotiationCooldown;
            return (allowed, elapsed, NegotiationCooldown);
        }
    }
    
    /// <summary>
    /// Clear the resolved endpoint. Next transfer will re-resolve.
    /// </summary>
    public static async Task ClearEndpointAsync(Guid accountId)
    {
        var state = GetOrCreate(accountId);
        lock (state.Lock)
        {
            // Runs the blocking ClearEndpoint under the lock; the await only satisfies the async
            // signature.
            state.ClearEndpoint();
        }
        await Task.CompletedTask;
    }
    
    /// <summary>
    /// Mark direct as recovered. Allows direct to be retried on next cache miss.
    /// </summary>
    public static void MarkDirectRecovered(Guid accountId)
    {
        var state = GetOrCreate(accountId);
        lock (state.Lock)
        {
            state.DirectFailed = false;
            // Clearing the endpoint makes the next transfer resolve again, and with DirectFailed
            // now false it tries direct first.
            state.ClearEndpoint();
        }
    }
    
    /// <summary>
    /// Remove all connection state for an account.
    /// </summary>
    public static void Remove(Guid accountId)
    {
        // Removal happens before disposal, so a concurrent GetOrCreate may add a new, empty state
        // while the old one is being cleared.
        if (_states.TryRemove(accountId, out var state))
        {
            lock (state.Lock)
            {
                state.ClearEndpoint();
            }
        }
    }
}
