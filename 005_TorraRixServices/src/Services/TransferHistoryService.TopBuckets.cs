using TorraRix.Data;
using TorraRix.DataAccess;
using TorraRix.Entities;
using TorraRix.Servives;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace TorraRix.Services.Services;

/// <summary>
/// Bytes count only completed transfers, so a bucket with many failures can rank high by count yet
/// show few bytes.
/// </summary>
public partial class TransferHistoryService
{
    /// <summary>
    /// Returns the source and destination bucket access patterns, one query each,
    /// filtered to the given cloud account.
    ///
    /// Because the route operates at the bucket level, the transfer's actual source/destination
    /// bucket is used for the time-window and cloud-account filters (not just the bucket name),
    /// which correctly handles cross-account routes (e.g. Wasabi → Backblaze B2).
    /// </summary>
    public async Task<TopBucketsData> GetTopBucketsAsync(Guid accountId, Guid cloudAccountId, Guid? userId, int days, int top, CancellationToken cancellationToken = default)
    {
        // Window is measured back from now in UTC, so StartDate must be stored in UTC; days = 7
        // keeps transfers started within the last 168 hours. Zero days leaves only transfers
        // started from this instant on.
        DateTime cutoff = DateTime.UtcNow.AddDays(-days);

        using var repo = this.CreateRepository();

        // Shared base for both columns: account and time-window filters. Each later Where composes
        // onto it, so this query is never run as it stands.
        IQueryable<TransferHistory> baseQuery = repo.Set()
            .Where(t =>
                t.AccountId == accountId &&
                t.StartDate >= cutoff);

        // Without a user, every user's transfers in the account are counted.
        if (userId.HasValue)
        {
            // Copied to a local so the query captures a plain Guid value rather than the nullable
            // parameter.
            Guid uid = userId.Value;
            baseQuery = baseQuery.Where(t => t.UserId == uid);
        }

        // ── Source column: journal entries whose SOURCE bucket belongs to this cloud account ──
        // Must have a named source bucket (not an upload from local disk).
        var sourceRows = await baseQuery
            .Where(t =>
                t.SourceCloudAccountId == cloudAccountId &&
                t.SourceBucket != null &&
                t.SourceBucket != "")
            .GroupBy(t => t.SourceBucket!)
            .Select(g => new BucketActivityItem
            {
                Bucket          = g.Key,
                TransferCount   = g.Count(),
                TotalBytes      = g.Sum(t => t.TransferStatus == TransferStatus.Completed ? t.TransferredSize : 0L),
                CompletedCount  = g.Sum(t => t.TransferStatus == TransferStatus.Completed ? 1 : 0),
                FailedCount     = g.Sum(t => t.TransferStatus == TransferStatus.Failed ? 1 : 0),
            })
            .OrderByDescending(b => b.TransferCount)
            .Take(top)
            .ToListAsync(cancellationToken);

        // ── Destination column: journal entries whose DEST bucket belongs to this cloud account ──
        var destRows = await baseQuery
            .Where(t =>
                t.DestinationCloudAccountId == cloudAccountId &&
                t.DestinationBucket != null &&
                t.DestinationBucket != "")
            .GroupBy(t => t.DestinationBucket!)
            .Select(g => new BucketActivityItem
            {
                Bucket          = g.Key,
                TransferCount   = g.Count(),
                TotalBytes      = g.Sum(t => t.TransferStatus == TransferStatus.Completed ? t.TransferredSize : 0L),
                CompletedCount  = g.Sum(t => t.TransferStatus == TransferStatus.Completed ? 1 : 0),
                FailedCount     = g.Sum(t => t.TransferStatus == TransferStatus.Failed ? 1 : 0),
            })
            .OrderByDescending(b => b.TransferCount)
            .Take(top)
            .ToListAsync(cancellationToken);

        // Each list holds at most top rows, busiest by transfer count first. A transfer inside one
        // cloud account can appear in both lists, and either list may be empty.
        return new TopBucketsData
        {
            AsSource      = sourceRows,
            AsDestination = destRows,
        };
    }
}
