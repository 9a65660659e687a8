/*
 * Builds a per-cloud-account transfer summary for one account by loading matching transfer rows
 * into memory, then aggregating them in two passes. The query keeps rows where the cloud account
 * is either source or destination, and narrows them to one user when a userId is given. The first
 * pass fills all-time counts and dates. The second pass restricts rows to those starting on or
 * after a cutoff of now minus `days`, then derives status counts, directional volumes and an
 * average speed.
 */
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Log;
using TorraRix.Messaging;
using TorraRix.Security;
using TorraRix.Servives;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;

namespace TorraRix.Services.Services
{
    public partial class TransferHistoryService
    {
        /// <summary>
        /// Returns aggregated statistics for one cloud account: lifetime totals and stats over the last N days.
        /// Returns zeroed summary (with correct CloudAccountId) when no transfers exist.
        /// </summary>
        public async Task<CloudAccountSummaryData> GetAccountSummaryAsync(
            Guid accountId,
            Guid cloudAccountId,
            int days = 30,
            Guid? userId = null,
            CancellationToken cancellationToken = default)
        {
            // The repository is disposed when the method returns, after the list has been fully
            // materialized.
            using var repository = CreateRepository();

            // The cutoff is fixed once per call. With days = 30, a transfer that started 31 days
            // ago is excluded from the window. With days = 0, only transfers starting at or after
            // this instant count.
            var cutoff = DateTime.UtcNow.AddDays(-days);

            // Load all transfers for this account that touch the cloud account, optionally scoped to user.
            // Project only the columns we need — avoids loading every column of TransferHistory.
            IQueryable<TransferHistory> baseQuery = repository.Set()
                .Where(t =>
                    t.AccountId == accountId &&
                    (t.SourceCloudAccountId == cloudAccountId ||
                     t.DestinationCloudAccountId == cloudAccountId));

            if (userId.HasValue)
            {
                var uid = userId.Value;
                // Captures a plain Guid local, so the filter compares UserId against a
                // non-nullable value.
                baseQuery = baseQuery.Where(t => t.UserId == uid);
            }

            // Everything below aggregates this in-memory list, so each filter re-scans it instead
            // of issuing new queries.
            var data = await baseQuery
                .Select(t => new TransferHistory
                {
                    Id                       = t.Id,
                    StartDate                = t.StartDate,
                    EndDate                  = t.EndDate,
                    TransferStatus           = t.TransferStatus,
                    SourceCloudAccountId     = t.SourceCloudAccountId,
                    DestinationCloudAccountId= t.DestinationCloudAccountId,
                    TransferredSize          = t.TransferredSize,
                    TransferredObjects       = t.TransferredObjects,
                    AverageSpeed             = t.AverageSpeed
                })
                .ToListAsync(cancellationToken);

            // Pass 1 — lifetime stats for this cloud account (all-time, not windowed)
            var result = new CloudAccountSummaryData { CloudAccountId = cloudAccountId };
            result.TotalTransfers   = data.Count;
            // Counts in-progress transfers across all time, not just within the window.
            result.ActiveCount      = data.Count(t => t.TransferStatus == TransferStatus.InProgress);
            // The Count guard avoids Min and Max throwing on an empty list and leaves both dates
            // null when there are no transfers.
            result.FirstTransferDate = data.Count > 0 ? data.Min(t => t.StartDate) : null;
            result.LastTransferDate  = data.Count > 0 ? data.Max(t => t.StartDate) : null;

            // Pass 2 — windowed stats (last N days)
            var inWindow = data.Where(t => t.StartDate >= cutoff).ToList();
            result.TransfersInWindow    = inWindow.Count;
            // A transfer whose source and destination are both this cloud account counts in each
            // direction, so these two counts can exceed TransfersInWindow.
            result.TransfersAsSource    = inWindow.Count(t => t.SourceCloudAccountId == cloudAccountId);
            result.TransfersAsDestination = inWindow.Count(t => t.DestinationCloudAccountId == cloudAccountId);
            // Statuses other than these three are not counted here, so the three counts need not
            // add up to TransfersInWindow.
            result.CompletedCount       = inWindow.Count(t => t.TransferStatus == TransferStatus.Completed);
            result.FailedCount          = inWindow.Count(t => t.TransferStatus == TransferStatus.Faulted);
            result.CanceledCount        = inWindow.Count(t => t.TransferStatus == TransferStatus.Canceled);

            // Volume totals count completed transfers only
            result.TotalBytesIn    = inWindow.Where(t => t.DestinationCloudAccountId == cloudAccountId && t.TransferStatus == TransferStatus.Completed)
                                             .Sum(t => t.TransferredSize);
            // Sum over an empty selection yields zero, which keeps the volume totals zeroed when
            // nothing completed.
            result.TotalBytesOut   = inWindow.Where(t => t.SourceCloudAccountId == cloudAccountId && t.TransferStatus == TransferStatus.Completed)
                                             .Sum(t => t.TransferredSize);
            result.TotalObjectsIn  = inWindow.Where(t => t.DestinationCloudAccountId == cloudAccountId && t.TransferStatus == TransferStatus.Completed)
                                             .Sum(t => t.TransferredObjects);
            result.TotalObjectsOut = inWindow.Where(t => t.SourceCloudAccountId == cloudAccountId && t.TransferStatus == TransferStatus.Completed)
                                             .Sum(t => t.TransferredObjects);

            // Average speed over completed transfers only
            var completedSpeeds = inWindow
                .Where(t => t.TransferStatus == TransferStatus.Completed && t.AverageSpeed > 0)
                .Select(t => t.AverageSpeed)
                .ToList();
            // Only positive speeds are averaged, so completed speeds of 10, 0 and 20 give 15. With
            // none, the result is 0 rather than an exception.
            result.AverageSpeed = completedSpeeds.Count > 0 ? completedSpeeds.Average() : 0;

            return result;
        }
    }
}
