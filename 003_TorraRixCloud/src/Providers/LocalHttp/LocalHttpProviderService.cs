/*
 * Provides cloud storage operations against a file server's HTTP API under /api, covering listing,
 * metadata, chunked upload and download, delete, folders, copy and move, and server-run peer
 * transfers. Storage calls go through ExecuteRequestWithFallback, which tries each candidate base
 * URL over HTTP/3 and then HTTP/2, and records failures in CloudAccountConnectionCache and in the
 * instance flag _http3Supported. Uploads first resolve name conflicts and resumable partial files;
 * downloads choose one stream or parallel Range requests by object size; both may check SHA-256
 * against the server. Transfer state lives in _transferManager and TransferProgressTracker.
 * Separate helpers look for a reachable endpoint through signaling, STUN, ICE, hole punching and
 * TURN.
 */
using TorraRix.Cloud.Storage;
using TorraRix.Cloud.Transfer;
using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Log;
using TorraRix.Security;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.Quic;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using Belnenia.Fastr.Tunnel.Stun;
using Belnenia.Fastr.Tunnel.Signaling;
using Belnenia.Fastr.Tunnel.Ice;
using Belnenia.Fastr.Tunnel.HolePunch;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Belnenia.Fastr.Tunnel.Turn;
using NatType = Belnenia.Fastr.Tunnel.Signaling.NatType;

namespace TorraRix.Cloud.Providers.LocalHttp
{
    public class LocalHttpProviderService : CloudProviderService, ILocalHttpProviderService
    {
        /// <summary>
        /// Registry of client-side transfer states, keyed by transfer id and owned by this
        /// instance. UploadObjectAsync and DownloadObjectAsync register a transfer before moving
        /// bytes. The chunk loops read its pause event, status and byte counter, and the public
        /// Pause/Resume/Cancel/Get client methods near the end of the class act on the same
        /// entries.
        /// </summary>
        private readonly ClientTransferManager _transferManager = new ClientTransferManager();
        /// <summary>
        /// Signaling service base URL for this instance. The constructor sets it from
        /// Options.SignalingUrl or the static DefaultSignalingUrl, and SetSignalingUrl can replace
        /// it later. The negotiation helpers substitute a built-in host when it is null.
        /// InitiatePeerToPeerTransferAsync sends it to the server, with DefaultSignalingUrl as a
        /// second fallback.
        /// </summary>
        private string? _signalingBaseUrl;

        /// <summary>
        /// Static, so one value is shared by every instance in the process. The constructor copies
        /// it into _signalingBaseUrl only when no option is given. A later change therefore reaches
        /// existing instances only through the fallback in InitiatePeerToPeerTransferAsync.
        /// </summary>
        public static string? DefaultSignalingUrl { get; set; }
        /// <summary>
        /// Static bearer token shared by all instances. CreateSignalingClient adds it as an
        /// Authorization header when it is not null or empty, and InitiatePeerToPeerTransferAsync
        /// copies it into the request body as SignalingUserToken.
        /// </summary>
        public static string? DefaultUserToken { get; set; }

        // Track HTTP/3 support status
        private bool _http3Supported = true;

        /// <summary>
        /// Never null after construction: each constructor ends in the full one, which builds a new
        /// options object. Later edits to the caller's options object are therefore not seen here,
        /// and code throughout the class dereferences this property with the null-forgiving
        /// operator.
        /// </summary>
        public virtual LocalHttpProviderServiceOptions? Options { get; }

        /// <summary>
        /// Passes null options and no user provider; the full constructor then fills every option
        /// with its default.
        /// </summary>
        public LocalHttpProviderService(ILoggerFactory loggerFactory) : this(null, loggerFactory)
        {
        }

        public LocalHttpProviderService(LocalHttpProviderServiceOptions options, ILoggerFactory loggerFactory) : this(options, null, loggerFactory)
        {
        }

        /// <summary>
        /// Copies six option values and substitutes defaults where the caller gave none: a built-in
        /// server address and user agent, checksum verification on, and FileExistsAction.Overwrite.
        /// SignalingUrl and MaxBytesPerSecond stay null when absent, which means no signaling
        /// override and no bandwidth cap. Only null triggers a default, so a non-null empty string
        /// is kept as given.
        /// </summary>
        public LocalHttpProviderService(LocalHttpProviderServiceOptions options, IUserProvider user, ILoggerFactory loggerFactory) : base(user, loggerFactory)
        {
            Options = new LocalHttpProviderServiceOptions
            {
                ServerBaseAddress = options?.ServerBaseAddress ?? "http://localhost:5000",
                UserAgent = options?.UserAgent ?? "TorraRix-LocalHttpProvider/1.0",
                SignalingUrl = options?.SignalingUrl,
                VerifyChecksum = options?.VerifyChecksum ?? true,
                FileExistsAction = options?.FileExistsAction ?? FileExistsAction.Overwrite,
                MaxBytesPerSecond = options?.MaxBytesPerSecond,
            };

            _signalingBaseUrl = Options.SignalingUrl ?? DefaultSignalingUrl;
        }

        #region HTTP/3 Client Creation

        /// <summary>
        /// Base address precedence is the explicit override, then the account's ServiceUrl, then
        /// Options.ServerBaseAddress. ExecuteRequestWithFallback always passes a candidate URL as
        /// the override, so the other two apply only when this is called without one. Each call
        /// builds a new handler and client.
        /// </summary>
        protected virtual HttpClient CreateClient(ICloudAccount? account = null, string? baseUrlOverride = null)
        {
            var baseAddress = baseUrlOverride ?? account?.ServiceUrl ?? Options!.ServerBaseAddress;
            // The HTTP/3 client gets RequestVersionExact below, so an unreachable QUIC endpoint
            // throws instead of quietly using an older protocol. The caller relies on that
            // exception to switch to CreateHttp2FallbackClient.
            return CreateHttpClientWithVersion(baseAddress, HttpVersion.Version30, "HTTP/3");
        }

        /// <summary>
        /// Uses the same address precedence as CreateClient. This client asks for HTTP/2 and may
        /// drop to HTTP/1.1 under RequestVersionOrLower, so it also works against servers without
        /// HTTP/2.
        /// </summary>
        protected virtual HttpClient CreateHttp2FallbackClient(ICloudAccount? account = null, string? baseUrlOverride = null)
        {
            var baseAddress = baseUrlOverride ?? account?.ServiceUrl ?? Options!.ServerBaseAddress;
            return CreateHttpClientWithVersion(baseAddress, HttpVersion.Version20, "HTTP/2");
        }

        /// <summary>
        /// Builds one SocketsHttpHandler per client with gzip and Brotli decompression, up to 10
        /// connections per server, extra HTTP/2 connections when streams run out, a 5-second
        /// connect timeout and a 30-minute pooled connection lifetime. The connect timeout limits
        /// how long a dead candidate URL holds up the fallback loop.
        /// </summary>
        private HttpClient CreateHttpClientWithVersion(string baseAddress, Version httpVersion, string versionName)
        {
            Logger?.LogDebug("Creating {VersionName} HttpClient for address: {Address}", versionName, baseAddress);

            var handler = new SocketsHttpHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Brotli,
                SslOptions = new SslClientAuthenticationOptions
                {
                    RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
                    {
                        return true;
                    }
                },
                EnableMultipleHttp2Connections = true,
                PooledConnectionLifetime = TimeSpan.FromMinutes(30),
                MaxConnectionsPerServer = 10,
                ConnectTimeout = TimeSpan.FromSeconds(5)
            };

            // The 30-minute Timeout bounds each request sent through this client, which matters
            // for 16 MiB upload chunks on slow links. The version policy is what separates the
            // HTTP/3 client from the HTTP/2 one.
            var client = new HttpClient(handler)
            {
                BaseAddress = new Uri(baseAddress),
                DefaultRequestVersion = httpVersion,
                DefaultVersionPolicy = httpVersion == HttpVersion.Version30 
                    ? HttpVersionPolicy.RequestVersionExact 
                    : HttpVersionPolicy.RequestVersionOrLower,
                Timeout = TimeSpan.FromMinutes(30)
            };

            // Asks for Brotli first, then gzip, matching the two methods the handler decompresses
            // automatically.
            client.DefaultRequestHeaders.Add("Accept-Encoding", "br, gzip");

            // Skipped when the option is empty. ParseAdd throws FormatException for a value that
            // is not a valid product token, so a malformed UserAgent makes every client creation
            // fail.
            if (!string.IsNullOrEmpty(Options!.UserAgent))
            {
                client.DefaultRequestHeaders.UserAgent.ParseAdd(Options.UserAgent);
            }

            Logger?.LogInformation("Created {VersionName} HttpClient successfully", versionName);
            return client;
        }

        #endregion

        #region Connection Fallback Strategy

        /// <summary>
        /// Runs requestFunc against each direct candidate URL in order. On each URL it tries HTTP/3
        /// first when allowed, then HTTP/2. It returns the first response that comes back without
        /// an exception, whatever its status code, so callers must check the status themselves.
        /// requestFunc may be called several times in one call and must build a fresh request and
        /// content each time. When every candidate fails to connect, the last error is thrown.
        /// </summary>
        private async Task<HttpResponseMessage> ExecuteRequestWithFallback<T>(
            ICloudAccount account,
            Func<HttpClient, Task<HttpResponseMessage>> requestFunc,
            string operationName,
            CancellationToken cancellationToken = default
        )
        {
            var accountId = account.Id;
            // Cached connection state for this account. Only its DirectFailed and Http3Failed
            // flags are read here, to mark recovery after a success.
            var connState = CloudAccountConnectionCache.GetOrCreate(accountId);

            // Example: ServiceUrl A, stored candidates B and a, and ServerBaseAddress C give [A,
            // B, C], because the case-insensitive duplicate a is dropped. The loop below tries
            // them in that order.
            var directCandidates = GetDirectServiceUrls(account);
            Logger?.LogInformation("Direct candidates for {OperationName} on {AccountId}: [{Candidates}]",
                operationName, accountId, string.Join(", ", directCandidates));

            // lastException is what gets thrown if no attempt succeeds. nonHttpError marks a
            // failure that is not connection-related; it ends the loop at once and rethrows that
            // error instead of trying the remaining URLs.
            Exception? lastException = null;
            bool nonHttpError = false;

            // HTTP/3 needs both the instance-wide flag and the cache's per-account retry window.
            // Once either says no, every candidate in this call uses only HTTP/2.
            var attemptHttp3 = _http3Supported && CloudAccountConnectionCache.ShouldAttemptHttp3(accountId);

            // Logged only when the instance flag still allows HTTP/3 but the account's retry
            // window blocks it.
            if (!attemptHttp3 && _http3Supported)
            {
                Logger?.LogDebug("Skipping HTTP/3 for {OperationName} on {AccountId}: previously failed within retry window", operationName, accountId);
            }

            foreach (var candidateUrl in directCandidates)
            {
                // The first HTTP/3 failure clears attemptHttp3, so later candidates in the same
                // call go straight to HTTP/2.
                if (attemptHttp3)
                {
                    try
                    {
                        var client = CreateClient(account, candidateUrl);
                        Logger?.LogDebug("Executing {Operation} -> {BaseAddress} (mode={Mode})", operationName, client.BaseAddress, "HTTP/3-direct");

                        // An error status such as 404 or 500 comes back here as a normal response;
                        // only exceptions trigger the fallback handlers below.
                        var response = await requestFunc(client);
                        
                        Logger?.LogDebug("{OperationName} completed successfully with HTTP/3 on {Url}", operationName, candidateUrl);

                        // A successful direct request clears earlier failure marks in the cache,
                        // and this HTTP/3 success also clears the HTTP/3 failure mark.
                        if (connState.DirectFailed)
                        {
                            CloudAccountConnectionCache.MarkDirectRecovered(accountId);
                        }
                        if (connState.Http3Failed)
                        {
                            CloudAccountConnectionCache.MarkHttp3Recovered(accountId);
                        }

                        return response;
                    }
                    catch (Exception ex) when (IsHttp3NotSupportedException(ex))
                    {
                        // The exception filters are tried in order. This first one matches
                        // protocol text such as quic or http/3 anywhere in the exception chain.
                        // For an HttpRequestException it excludes socket, refused and timeout
                        // failures, so those reach the clauses below. Every clause in this group
                        // turns off HTTP/3 for the instance and the account, then falls through to
                        // HTTP/2 on the same URL.
                        Logger?.LogWarning(
                            "HTTP/3 not supported for {OperationName} on {Url}: {Error}. Falling back to HTTP/2",
                            operationName, candidateUrl, ex.Message);
                        
                        _http3Supported = false;
                        attemptHttp3 = false;
                        CloudAccountConnectionCache.MarkHttp3Failed(accountId);
                    }
                    catch (HttpRequestException httpEx) when (httpEx.Message.Contains("HTTP/3") || httpEx.Message.Contains("QUIC"))
                    {
                        // Reached when the first filter declined. Example: an HttpRequestException
                        // saying a QUIC connection timed out is excluded above because of the
                        // timeout wording, but matches here on QUIC. This Contains is
                        // case-sensitive, unlike the lower-cased checks above, so it needs the
                        // exact text HTTP/3 or QUIC.
                        Logger?.LogWarning(
                            "HTTP/3 protocol error for {OperationName} on {Url}: {Error}. Falling back to HTTP/2",
                            operationName, candidateUrl, httpEx.Message);
                        
                        _http3Supported = false;
                        attemptHttp3 = false;
                        CloudAccountConnectionCache.MarkHttp3Failed(accountId);
                    }
                    catch (HttpRequestException httpEx) when (httpEx.InnerException is QuicException quicEx)
                    {
                        // Catches an HttpRequestException wrapping a QuicException whose message
                        // was excluded above and lacks the exact words HTTP/3 or QUIC.
                        Logger?.LogWarning(
                            "HTTP/3 failed for {AccountId} on {Url}: QuicError={QuicError}, {Message}",
                            accountId, candidateUrl, quicEx.QuicError, quicEx.Message);
                        
                        _http3Supported = false;
                        attemptHttp3 = false;
                        CloudAccountConnectionCache.MarkHttp3Failed(accountId);
                    }
                    catch (HttpRequestException httpEx) when (httpEx.InnerException is AuthenticationException authEx)
                    {
                        // A TLS handshake rejected during the HTTP/3 attempt also counts as an
                        // HTTP/3 failure. The same URL is then retried over HTTP/2 with its own
                        // handshake.
                        Logger?.LogWarning(
                            "HTTP/3 TLS rejected for {AccountId} on {Url}: {Message}",
                            accountId, candidateUrl, authEx.Message);
                        
                        _http3Supported = false;
                        attemptHttp3 = false;
                        CloudAccountConnectionCache.MarkHttp3Failed(accountId);
                    }
                    catch (Exception ex)
                    {
                        // Any other exception, including cancellation of the caller's token, also
                        // turns off HTTP/3 and continues to HTTP/2 on the same URL. Only this
                        // clause keeps the HTTP/3 error in lastException, and any later HTTP/2
                        // failure replaces it.
                        Logger?.LogWarning(
                            "HTTP/3 failed for {OperationName} on {Url}: {ExType}: {Error}. Falling back to HTTP/2 on same URL and disabling HTTP/3 for subsequent requests",
                            operationName, candidateUrl, ex.GetType().Name, ex.Message);
                        
                        lastException = ex;

                        _http3Supported = false;
                        attemptHttp3 = false;
                        CloudAccountConnectionCache.MarkHttp3Failed(accountId);
                    }
                }

                // HTTP/2 attempt on the same URL. It runs directly when HTTP/3 is off and after
                // any HTTP/3 failure.
                try
                {
                    var fallbackClient = CreateHttp2FallbackClient(account, candidateUrl);
                    Logger?.LogDebug("Executing {Operation} -> {BaseAddress} (mode={Mode})", operationName, fallbackClient.BaseAddress, "HTTP/2-direct");

                    var response = await requestFunc(fallbackClient);
                    
                    Logger?.LogDebug("{OperationName} completed successfully with HTTP/2 on {Url}", operationName, candidateUrl);

                    // Unlike the HTTP/3 path, success here leaves any HTTP/3 failure mark in
                    // place. The account keeps skipping HTTP/3 until the cache's retry window
                    // allows it again.
                    if (connState.DirectFailed)
                    {
                        CloudAccountConnectionCache.MarkDirectRecovered(accountId);
                    }

                    return response;
                }
                catch (Exception h2Ex) when (IsConnectionFailedException(h2Ex))
                {
                    // Connection-level failures such as refused connections, DNS errors,
                    // unreachable networks, timeouts and QUIC errors move on to the next candidate
                    // URL. This error is kept as the one thrown if every URL fails.
                    Logger?.LogWarning("HTTP/2 also failed on {Url} for {OperationName}: {Error}. Trying next candidate.", candidateUrl, operationName, h2Ex.Message);
                    lastException = h2Ex;
                }
                catch (Exception ex)
                {
                    // Any other failure stops the loop, for example a cancelled caller token or an
                    // exception thrown by requestFunc itself. The remaining URLs are skipped and
                    // the error is rethrown after the loop.
                    Logger?.LogError(ex, "HTTP/2 failed for {OperationName} on {Url}: {ExType}", operationName, candidateUrl, ex.GetType().Name);
                    nonHttpError = true;
                    lastException = ex;
                    break;
                }
            }

            if (nonHttpError)
            {
                throw lastException!;
            }
            // Reached when every candidate failed to connect. With an empty candidate list nothing
            // was tried, lastException is null, and a TorraRixException naming the operation is
            // thrown.
            throw lastException ?? new TorraRixException("Direct connection to Fastr server failed for " + operationName, TorraRixExceptionLevel.Warning);
        }

        /// <summary>
        /// Returns the ordered list of service URLs to try for direct (non-P2P) connections:
        /// the account's ServiceUrl first, then the <c>ServiceUrlCandidates</c> stored in
        /// CredentialsData, then <c>Options.ServerBaseAddress</c>.
        /// </summary>
        private IReadOnlyList<string> GetDirectServiceUrls(ICloudAccount account)
        {
            // Order matters because ExecuteRequestWithFallback and the probe try URLs in list
            // order. When the account's own ServiceUrl is set, it is always first.
            var urls = new List<string>();
            // Case-insensitive de-duplication: a URL repeated with different letter case keeps
            // only its first position.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (!string.IsNullOrWhiteSpace(account?.ServiceUrl) && seen.Add(account.ServiceUrl))
            {
                urls.Add(account.ServiceUrl);
            }

            // Parse errors from CredentialsData are logged and ignored, leaving only the
            // ServiceUrl and the configured base address in the list.
            if (account is not null && !string.IsNullOrEmpty(account.CredentialsData))
            {
                try
                {
                    var p2pData = LocalHttpP2PData.FromCredentialsData(account.CredentialsData);
                    if (p2pData?.ServiceUrlCandidates != null)
                    {
                        foreach (var candidate in p2pData.ServiceUrlCandidates)
                        {
                            if (!string.IsNullOrWhiteSpace(candidate) && seen.Add(candidate))
                            {
                                urls.Add(candidate);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger?.LogDebug("Could not read ServiceUrlCandidates from CredentialsData: {Error}", ex.Message);
                }
            }

            // The configured server address is the last fallback. Blank values are skipped, so the
            // list can be empty.
            if (!string.IsNullOrWhiteSpace(Options!.ServerBaseAddress) && seen.Add(Options.ServerBaseAddress))
            {
                urls.Add(Options.ServerBaseAddress);
            }

            return urls;
        }

        /// <summary>
        /// Checks each direct URL with GET /api/license/status on a throwaway client limited to 5
        /// seconds, and returns true at the first 2xx status. Error statuses and exceptions both
        /// move on to the next URL. The result is false only after every URL has failed, or at once
        /// when there are none.
        /// </summary>
        private async Task<bool> TryDirectConnectionProbeAsync(ICloudAccount account, CancellationToken ct)
        {
            foreach (var baseAddress in GetDirectServiceUrls(account))
            {
                try
                {
                    Logger?.LogDebug("Direct connection probe: testing {BaseAddress}", baseAddress);
                    using var probeClient = CreateHttpClientWithBypass(baseAddress);
                    probeClient.Timeout = TimeSpan.FromSeconds(5);
                    var response = await probeClient.GetAsync("/api/license/status", ct);
                    if (response.IsSuccessStatusCode)
                    {
                        Logger?.LogDebug("Direct connection probe succeeded for {BaseAddress}", baseAddress);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Logger?.LogDebug("Direct connection probe failed for {BaseAddress}: {Error}", baseAddress, ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Decides from the exception's type and lower-cased message whether it is an HTTP/3
        /// protocol problem. NotSupportedException gives true. An HttpRequestException whose
        /// message mentions a refused connection gives false, even if it also mentions QUIC. An
        /// outer exception with no keywords whose inner message mentions quic gives true through
        /// recursion.
        /// </summary>
        private static bool IsHttp3NotSupportedException(Exception ex)
        {
            var msg = ex.Message?.ToLowerInvariant() ?? "";

            // Check for HttpRequestException wrapping a SocketException — this is a CONNECTION failure,
            // not an HTTP/3 protocol issue. Do NOT treat SocketException as "HTTP/3 not supported".
            if (ex is HttpRequestException httpEx)
            {
                if (httpEx.InnerException is System.Net.Sockets.SocketException)
                    return false;

                // These message checks apply only when the outer exception is an
                // HttpRequestException. Any other exception type with the same wording is judged
                // by the keywords below.
                if (msg.Contains("connection refused") || msg.Contains("actively refused") ||
                    msg.Contains("target machine") || msg.Contains("no such host") ||
                    msg.Contains("host not found") || msg.Contains("name or service not known") ||
                    msg.Contains("network is unreachable") || msg.Contains("timed out"))
                    return false;
            }

            // && binds tighter than ||, so the recursive call runs only when an inner exception
            // exists. The recursion walks the chain until it finds a match or reaches the end.
            return ex is NotSupportedException ||
                   msg.Contains("http/3") ||
                   msg.Contains("quic") ||
                   msg.Contains("version not supported") ||
                   msg.Contains("protocol not supported") ||
                   msg.Contains("h3") ||
                   ex.InnerException is not null && IsHttp3NotSupportedException(ex.InnerException);
        }

        /// <summary>
        /// Determines if an exception indicates a network/connection failure that merits retrying with another URL.
        /// This includes SocketExceptions, HTTP connection refused/timeout, DNS failures, and QUIC connection errors.
        /// </summary>
        private static bool IsConnectionFailedException(Exception ex)
        {
            // A bare SocketException is a plain network failure and counts at once.
            if (ex is SocketException)
                return true;

            // Matches by type name, so any exception type whose name contains Quic counts, both
            // here at the top level and as the inner exception below.
            if (ex.GetType().Name.Contains("Quic"))
                return true;

            if (ex is HttpRequestException httpEx)
            {
                if (httpEx.InnerException is SocketException)
                    return true;

                if (httpEx.InnerException?.GetType().Name.Contains("Quic") == true)
                    return true;

                // Checks message keywords for an HttpRequestException without a socket or QUIC
                // inner exception. Host-not-found wording is not in this list, unlike in the
                // HTTP/3 check. This branch returns directly, so an HttpRequestException never
                // reaches the timeout checks or the recursion at the end.
                string msg = ex.Message?.ToLowerInvariant() ?? "";
                return msg.Contains("connection refused") || msg.Contains("actively refused") ||
                       msg.Contains("target machine") || msg.Contains("no such host") ||
                       msg.Contains("network is unreachable") || msg.Contains("timed out");
            }

            // A TaskCanceledException counts as a connection timeout when it wraps
            // TimeoutException, as HttpClient's own timeout does, or when its token was not
            // cancelled. When the caller's token was cancelled it falls through and normally
            // returns false, so ExecuteRequestWithFallback stops instead of trying another URL.
            if (ex is TaskCanceledException tce)
            {
                if (tce.InnerException is TimeoutException)
                    return true;
                if (!tce.CancellationToken.IsCancellationRequested)
                    return true;
            }

            if (ex is TimeoutException)
                return true;

            // Wrapped failures count too; they are found by recursing through the inner exception
            // chain.
            if (ex.InnerException != null && IsConnectionFailedException(ex.InnerException))
                return true;

            return false;
        }

        /// <summary>
        /// Finds an endpoint the client can reach for an account. It asks the signaling service,
        /// then tries in order: server-supplied service URLs, ICE candidates by priority, a UDP
        /// hole punch, the server's TURN relay and a client-side TURN relay. The first base URL
        /// whose /api/license/status answers 2xx is stored in CloudAccountConnectionCache and
        /// returned. Every failure path returns null, and exceptions inside the negotiation are
        /// logged and turned into null.
        /// </summary>
        private async Task<string?> NegotiateP2PConnectionAsync(ICloudAccount account, CancellationToken ct)
        {
            var accountId = account.Id;

            // Mark that we've attempted P2P negotiation so we don't re-query signaling on every request
            CloudAccountConnectionCache.MarkNegotiationAttempted(accountId);

            // Track what was tried for diagnostic logging
            string directResult = "not attempted";
            // These result strings exist only for the failure summary log; each step overwrites
            // its own entry.
            string serviceUrlResult = "not attempted";
            string iceResult = "not attempted";
            string holePunchResult = "not attempted";
            string clientTurnResult = "not attempted";
            string serverTurnResult = "not attempted";

            // Measures the whole negotiation for the total time in the failure summary.
            var negotiationTimer = Stopwatch.StartNew();

            // Falls back to a built-in signaling host when none is configured, including when the
            // configured value is an empty string.
            string? signalingUrl = _signalingBaseUrl;
            if (string.IsNullOrEmpty(signalingUrl))
            {
                signalingUrl = "https://api.tunnel.example";
            }

            Logger?.LogInformation("P2P negotiation: signalingUrl={Url}, cloudAccountId={AccountId}, hasToken={HasToken}",
                signalingUrl, account.Id, !string.IsNullOrEmpty(DefaultUserToken));

            try
            {
                var cloudAccountId = account.Id;

                // STUN discovers the client's public mapping from a fixed host and port; its
                // result only adds detail to the signaling request.
                var stunClient = new StunClient(new[] { "relay.tunnel.example" }, 3478, null);

                // A STUN failure is not fatal. stunResult stays null, so the request carries no
                // mapped endpoint and NatType.Unknown, and negotiation continues.
                StunResult? stunResult = null;
                try
                {
                    stunResult = await stunClient.DiscoverEndpointAsync(null, ct);
                }
                catch (Exception stunEx)
                {
                    Logger?.LogWarning("STUN discovery failed (continuing without): {Error}", stunEx.Message);
                }

                string? stunMappedEndpoint = stunResult?.PublicEndpoint?.ToString();
                // Local IPv4 addresses are sent as strings of the form address:0, with port zero.
                string[] localEndpoints = GetLocalIPv4Addresses()
                    .Select(addr => $"{addr.ToString()}:0")
                    .ToArray();

                // The signaling client carries the static bearer token and is disposed when the
                // method returns.
                using var signalingClient = CreateSignalingClient(signalingUrl, account);

                var initRequest = new ConnectionInitiationRequest
                {
                    CloudAccountId = cloudAccountId,
                    ClientLocalEndpoints = localEndpoints,
                    ClientStunEndpoint = stunMappedEndpoint,
                    ClientNatType = stunResult?.NatType ?? NatType.Unknown
                };

                // Registers the connection attempt. A non-success status is logged with its body
                // and ends negotiation with null.
                var signalingResponse = await signalingClient.PostAsJsonAsync(
                    "api/v1/fastr-signaling/initiate", initRequest, ct);

                if (!signalingResponse.IsSuccessStatusCode)
                {
                    var body = await signalingResponse.Content.ReadAsStringAsync(ct);
                    Logger?.LogWarning("Signaling initiate returned {StatusCode}: {Body}", 
                        signalingResponse.StatusCode, body);
                    return null;
                }

                var initiation = await signalingResponse.Content.ReadFromJsonAsync<ConnectionInitiationResponse>(ct);

                // The session id is kept even if the server is offline, for the failure summary.
                // Later it also feeds the hole punch secrets and the relay query.
                string? negotiationSessionId = initiation?.SessionId;

                // An unreadable body or an offline server ends negotiation before any probing.
                if (initiation is null || !initiation.ServerOnline)
                {
                    Logger?.LogWarning("P2P negotiation: ServerOnline={Online}, CandidateCount={Count}, ServiceUrl={ServiceUrl}. Fastr server may not have registered yet",
                        initiation?.ServerOnline, initiation?.ServerCandidates?.Length ?? 0, initiation?.ServiceUrl);
                    return null;
                }

                Logger?.LogInformation("P2P negotiation response: ServerOnline={Online}, CandidateCount={Count}, ServiceUrl={ServiceUrl}, ServerNatType={NatType}, ServerPublicIp={PublicIp}",
                    initiation.ServerOnline, initiation.ServerCandidates.Length, initiation.ServiceUrl, initiation.ServerNatType, initiation.ServerPublicIp);

                // Prefers a non-empty ServiceUrlCandidates list, then ServiceUrl as a one-element
                // list, then nothing. Example: with no candidate list and ServiceUrl set, exactly
                // that one URL is probed.
                string[] serviceUrlCandidates = (initiation.ServiceUrlCandidates is { Length: > 0 })
                    ? initiation.ServiceUrlCandidates
                    : string.IsNullOrEmpty(initiation.ServiceUrl) ? Array.Empty<string>() : new[] { initiation.ServiceUrl };

                if (serviceUrlCandidates.Length > 0)
                {
                    Logger?.LogInformation("Trying {Count} ServiceUrl candidate(s) from signaling: [{Candidates}]",
                        serviceUrlCandidates.Length, string.Join(", ", serviceUrlCandidates));

                    // Each candidate gets a 5-second probe, and the first 2xx is cached as a P2P
                    // endpoint and returned. Blank entries are skipped. A failed candidate only
                    // overwrites serviceUrlResult, so the summary shows the last failure.
                    foreach (var candidate in serviceUrlCandidates)
                    {
                        if (string.IsNullOrWhiteSpace(candidate)) continue;
                        try
                        {
                            using var serviceUrlClient = CreateHttpClientWithBypass(candidate);
                            serviceUrlClient.Timeout = TimeSpan.FromSeconds(5);
                            var testResponse = await serviceUrlClient.GetAsync("/api/license/status", ct);

                            if (testResponse.IsSuccessStatusCode)
                            {
                                CloudAccountConnectionCache.SetResolvedEndpoint(
                                    accountId, candidate, CachedConnectionMode.P2P);
                                Logger?.LogInformation("P2P connection established via ServiceUrl candidate: {Endpoint}", candidate);
                                serviceUrlResult = "connected";
                                return candidate;
                            }
                            Logger?.LogWarning("ServiceUrl candidate {ServiceUrl} returned {StatusCode}", candidate, testResponse.StatusCode);
                            serviceUrlResult = $"failed: {testResponse.StatusCode}";
                        }
                        catch (Exception serviceUrlEx)
                        {
                            Logger?.LogWarning("ServiceUrl candidate {ServiceUrl} not reachable: {Error}", candidate, serviceUrlEx.Message);
                            serviceUrlResult = $"error: {serviceUrlEx.Message}";
                        }
                    }
                }

                // With no ICE candidates the method ends here, before the hole punch and both TURN
                // steps, even when TURN credentials were sent.
                if (initiation.ServerCandidates.Length == 0)
                {
                    Logger?.LogWarning("P2P negotiation: no ICE candidates from server");
                    iceResult = "no candidates";
                    Logger?.LogWarning(
                        "P2P connection to {AccountId} FAILED [session={SessionId}]. Direct: {Direct}. ServiceUrl: {ServiceUrl}. ICE: {Ice}. HolePunch: {HolePunch}. ClientTURN: {ClientTurn}. ServerTURN: {ServerTurn}. Total: {TotalMs}ms",
                        account.Id, negotiationSessionId ?? "none",
                        directResult, serviceUrlResult, iceResult, holePunchResult, clientTurnResult, serverTurnResult,
                        negotiationTimer.ElapsedMilliseconds);
                    return null;
                }

                // When the server's NAT is symmetric or port-restricted, the ICE probes and the
                // hole punch are skipped and only the TURN steps below run.
                bool skipDirectAndHolePunch = initiation.ServerNatType == NatType.Symmetric ||
                                              initiation.ServerNatType == NatType.PortRestricted;

                if (skipDirectAndHolePunch)
                {
                    Logger?.LogInformation("Server NAT is {NatType} — skipping ICE candidates and hole-punch, going directly to TURN relay [session={SessionId}]",
                        initiation.ServerNatType, negotiationSessionId);
                    iceResult = $"skipped ({initiation.ServerNatType} NAT)";
                    holePunchResult = $"skipped ({initiation.ServerNatType} NAT)";
                }

                if (!skipDirectAndHolePunch)
                {

                iceResult = "all candidates failed";
                // Candidates are tried highest priority first. Each becomes an HTTPS URL built
                // from its address and port, with a 3-second probe, and the first 2xx is cached as
                // P2P and returned.
                foreach (var candidate in initiation.ServerCandidates.OrderByDescending(c => c.Priority))
                {
                    string candidateEndpoint = $"https://{candidate.Address}:{candidate.Port}";
                    Logger?.LogInformation("Trying ICE candidate: {Endpoint} (type={Type}, priority={Priority})",
                        candidateEndpoint, candidate.Type, candidate.Priority);

                    try
                    {
                        using var serviceUrlClient = CreateHttpClientWithBypass(candidateEndpoint);
                        serviceUrlClient.Timeout = TimeSpan.FromSeconds(3);
                        var testResponse = await serviceUrlClient.GetAsync("/api/license/status", ct);

                        if (testResponse.IsSuccessStatusCode)
                        {
                            CloudAccountConnectionCache.SetResolvedEndpoint(
                                accountId, candidateEndpoint, CachedConnectionMode.P2P);
                            Logger?.LogInformation(
                                "P2P connection established via {Type} candidate: {Endpoint}",
                                candidate.Type, candidateEndpoint);
                            iceResult = "connected";
                            return candidateEndpoint;
                        }
                    }
                    catch (Exception candidateEx)
                    {
                        Logger?.LogDebug("Candidate {Endpoint} failed: {Error}", candidateEndpoint, candidateEx.Message);
                    }
                }

                }

                // Runs only for a known server NAT type that was not skipped above, so Unknown
                // also skips the punch.
                if (!skipDirectAndHolePunch &&
                    initiation.ServerNatType != NatType.Unknown)
                {
                    Logger?.LogInformation("Attempting UDP hole punch to server (NAT type: {NatType})", initiation.ServerNatType);

                    try
                    {
                        var punchService = new HolePunchService(100, null);

                        var punchCandidates = new List<HolePunchCandidate>();
                        // Only host and server-reflexive candidates whose address parses as an IP
                        // become punch targets; host candidates are flagged as local.
                        foreach (var candidate in initiation.ServerCandidates.Where(c => c.Type == IceCandidateType.Host || c.Type == IceCandidateType.ServerReflexive))
                        {
                            if (System.Net.IPAddress.TryParse(candidate.Address, out var ip))
                            {
                                punchCandidates.Add(new HolePunchCandidate
                                {
                                    Endpoint = new IPEndPoint(ip, candidate.Port),
                                    NatType = initiation.ServerNatType,
                                    IsLocal = candidate.Type == IceCandidateType.Host
                                });
                            }
                        }

                        // Needs both targets and a session id, because the punch's magic bytes and
                        // HMAC secret are derived from the session id.
                        if (punchCandidates.Count > 0 && !string.IsNullOrEmpty(initiation.SessionId))
                        {
                            using var punchSocket = new UdpClient(0, System.Net.Sockets.AddressFamily.InterNetwork);

                            // Two different inputs give two independent SHA-256 digests: the first
                            // 16 bytes of the session id's hash, and all 32 bytes of the hash of
                            // the id plus -secret.
                            byte[] magicBytes = DeriveBytes(initiation.SessionId, 16);
                            byte[] hmacSecret = DeriveBytes(initiation.SessionId + "-secret", 32);
                            
                            // The punch receives a default token instead of ct, so only its
                            // 10-second timeout bounds it.
                            var punchResult = await punchService.PunchAsync(
                                punchSocket,
                                punchCandidates.ToArray(),
                                magicBytes,
                                hmacSecret,
                                TimeSpan.FromSeconds(10),
                                default);

                            if (punchResult.Success && punchResult.ReachableEndpoint != null)
                            {
                                // The endpoint that answered the punch becomes an HTTPS URL, and
                                // it must still pass the same license-status probe before it is
                                // cached.
                                string punchEndpoint = $"https://{punchResult.ReachableEndpoint}";

                                try
                                {
                                    using var punchServiceUrlClient = CreateHttpClientWithBypass(punchEndpoint);
                                    punchServiceUrlClient.Timeout = TimeSpan.FromSeconds(5);
                                    var testResponse = await punchServiceUrlClient.GetAsync("/api/license/status", ct);

                                    if (testResponse.IsSuccessStatusCode)
                                    {
                                        CloudAccountConnectionCache.SetResolvedEndpoint(
                                            accountId, punchEndpoint, CachedConnectionMode.P2P);
                                        Logger?.LogInformation(
                                            "P2P connection established via hole-punch: {Endpoint} (technique={Technique})",
                                            punchEndpoint, punchResult.Technique);
                                        holePunchResult = "connected";
                                        return punchEndpoint;
                                    }
                                    holePunchResult = $"QUIC failed: {testResponse.StatusCode}";
                                }
                                catch (Exception quicEx)
                                {
                                    Logger?.LogDebug("QUIC over punched hole failed: {Error}", quicEx.Message);
                                    holePunchResult = $"QUIC error: {quicEx.Message}";
                                }
                            }
                            else
                            {
                                holePunchResult = "punch failed";
                            }
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(initiation.SessionId))
                            {
                                Logger?.LogDebug("Hole punch: no session ID from signaling, skipping");
                                holePunchResult = "no session ID";
                            }
                            else
                            {
                                holePunchResult = "no candidates";
                            }
                        }
                    }
                    catch (Exception punchEx)
                    {
                        Logger?.LogWarning("Hole punch attempt failed: {Error}", punchEx.Message);
                        holePunchResult = $"error: {punchEx.Message}";
                    }
                }

                // TURN needs credentials with at least one URL. The server-side relay is tried
                // first when a session id exists, and the client-side relay follows if it fails.
                if (initiation.TurnCredentials is not null && initiation.TurnCredentials.TurnUrls.Length > 0)
                {
                    ServerRelayInfo? serverRelayQueryInfo = null;
                    if (!string.IsNullOrEmpty(initiation.SessionId))
                    {
                        // relayInfo is kept even when the server relay fails, because its
                        // ServerMappedAddress is the second choice for the client-side relay's
                        // peer endpoint.
                        var (serverRelayEndpoint, relayInfo) = await TryConnectViaServerRelayAsync(
                            accountId, cloudAccountId, initiation.SessionId, signalingUrl!, account, ct);
                        serverRelayQueryInfo = relayInfo;
                        if (serverRelayEndpoint != null)
                        {
                            serverTurnResult = "connected";
                            return serverRelayEndpoint;
                        }
                        serverTurnResult = "failed";
                    }
                    else
                    {
                        serverTurnResult = "no session ID";
                    }

                    Logger?.LogInformation("Attempting client-side TURN relay fallback via coturn");

                    try
                    {
                        // Picks a turn: URL with UDP transport, otherwise the first URL, then
                        // strips the scheme and the query. Example: turn:H:3479?transport=udp
                        // becomes H:3479, giving host H and port 3479. With no port part, 3478 is
                        // used.
                        var turnUrl = initiation.TurnCredentials.TurnUrls.FirstOrDefault(u => u.StartsWith("turn:") && u.Contains("transport=udp"))
                                      ?? initiation.TurnCredentials.TurnUrls[0];
                        turnUrl = turnUrl.Replace("turn:", "").Replace("turns:", "");
                        var queryIdx = turnUrl.IndexOf('?');
                        if (queryIdx > 0) turnUrl = turnUrl.Substring(0, queryIdx);

                        var turnParts = turnUrl.Split(':');
                        var turnServer = turnParts[0];
                        var turnPort = turnParts.Length > 1 && int.TryParse(turnParts[1], out var tp) ? tp : 3478;

                        // Chooses the peer endpoint for the relay permission in this order: the
                        // server-reflexive ICE candidate, then the address the server's relay
                        // query reported, then the public IP seen by signaling with the host
                        // candidate's port or 5001.
                        IPEndPoint? fastrServerEndpoint = null;

                        var serverReflexiveCandidate = initiation.ServerCandidates
                            .FirstOrDefault(c => c.Type == IceCandidateType.ServerReflexive);
                        if (serverReflexiveCandidate != null && System.Net.IPAddress.TryParse(serverReflexiveCandidate.Address, out var srAddr))
                        {
                            fastrServerEndpoint = new IPEndPoint(srAddr, serverReflexiveCandidate.Port);
                            Logger?.LogDebug("Client-side TURN: using server-reflexive endpoint {Endpoint}", fastrServerEndpoint);
                        }
                        else if (serverRelayQueryInfo != null &&
                                 !string.IsNullOrEmpty(serverRelayQueryInfo.ServerMappedAddress) &&
                                 serverRelayQueryInfo.ServerMappedPort > 0 &&
                                 IPAddress.TryParse(serverRelayQueryInfo.ServerMappedAddress, out var srvMapped))
                        {
                            fastrServerEndpoint = new IPEndPoint(srvMapped, serverRelayQueryInfo.ServerMappedPort);
                            Logger?.LogInformation("Client-side TURN: using server's TURN-mapped address {Endpoint} (real public IP)", fastrServerEndpoint);
                        }
                        else if (!string.IsNullOrEmpty(initiation.ServerPublicIp) && System.Net.IPAddress.TryParse(initiation.ServerPublicIp, out var serverPublicIp))
                        {
                            var serverHostCandidate = initiation.ServerCandidates.FirstOrDefault(c => c.Type == IceCandidateType.Host);
                            var port = serverHostCandidate?.Port ?? 5001;
                            fastrServerEndpoint = new IPEndPoint(serverPublicIp, port);
                            Logger?.LogDebug("Client-side TURN: using signaling observed IP {Endpoint}", fastrServerEndpoint);
                        }

                        if (fastrServerEndpoint != null)
                        {
                            // The relay exposes a local proxy port. The probe targets that
                            // loopback address with HTTP/3 forced, so it travels as QUIC over UDP
                            // and cannot fall back to a TCP-based version.
                            var relay = new TurnUdpRelay((ILogger?)null);
                            var localProxy = await relay.StartAsync(
                                turnServer, turnPort,
                                initiation.TurnCredentials,
                                fastrServerEndpoint,
                                initiation.SessionId,
                                ct);
                            string proxyEndpoint = $"https://127.0.0.1:{localProxy.Port}";

                            try
                            {
                                using var relayTestClient = CreateHttpClientWithBypass(proxyEndpoint, forceHttp3: true);
                                relayTestClient.Timeout = TimeSpan.FromSeconds(10);

                                var turnTestResponse = await relayTestClient.GetAsync("/api/license/status", ct);

                                // A failed probe disposes the relay here. On success the relay is
                                // handed to the cache through turnRelay, and this method does not
                                // dispose it.
                                if (!turnTestResponse.IsSuccessStatusCode)
                                {
                                    Logger?.LogWarning(
                                        "Client-side TURN relay connectivity test failed: {StatusCode}. Disposing relay.",
                                        turnTestResponse.StatusCode);
                                    await relay.DisposeAsync();
                                    clientTurnResult = $"test failed: {turnTestResponse.StatusCode}";
                                }
                                else
                                {
                                    CloudAccountConnectionCache.SetResolvedEndpoint(
                                        accountId, proxyEndpoint, CachedConnectionMode.TurnRelay,
                                        turnRelay: relay);
                                    Logger?.LogInformation(
                                        "Client-side TURN relay established: localProxy={Proxy}, relayed={Relayed}, serverEndpoint={ServerEndpoint}",
                                        localProxy, relay.RelayedAddress, fastrServerEndpoint);
                                    clientTurnResult = "established";
                                    return proxyEndpoint;
                                }
                            }
                            catch (Exception turnTestEx)
                            {
                                Logger?.LogWarning(
                                    "Client-side TURN relay connectivity test threw: {Error}. Disposing relay.",
                                    turnTestEx.Message);
                                // Disposal errors are swallowed so that the original probe error
                                // stays in clientTurnResult.
                                try { await relay.DisposeAsync(); } catch { }
                                clientTurnResult = $"test error: {turnTestEx.Message}";
                            }
                        }
                        else
                        {
                            Logger?.LogWarning("Could not determine Fastr server endpoint for TURN permission");
                            clientTurnResult = "no server endpoint";
                        }
                    }
                    catch (Exception turnEx)
                    {
                        Logger?.LogWarning("Client-side TURN relay attempt failed: {Error}", turnEx.Message);
                        clientTurnResult = $"error: {turnEx.Message}";
                    }
                }

                // Reached when every step failed; one log line lists the outcome of each step and
                // the elapsed time.
                Logger?.LogWarning(
                    "P2P connection to {AccountId} FAILED [session={SessionId}]. Direct: {Direct}. ServiceUrl: {ServiceUrl}. ICE: {Ice}. HolePunch: {HolePunch}. ClientTURN: {ClientTurn}. ServerTURN: {ServerTurn}. Total: {TotalMs}ms",
                    account.Id, negotiationSessionId ?? "none",
                    directResult, serviceUrlResult, iceResult, holePunchResult, clientTurnResult, serverTurnResult,
                    negotiationTimer.ElapsedMilliseconds);
                return null;
            }
            catch (Exception ex)
            {
                // Any unexpected exception, including cancellation of ct, is logged and ends
                // negotiation with null instead of propagating.
                Logger?.LogError(ex, "P2P connection negotiation failed");
                return null;
            }
        }

        /// <summary>
        /// Probes the server relay and, if active, validates the QUIC endpoint is reachable.
        /// Returns the server's relay endpoint URL (when reachable) and the last ServerRelayInfo received.
        /// </summary>
        private async Task<(string? ServerEndpoint, ServerRelayInfo? RelayInfo)> TryConnectViaServerRelayAsync(
            Guid accountId, Guid cloudAccountId, string sessionId, string signalingUrl, ICloudAccount account, CancellationToken ct)
        {
            // Queries the signaling service up to three times, 2 seconds apart, until it reports
            // an available relay with an address and a positive port. Once such a relay appears,
            // one connectivity probe decides the result and the loop ends either way. Example:
            // queries 1 and 2 return 404, and query 3 returns a relay that fails its probe, giving
            // (null, that relay info).
            ServerRelayInfo? lastRelayInfo = null;
            try
            {
                string? serverRelayEndpoint = null;

                const int maxRetries = 3;
                int attempt = 0;

                while (attempt < maxRetries)
                {
                    if (attempt > 0)
                    {
                        await Task.Delay(2000, ct);
                    }

                    Logger?.LogDebug("Server relay query: attempt {Attempt}, sessionId={SessionId}", attempt + 1, sessionId);

                    // A new signaling client is created for each query and disposed at the end of
                    // each loop pass.
                    using var relayQueryClient = CreateSignalingClient(signalingUrl, account);
                    var relayResponse = await relayQueryClient.GetAsync(
                        $"api/v1/fastr-signaling/relay/{sessionId}", ct);

                    if (relayResponse.IsSuccessStatusCode)
                    {
                        var relayInfo = await relayResponse.Content.ReadFromJsonAsync<ServerRelayInfo>(ct);
                        lastRelayInfo = relayInfo;

                        // A response that parses but lacks Available, an address or a port counts
                        // as not ready and leads to another query.
                        if (relayInfo != null && relayInfo.Available &&
                            !string.IsNullOrEmpty(relayInfo.RelayAddress) && relayInfo.RelayPort > 0)
                        {
                            serverRelayEndpoint = $"https://{relayInfo.RelayAddress}:{relayInfo.RelayPort}";
                            Logger?.LogInformation(
                                "Server allocated TURN relay: {RelayEndpoint}, serverMapped={MappedAddr}:{MappedPort}, testing connectivity",
                                serverRelayEndpoint, relayInfo.ServerMappedAddress, relayInfo.ServerMappedPort);

                            try
                            {
                                using var relayTestClient = CreateHttpClientWithBypass(serverRelayEndpoint);
                                relayTestClient.Timeout = TimeSpan.FromSeconds(5);
                                var relayTestResponse = await relayTestClient.GetAsync("/api/license/status", ct);

                                if (relayTestResponse.IsSuccessStatusCode)
                                {
                                    CloudAccountConnectionCache.SetResolvedEndpoint(
                                        accountId, serverRelayEndpoint, CachedConnectionMode.TurnRelay);
                                    Logger?.LogWarning("Using server's TURN relay for {ServerId}: {RelayEndpoint}",
                                        cloudAccountId, serverRelayEndpoint);
                                    return (serverRelayEndpoint, relayInfo);
                                }
                                Logger?.LogWarning("Server relay {RelayEndpoint} connectivity test failed: {Status}",
                                    serverRelayEndpoint, relayTestResponse.StatusCode);
                            }
                            catch (Exception relayTestEx)
                            {
                                Logger?.LogWarning("Server relay {RelayEndpoint} QUIC test failed (port may be blocked): {Error}. Will try client-side TURN with server's mapped address.",
                                    serverRelayEndpoint, relayTestEx.Message);
                            }

                            // A relay that exists but cannot be reached still returns its info, so
                            // the caller can use the server's mapped address for its own relay.
                            return (null, relayInfo);
                        }
                    }
                    else
                    {
                        Logger?.LogDebug("Server relay query: attempt {Attempt} returned {StatusCode}", attempt + 1, relayResponse.StatusCode);
                    }

                    attempt++;
                }
            }
            catch (Exception relayEx)
            {
                // An exception from querying, such as a network failure or cancellation of ct
                // during the delay, ends all retries and returns the relay info read last.
                Logger?.LogDebug("Server relay query failed: {Error}", relayEx.Message);
            }

            return (null, lastRelayInfo);
        }

        /// <summary>
        /// Tries to move an account from a TURN relay to a direct P2P endpoint. It acts only when
        /// the cache shows TurnRelay mode and the retry window allows another direct attempt. It
        /// then repeats the signaling initiate step and probes ICE candidates by priority with
        /// 3-second timeouts. The first 2xx replaces the cached endpoint with a P2P one; any
        /// failure is logged at debug level and leaves the relay in use.
        /// </summary>
        private async Task TryUpgradeFromTurnRelayAsync(ICloudAccount account, CancellationToken ct)
        {
            var accountId = account.Id;

            var connState = CloudAccountConnectionCache.GetOrCreate(accountId);
            if (connState.Mode != CachedConnectionMode.TurnRelay)
                return;

            if (!CloudAccountConnectionCache.ShouldRetryDirect(accountId))
                return;

            Logger?.LogInformation("Attempting P2P upgrade from TURN relay for account {AccountId}", accountId);

            try
            {
                var signalingUrl = _signalingBaseUrl ?? "https://api.tunnel.example";

                var stunClient = new StunClient(new[] { "relay.tunnel.example" }, 3478, null);
                StunResult? stunResult = null;
                try
                {
                    stunResult = await stunClient.DiscoverEndpointAsync(null, ct);
                }
                catch (Exception stunEx)
                {
                    Logger?.LogWarning("STUN discovery failed (continuing without): {Error}", stunEx.Message);
                }

                string[] localEndpoints = GetLocalIPv4Addresses()
                    .Select(addr => $"{addr.ToString()}:0")
                    .ToArray();

                using var signalingClient = CreateSignalingClient(signalingUrl, account);

                var initRequest = new ConnectionInitiationRequest
                {
                    CloudAccountId = accountId,
                    ClientLocalEndpoints = localEndpoints,
                    ClientStunEndpoint = stunResult?.PublicEndpoint?.ToString(),
                    ClientNatType = stunResult?.NatType ?? NatType.Unknown
                };

                var signalingResponse = await signalingClient.PostAsJsonAsync(
                    "api/v1/fastr-signaling/initiate", initRequest, ct);

                if (!signalingResponse.IsSuccessStatusCode)
                {
                    Logger?.LogDebug("P2P upgrade: signaling returned {StatusCode}", signalingResponse.StatusCode);
                    return;
                }

                var initiation = await signalingResponse.Content.ReadFromJsonAsync<ConnectionInitiationResponse>(ct);

                // Unlike the first negotiation, no service URLs, hole punch or TURN steps are
                // tried; without ICE candidates the upgrade gives up.
                if (initiation is null || !initiation.ServerOnline || initiation.ServerCandidates.Length == 0)
                {
                    Logger?.LogDebug("P2P upgrade: server not online or no candidates");
                    return;
                }

                foreach (var candidate in initiation.ServerCandidates.OrderByDescending(c => c.Priority))
                {
                    string testEndpoint = $"https://{candidate.Address}:{candidate.Port}";

                    try
                    {
                        using var testClient = CreateHttpClientWithBypass(testEndpoint);
                        testClient.Timeout = TimeSpan.FromSeconds(3);
                        var testResponse = await testClient.GetAsync("/api/license/status", ct);

                        if (testResponse.IsSuccessStatusCode)
                        {
                            Logger?.LogInformation(
                                "P2P upgrade from TURN succeeded via {Type} candidate: {Endpoint}",
                                candidate.Type, testEndpoint);

                            CloudAccountConnectionCache.SetResolvedEndpoint(
                                accountId, testEndpoint, CachedConnectionMode.P2P);
                            return;
                        }
                    }
                    catch (Exception candidateEx)
                    {
                        Logger?.LogDebug("P2P upgrade: candidate {Endpoint} failed: {Error}", testEndpoint, candidateEx.Message);
                    }
                }

                Logger?.LogDebug("P2P upgrade attempt failed, continuing with TURN relay");
            }
            catch (Exception upgradeEx)
            {
                Logger?.LogDebug("P2P upgrade failed: {Error}", upgradeEx.Message);
            }
        }

        /// <summary>
        /// Returns one cached HTTP/3-only client per account, kept in the account's connection
        /// state. Under the state's lock it is rebuilt only when missing, or when its base address
        /// differs from endpoint apart from trailing slashes; the old client is disposed first.
        /// Example: a cached base address printed with a trailing slash still matches the same
        /// endpoint without one, so the client is reused.
        /// </summary>
        private HttpClient GetOrCreateP2PClient(Guid accountId, string endpoint)
        {
            var connState = CloudAccountConnectionCache.GetOrCreate(accountId);
            lock (connState.Lock)
            {
                if (connState.P2PClient == null ||
                    connState.P2PClient.BaseAddress?.ToString().TrimEnd('/') != endpoint.TrimEnd('/'))
                {
                    connState.P2PClient?.Dispose();
                    connState.P2PClient = CreateHttpClientWithBypass(endpoint, forceHttp3: true);
                    Logger?.LogInformation(
                        "Created P2P HttpClient for account {AccountId}, endpoint: {Endpoint}",
                        accountId, endpoint);
                }
                return connState.P2PClient;
            }
        }

        /// <summary>
        /// Uses the same handler settings as CreateHttpClientWithVersion except the 5-second
        /// connect timeout, so only the request Timeout bounds connection time. It always requests
        /// HTTP/3. With forceHttp3 the version is exact; otherwise the handler may use a lower
        /// version when HTTP/3 is unavailable.
        /// </summary>
        private HttpClient CreateHttpClientWithBypass(string baseAddress, bool forceHttp3 = false)
        {
            var handler = new SocketsHttpHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Brotli,
                SslOptions = new SslClientAuthenticationOptions
                {
                    RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
                    {
                        return true;
                    }
                },
                EnableMultipleHttp2Connections = true,
                PooledConnectionLifetime = TimeSpan.FromMinutes(30),
                MaxConnectionsPerServer = 10
            };

            var client = new HttpClient(handler)
            {
                BaseAddress = new Uri(baseAddress),
                DefaultRequestVersion = HttpVersion.Version30,
                DefaultVersionPolicy = forceHttp3 
                    ? HttpVersionPolicy.RequestVersionExact 
                    : HttpVersionPolicy.RequestVersionOrLower,
                Timeout = TimeSpan.FromMinutes(30)
            };

            client.DefaultRequestHeaders.Add("Accept-Encoding", "br, gzip");

            if (!string.IsNullOrEmpty(Options!.UserAgent))
            {
                client.DefaultRequestHeaders.UserAgent.ParseAdd(Options.UserAgent);
            }

            return client;
        }

        /// <summary>
        /// Uses a handler with default settings and a 15-second timeout. The bearer token comes
        /// from the static DefaultUserToken, so every signaling request from any instance uses the
        /// same identity.
        /// </summary>
        private static HttpClient CreateSignalingClient(string signalingUrl, ICloudAccount account)
        {
            var handler = new SocketsHttpHandler();

            var client = new HttpClient(handler)
            {
                BaseAddress = new Uri(signalingUrl),
                Timeout = TimeSpan.FromSeconds(15)
            };

            if (!string.IsNullOrEmpty(DefaultUserToken))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", DefaultUserToken);
            }

            return client;
        }

        /// <summary>
        /// Gets local IPv4 addresses for advertising as candidates during ICE negotiation.
        /// Excludes loopback and link-local addresses (169.254.x.x) since remote peers can't reach those.
        /// </summary>
        private static System.Net.IPAddress[] GetLocalIPv4Addresses()
        {
            // Interfaces that are down or loopback are skipped first. Each remaining IPv4 unicast
            // address is then filtered again for loopback and link-local.
            var addresses = new List<System.Net.IPAddress>();

            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up
                             && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                {
                    foreach (var ip in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                            && !System.Net.IPAddress.IsLoopback(ip.Address))
                        {
                            // Skip link-local APIPA addresses (169.254.x.x) — useless for remote peers
                            var bytes = ip.Address.GetAddressBytes();
                            if (bytes[0] == 169 && bytes[1] == 254)
                                continue;
                            
                            addresses.Add(ip.Address);
                        }
                    }
                }
            }
            catch
            {
                // Runs only if listing the network interfaces throws; the host name is then
                // resolved through DNS instead. This path filters loopback but not link-local, and
                // addresses found before the failure stay in the list. A DNS failure returns
                // whatever was collected, possibly nothing.
                try
                {
                    var hostAddresses = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName());
                    foreach (var addr in hostAddresses)
                    {
                        if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                            && !System.Net.IPAddress.IsLoopback(addr))
                        {
                            addresses.Add(addr);
                        }
                    }
                }
                catch
                {
                }
            }

            return addresses.ToArray();
        }

        /// <summary>
        /// SHA256-derives a byte array from a session ID with a domain separator.
        /// Used for both hole-punch magic bytes and HMAC secrets from the same session.
        /// </summary>
        private static byte[] DeriveBytes(string input, int length)
        {
            // Copies min(32, length) bytes of the SHA-256 digest; the 16-byte and 32-byte requests
            // in the hole punch both fit in one digest.
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(input));
            var result = new byte[length];
            Array.Copy(hash, result, Math.Min(hash.Length, length));
            return result;
        }

        #endregion

        /// <summary>
        /// Affects only later negotiations and P2P transfer requests of this instance; the static
        /// DefaultSignalingUrl is not changed.
        /// </summary>
        public void SetSignalingUrl(string url)
        {
            _signalingBaseUrl = url;
        }

        protected override void DisposeProvider()
        {
        }

        #region URL Construction (Hybrid)

        /// <summary>
        /// Encodes each path segment separately so the slashes survive as separators. Example:
        /// /docs/a b.txt loses its leading slash and becomes docs/a+b.txt, because
        /// WebUtility.UrlEncode writes a space as +. A trailing slash gives an empty last segment
        /// and survives, so folder paths keep it. Null gives an empty string.
        /// </summary>
        private string BuildRelativeUrl(string path)
        {
            var parts = (path ?? string.Empty).TrimStart('/').Split('/');
            return string.Join("/", parts.Select(s => WebUtility.UrlEncode(s)));
        }

        private string BuildRelativeUrl(string path, string fileName)
        {
            var normalizedPath = (path ?? string.Empty).TrimStart('/');
            var normalizedFileName = fileName ?? string.Empty;
            var combined = string.IsNullOrEmpty(normalizedPath) ? normalizedFileName : normalizedPath + "/" + normalizedFileName;
            return BuildRelativeUrl(combined);
        }

        #endregion

        #region Streaming Compression Helper

        private static bool IsWorthCompressing(string contentType, long length)
        {
            if (length < 32768) return false;
            if (contentType?.StartsWith("image/") == true) return false;
            if (contentType == "video/mp4" || contentType == "application/zip" ||
                contentType == "application/gzip" || contentType == "application/x-7z-compressed" ||
                contentType == "application/x-rar-compressed") return false;
            return true;
        }

        #endregion

        #region Abstract Method Implementations (HTTP/3)

        /// <summary>
        /// Lists storages with GET /api/storages. Each name becomes a CloudStorage with placeholder
        /// values: minimum creation date, region Local and size -1. A prefix filters names
        /// case-insensitively, so ba keeps Backup and bank; null or empty keeps all. Any error is
        /// logged and rethrown unchanged.
        /// </summary>
        [return: NotLoggable]
        protected override async Task<ICloudStorageCollection> GetStorages(ICloudAccount account, bool includeRegion = true, bool includeSize = true, string? prefix = "")
        {
            Logger?.LogInformation("GetStorages called for LocalMachineHttp provider.");
            try
            {
                var response = await ExecuteRequestWithFallback<List<StorageInfo>>(
                    account,
                    async (client) => await client.GetAsync("/api/storages"),
                    "GetStorages");
                using (response)
                {
                    // A non-2xx status throws here, before the body is parsed.
                    response.EnsureSuccessStatusCode();
                    await using var stream = await response.Content.ReadAsStreamAsync();
                    var storageInfos = await JsonSerializer.DeserializeAsync<List<StorageInfo>>(stream, _jsonOptions)
                                       ?? new List<StorageInfo>();

                    var filteredInfos = string.IsNullOrEmpty(prefix)
                        ? storageInfos
                        : storageInfos.Where(b => b.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();

                    var storages = filteredInfos.Select(b => new CloudStorage
                    {
                        Name = b.Name,
                        CreationDate = DateTime.MinValue,
                        Region = "Local",
                        Size = -1,
                    }).ToList();

                    return new CloudStorageCollection(storages.Cast<ICloudStorage>().ToList());
                }
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Error fetching storages");
                throw;
            }
        }

        /// <summary>
        /// Lists a folder's entries in one GET with list=true; paging and custom counts are ignored
        /// with a warning. Example: bucket b with path docs/ requests /api/b/docs/?list=true. A
        /// null or empty path becomes /, which requests /api/b//?list=true.
        /// </summary>
        [return: NotLoggable]
        protected override async Task<ICloudStorageObjectCollection> GetStorageObjects(ICloudAccount account, string? bucketName, string? path, bool groupKeys = true, string? continuationToken = null, int count = 1000, string id = null)
        {
            if (!string.IsNullOrEmpty(continuationToken))
                Logger?.LogWarning("ContinuationToken is not supported by this implementation.");
            if (count != 1000)
                Logger?.LogWarning("Custom count is not supported, returning all items.");

            path = path ?? string.Empty;
            if (string.IsNullOrEmpty(path))
                path = "/";
            var relativeUrl = BuildRelativeUrl(bucketName + "/" + path);
            var requestUri = "/api/" + relativeUrl + "?list=true";
            Logger?.LogDebug("Calling GET {RequestUri}", requestUri);

            try
            {
                var response = await ExecuteRequestWithFallback<List<HttpStorageEntry>>(account, async (client) =>
                    await client.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead),
                    "GetStorageObjects");
                using (response)
                {
                    // A missing folder gives an empty collection instead of an error, so callers
                    // cannot tell it apart from an empty folder.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        Logger?.LogWarning("GetStorageObjects: Directory not found at path '{Path}'", path);
                        return new CloudStorageObjectCollection(new List<ICloudStorageObject>(), null, bucketName, path);
                    }

                    response.EnsureSuccessStatusCode();

                    await using var stream = await response.Content.ReadAsStreamAsync();
                    var serverEntries = await JsonSerializer.DeserializeAsync<List<HttpStorageEntry>>(stream, _jsonOptions) ?? new List<HttpStorageEntry>();
                    // Entries whose Type equals Directory in any letter case become directories;
                    // every other type becomes a file.
                    var objects = serverEntries.Select(e => new CloudStorageObject(
                        e.Path, e.Size, e.LastModifiedUtc,
                        e.Type.Equals("Directory", StringComparison.OrdinalIgnoreCase) ? CloudStorageObjectType.Directory : CloudStorageObjectType.File)).ToList<ICloudStorageObject>();

                    Logger?.LogDebug("GET list successful for path '{Path}', returned {Count} items.", path, objects.Count);
                    return new CloudStorageObjectCollection(objects, null, bucketName, path);
                }
            }
            catch (HttpRequestException ex)
            {
                // HTTP failures are mapped to typed exceptions by status code through
                // ConvertHttpException. JSON and other failures are wrapped in TorraRixException
                // with the path.
                Logger?.LogError(ex, "HTTP error listing objects for path '{Path}'", path);
                throw ConvertHttpException(ex, $"Error listing objects at '{path}'", ex.StatusCode);
            }
            catch (JsonException ex)
            {
                Logger?.LogError(ex, "JSON error parsing list response for path '{Path}'", path);
                throw new TorraRixException($"Error parsing server response for '{path}'.", ex, TorraRixExceptionLevel.Warning);
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Error listing objects for path '{Path}'", path);
                throw new TorraRixException($"Error getting storage objects for path '{path}'.", ex, TorraRixExceptionLevel.Warning);
            }
        }

        /// <summary>
        /// Uploads a seekable stream in chunks. It registers the transfer and resolves any existing
        /// object of the same name by skipping, renaming or resuming. It then sends the missing
        /// chunks with bounded parallelism, reads the result back with HEAD and, when enabled,
        /// compares SHA-256 hashes with the server. On failure it marks the transfer failed, and it
        /// deletes the server object only for cancellation or a checksum mismatch.
        /// </summary>
        [NotLoggable]
        public override async Task<ObjectMetadata> UploadObjectAsync(
            ICloudAccount account,
            string storageName,
            string key,
            Stream stream,
            TransferOptions options,
            CancellationToken cancellationToken = default,
            IProgress<ITransferProgress>? progress = null,
            string? id = null,
            string? name = null)
        {
            // Seeking is required because chunks are read at arbitrary offsets and the stream
            // length decides the chunk count.
            if (!stream.CanSeek)
                throw new NotSupportedException("Stream must be seekable for chunked upload.");

            long totalSize = stream.Length;
            var relativeUrl = BuildRelativeUrl(storageName + "/" + key);
            var requestUri = "/api/" + relativeUrl;
            // A caller-supplied id lets outside code pause or cancel this upload through the
            // client transfer methods, using a key it already knows.
            var transferId = string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString() : id;

            var progressTracker = new TransferProgressTracker(transferId, totalSize, progress);
            // Registered before conflict resolution, so a failure there still updates this
            // transfer's state in the catch block.
            _transferManager.StartTransfer(transferId, totalSize);

            try
            {
                progressTracker.ReportStarting();

                // Check for file conflict before starting upload
                var (effectiveKey, isSkipped, resumeFromByte) = await ResolveFileConflictAsync(
                    account,
                    storageName,
                    key,
                    stream,
                    cancellationToken);

                // A skip reports the existing object's size as completed and returns its metadata
                // without sending any bytes.
                if (isSkipped)
                {
                    var existingMeta = await GetObjectMetadata(account, storageName, key, cancellationToken, null);
                    progressTracker.ReportCompleted(existingMeta.Size);
                    _transferManager.CompleteTransfer(transferId);
                    GlobalTransferHelper.CompleteTransfer(transferId);
                    return existingMeta;
                }

                // KeepBoth may have renamed the key, for example a/b.txt to a/b (1).txt. The URL
                // is rebuilt so chunks and metadata target the new name.
                if (effectiveKey != key)
                {
                    key = effectiveKey;
                    relativeUrl = BuildRelativeUrl(storageName + "/" + key);
                    requestUri = "/api/" + relativeUrl;
                }

                // A zero-length source goes as one PUT with an empty body, skipping chunking and
                // checksum verification, and its metadata is read back.
                if (stream.Length == 0)
                {
                    using var emptyContent = new ByteArrayContent(new byte[0]);
                    using var response = await ExecuteRequestWithFallback<ObjectMetadata>(account, async (client) =>
                        await client.PutAsync(requestUri, emptyContent, cancellationToken),
                        "UploadObject_ZeroLength");
                    response.EnsureSuccessStatusCode();
                    progressTracker.ReportCompleted(0);
                    return await GetObjectMetadata(account, storageName, key, cancellationToken, null);
                }

                // Chunks default to 16 MiB. Up to four times ConcurrentChunks chunks run at once,
                // so 4 gives 16. With 0 the window is 0, so each chunk is awaited before the next
                // one starts.
                int chunkSize = options.ChunkSize > 0 ? options.ChunkSize : 16 * 1024 * 1024;
                int maxConcurrency = options.ConcurrentChunks * 4;
                var tasks = new List<Task>();

                // Example: 40 MiB with 16 MiB chunks gives three chunks of 16, 16 and 8 MiB.
                int chunkCount = (int)Math.Ceiling((double)totalSize / chunkSize);
                for (int i = 0; i < chunkCount; i++)
                {
                    long chunkStart = (long)i * chunkSize;
                    int currentChunkSize = (int)Math.Min(chunkSize, totalSize - chunkStart);
                    
                    // On resume, only chunks lying wholly below resumeFromByte are skipped, and
                    // they still count as progress. Example: resuming at 20 MiB with 16 MiB chunks
                    // skips chunk 0. Chunk 1, from 16 to 32 MiB, crosses the boundary and is sent
                    // in full.
                    if (resumeFromByte > 0 && chunkStart + currentChunkSize <= resumeFromByte)
                    {
                        progressTracker.ReportChunkCompleted(currentChunkSize);
                        continue;
                    }

                    var uploadTask = UploadChunkAsync(account, requestUri, stream, chunkStart, currentChunkSize, progressTracker, cancellationToken, transferId);
                    tasks.Add(uploadTask);

                    // Sliding window: when it is full, wait for any chunk to finish and await it.
                    // A failure in that chunk surfaces here, ends the loop and reaches the catch,
                    // while other chunks may still be running.
                    if (tasks.Count >= maxConcurrency)
                    {
                        var finished = await Task.WhenAny(tasks);
                        tasks.Remove(finished);
                        await finished;
                    }
                }

                // All remaining chunks must finish before the metadata HEAD; one failed chunk
                // fails the whole upload.
                await Task.WhenAll(tasks);
                var meta = await GetObjectMetadata(account, storageName, key, cancellationToken, null);

                // Verify checksum if enabled
                if (Options!.VerifyChecksum && stream.CanSeek)
                {
                    var localHash = await ChecksumHelper.ComputeSha256Async(stream, cancellationToken);
                    var serverHash = await GetServerChecksumAsync(account, storageName, key, cancellationToken);
                    
                    // A mismatch throws with code CHECKSUM_MISMATCH. The catch below treats that
                    // as a client-side error and deletes the uploaded object.
                    if (!string.Equals(localHash, serverHash, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new TorraRixValidationException($"Checksum mismatch after upload for '{key}'. Local: {localHash}, Server: {serverHash}", "CHECKSUM_MISMATCH");
                    }

                    meta.Sha256Checksum = localHash;
                    Logger?.LogDebug("Upload checksum verified for '{Key}': {Hash}", key, localHash);
                }

                progressTracker.ReportCompleted(meta.Size);
                _transferManager.CompleteTransfer(transferId);
                GlobalTransferHelper.CompleteTransfer(transferId);

                return meta;
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Error in upload process for key '{Key}'", key);
                
                // The manager's state is updated directly so GetClientTransferStatus shows the
                // failure and its message.
                var state = _transferManager.GetTransferState(transferId);
                if (state != null)
                {
                    state.Status = "failed";
                    state.ErrorMessage = ex.Message;
                    state.EndTime = DateTime.UtcNow;
                }
                
                progressTracker.ReportFailed(ex);

                // Only cleanup on client-side errors; keep partial file on connection/server errors for resume
                bool isClientSideError = ex is OperationCanceledException ||
                    ex is TorraRixValidationException { ErrorCode: "CHECKSUM_MISMATCH" };
                // Cancellation and a checksum mismatch delete the object via
                // TryCleanupFailedUploadAsync. Any other error leaves the partial data, so a later
                // upload of the same source can resume through ResolveFileConflictAsync.
                if (isClientSideError)
                {
                    await TryCleanupFailedUploadAsync(account, storageName, key);
                }
                else
                {
                    Logger?.LogInformation("Keeping partial upload for '{Key}' on server for resume", key);
                }

                // TorraRix exceptions, including the checksum one, pass through unchanged;
                // everything else is wrapped with the key.
                if (ex is TorraRixException) throw;
                throw new TorraRixException($"Error uploading object '{key}'.", ex, TorraRixExceptionLevel.Warning);
            }
        }

        /// <summary>
        /// Sends one chunk. It checks pause and cancellation, reads the chunk's bytes from the
        /// shared source stream, and PUTs them with a Content-Range header through
        /// ExecuteRequestWithFallback. It then reports progress, throttles and adds to the
        /// transfer's byte count. Example: offset 16777216, size 8388608 and total 25165824 give
        /// bytes 16777216-25165823/25165824.
        /// </summary>
        private async Task UploadChunkAsync(
            ICloudAccount account,
            string url,
            Stream sourceStream,
            long offset,
            int size,
            TransferProgressTracker progressTracker,
            CancellationToken cancellationToken,
            string? transferId = null)
        {
            if (!string.IsNullOrEmpty(transferId))
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Only a cancellation from the global helper stops the chunk; any other
                    // exception it throws is ignored.
                    GlobalTransferHelper.WaitIfPausedAndCheckCancellation(transferId, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                }

                var transferState = _transferManager.GetTransferState(transferId);
                if (transferState != null)
                {
                    // Waits on the transfer's pause event until it is resumed or the token is
                    // cancelled, then honours a status of cancelled.
                    transferState.PauseEvent.Wait(cancellationToken);
                    if (transferState.Status == "cancelled")
                    {
                        throw new OperationCanceledException("Transfer was cancelled");
                    }
                }
            }

            // The whole chunk is held in memory, so memory use grows with chunk size times the
            // number of chunks in flight.
            var buffer = new byte[size];
            // Seek and read must happen together. Parallel chunks share one stream and one
            // position, and the lock stops another chunk from moving it between the two calls.
            lock (sourceStream)
            {
                sourceStream.Seek(offset, SeekOrigin.Begin);
                sourceStream.ReadExactly(buffer, 0, size);
            }

            // Content is built inside the delegate because ExecuteRequestWithFallback may call it
            // once per protocol and URL, and each attempt disposes its request together with its
            // content.
            using var response = await ExecuteRequestWithFallback<object>(account, async (client) =>
            {
                var content = new ByteArrayContent(buffer);

                content.Headers.Add("Content-Range", $"bytes {offset}-{offset + size - 1}/{progressTracker.TotalSize}");

                using var request = new HttpRequestMessage(HttpMethod.Put, url) { Content = content };
                return await client.SendAsync(request, cancellationToken);
            }, "UploadChunk");
            // Any non-2xx status throws HttpRequestException, which fails this chunk and, through
            // the sliding window, the whole upload.
            response.EnsureSuccessStatusCode();
            progressTracker.ReportChunkCompleted(size);
            // Throttling uses the tracker's total bytes since start, so the cap applies across all
            // parallel chunks rather than to each chunk.
            await progressTracker.ThrottleIfNeededAsync(Options!.MaxBytesPerSecond, cancellationToken);

            if (!string.IsNullOrEmpty(transferId))
            {
                var state = _transferManager.GetTransferState(transferId);
                if (state != null)
                {
                    // Parallel chunks update the same state object, so the addition is serialized
                    // on the manager instance.
                    lock (_transferManager)
                    {
                        state.TransferredBytes += size;
                    }
                }
            }
        }

        /// <summary>
        /// Downloads an object into the caller's stream. A HEAD request gives the size, which
        /// decides between one streaming GET and parallel Range requests. The result may then be
        /// checked against the server's SHA-256. On any failure the transfer is marked and the
        /// partial output is removed or truncated.
        /// </summary>
        [NotLoggable]
        public async Task<ObjectMetadata> DownloadObjectAsync(
            ICloudAccount account,
            string storageName,
            string key,
            Stream stream,
            TransferOptions options,
            CancellationToken cancellationToken = default,
            IProgress<ITransferProgress>? progress = null,
            string? id = null,
            string? name = null)
        {
            options.ValidateProperties();
            Logger?.LogDebug("DownloadObjectAsync called for key '{Key}'. Progress parameter is {ProgressStatus}",
                key, progress == null ? "NULL" : "NOT NULL");

            var relativeUrl = BuildRelativeUrl(storageName + "/" + key);
            var requestUri = "/api/" + relativeUrl;
            var transferId = !string.IsNullOrEmpty(id) ? id : Guid.NewGuid().ToString();
            Logger?.LogDebug("Starting GET download for '{RequestUri}'", requestUri);

            TransferProgressTracker? progressTracker = null;

            try
            {
                ObjectMetadata metadata;
                try
                {
                    // The size from the HEAD request is needed up front, so a missing object or a
                    // failed HEAD aborts before anything is written.
                    metadata = await GetObjectMetadata(account, storageName, key, cancellationToken, null);
                }
                catch (Exception metaEx)
                {
                    Logger?.LogError(metaEx, "Failed to get metadata for download progress tracking");
                    throw;
                }

                long objectSize = metadata.Size;
                // Download chunks default to 1 MiB, smaller than the 16 MiB upload default.
                int chunkSize = options.ChunkSize > 0 ? options.ChunkSize : 1 * 1024 * 1024;

                _transferManager.StartTransfer(transferId, objectSize);
                progressTracker = new TransferProgressTracker(transferId, objectSize, progress);
                progressTracker.ReportStarting();

                // Objects up to 100 chunks long use one GET. With 1 MiB chunks, a 100 MiB object
                // streams in one request, and a 150 MiB object uses 150 Range requests written at
                // their offsets.
                if (objectSize <= chunkSize || objectSize <= chunkSize * 100)
                {
                    await DownloadSingleStreamWithFallback(account, requestUri, stream, progressTracker, cancellationToken, transferId);
                }
                else
                {
                    // The parallel path sets stream.Position for each chunk, so it needs a
                    // seekable destination. ConcurrentChunks is the number of chunks in flight.
                    await DownloadInChunksWithFallback(account, requestUri, stream, objectSize, chunkSize,
                        options.ConcurrentChunks, progressTracker, cancellationToken, transferId);
                }
                Logger?.LogInformation("GET download completed for '{RelativeUrl}'. Total bytes read: {Bytes}", relativeUrl, objectSize);

                // The server hash is fetched whenever verification is on. If the destination
                // cannot be read back, the server hash is recorded without a local check.
                if (Options!.VerifyChecksum)
                {
                    var serverHash = await GetServerChecksumAsync(account, storageName, key, cancellationToken);
                    if (stream.CanSeek && stream.CanRead)
                    {
                        var localHash = await ChecksumHelper.ComputeSha256Async(stream, cancellationToken);
                        if (!string.Equals(localHash, serverHash, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new TorraRixValidationException($"Checksum mismatch after download for '{key}'. Local: {localHash}, Server: {serverHash}", "CHECKSUM_MISMATCH");
                        }
                        metadata.Sha256Checksum = localHash;
                        Logger?.LogDebug("Download checksum verified for '{Key}': {Hash}", key, localHash);
                    }
                    else
                    {
                        // Cannot verify locally but trust server checksum
                        Logger?.LogWarning("Download stream is not seekable or readable, cannot verify checksum locally for '{Key}'. Using server hash.", key);
                        metadata.Sha256Checksum = serverHash;
                    }
                }

                progressTracker.ReportCompleted(objectSize);
                _transferManager.CompleteTransfer(transferId);
                GlobalTransferHelper.CompleteTransfer(transferId);

                return metadata;
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
            {
                // This clause takes an OperationCanceledException whose token equals the caller's.
                // When the caller passed no token, an exception carrying no token also matches, so
                // a cancellation through the transfer manager lands here too.
                Logger?.LogWarning("Download cancelled for key '{Key}'", key);
                
                var state = _transferManager.GetTransferState(transferId);
                if (state != null)
                {
                    state.Status = "cancelled";
                    state.EndTime = DateTime.UtcNow;
                }

                progressTracker?.ReportFailed(ex);
                // Cleanup closes and deletes a file destination, so the caller's FileStream cannot
                // be used after a failed download.
                TryCleanupFailedDownload(stream);
                throw;
            }
            catch (HttpRequestException ex)
            {
                Logger?.LogError(ex, "HTTP error downloading object '{Key}'", key);
                
                var state = _transferManager.GetTransferState(transferId);
                if (state != null)
                {
                    state.Status = "failed";
                    state.ErrorMessage = ex.Message;
                    state.EndTime = DateTime.UtcNow;
                }
                
                progressTracker?.ReportFailed(ex);
                TryCleanupFailedDownload(stream);
                // A cancellation wrapped in an HttpRequestException is unwrapped and rethrown as
                // it is; other HTTP errors are mapped to typed exceptions by status.
                if (ex.InnerException is OperationCanceledException oce)
                {
                    throw oce;
                }
                throw ConvertHttpException(ex, $"Error downloading object '{key}'", ex.StatusCode);
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Error downloading object '{Key}'", key);
                
                var state = _transferManager.GetTransferState(transferId);
                if (state != null)
                {
                    state.Status = "failed";
                    state.ErrorMessage = ex.Message;
                    state.EndTime = DateTime.UtcNow;
                }
                
                progressTracker?.ReportFailed(ex);
                TryCleanupFailedDownload(stream);
                throw new TorraRixException($"Error downloading object '{key}'.", ex, TorraRixExceptionLevel.Warning);
            }
        }

        /// <summary>
        /// Opens a ranged read and returns the live response stream, which the caller owns and must
        /// dispose. Example: start 100 and end 199 send bytes=100-199. An end of 0, or one below
        /// start, sends bytes=100-, which reads to the end of the object.
        /// </summary>
        [NotLoggable]
        protected override async Task<Stream> GetObjectStreamAsync(ICloudAccount account, string? storageName, string key, long start, long end, string? id = null, CancellationToken cancellationToken = default)
        {
            var relativeUrl = BuildRelativeUrl(storageName + "/" + key);
            var requestUri = "/api/" + relativeUrl;
            Logger?.LogDebug("GetObjectStreamAsync called for '{RequestUri}', Range: bytes={Start}-{End}", requestUri, start, end);

            try
            {
                var response = await ExecuteRequestWithFallback<Stream>(account, async (client) =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
                    long? rangeEnd = end > 0 && end >= start ? end : null;
                    request.Headers.Range = new RangeHeaderValue(start, rangeEnd);
                    return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                }, "GetObjectStream");

                if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.PartialContent)
                {
                    var errorDetail = await TryReadErrorDetail(response);
                    Logger?.LogError("GetObjectStream failed for '{RelativeUrl}'. Status: {StatusCode}. Detail: {ErrorDetail}", relativeUrl, response.StatusCode, errorDetail);
                    // The response is disposed before throwing, because its stream will not be
                    // handed out.
                    response.Dispose();
                    throw ConvertHttpException(null, $"GetObjectStream failed for '{key}'. {errorDetail}".Trim(), response.StatusCode);
                }

                Logger?.LogDebug("GetObjectStream successful for '{RelativeUrl}', returning response stream.", relativeUrl);
                return await response.Content.ReadAsStreamAsync(cancellationToken);
            }
            catch (HttpRequestException ex)
            {
                Logger?.LogError(ex, "HTTP error getting object stream for '{Key}'", key);
                if (ex.InnerException is OperationCanceledException oce)
                {
                    throw oce;
                }
                throw ConvertHttpException(ex, $"Error getting object stream for '{key}'", ex.StatusCode);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Error getting object stream for '{Key}'", key);
                throw new TorraRixException($"Error getting object stream for '{key}'.", ex, TorraRixExceptionLevel.Warning);
            }
        }

        /// <summary>
        /// Reads metadata with a HEAD request. Size comes from Content-Length, or 0 when absent;
        /// the modification time comes from Last-Modified, or DateTime.MinValue when absent. A 404
        /// becomes TorraRixNotFoundException with code NOT_FOUND. The upload, download and folder
        /// code use this method for sizes and results.
        /// </summary>
        protected override async Task<ObjectMetadata> GetObjectMetadata(ICloudAccount account, string? storageName, string key, CancellationToken cancellationToken = default, string? id = null)
        {
            var relativeUrl = BuildRelativeUrl(storageName + "/" + key);
            var requestUri = "/api/" + relativeUrl;
            Logger?.LogDebug("GetObjectMetadata (HEAD) called for '{RequestUri}'", requestUri);

            try
            {
                var response = await ExecuteRequestWithFallback<ObjectMetadata>(account, async (client) =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Head, requestUri);
                    return await client.SendAsync(request, cancellationToken);
                }, "GetObjectMetadata");
                using (response)
                {
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        Logger?.LogInformation("GetObjectMetadata: Object not found at '{RequestUri}'", requestUri);
                        throw new TorraRixNotFoundException($"Object not found: {key}", "NOT_FOUND");
                    }
                    if (!response.IsSuccessStatusCode)
                    {
                        var errorDetail = await TryReadErrorDetail(response);
                        Logger?.LogError("GetObjectMetadata failed for '{RelativeUrl}'. Status: {StatusCode}. Detail: {ErrorDetail}", relativeUrl, response.StatusCode, errorDetail);
                        throw ConvertHttpException(null, $"GetObjectMetadata failed for '{key}'. {errorDetail}".Trim(), response.StatusCode);
                    }

                    long size = response.Content.Headers.ContentLength ?? 0;
                    DateTimeOffset? lastModified = response.Content.Headers.LastModified;
                    Logger?.LogDebug("GetObjectMetadata successful for '{RelativeUrl}'. Size: {Size}, LastModified: {LastModified}", relativeUrl, size, lastModified);

                    return new ObjectMetadata
                    {
                        Size = size,
                        ModifiedDateUtc = lastModified?.UtcDateTime ?? DateTime.MinValue
                    };
                }
            }
            catch (HttpRequestException ex)
            {
                Logger?.LogError(ex, "HTTP error getting metadata for '{Key}'", key);
                if (ex.InnerException is OperationCanceledException oce)
                {
                    throw oce;
                }
                throw ConvertHttpException(ex, $"Error getting metadata for '{key}'", ex.StatusCode);
            }
            catch (TorraRixNotFoundException)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Error getting metadata for '{Key}'", key);
                throw new TorraRixException($"Error getting metadata for '{key}'.", ex, TorraRixExceptionLevel.Warning);
            }
        }

        /// <summary>
        /// Fetches the server's SHA-256 from GET /api/checksum/ followed by the encoded bucket and
        /// key, and takes the sha256 property of the JSON body. A non-2xx status throws
        /// HttpRequestException, and a missing property makes GetProperty throw. Nothing is caught
        /// here, so the caller's error handling applies.
        /// </summary>
        private async Task<string> GetServerChecksumAsync(ICloudAccount account, string? storageName, string key, CancellationToken cancellationToken)
        {
            var relativeUrl = BuildRelativeUrl(storageName + "/" + key);
            var requestUri = "/api/checksum/" + relativeUrl;
            
            Logger?.LogDebug("Requesting server checksum for '{RequestUri}'", requestUri);

            var response = await ExecuteRequestWithFallback<object>(account, async (client) =>
                await client.GetAsync(requestUri, cancellationToken),
                "GetServerChecksum");
            using (response)
            {
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync(cancellationToken);
                using (var doc = JsonDocument.Parse(json))
                {
                    var serverHash = doc.RootElement.GetProperty("sha256").GetString()!;
                    Logger?.LogDebug("Server checksum for '{RelativeUrl}': {Hash}", relativeUrl, serverHash);
                    return serverHash;
                }
            }
        }

        #endregion

        #region File Conflict Helpers

        /// <summary>
        /// Checks existence with HEAD: any 2xx means present. Every error, including a network
        /// failure, is logged and reported as absent.
        /// </summary>
        private async Task<bool> CheckFileExistsOnServerAsync(ICloudAccount account, string? storageName, string key, CancellationToken cancellationToken)
        {
            var relativeUrl = BuildRelativeUrl(storageName + "/" + key);
            var requestUri = "/api/" + relativeUrl;

            try
            {
                var response = await ExecuteRequestWithFallback<object>(account, async (client) =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Head, requestUri);
                    return await client.SendAsync(request, cancellationToken);
                }, "CheckFileExists");
                using (response)
                {
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                Logger?.LogWarning(ex, "Failed to check file existence for '{Key}', assuming not exists", key);
                return false;
            }
        }

        /// <summary>
        /// The same HEAD, but it also returns Content-Length, or 0 when absent. Errors again count
        /// as not existing, which makes the upload start from scratch.
        /// </summary>
        private async Task<(bool Exists, long Size)> CheckFileExistsWithSizeAsync(ICloudAccount account, string? storageName, string key, CancellationToken cancellationToken)
        {
            var relativeUrl = BuildRelativeUrl(storageName + "/" + key);
            var requestUri = "/api/" + relativeUrl;

            try
            {
                var response = await ExecuteRequestWithFallback<object>(account, async (client) =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Head, requestUri);
                    return await client.SendAsync(request, cancellationToken);
                }, "CheckFileExistsWithSize");
                using (response)
                {
                    if (response.IsSuccessStatusCode)
                    {
                        var size = response.Content.Headers.ContentLength ?? 0;
                        return (true, size);
                    }
                    return (false, 0);
                }
            }
            catch (Exception ex)
            {
                Logger?.LogWarning(ex, "Failed to check file existence/size for '{Key}', assuming not exists", key);
                return (false, 0);
            }
        }

        /// <summary>
        /// Builds the first free name of the form name (n).ext in the same folder. Example:
        /// docs/report.pdf tries docs/report (1).pdf, then (2), up to (100); after that a UTC
        /// timestamp replaces the counter without another check. A failed existence check counts as
        /// free, so that name is taken.
        /// </summary>
        private async Task<string> GenerateUniqueKeyAsync(ICloudAccount account, string? storageName, string key, CancellationToken cancellationToken)
        {
            var directory = key.Contains('/') ? key.Substring(0, key.LastIndexOf('/') + 1) : "";
            var fileName = Path.GetFileNameWithoutExtension(key.Split('/').Last());
            var extension = Path.GetExtension(key.Split('/').Last());

            for (int counter = 1; counter <= 100; counter++)
            {
                var candidateKey = $"{directory}{fileName} ({counter}){extension}";
                var exists = await CheckFileExistsOnServerAsync(account, storageName, candidateKey, cancellationToken);
                if (!exists)
                {
                    Logger?.LogInformation("KeepBoth: Renamed '{OriginalKey}' to '{NewKey}'", key, candidateKey);
                    return candidateKey;
                }
            }

            var fallbackKey = $"{directory}{fileName} ({DateTime.UtcNow:yyyyMMddHHmmss}){extension}";
            Logger?.LogWarning("KeepBoth: Exhausted 100 rename attempts for '{Key}', using timestamp: '{FallbackKey}'", key, fallbackKey);
            return fallbackKey;
        }

        /// <summary>
        /// Decides how an upload treats an existing object, returning the key to use, whether to
        /// skip, and the byte offset to resume from. A missing object means a fresh upload. A
        /// smaller object whose bytes match the source's first bytes means resume. Otherwise
        /// FileExistsAction decides. Example: 10 MiB on the server, a 25 MiB source and a matching
        /// prefix hash give (key, false, 10485760).
        /// </summary>
        private async Task<(string EffectiveKey, bool IsSkipped, long ResumeFromByte)> ResolveFileConflictAsync(
            ICloudAccount account,
            string? storageName,
            string key,
            Stream sourceStream,
            CancellationToken cancellationToken)
        {
            var (exists, existingSize) = await CheckFileExistsWithSizeAsync(account, storageName, key, cancellationToken);
            
            if (!exists)
            {
                return (key, false, 0);
            }

            long sourceSize = sourceStream.Length;
            
            // A smaller file is resumed only when it holds the source's first bytes; any other
            // file of that name is handled as an existing file below.
            if (existingSize > 0 && existingSize < sourceSize && string.Equals(
                await GetServerChecksumAsync(account, storageName, key, cancellationToken),
                await ChecksumHelper.ComputeSha256Async(sourceStream, existingSize, cancellationToken),
                StringComparison.OrdinalIgnoreCase))
            {
                // The resume offset equals the server's size, so the chunk loop in
                // UploadObjectAsync skips every chunk that lies wholly inside it.
                Logger?.LogInformation(
                    "Resume: '{Key}' has {ExistingSize}/{SourceSize} bytes on server, resuming from byte {ExistingSize}",
                    key, existingSize, sourceSize, existingSize);
                return (key, false, existingSize);
            }

            var action = Options!.FileExistsAction;

            // When the option holds the enum's default value, the upload writes to the same key.
            if (action == default(FileExistsAction))
            {
                return (key, false, 0);
            }

            // SkipIfSame hashes the whole source and the server object. Identical content is
            // skipped; different content overwrites the same key.
            if (action == FileExistsAction.SkipIfSame)
            {
                var serverHash = await GetServerChecksumAsync(account, storageName, key, cancellationToken);
                var localHash = await ChecksumHelper.ComputeSha256Async(sourceStream, cancellationToken);
                
                if (string.Equals(localHash, serverHash, StringComparison.OrdinalIgnoreCase))
                {
                    Logger?.LogInformation("SkipIfSame: File '{Key}' is identical (SHA256: {Hash}), skipping upload", key, localHash);
                    return (key, true, 0);
                }
                
                Logger?.LogInformation("SkipIfSame: File '{Key}' differs (local: {LocalHash}, server: {ServerHash}), overwriting", key, localHash, serverHash);
                return (key, false, 0);
            }

            // KeepBoth uploads under a new numbered key and leaves the existing object untouched.
            if (action == FileExistsAction.KeepBoth)
            {
                var newKey = await GenerateUniqueKeyAsync(account, storageName, key, cancellationToken);
                return (newKey, false, 0);
            }

            // Any other action value uploads under the original key.
            return (key, false, 0);
        }

        /// <summary>
        /// Deletes a failed upload's server object using its own 30-second token instead of the
        /// caller's, so cleanup still runs after the caller cancelled. A failure only logs a
        /// warning.
        /// </summary>
        private async Task TryCleanupFailedUploadAsync(ICloudAccount account, string? storageName, string key)
        {
            try
            {
                using var cleanupCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                Logger?.LogWarning("Attempting cleanup of failed upload: {StorageName}/{Key}", storageName, key);
                await DeleteObjectAsync(account, storageName, key, cleanupCts.Token);
                Logger?.LogInformation("Successfully cleaned up failed upload: {StorageName}/{Key}", storageName, key);
            }
            catch (Exception cleanupEx)
            {
                Logger?.LogWarning(cleanupEx, "Failed to cleanup partial upload '{StorageName}/{Key}'. Manual cleanup may be required.", storageName, key);
            }
        }

        /// <summary>
        /// Removes partial download output. A FileStream is closed and its file deleted, a seekable
        /// writable stream is truncated to zero, and any other stream is left with a warning.
        /// Exceptions are logged, never thrown.
        /// </summary>
        private void TryCleanupFailedDownload(Stream stream)
        {
            try
            {
                if (stream is FileStream fileStream)
                {
                    var filePath = fileStream.Name;
                    try { fileStream.Close(); } catch { }
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                        Logger?.LogInformation("Deleted partial/corrupt download file: {FilePath}", filePath);
                    }
                }
                else if (stream != null && stream.CanSeek && stream.CanWrite)
                {
                    stream.SetLength(0);
                    stream.Flush();
                    Logger?.LogInformation("Truncated partial/corrupt download stream to zero length");
                }
                else
                {
                    Logger?.LogWarning("Cannot cleanup download stream (not seekable/writable). Partial data may remain.");
                }
            }
            catch (Exception cleanupEx)
            {
                Logger?.LogWarning(cleanupEx, "Failed to cleanup partial download");
            }
        }

        #endregion

        #region Object Management

        /// <summary>
        /// Deletes with HTTP DELETE. A 404 counts as success, so deleting something already gone is
        /// not an error; a second delete of the same key returns quietly.
        /// </summary>
        protected override async Task DeleteObjectAsync(ICloudAccount account, string storageName, string? key, CancellationToken cancellationToken = default, IProgress<ITransferProgress>? progress = null, string? id = null)
        {
            var relativeUrl = BuildRelativeUrl(storageName + "/" + key);
            var requestUri = "/api/" + relativeUrl;
            Logger?.LogDebug("DeleteObjectAsync (DELETE) called for '{RequestUri}'", requestUri);

            try
            {
                var response = await ExecuteRequestWithFallback<object>(account, async (client) =>
                    await client.DeleteAsync(requestUri, cancellationToken),
                    "DeleteObject");
                using (response)
                {
                    if (response.StatusCode != HttpStatusCode.NotFound && response.StatusCode != HttpStatusCode.NoContent && !response.IsSuccessStatusCode)
                    {
                        var errorDetail = await TryReadErrorDetail(response);
                        Logger?.LogError("Delete failed for '{RelativeUrl}'. Status: {StatusCode}. Detail: {ErrorDetail}", relativeUrl, response.StatusCode, errorDetail);
                        throw ConvertHttpException(null, $"Delete failed for '{key}'. {errorDetail}".Trim(), response.StatusCode);
                    }
                    Logger?.LogInformation("DELETE successful (or object not found) for '{RelativeUrl}'. Status: {StatusCode}", relativeUrl, response.StatusCode);
                }
            }
            catch (HttpRequestException ex)
            {
                Logger?.LogError(ex, "HTTP error deleting object '{Key}'", key);
                if (ex.InnerException is OperationCanceledException oce)
                {
                    throw oce;
                }
                throw ConvertHttpException(ex, $"Error deleting object '{key}'", ex.StatusCode);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Error deleting object '{Key}'", key);
                throw new TorraRixException($"Error deleting object '{key}'.", ex, TorraRixExceptionLevel.Warning);
            }
        }

        /// <summary>
        /// Creates a folder by PUTting an empty body to the folder path with a trailing slash, so
        /// folder new at the bucket root becomes new/. It then reads the folder's metadata back
        /// with HEAD. An empty combined path gets no slash.
        /// </summary>
        protected override async Task<ObjectMetadata> CreateFolderAsync(ICloudAccount account, string? storageName, string path, string folderName, CancellationToken cancellationToken = default, string? id = null)
        {
            Logger?.LogDebug("CreateFolderAsync called for path: {Path}, folderName: {FolderName}", path, folderName);
            var combinedPath = Path.Combine(path ?? string.Empty, folderName ?? string.Empty);
            if (!combinedPath.EndsWith('/') && !string.IsNullOrEmpty(combinedPath))
            {
                combinedPath += "/";
            }
            var relativeUrl = BuildRelativeUrl(storageName + "/" + combinedPath);
            var requestUri = "/api/" + relativeUrl;
            Logger?.LogDebug("Calling PUT to create folder '{RequestUri}'", requestUri);

            try
            {
                var response = await ExecuteRequestWithFallback<ObjectMetadata>(account, async (client) =>
                {
                    using var content = new StringContent("", Encoding.UTF8, "application/octet-stream");
                    return await client.PutAsync(requestUri, content, cancellationToken);
                }, "CreateFolder");
                using (response)
                {
                    if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.Created && !response.IsSuccessStatusCode)
                    {
                        var errorDetail = await TryReadErrorDetail(response);
                        Logger?.LogError("Create folder failed for '{RelativeUrl}'. Status: {StatusCode}. Detail: {ErrorDetail}", relativeUrl, response.StatusCode, errorDetail);
                        throw ConvertHttpException(null, $"Create folder failed for '{combinedPath}'. {errorDetail}".Trim(), response.StatusCode);
                    }
                    Logger?.LogInformation("Create folder successful (or already exists) for '{RelativeUrl}'. Status: {StatusCode}", relativeUrl, response.StatusCode);
                    return await GetObjectMetadata(account, storageName, combinedPath, cancellationToken);
                }
            }
            catch (HttpRequestException ex)
            {
                Logger?.LogError(ex, "HTTP error creating folder '{CombinedPath}'", combinedPath);
                if (ex.InnerException is OperationCanceledException oce)
                {
                    throw oce;
                }
                throw ConvertHttpException(ex, $"Error creating folder '{combinedPath}'", ex.StatusCode);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Error creating folder '{CombinedPath}'", combinedPath);
                throw new TorraRixException($"Error creating folder '{combinedPath}'.", ex, TorraRixExceptionLevel.Warning);
            }
        }

        #endregion

        #region P2P Transfer Methods

        /// <summary>
        /// Asks the source account's server to run a transfer to another server and returns the id
        /// the server assigns. Besides the paths, the request body carries this instance's
        /// signaling URL, the static user token, the conflict action and the bandwidth cap. Error
        /// statuses and a missing id throw TorraRixException, which passes through; other
        /// exceptions are wrapped.
        /// </summary>
        public async Task<string> InitiatePeerToPeerTransferAsync(
            ICloudAccount sourceAccount,
            string sourceBucket,
            string sourcePath,
            string targetServerUrl,
            string targetBucket,
            string targetPath,
            bool overwrite = false,
            int chunkSizeMB = 64,
            CancellationToken cancellationToken = default,
            Guid? targetCloudAccountId = null)
        {
            // VerifyChecksum is not set here, so the request keeps its default of true whatever
            // Options.VerifyChecksum says.
            var request = new P2PTransferRequest(sourceBucket, sourcePath, targetServerUrl, targetBucket, targetPath, overwrite, chunkSizeMB)
            {
                TargetCloudAccountId = targetCloudAccountId,
                SignalingUserToken = DefaultUserToken,
                SignalingUrl = _signalingBaseUrl ?? DefaultSignalingUrl,
                FileExistsAction = Options!.FileExistsAction,
                MaxBytesPerSecond = Options.MaxBytesPerSecond,
            };

            Logger?.LogInformation("Initiating P2P transfer from {SourceBucket}/{SourcePath} to {TargetServerUrl}/{TargetBucket}/{TargetPath}",
                sourceBucket, sourcePath, targetServerUrl, targetBucket, targetPath);

            try
            {
                var response = await ExecuteRequestWithFallback<P2PTransferResponse>(sourceAccount, async (client) =>
                {
                    // Serialized inside the delegate so every fallback attempt gets fresh content.
                    var jsonPayload = JsonSerializer.Serialize(request, _jsonOptions);
                    using var content = new StringContent(jsonPayload, Encoding.UTF8, new MediaTypeHeaderValue("application/json"));
                    return await client.PostAsync("/api/p2p/transfer/initiate", content, cancellationToken);
                }, "InitiateP2PTransfer");
                using (response)
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var errorDetail = await TryReadErrorDetail(response);
                        throw new TorraRixException($"Failed to initiate P2P transfer. Status: {response.StatusCode}. Detail: {errorDetail}", TorraRixExceptionLevel.Warning);
                    }

                    var transferResponse = await JsonSerializer.DeserializeAsync<P2PTransferResponse>(
                        await response.Content.ReadAsStreamAsync(cancellationToken), _jsonOptions, cancellationToken);

                    if (transferResponse?.TransferId == null)
                    {
                        throw new TorraRixException("Invalid response from server - missing transfer ID", TorraRixExceptionLevel.Warning);
                    }

                    Logger?.LogInformation("P2P transfer initiated successfully. Transfer ID: {TransferId}", transferResponse.TransferId);
                    return transferResponse.TransferId;
                }
            }
            catch (Exception ex) when (!(ex is TorraRixException))
            {
                Logger?.LogError(ex, "Error initiating P2P transfer");
                throw new TorraRixException("Failed to initiate P2P transfer", ex, TorraRixExceptionLevel.Warning);
            }
        }

        /// <summary>
        /// Reads the status of one server-side transfer. A 404 raises TorraRixNotFoundException,
        /// and a null body raises TorraRixException.
        /// </summary>
        public async Task<P2PTransferStatusResponse> GetPeerToPeerTransferStatusAsync(ICloudAccount account, string transferId, CancellationToken cancellationToken = default)
        {
            try
            {
                using var response = await ExecuteRequestWithFallback<P2PTransferStatusResponse>(account, async (client) =>
                    await client.GetAsync($"/api/p2p/transfer/{transferId}/status", cancellationToken), "GetP2PTransferStatus");
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new TorraRixNotFoundException($"Transfer not found: {transferId}", "NOT_FOUND");
                }

                response.EnsureSuccessStatusCode();

                var result = await JsonSerializer.DeserializeAsync<P2PTransferStatusResponse>(
                    await response.Content.ReadAsStreamAsync(cancellationToken), _jsonOptions, cancellationToken);

                if (result == null)
                {
                    throw new TorraRixException("Invalid response from server", TorraRixExceptionLevel.Warning);
                }

                return result;
            }
            catch (Exception ex) when (!(ex is TorraRixException))
            {
                Logger?.LogError(ex, "Error getting P2P transfer status for {TransferId}", transferId);
                throw new TorraRixException($"Failed to get transfer status for {transferId}", ex, TorraRixExceptionLevel.Warning);
            }
        }

        /// <summary>
        /// Cancels a server-side transfer. A 404 returns false and a 2xx returns true; any other
        /// status or error is wrapped in TorraRixException.
        /// </summary>
        public async Task<bool> CancelPeerToPeerTransferAsync(ICloudAccount account, string transferId, CancellationToken cancellationToken = default)
        {
            try
            {
                using var response = await ExecuteRequestWithFallback<object>(account, async (client) =>
                    await client.DeleteAsync($"/api/p2p/transfer/{transferId}", cancellationToken), "CancelP2PTransfer");

                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    Logger?.LogWarning("Transfer not found for cancellation: {TransferId}", transferId);
                    return false;
                }

                response.EnsureSuccessStatusCode();
                Logger?.LogInformation("P2P transfer cancelled successfully: {TransferId}", transferId);
                return true;
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Error cancelling P2P transfer {TransferId}", transferId);
                throw new TorraRixException($"Failed to cancel transfer {transferId}", ex, TorraRixExceptionLevel.Warning);
            }
        }

        /// <summary>
        /// Lists every server-side transfer; a JSON null body gives an empty list.
        /// </summary>
        public async Task<List<P2PTransferStatusResponse>> GetAllPeerToPeerTransfersAsync(ICloudAccount account, CancellationToken cancellationToken = default)
        {
            try
            {
                var response = await ExecuteRequestWithFallback<List<P2PTransferStatusResponse>>(account, async (client) =>
                    await client.GetAsync("/api/p2p/transfers", cancellationToken), "GetAllP2PTransfers");
                using (response)
                {
                    response.EnsureSuccessStatusCode();

                    var result = await JsonSerializer.DeserializeAsync<List<P2PTransferStatusResponse>>(
                        await response.Content.ReadAsStreamAsync(cancellationToken), _jsonOptions, cancellationToken);

                    return result ?? new List<P2PTransferStatusResponse>();
                }
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Error getting all P2P transfers");
                throw new TorraRixException("Failed to get all transfers", ex, TorraRixExceptionLevel.Warning);
            }
        }

        /// <summary>
        /// Starts a server-run transfer with overwrite off and 64 MB chunks, and returns its id at
        /// once without waiting for it to finish. When progress is given, a background task polls
        /// the status every second and reports it. Polling stops when the status is completed,
        /// failed or cancelled, when the token is cancelled, or when a poll throws, which is only
        /// logged.
        /// </summary>
        public async Task<string> TransferObjectToPeerAsync(
            ICloudAccount sourceAccount,
            string sourceBucket,
            string sourceKey,
            string targetServerUrl,
            string targetBucket,
            string targetKey,
            TransferOptions options = default,
            CancellationToken cancellationToken = default,
            IProgress<ITransferProgress>? progress = null)
        {
            var transferId = await InitiatePeerToPeerTransferAsync(
                sourceAccount,
                sourceBucket,
                sourceKey,
                targetServerUrl,
                targetBucket,
                targetKey,
                overwrite: false,
                chunkSizeMB: 64,
                cancellationToken);

            if (progress != null)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The first report carries zero bytes and zero size, because no status has
                        // been read yet.
                        var initialProgress = new SimpleTransferProgress(transferId, 0, 0, 0, TimeSpan.Zero);
                        progress.Report(initialProgress);

                        while (!cancellationToken.IsCancellationRequested)
                        {
                            await Task.Delay(1000, cancellationToken);

                            var status = await GetPeerToPeerTransferStatusAsync(sourceAccount, transferId, cancellationToken);
                            // Speed is the average in bytes per second since the server's start
                            // time, with the divisor at least 1 second. Example: 50,000,000 bytes
                            // after 20 seconds reports 2,500,000.
                            var progressInfo = new SimpleTransferProgress(
                                transferId,
                                status.TransferredBytes,
                                status.TotalBytes,
                                (long)(status.TransferredBytes / Math.Max(1, (DateTime.UtcNow - status.StartTime).TotalSeconds)),
                                DateTime.UtcNow - status.StartTime
                            );

                            progress.Report(progressInfo);

                            // These three status strings end polling; any other value keeps it
                            // going.
                            if (status.Status is "completed" or "failed" or "cancelled")
                            {
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger?.LogWarning(ex, "Error monitoring P2P transfer progress for {TransferId}", transferId);
                    }
                }, cancellationToken);
            }

            return transferId;
        }

        // Local transfer management methods
        public bool PauseClientTransfer(string transferId)
        {
            // Acts on the client-side transfers of this instance. Upload chunks check the pause
            // state before each chunk, and downloads check it before each chunk or buffer write.
            return _transferManager.PauseTransfer(transferId);
        }

        public bool ResumeClientTransfer(string transferId)
        {
            return _transferManager.ResumeTransfer(transferId);
        }

        public bool CancelClientTransfer(string transferId)
        {
            return _transferManager.CancelTransfer(transferId);
        }

        public ClientTransferState? GetClientTransferStatus(string transferId)
        {
            return _transferManager.GetTransferState(transferId);
        }

        public List<ClientTransferState> GetAllClientTransfers()
        {
            return _transferManager.GetAllTransfers();
        }

        /// <summary>
        /// Wraps the callback in Progress&lt;T&gt;, which posts each report to the synchronization
        /// context captured when this method runs. A null callback makes the reports no-ops.
        /// </summary>
        public IProgress<ITransferProgress> CreateProgressReporter(Action<string, ITransferProgress> onProgress)
        {
            return new Progress<ITransferProgress>(progress => 
            {
                onProgress?.Invoke(progress.TransferId, progress);
            });
        }

        /// <summary>
        /// Returns whether the server accepted the pause; any exception is logged and reported as
        /// false.
        /// </summary>
        public async Task<bool> PausePeerToPeerTransferAsync(ICloudAccount account, string transferId, CancellationToken cancellationToken = default)
        {
            try
            {
                using var response = await ExecuteRequestWithFallback<object>(account, async (client) =>
                    await client.PostAsync($"/api/p2p/transfer/{transferId}/pause", null, cancellationToken), "PauseP2PTransfer");

                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Error pausing P2P transfer {TransferId}", transferId);
                return false;
            }
        }

        /// <summary>
        /// Works like pausing, but a refused resume also logs the start of the server's response
        /// body.
        /// </summary>
        public async Task<bool> ResumePeerToPeerTransferAsync(ICloudAccount account, string transferId, CancellationToken cancellationToken = default)
        {
            try
            {
                using var response = await ExecuteRequestWithFallback<object>(account, async (client) =>
                    await client.PostAsync($"/api/p2p/transfer/{transferId}/resume", null, cancellationToken), "ResumeP2PTransfer");

                if (!response.IsSuccessStatusCode)
                {
                    var errorDetail = await TryReadErrorDetail(response);
                    Logger?.LogWarning("Server resume failed for transfer {TransferId}. Status: {StatusCode}, Response: {ErrorDetail}", 
                        transferId, response.StatusCode, errorDetail);
                }

                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Error resuming P2P transfer {TransferId}", transferId);
                return false;
            }
        }

        #endregion

        #region Private Helpers

        /// <summary>
        /// Reads at most the first 1024 characters of an error body for use in messages. The
        /// 2-second token limits getting the body stream. Any failure returns placeholder text, so
        /// error paths never throw from here.
        /// </summary>
        private async Task<string> TryReadErrorDetail(HttpResponseMessage response)
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await using var stream = await response.Content.ReadAsStreamAsync(cts.Token);
                using var reader = new StreamReader(stream);
                char[] buffer = new char[1024];
                var charsRead = await reader.ReadBlockAsync(buffer, 0, buffer.Length);
                return new string(buffer, 0, charsRead);
            }
            catch
            {
                return "<Failed to read error detail>";
            }
        }

        /// <summary>
        /// Maps a status code to a typed exception and appends the status to the message. 404 gives
        /// TorraRixNotFoundException, 401 or 403 TorraRixSecurityException with code ACCESS, and
        /// 400, 409 or 416 TorraRixValidationException. 500, 502, 503 and 504 give a warning-level
        /// TorraRixException, and 499 an OperationCanceledException. A null status gives
        /// Status=Unknown and a plain TorraRixException.
        /// </summary>
        private Exception ConvertHttpException(HttpRequestException? ex, string messagePrefix, HttpStatusCode? statusCode)
        {
            var message = $"{messagePrefix} (Status={statusCode?.ToString() ?? "Unknown"})";
            if (statusCode.HasValue)
            {
                switch (statusCode.Value)
                {
                    case HttpStatusCode.NotFound:
                        return new TorraRixNotFoundException(message, ex, "NOT_FOUND");
                    case HttpStatusCode.Unauthorized:
                    case HttpStatusCode.Forbidden:
                        return new TorraRixSecurityException(message, ex, "ACCESS");
                    case HttpStatusCode.BadRequest:
                    case HttpStatusCode.Conflict:
                    case HttpStatusCode.RequestedRangeNotSatisfiable:
                        return new TorraRixValidationException(message, ex, "DEFAULT");
                    case HttpStatusCode.InternalServerError:
                    case HttpStatusCode.BadGateway:
                    case HttpStatusCode.ServiceUnavailable:
                    case HttpStatusCode.GatewayTimeout:
                        return new TorraRixException(message, ex, TorraRixExceptionLevel.Warning);
                    case (HttpStatusCode)499:
                        return new OperationCanceledException(message, ex);
                    default:
                        break;
                }
            }
            return new TorraRixException(message, ex, TorraRixExceptionLevel.Warning);
        }

        /// <summary>
        /// This provider offers no region or pre-signed URLs; these three overrides throw
        /// NotSupportedException.
        /// </summary>
        protected override Task<string> GetRegion(ICloudAccount account, string? bucketName)
        {
            throw new NotSupportedException("Region is not applicable for the LocalMachineHttp provider.");
        }

        protected override Task<Uri> GenerateDownloadUri(ICloudAccount cloudAccount, string? storageName, string? key, int expireHours, bool forceToDownload, CancellationToken cancellationToken = default, string id = null)
        {
            throw new NotSupportedException("Generating pre-signed download URIs is not supported for the LocalMachineHttp provider.");
        }

        protected override Task<Uri> GenerateUploadUri(ICloudAccount cloudAccount, string? storageName, string? key, int expireHours = 24, string? contentType = null, CancellationToken cancellationToken = default, string id = null)
        {
            throw new NotSupportedException("Generating pre-signed upload URIs is not supported for the LocalMachineHttp provider.");
        }

        #endregion

        #region Copy/Move (client-orchestrated over the provider's HTTP API)

        /// <summary>
        /// Copies an object (or folder) from one bucket/path to another by downloading and re-uploading it.
        /// </summary>
        public override async Task<ObjectMetadata> CopyObjectAsync(
            ICloudAccount account,
            string sourceBucket,
            string sourceKey,
            string destBucket,
            string destKey,
            TransferOptions options,
            CancellationToken cancellationToken = default,
            IProgress<ITransferProgress>? progress = null,
            string? id = null,
            string? name = null,
            string? destId = null)
        {
            // A key ending in / is copied as a folder, anything else as a single file. TorraRix
            // exceptions and cancellations pass through unchanged; other failures are wrapped with
            // both paths.
            options.ValidateProperties();

            try
            {
                if (sourceKey != null && sourceKey.EndsWith("/"))
                {
                    await CopyFolderAsync(account, sourceBucket, sourceKey, destBucket, destKey, options, cancellationToken, progress);
                }
                else
                {
                    await CopyFileAsync(account, sourceBucket, sourceKey, destBucket, destKey, options, cancellationToken, progress, name);
                }
            }
            catch (TorraRixException)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Error copying object from {Source} to {Dest}", $"{sourceBucket}/{sourceKey}", $"{destBucket}/{destKey}");
                throw new TorraRixException($"Error copying object from {sourceBucket}/{sourceKey} to {destBucket}/{destKey}", ex, TorraRixExceptionLevel.Warning);
            }

            return default!;
        }

        /// <summary>
        /// Moves an object (or folder) from one bucket/path to another by copying it and deleting the source.
        /// </summary>
        public override async Task MoveObjectAsync(
            ICloudAccount account,
            string sourceBucket,
            string sourceKey,
            string destBucket,
            string destKey,
            TransferOptions options,
            CancellationToken cancellationToken = default,
            IProgress<ITransferProgress>? progress = null,
            string? id = null,
            string? name = null,
            string? destId = null)
        {
            // Copies first and deletes the source afterwards, so a failed copy leaves the source
            // in place. For a file, a failed delete after a good copy throws and leaves both
            // copies. For a folder, failed child deletes are only logged.
            options.ValidateProperties();

            try
            {
                if (sourceKey != null && sourceKey.EndsWith("/"))
                {
                    await CopyFolderAsync(account, sourceBucket, sourceKey, destBucket, destKey, options, cancellationToken, progress);
                    await DeleteFolderRecursiveAsync(account, sourceBucket, sourceKey, cancellationToken);
                }
                else
                {
                    await CopyFileAsync(account, sourceBucket, sourceKey, destBucket, destKey, options, cancellationToken, progress, name);
                    await DeleteObjectAsync(account, sourceBucket, sourceKey, cancellationToken);
                }
            }
            catch (TorraRixException)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Error moving object from {Source} to {Dest}", $"{sourceBucket}/{sourceKey}", $"{destBucket}/{destKey}");
                throw new TorraRixException($"Error moving object from {sourceBucket}/{sourceKey} to {destBucket}/{destKey}", ex, TorraRixExceptionLevel.Warning);
            }
        }

        /// <summary>
        /// Copies one object through a local temporary file: a full download into it, a rewind,
        /// then a full upload from it. The temp directory therefore needs room for the whole
        /// object. Only the upload reports progress.
        /// </summary>
        private async Task CopyFileAsync(
            ICloudAccount account,
            string sourceBucket,
            string sourceKey,
            string destBucket,
            string destKey,
            TransferOptions options,
            CancellationToken cancellationToken,
            IProgress<ITransferProgress>? progress,
            string? name)
        {
            // Download the source into a temporary file, then upload that file to the destination key.
            string tempPath = Path.Combine(Path.GetTempPath(), $"localhttp_copy_{Guid.NewGuid():N}.tmp");
            try
            {
                // DeleteOnClose removes the file when the stream is disposed, and FileShare.None
                // stops others from opening it in the meantime.
                await using (var tempStream = new FileStream(
                    tempPath,
                    FileMode.Create,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    bufferSize: 81920,
                    FileOptions.DeleteOnClose | FileOptions.Asynchronous))
                {
                    Logger?.LogDebug("LocalHttp stream-clone: downloading {SourceBucket}/{SourceKey} to temp buffer.", sourceBucket, sourceKey);
                    await DownloadObjectAsync(account, sourceBucket, sourceKey, tempStream, options, cancellationToken, progress: null);

                    // Rewound after the download, before the upload reads the stream.
                    tempStream.Position = 0;

                    Logger?.LogDebug("LocalHttp stream-clone: uploading temp buffer to {DestBucket}/{DestKey}.", destBucket, destKey);
                    await UploadObjectAsync(account, destBucket, destKey, tempStream, options, cancellationToken, progress, name: name ?? Path.GetFileName(destKey));
                }
            }
            finally
            {
                // Fallback removal in case DeleteOnClose did not remove the temp file.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                catch (Exception cleanupEx)
                {
                    Logger?.LogWarning(cleanupEx, "Failed to clean up LocalHttp copy temp file {TempPath}", tempPath);
                }
            }
        }

        /// <summary>
        /// Copies a folder one level at a time. It makes sure the destination folder exists,
        /// ignoring errors, lists the source's direct children, and copies each child on a worker,
        /// at most ConcurrentChunks at once and at least 1. Subfolders recurse with their own
        /// semaphore, so nested levels can multiply the number of concurrent copies. Failures are
        /// collected; after all children finish, the first is thrown with the failure count.
        /// </summary>
        private async Task CopyFolderAsync(
            ICloudAccount account,
            string sourceBucket,
            string sourceKey,
            string destBucket,
            string destKey,
            TransferOptions options,
            CancellationToken cancellationToken,
            IProgress<ITransferProgress>? progress)
        {
            if (!destKey.EndsWith("/"))
                destKey += "/";

            // Best-effort: ensure the destination folder exists up front.
            try
            {
                // Example: destKey backup/photos/ gives parent backup and folder photos; any
                // backslashes from Path.GetDirectoryName become forward slashes.
                var parentPath = Path.GetDirectoryName(destKey.TrimEnd('/'))?.Replace("\\", "/") ?? string.Empty;
                var folderName = Path.GetFileName(destKey.TrimEnd('/'));
                await CreateFolderAsync(account, destBucket, parentPath, folderName, cancellationToken);
            }
            catch (Exception ex)
            {
                Logger?.LogDebug(ex, "LocalHttp folder copy: best-effort destination folder creation for {DestKey} reported {Message}", destKey, ex.Message);
            }

            // A missing or empty source folder reports completion with size 0 and copies nothing,
            // because a 404 listing comes back empty.
            var sourceItems = (await GetStorageObjects(account, sourceBucket, sourceKey)).Data?.ToList() ?? new List<ICloudStorageObject>();
            if (sourceItems.Count == 0)
            {
                progress?.Report(new TransferProgress
                {
                    Status = TransferProgressStatus.Completed,
                    Size = 0
                });
                return;
            }

            // The total is the sum of the direct children's listed sizes. Subfolder contents count
            // only as far as the listing gives the folder entry a size.
            long totalSize = sourceItems.Sum(c => c.Size);
            var tracker = new TransferProgressTracker(Guid.NewGuid().ToString(), totalSize, progress);
            tracker.ReportStarting();

            int concurrency = options.ConcurrentChunks > 0 ? options.ConcurrentChunks : 1;
            var semaphore = new SemaphoreSlim(concurrency);
            var tasks = new List<Task>();
            var errors = new ConcurrentBag<Exception>();

            foreach (var child in sourceItems)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The slot is taken before the worker starts and released in its finally, so the
                // loop blocks while the limit is reached.
                await semaphore.WaitAsync(cancellationToken);

                var childCapture = child;
                var task = Task.Run(async () =>
                {
                    try
                    {
                        // Example: sourceKey a/, child a/x.txt and destKey b/ give b/x.txt. A
                        // child path that does not start with sourceKey is appended whole.
                        var relative = childCapture.Path.StartsWith(sourceKey)
                            ? childCapture.Path.Substring(sourceKey.Length)
                            : childCapture.Path;

                        var childDest = destKey + relative.TrimStart('/');

                        if (childCapture.Type == CloudStorageObjectType.Directory)
                        {
                            // Subfolders are copied without their own progress reporting.
                            await CopyFolderAsync(account, sourceBucket, childCapture.Path, destBucket, childDest, options, cancellationToken, progress: null);
                        }
                        else
                        {
                            await CopyFileAsync(account, sourceBucket, childCapture.Path, destBucket, childDest, options, cancellationToken, progress: null, name: Path.GetFileName(childDest));
                            // The tracker takes an int, so sizes above int.MaxValue are capped
                            // when reported.
                            tracker.ReportChunkCompleted((int)Math.Min(childCapture.Size, int.MaxValue));
                        }
                    }
                    catch (Exception ex)
                    {
                        errors.Add(ex);
                        Logger?.LogError(ex, "LocalHttp folder copy: failed to copy {Path}", childCapture.Path);
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }, cancellationToken);

                tasks.Add(task);
            }

            await Task.WhenAll(tasks);

            if (errors.Count > 0)
            {
                // Errors surface only after every started child has finished, so the children that
                // succeeded stay copied.
                throw new TorraRixException($"LocalHttp folder copy completed with {errors.Count} failure(s); first error: {errors.First().Message}", errors.First(), TorraRixExceptionLevel.Warning);
            }

            tracker.ReportCompleted(totalSize);
        }

        /// <summary>
        /// Deletes a folder depth-first: files one at a time, subfolders by recursion, then the
        /// folder key itself. Failed file deletes and a failed folder-key delete are only logged;
        /// listing failures propagate.
        /// </summary>
        private async Task DeleteFolderRecursiveAsync(ICloudAccount account, string bucket, string folderKey, CancellationToken cancellationToken)
        {
            var children = (await GetStorageObjects(account, bucket, folderKey)).Data?.ToList() ?? new List<ICloudStorageObject>();

            foreach (var child in children)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (child.Type == CloudStorageObjectType.Directory)
                {
                    await DeleteFolderRecursiveAsync(account, bucket, child.Path, cancellationToken);
                }
                else
                {
                    try
                    {
                        await DeleteObjectAsync(account, bucket, child.Path, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        // The copy already succeeded, so a failed source delete only warns.
                        Logger?.LogWarning(ex, "LocalHttp folder move: failed to delete source child {ChildPath} after copy", child.Path);
                    }
                }
            }

            // Best-effort removal of the now-empty source folder itself; ignore failures.
            try
            {
                await DeleteObjectAsync(account, bucket, folderKey, cancellationToken);
            }
            catch (Exception ex)
            {
                Logger?.LogDebug(ex, "LocalHttp folder move: best-effort delete of source folder marker {FolderKey} reported {Message}", folderKey, ex.Message);
            }
        }

        #endregion

        #region Streaming / Parallel Download Helpers

        /// <summary>
        /// Downloads an object with a single streaming GET request on the given client,
        /// writing the response straight to the destination stream.
        /// </summary>
        private async Task DownloadSingleStream(HttpClient client, string requestUri,
            Stream stream, TransferProgressTracker progressTracker, CancellationToken cancellationToken)
        {
            using var response = await client.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                var errorDetail = await TryReadErrorDetail(response);
                Logger?.LogError("Download failed for '{RequestUri}'. Status: {StatusCode}. Detail: {ErrorDetail}", requestUri, response.StatusCode, errorDetail);
                throw ConvertHttpException(null, $"Download failed. {errorDetail}".Trim(), response.StatusCode);
            }

            await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var buffer = new byte[81920];
            int bytesRead;
            while ((bytesRead = await responseStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            {
                await stream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                progressTracker.ReportChunkCompleted(bytesRead);
            }
        }

        /// <summary>
        /// Downloads an object as parallel HTTP Range requests, at most
        /// <paramref name="maxConcurrency"/> at a time. Each chunk is buffered and then
        /// written at its own offset under a lock, so writes never interleave.
        /// </summary>
        private async Task DownloadInChunks(HttpClient client, string requestUri,
            Stream stream, long objectSize, int chunkSize, int maxConcurrency,
            TransferProgressTracker progressTracker, CancellationToken cancellationToken)
        {
            int totalChunks = (int)Math.Ceiling((double)objectSize / chunkSize);
            var semaphore = new SemaphoreSlim(maxConcurrency);
            var tasks = new List<Task>();
            var lockObject = new object();
            Exception? error = null;

            for (int i = 0; i < totalChunks; i++)
            {
                await semaphore.WaitAsync(cancellationToken);

                var chunkIndex = i;
                var task = Task.Run(async () =>
                {
                    try
                    {
                        long start = (long)chunkIndex * chunkSize;
                        long end = Math.Min(start + chunkSize - 1, objectSize - 1);
                        int actualChunkSize = (int)(end - start + 1);

                        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
                        request.Headers.Range = new RangeHeaderValue(start, end);
                        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                        if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.PartialContent)
                        {
                            var errorDetail = await TryReadErrorDetail(response);
                            throw new HttpRequestException($"Chunk download failed. Status: {response.StatusCode}. Detail: {errorDetail}");
                        }

                        await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                        await using var memoryStream = new MemoryStream();
                        await responseStream.CopyToAsync(memoryStream, cancellationToken);

                        lock (lockObject)
                        {
                            stream.Position = start;
                            memoryStream.Position = 0;
                            memoryStream.CopyTo(stream);
                        }

                        progressTracker.ReportChunkCompleted(actualChunkSize);
                    }
                    catch (Exception ex)
                    {
                        lock (lockObject)
                        {
                            if (error == null) error = ex;
                        }
                        throw;
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }, cancellationToken);

                tasks.Add(task);
            }

            await Task.WhenAll(tasks);

            if (error != null)
                throw error;
        }

        /// <summary>
        /// Downloads the whole object with one streaming GET through the fallback helper, copying
        /// 81920-byte buffers to the destination. Before writing each buffer it honours pause and
        /// cancellation. After writing it reports progress, throttles and adds to the transfer's
        /// byte count.
        /// </summary>
        private async Task DownloadSingleStreamWithFallback(ICloudAccount account, string requestUri,
            Stream stream, TransferProgressTracker progressTracker, CancellationToken cancellationToken,
            string? transferId = null)
        {
            var response = await ExecuteRequestWithFallback<Stream>(account, async (client) =>
                await client.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken),
                "DownloadSingleStream");
            using (response)
            {
                if (!response.IsSuccessStatusCode)
                {
                    var errorDetail = await TryReadErrorDetail(response);
                    Logger?.LogError("Download failed for '{RequestUri}'. Status: {StatusCode}. Detail: {ErrorDetail}", requestUri, response.StatusCode, errorDetail);
                    throw ConvertHttpException(null, $"Download failed. {errorDetail}".Trim(), response.StatusCode);
                }

                await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                var buffer = new byte[81920];
                int bytesRead;
                while ((bytesRead = await responseStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                {
                    if (!string.IsNullOrEmpty(transferId))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        try
                        {
                            GlobalTransferHelper.WaitIfPausedAndCheckCancellation(transferId, cancellationToken);
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception)
                        {
                        }

                        var transferState = _transferManager.GetTransferState(transferId);
                        if (transferState != null)
                        {
                            transferState.PauseEvent.Wait(cancellationToken);
                            if (transferState.Status == "cancelled")
                            {
                                throw new OperationCanceledException("Transfer was cancelled");
                            }
                        }
                    }

                    await stream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                    progressTracker.ReportChunkCompleted(bytesRead);
                    await progressTracker.ThrottleIfNeededAsync(Options!.MaxBytesPerSecond, cancellationToken);

                    if (!string.IsNullOrEmpty(transferId))
                    {
                        var state = _transferManager.GetTransferState(transferId);
                        if (state != null)
                        {
                            lock (_transferManager)
                            {
                                state.TransferredBytes += bytesRead;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Downloads with parallel Range GETs, each through ExecuteRequestWithFallback, with at
        /// most maxConcurrency in flight. Example: 2,500,000 bytes in 1,048,576-byte chunks gives 3
        /// chunks; the last starts at 2,097,152, ends at 2,499,999 and holds 402,848 bytes.
        /// </summary>
        private async Task DownloadInChunksWithFallback(ICloudAccount account, string requestUri,
            Stream stream, long objectSize, int chunkSize, int maxConcurrency,
            TransferProgressTracker progressTracker, CancellationToken cancellationToken,
            string? transferId = null)
        {
            int totalChunks = (int)Math.Ceiling((double)objectSize / chunkSize);
            var semaphore = new SemaphoreSlim(maxConcurrency);
            var tasks = new List<Task>();
            var lockObject = new object();
            Exception? error = null;

            for (int i = 0; i < totalChunks; i++)
            {
                // The slot is taken before the worker starts, so the loop itself waits while
                // maxConcurrency chunks are in flight.
                await semaphore.WaitAsync(cancellationToken);

                var chunkIndex = i;
                var task = Task.Run(async () =>
                {
                    try
                    {
                        long start = (long)chunkIndex * chunkSize;
                        long end = Math.Min(start + chunkSize - 1, objectSize - 1);
                        int actualChunkSize = (int)(end - start + 1);

                        using var response = await ExecuteRequestWithFallback<Stream>(account, async (client) =>
                        {
                            using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
                            request.Headers.Range = new RangeHeaderValue(start, end);
                            return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                        }, $"DownloadChunk_{chunkIndex}");
                        if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.PartialContent)
                        {
                            var errorDetail = await TryReadErrorDetail(response);
                            throw new HttpRequestException($"Chunk download failed. Status: {response.StatusCode}. Detail: {errorDetail}");
                        }

                        await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);

                        // Pause and cancellation are checked after the response headers arrive and
                        // before the body is read.
                        if (!string.IsNullOrEmpty(transferId))
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            try
                            {
                                GlobalTransferHelper.WaitIfPausedAndCheckCancellation(transferId, cancellationToken);
                            }
                            catch (OperationCanceledException)
                            {
                                throw;
                            }
                            catch (Exception)
                            {
                            }

                            var transferState = _transferManager.GetTransferState(transferId);
                            if (transferState != null)
                            {
                                transferState.PauseEvent.Wait(cancellationToken);
                                if (transferState.Status == "cancelled")
                                {
                                    throw new OperationCanceledException("Transfer was cancelled");
                                }
                            }
                        }

                        // Each chunk is fully buffered first, so the shared destination is locked
                        // only for the short copy.
                        await using var memoryStream = new MemoryStream();
                        await responseStream.CopyToAsync(memoryStream, cancellationToken);

                        // The position change and the write must stay together, because chunks
                        // finish in any order and each writes at its own start offset.
                        lock (lockObject)
                        {
                            stream.Position = start;
                            memoryStream.Position = 0;
                            memoryStream.CopyTo(stream);
                        }

                        progressTracker.ReportChunkCompleted(actualChunkSize);

                        if (!string.IsNullOrEmpty(transferId))
                        {
                            var state = _transferManager.GetTransferState(transferId);
                            if (state != null)
                            {
                                lock (_transferManager)
                                {
                                    state.TransferredBytes += actualChunkSize;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The first error is kept and the task still faults. A failed chunk does
                        // not stop the loop from starting the rest, and Task.WhenAll surfaces the
                        // failure after all started chunks end.
                        lock (lockObject)
                        {
                            if (error == null) error = ex;
                        }
                        throw;
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }, cancellationToken);

                tasks.Add(task);
            }

            await Task.WhenAll(tasks);

            if (error != null)
                throw error;
        }

        #endregion

        #region Inner Classes & JSON DTOs

        /// <summary>
        /// Property names bind in any letter case, so server JSON fields match these DTOs whatever
        /// their casing.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// One listing entry; a Type of Directory in any letter case marks a folder.
        /// </summary>
        private class HttpStorageEntry
        {
            public string Path { get; set; } = null!;
            public string Type { get; set; } = null!;
            public long Size { get; set; }
            public DateTime LastModifiedUtc { get; set; }
        }

        /// <summary>
        /// Only Name is read when building storages.
        /// </summary>
        private class StorageInfo
        {
            public string Name { get; set; } = null!;
            public string Path { get; set; } = null!;
        }

        /// <summary>
        /// Body of the transfer initiate request. Both constructors leave the optional fields null
        /// or at their defaults.
        /// </summary>
        public class P2PTransferRequest
        {
            public string SourceBucket { get; set; } = null!;
            public string SourcePath { get; set; } = null!;
            public string TargetServerUrl { get; set; } = null!;
            public string TargetBucket { get; set; } = null!;
            public string TargetPath { get; set; } = null!;
            public bool Overwrite { get; set; }
            public int ChunkSizeMB { get; set; }
            public Guid? TargetCloudAccountId { get; set; }
            public string? SignalingUserToken { get; set; }
            public string? SignalingUrl { get; set; }
            public FileExistsAction FileExistsAction { get; set; }
            public bool VerifyChecksum { get; set; } = true;
            public long? MaxBytesPerSecond { get; set; }

            public P2PTransferRequest() { }

            public P2PTransferRequest(string sourceBucket, string sourcePath, string targetServerUrl,
                string targetBucket, string targetPath, bool overwrite = false, int chunkSizeMB = 64)
            {
                SourceBucket = sourceBucket;
                SourcePath = sourcePath;
                TargetServerUrl = targetServerUrl;
                TargetBucket = targetBucket;
                TargetPath = targetPath;
                Overwrite = overwrite;
                ChunkSizeMB = chunkSizeMB;
            }
        }

        public class P2PTransferResponse
        {
            public string TransferId { get; set; } = null!;
            public string? Message { get; set; }
        }

        /// <summary>
        /// Server-side transfer status. The Status values completed, failed and cancelled stop the
        /// progress poll in TransferObjectToPeerAsync.
        /// </summary>
        public class P2PTransferStatusResponse
        {
            public string TransferId { get; set; } = null!;
            public string Status { get; set; } = null!;
            public long TotalBytes { get; set; }
            public long TransferredBytes { get; set; }
            public double ProgressPercentage { get; set; }
            public DateTime StartTime { get; set; }
            public DateTime? EndTime { get; set; }
            public string? ErrorMessage { get; set; }
            public string? SourceBucket { get; set; }
            public string? SourcePath { get; set; }
            public string? TargetServerUrl { get; set; }
            public string? TargetBucket { get; set; }
            public string? TargetPath { get; set; }
            public bool ChecksumVerified { get; set; }
        }

        /// <summary>
        /// Progress report built from a polled server status. Its constructor sets only the id,
        /// bytes, size, speed and duration, so Status keeps its initial Starting value and both
        /// timestamps are taken when the object is created.
        /// </summary>
        private class SimpleTransferProgress : ITransferProgress
        {
            public string TransferId { get; set; } = null!;
            public long Bytes { get; set; }
            public long Size { get; set; }
            public double Speed { get; set; }
            public TimeSpan Duration { get; set; }
            public TransferProgressStatus Status { get; set; } = TransferProgressStatus.Starting;
            public Exception? Exception { get; set; }
            public DateTime StartTimeUtc { get; set; } = DateTime.UtcNow;
            public DateTime ProgressTimeUtc { get; set; } = DateTime.UtcNow;

            public SimpleTransferProgress(string transferId, long bytesTransferred, long totalBytes, long bytesPerSecond, TimeSpan elapsedTime)
            {
                TransferId = transferId;
                Bytes = bytesTransferred;
                Size = totalBytes;
                Speed = bytesPerSecond;
                Duration = elapsedTime;
            }
        }

        #endregion

        #region ProgressStreamWrapper

        private class ProgressStreamWrapper : Stream
        {
            private readonly Stream _innerStream;
            private readonly long? _totalSize;
            private readonly Action<long> _reportProgress;
            private long _totalBytesRead = 0;

            public ProgressStreamWrapper(Stream innerStream, long? totalSize, Action<long> reportProgress)
            {
                _innerStream = innerStream ?? throw new ArgumentNullException(nameof(innerStream));
                _totalSize = totalSize;
                _reportProgress = reportProgress;
            }

            public override bool CanRead => _innerStream.CanRead;
            public override bool CanSeek => _innerStream.CanSeek;
            public override bool CanWrite => _innerStream.CanWrite;
            public override long Length => _innerStream.Length;

            public override long Position
            {
                get => _innerStream.Position;
                set => _innerStream.Position = value;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                var bytesRead = _innerStream.Read(buffer, offset, count);
                if (bytesRead > 0)
                {
                    _totalBytesRead += bytesRead;
                    try { _reportProgress?.Invoke(_totalBytesRead); } catch { }
                }
                return bytesRead;
            }

            public override void Flush() => _innerStream.Flush();
            public override long Seek(long offset, SeekOrigin origin) => _innerStream.Seek(offset, origin);
            public override void SetLength(long value) => _innerStream.SetLength(value);
            public override void Write(byte[] buffer, int offset, int count) => _innerStream.Write(buffer, offset, count);

            protected override void Dispose(bool disposing)
            {
                if (disposing) _innerStream?.Dispose();
                base.Dispose(disposing);
            }
        }

        #endregion

        /// <summary>
        /// Accumulates completed bytes for one transfer under a lock shared by parallel chunks. It
        /// limits intermediate reports to one per 500 ms and computes throttling delays from the
        /// same counters.
        /// </summary>
        internal class TransferProgressTracker
        {
            private readonly string _transferId;
            private readonly long _totalSize;
            private readonly IProgress<ITransferProgress>? _progress;
            private readonly DateTime _startTime;
            private readonly object _lock = new object();
            private long _completedBytes;
            private DateTime _lastProgressTime;
            private const int ProgressReportIntervalMs = 500;

            public long TotalSize => _totalSize;

            /// <summary>
            /// The start time is taken at construction, so speed and throttling count from here,
            /// not from the first byte.
            /// </summary>
            public TransferProgressTracker(string transferId, long totalSize, IProgress<ITransferProgress>? progress)
            {
                _transferId = transferId;
                _totalSize = totalSize;
                _progress = progress;
                _completedBytes = 0;
                _startTime = DateTime.UtcNow;
                _lastProgressTime = _startTime;
            }

            /// <summary>
            /// Sent once before any bytes, carrying the expected size and zero speed.
            /// </summary>
            public void ReportStarting()
            {
                _progress?.Report(new TransferProgress
                {
                    TransferId = _transferId,
                    Status = TransferProgressStatus.Starting,
                    Size = _totalSize,
                    Speed = 0,
                    Duration = TimeSpan.Zero,
                    StartTimeUtc = _startTime,
                    ProgressTimeUtc = DateTime.UtcNow
                });
            }

            /// <summary>
            /// Adds a chunk's bytes and reports only when 500 ms have passed since the last report
            /// or the total is reached. Example: calls 0.2 s and 0.4 s after the last report are
            /// dropped, and one at 0.6 s goes out. Speed is the average since start, so 48 MiB
            /// after 3 s gives 16 MiB/s.
            /// </summary>
            public void ReportChunkCompleted(int chunkSize)
            {
                lock (_lock)
                {
                    _completedBytes += chunkSize;
                    var now = DateTime.UtcNow;

                    if ((now - _lastProgressTime).TotalMilliseconds < ProgressReportIntervalMs && _completedBytes < _totalSize)
                        return;

                    var speed = 0.0;
                    var duration = now - _startTime;
                    if (duration.TotalSeconds > 0 && _completedBytes > 0)
                        speed = _completedBytes / duration.TotalSeconds;

                    _progress?.Report(new TransferProgress
                    {
                        TransferId = _transferId,
                        Status = TransferProgressStatus.Transfering,
                        Bytes = _completedBytes,
                        Size = _totalSize,
                        Speed = speed,
                        Duration = duration,
                        StartTimeUtc = _startTime,
                        ProgressTimeUtc = now
                    });

                    _lastProgressTime = now;
                }
            }

            /// <summary>
            /// Delays just long enough for the average rate since start to fall back to the cap.
            /// Each call waits at most 5 seconds, and gaps under 10 ms are not waited at all.
            /// Example: with a cap of 1,000,000 B/s, 3,000,000 bytes after 2 s should take 3 s, so
            /// it waits 1 s. The counters are read under the lock, but the delay happens outside
            /// it.
            /// </summary>
            public async Task ThrottleIfNeededAsync(long? maxBytesPerSecond, CancellationToken cancellationToken)
            {
                if (!maxBytesPerSecond.HasValue || maxBytesPerSecond.Value <= 0)
                    return;

                TimeSpan elapsedTime;
                long completedBytes;

                lock (_lock)
                {
                    elapsedTime = DateTime.UtcNow - _startTime;
                    completedBytes = _completedBytes;
                }

                if (elapsedTime.TotalSeconds <= 0 || completedBytes <= 0)
                    return;

                var throttleDelaySeconds = (completedBytes / (double)maxBytesPerSecond.Value) - elapsedTime.TotalSeconds;
                if (throttleDelaySeconds > 0.01)
                {
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(throttleDelaySeconds, 5)), cancellationToken);
                }
            }

            /// <summary>
            /// The final report is always sent regardless of the interval. Bytes and size are both
            /// finalSize, and speed is its average over the whole transfer.
            /// </summary>
            public void ReportCompleted(long finalSize)
            {
                var endTime = DateTime.UtcNow;
                var duration = endTime - _startTime;

                var speed = 0.0;
                if (duration.TotalSeconds > 0 && finalSize > 0)
                    speed = finalSize / duration.TotalSeconds;

                _progress?.Report(new TransferProgress
                {
                    TransferId = _transferId,
                    Status = TransferProgressStatus.Completed,
                    Bytes = finalSize,
                    Size = finalSize,
                    Speed = speed,
                    Duration = duration,
                    StartTimeUtc = _startTime,
                    ProgressTimeUtc = endTime
                });
            }

            /// <summary>
            /// Failure report with the bytes counted so far and speed 0.
            /// </summary>
            public void ReportFailed(Exception exception)
            {
                var endTime = DateTime.UtcNow;
                var duration = endTime - _startTime;

                _progress?.Report(new TransferProgress
                {
                    TransferId = _transferId,
                    Status = TransferProgressStatus.Failed,
                    Bytes = _completedBytes,
                    Size = _totalSize,
                    Speed = 0,
                    Duration = duration,
                    Exception = exception,
                    StartTimeUtc = _startTime,
                    ProgressTimeUtc = endTime
                });
            }
        }
    }
}
