/*
 * Builds a day-by-day trend of transfers within one account that used a given cloud account as
 * source or destination, optionally limited to one user, over the last `days` days. The filters,
 * date grouping and per-day aggregation are composed in LINQ and awaited as one query, returning
 * rows ordered by date. Each row carries speed sum and count separately, so callers can compute
 * averages without zero-speed entries.
 */
using TorraRix.DataAccess;
using TorraRix.Entities;
using TorraRix.Servives;
using Microsoft.EntityFrameworkCore;
using static TorraRix.Entities.TransferHistory;

namespace TorraRix.Services.Services {
    public partial class TransferHistoryService {
        public async Task<List<TransferTrendDay>> GetTransferTrendAsync(
            Guid accountId,
            Guid cloudAccountId,
            Guid? userId,
            int days,
            CancellationToken cancellationToken = default) {
            // The repository is disposed when the method returns, so the query is materialized by
            // the awaited ToListAsync before that.
            using var repository = CreateRepository();
            // The cutoff keeps the current time of day, so with days = 7 the oldest date group may
            // hold only part of that day.
            var cutoff = DateTime.UtcNow.AddDays(-days);

            // A transfer whose source and destination are both this cloud account matches once and
            // is counted once.
            var q = repository.Set()
                .Where(t => t.AccountId == accountId &&
                            (t.SourceCloudAccountId == cloudAccountId ||
                             t.DestinationCloudAccountId == cloudAccountId) &&
                            t.StartDate >= cutoff);

            if (userId.HasValue) {
                // The value is copied into a local so the filter compares against a plain Guid
                // instead of the nullable parameter.
                var uid = userId.Value;
                q = q.Where(t => t.UserId == uid);
            }

            // Only dates that have at least one matching transfer produce a group.
            var grouped = q.GroupBy(t => t.StartDate.Date);

            // Conditional aggregation:
            //   CompletedVolume -> Status == 4, sum TransferredSize
            //   SpeedSum/Count  -> Status == 4 AND AverageSpeed > 0
            //   CompletedCount  -> Status == 4
            //   FailedCount     -> Status == 16
            //   CanceledCount   -> Status == 8
            var result = await grouped
                .OrderBy(g => g.Key)
                .Select(g => new TransferTrendDay {
                    Date = g.Key,
                    TransferCount = g.Count(),
                    CompletedVolume = g.Sum(t =>
                        (int)t.TransferStatus == (int)TransferStatus.STATUS_SUCCESS
                            ? t.TransferredSize : 0L),
                    SpeedSum = g.Sum(t =>
                        (int)t.TransferStatus == (int)TransferStatus.STATUS_SUCCESS && t.AverageSpeed > 0
                            ? t.AverageSpeed : 0d),
                    SpeedCount = g.Sum(t =>
                        (int)t.TransferStatus == (int)TransferStatus.STATUS_SUCCESS && t.AverageSpeed > 0
                            ? 1 : 0),
                    CompletedCount = g.Sum(t =>
                        (int)t.TransferStatus == (int)TransferStatus.STATUS_SUCCESS ? 1 : 0),
                    FailedCount = g.Sum(t =>
                        (int)t.TransferStatus == (int)TransferStatus.STATUS_FAILED ? 1 : 0),
                    CanceledCount = g.Sum(t =>
                        (int)t.TransferStatus == (int)TransferStatus.STATUS_CANCELED ? 1 : 0)
                })
                .ToListAsync(cancellationToken);

            // Days without transfers are absent rather than zero-filled, and the list is empty
            // when nothing matches.
            return result;
        }
    }
}
