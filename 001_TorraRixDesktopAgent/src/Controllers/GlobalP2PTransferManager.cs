/*
 * Tracks peer-to-peer transfers in a process-wide table keyed by id, with one lock around a plain
 * Dictionary. Each entry keeps the FastrServerTransferStatus given at registration next to its own
 * Status string, which UpdateTransferStatus overwrites without checking transitions. Updates to
 * unknown ids are ignored, and entries leave the table only through CompleteTransfer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TorraRix.Desktop.Services.Models;

namespace TorraRix.Desktop.Agent.Controllers
{
    public static class GlobalP2PTransferManager
    {
        private static readonly Dictionary<string, GlobalP2PTransferState> _transfers = new();
        private static readonly object _lock = new object();

        /// <summary>
        /// status must be non-null, since its Status is read to seed the entry. Later updates
        /// change only the entry's Status, not the stored object.
        /// </summary>
        public static void RegisterTransfer(string transferId, FastrServerTransferStatus status)
        {
            lock (_lock)
            {
                _transfers[transferId] = new GlobalP2PTransferState
                {
                    TransferId = transferId,
                    Status = status.Status,
                    TransferStatus = status,
                    StartTime = DateTime.UtcNow
                };
            }
        }

        public static GlobalP2PTransferState GetTransferState(string transferId)
        {
            lock (_lock)
            {
                return _transfers.TryGetValue(transferId, out var state) ? state : null;
            }
        }

        public static void UpdateTransferStatus(string transferId, string status)
        {
            lock (_lock)
            {
                if (_transfers.TryGetValue(transferId, out var state))
                {
                    state.Status = status;
                    // Only these three strings stamp EndTime; any other value, such as paused,
                    // leaves it unchanged.
                    if (status == "completed" || status == "cancelled" || status == "error")
                    {
                        state.EndTime = DateTime.UtcNow;
                    }
                }
            }
        }

        public static void CompleteTransfer(string transferId)
        {
            lock (_lock)
            {
                _transfers.Remove(transferId);
            }
        }

        /// <summary>
        /// The list is a snapshot copy taken under the lock, but its elements are the same shared
        /// state objects.
        /// </summary>
        public static List<GlobalP2PTransferState> GetAllTransfers()
        {
            lock (_lock)
            {
                return _transfers.Values.ToList();
            }
        }
    }

    public class GlobalP2PTransferState
    {
        public string TransferId { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public FastrServerTransferStatus TransferStatus { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
    }
}
