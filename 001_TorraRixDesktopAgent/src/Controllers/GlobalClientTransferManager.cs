/*
 * Keeps a process-wide table of client transfers keyed by transfer id, so controller calls can
 * pause, resume or cancel a transfer running on another thread. Each entry pairs a status string
 * with a ManualResetEventSlim, which the transfer loop waits on through WaitIfPaused, and with the
 * CancellationTokenSource given at registration. Entries move from running to paused and back, or
 * from either to cancelled. They stay in the table until CompleteTransfer disposes their resources
 * and removes them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading;

namespace TorraRix.Desktop.Agent.Controllers
{
    public static class GlobalClientTransferManager
    {
        /// <summary>
        /// This is a plain Dictionary, so every read and write goes through _lock.
        /// </summary>
        private static readonly Dictionary<string, GlobalClientTransferState> _transfers = new();
        private static readonly object _lock = new object();

        public static void RegisterTransfer(string transferId, CancellationTokenSource cancellationTokenSource)
        {
            lock (_lock)
            {
                // Indexer assignment replaces any entry already stored under the same id instead
                // of throwing.
                _transfers[transferId] = new GlobalClientTransferState
                {
                    TransferId = transferId,
                    Status = "running",
                    CancellationTokenSource = cancellationTokenSource,
                    PauseEvent = new ManualResetEventSlim(true), // Assume running/unpaused by default
                    StartTime = DateTime.UtcNow
                };
            }
        }

        public static bool PauseTransfer(string transferId)
        {
            lock (_lock)
            {
                if (_transfers.TryGetValue(transferId, out var state) && state.Status == "running")
                {
                    // After Reset, later Wait calls block. Only a running entry can be paused, so
                    // pausing twice returns false.
                    state.PauseEvent.Reset(); // Block the transfer loop
                    state.Status = "paused";
                    state.PausedTime = DateTime.UtcNow;
                    return true;
                }
                return false;
            }
        }

        public static bool ResumeTransfer(string transferId)
        {
            lock (_lock)
            {
                if (_transfers.TryGetValue(transferId, out var state) && state.Status == "paused")
                {
                    state.PauseEvent.Set(); // Unblock the transfer loop
                    state.Status = "running";
                    if (state.PausedTime.HasValue)
                    {
                        // For example, a pause at time t and a resume at t+5s adds five seconds,
                        // and the total grows across repeated pauses.
                        state.TotalPausedDuration += DateTime.UtcNow - state.PausedTime.Value;
                        state.PausedTime = null;
                    }
                    return true;
                }
                return false;
            }
        }

        public static bool CancelTransfer(string transferId)
        {
            lock (_lock)
            {
                if (_transfers.TryGetValue(transferId, out var state) && 
                    (state.Status == "running" || state.Status == "paused"))
                {
                    state.CancellationTokenSource?.Cancel();
                    // Without Set, a paused loop would stay blocked on the event. The status check
                    // above means a transfer is cancelled at most once.
                    state.PauseEvent.Set(); // Unblock if paused so it can see the cancellation
                    state.Status = "cancelled";
                    state.EndTime = DateTime.UtcNow;
                    return true;
                }
                return false;
            }
        }

        public static void WaitIfPaused(string transferId, CancellationToken cancellationToken)
        {
            // The lock is held only for the lookup, because waiting inside it would keep Resume
            // and Cancel from acquiring it. An unknown or already completed id returns at once,
            // and Wait throws OperationCanceledException if the given token is cancelled.
            GlobalClientTransferState state;
            lock (_lock)
            {
                if (!_transfers.TryGetValue(transferId, out state))
                {
                    return;
                }
            }

            // ManualResetEventSlim.Wait will block efficiently. 
            // The thread will suspend until Set() is called, and it can throw if cancelled.
            state.PauseEvent.Wait(cancellationToken); 
        }

        /// <summary>
        /// Returns the live shared state object, not a copy, or null for an unknown id.
        /// </summary>
        public static GlobalClientTransferState GetTransferState(string transferId)
        {
            lock (_lock)
            {
                return _transfers.TryGetValue(transferId, out var state) ? state : null;
            }
        }

        /// <summary>
        /// Runs for an entry in any status, including cancelled; afterwards the id is unknown to
        /// every other method.
        /// </summary>
        public static void CompleteTransfer(string transferId)
        {
            lock (_lock)
            {
                if (_transfers.TryGetValue(transferId, out var state))
                {
                    state.Status = "completed";
                    state.EndTime = DateTime.UtcNow;
                    state.PauseEvent?.Dispose();
                    state.CancellationTokenSource?.Dispose();
                    _transfers.Remove(transferId);
                }
            }
        }
    }

    /// <summary>
    /// Status holds one of the strings the manager sets: running, paused, cancelled or completed.
    /// </summary>
    public class GlobalClientTransferState
    {
        public string TransferId { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public CancellationTokenSource CancellationTokenSource { get; set; }
        public ManualResetEventSlim PauseEvent { get; set; } = new ManualResetEventSlim(true);
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public DateTime? PausedTime { get; set; }
        public TimeSpan TotalPausedDuration { get; set; } = TimeSpan.Zero;
    }
}
