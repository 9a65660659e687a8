/*
 * Builds per-day transfer statistics for one account and one backup over a recent window, running
 * the filtering, grouping and counting as a single database query.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Log;
using TorraRix.Messaging;
using TorraRix.Security;
using TorraRix.Servives;
using TorraRix.Services;
using Microsoft.EntityFrameworkCore;

namespace TorraRix.Services.Services;

public partial class TransferHistoryService
{
    /// <summary>
    /// Each returned day carries raw sums and counts. An average speed is SpeedSum divided by
    /// SpeedCount, which can be zero, and it leaves out transfers with no positive speed.
    /// </summary>
    public async Task<System.Collections.Generic.List<TransferTrendDay>> GetTrendAggregateAsync(
        int days,
        Guid accountId,
        Guid? cloudBackupId,
        CancellationToken cancellationToken = default)
    {
        // The repository is disposed only after the awaited query finishes, so returning the task
        // without awaiting it would let the query outlive its repository.
        using var repository = CreateRepository();
        // With days = 7 at noon, the cutoff is noon seven days earlier, so the oldest day group
        // holds only part of that day.
        var cutoff = DateTime.UtcNow.AddDays(-days);
        // CloudBackupId is stored as text. A null cloudBackupId matches only transfers without a
        // backup, not every backup.
        var backupId = cloudBackupId?.ToString();
        // Days with no transfers have no entry. The groups come back in ascending date order.
        return await repository.Set()
            .Where(t => t.AccountId == accountId && t.CloudBackupId == backupId && t.StartDate >= cutoff)
            .GroupBy(t => t.StartDate.Date)
            .OrderBy(g => g.Key)
            .Select(g => new TransferTrendDay
            {
                Date = g.Key,
                TransferCount = g.Count(),
                CompletedVolume = g.Sum(t => t.TransferStatus == TransferStatus.Completed ? t.TransferredSize : 0L),
                SpeedSum = g.Sum(t => t.TransferStatus == TransferStatus.Completed && t.AverageSpeed > 0 ? t.AverageSpeed : 0),
                SpeedCount = g.Sum(t => t.TransferStatus == TransferStatus.Completed && t.AverageSpeed > 0 ? 1 : 0),
                CompletedCount = g.Sum(t => t.TransferStatus == TransferStatus.Completed ? 1 : 0),
                FailedCount = g.Sum(t => t.TransferStatus == TransferStatus.Failed ? 1 : 0),
                CanceledCount = g.Sum(t => t.TransferStatus == TransferStatus.Canceled ? 1 : 0)
            })
            .ToListAsync(cancellationToken);
    }
}
