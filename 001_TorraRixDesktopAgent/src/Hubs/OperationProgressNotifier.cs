/*
 * Broadcasts per-operation transfer progress to every SignalR client under the "progress" method,
 * dropping non-terminal updates that arrive within 250 ms of the last one sent for the same
 * operation. Statuses Completed and Failed, in any letter case, are terminal: they always go out
 * and are recorded in a cache that expires after 60 seconds. Expired cache entries are swept on
 * each publish, which also clears that operation's throttle timestamp.
 */
using System.Collections.Concurrent;
using TorraRix.Desktop.Services.Core;
using Microsoft.AspNetCore.SignalR;

namespace TorraRix.Desktop.Agent.Hubs;

/// <summary>
/// Notifier that broadcasts throttled progress updates via SignalR.
/// </summary>
public class OperationProgressNotifier : IOperationProgressNotifier
{
    private static readonly TimeSpan ThrottleInterval = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan TerminalRetention = TimeSpan.FromSeconds(60);

    private readonly IHubContext<OperationProgressHub> _hubContext;
    private readonly ConcurrentDictionary<string, DateTime> _lastPublish = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, TerminalEntry> _terminalCache = new(StringComparer.Ordinal);

    public OperationProgressNotifier(IHubContext<OperationProgressHub> hubContext)
    {
        _hubContext = hubContext;
    }

    public async Task PublishAsync(string operationId, long bytesTransferred, long totalBytes, string status)
    {
        // Null or empty ids are ignored, so no throttle or cache entry is ever keyed on them.
        if (string.IsNullOrEmpty(operationId))
            return;

        bool isTerminal = string.Equals(status, "Completed", StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, "Failed", StringComparison.OrdinalIgnoreCase);

        var now = DateTime.UtcNow;

        if (!isTerminal)
        {
            // Throttle non-terminal updates to <= 1 per 250ms per operation.
            // Publish again once the interval has elapsed.
            var result = _lastPublish.AddOrUpdate(
                operationId,
                _ => now,
                (_, existing) => now - existing >= ThrottleInterval ? now : existing);

            // AddOrUpdate returns the stored value, which equals now only when a new timestamp was
            // written; a call 100 ms after the last publish keeps the old value and so returns
            // here.
            if (result != now)
            {
                // Throttled — skip this update.
                return;
            }
        }
        else
        {
            // Never throttle terminal updates.
            _lastPublish[operationId] = now;
        }

        var payload = new ProgressPayload
        {
            OperationId = operationId,
            BytesTransferred = bytesTransferred,
            TotalBytes = totalBytes,
            Status = status
        };

        if (isTerminal)
        {
            _terminalCache[operationId] = new TerminalEntry
            {
                Payload = payload,
                ExpiresAtUtc = now + TerminalRetention
            };
        }

        // Opportunistic prune of expired terminal cache entries.
        PruneExpired(now);

        await _hubContext.Clients.All.SendAsync("progress", payload);
    }

    private void PruneExpired(DateTime nowUtc)
    {
        foreach (var kvp in _terminalCache)
        {
            if (kvp.Value.ExpiresAtUtc <= nowUtc)
            {
                _terminalCache.TryRemove(kvp.Key, out _);
                // Dropping the throttle timestamp as well lets a reused operation id publish at
                // once; only ids that reached a terminal status are ever pruned, so other ids keep
                // their timestamp.
                _lastPublish.TryRemove(kvp.Key, out _);
            }
        }
    }

    private sealed class ProgressPayload
    {
        public string? OperationId { get; set; }
        public long BytesTransferred { get; set; }
        public long TotalBytes { get; set; }
        public string? Status { get; set; }
    }

    private sealed class TerminalEntry
    {
        public ProgressPayload Payload { get; set; } = null!;
        public DateTime ExpiresAtUtc { get; set; }
    }
}
