/*
 * Builds a per-day summary of one account's transfers on one shared cloud drive over a recent
 * window, using a single grouped query. Groups are keyed by the calendar date of StartDate and
 * sorted by date, so days without transfers are absent from the result.
 */
using TorraRix.Cloud;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Log;
using TorraRix.Messaging;
using TorraRix.Security;
using TorraRix.Servives;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace TorraRix.Services.Services;

public partial class TransferHistoryService
{
    public async Task<List<TransferTrendDay>> GetTransferTrendAsync(Guid accountId, Guid sharedCloudDriveId, int days = 7, CancellationToken cancellationToken = default)
    {
        using var repo = CreateRepository();
        // Subtracts whole days from the current UTC time. With days = 7 at 15:00, only transfers
        // from 15:00 seven days back are included, so the oldest day is partial.
        var cutoff = DateTime.UtcNow.AddDays(-days);
        // SpeedSum and SpeedCount include only completed transfers with a positive AverageSpeed.
        // Their ratio is the mean speed, and SpeedCount is zero when no such transfer exists.
        return await repo.Set()
            .Where(t => t.AccountId == accountId
                     && t.SharedCloudDriveId == sharedCloudDriveId
                     && t.StartDate >= cutoff)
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
