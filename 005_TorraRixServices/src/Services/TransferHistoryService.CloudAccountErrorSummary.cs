/*
 * Builds an error report for one cloud account within an account, covering transfers in Error
 * status that used it as source or destination and started within a recent window. Both optional
 * filters are applied to one shared query, which then runs as three separate database calls: a
 * total count, the most frequent error messages, and the most recent failed transfers with
 * details.
 */
using System.Linq.Expressions;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Messaging;
using TorraRix.Security;
using TorraRix.Services.Services;
using Microsoft.EntityFrameworkCore;

namespace TorraRix.Services.Services;

public partial class TransferHistoryService
{
    public async Task<CloudAccountErrorSummaryData> GetCloudAccountErrorSummaryAsync(Guid accountId, Guid cloudAccountId, Guid? userId, int days, int top, CancellationToken cancellationToken = default)
    {
        using var repository = CreateRepository();
        // For example, days = 7 sets the cutoff to exactly seven days before the current UTC time,
        // and it is compared against StartDate.
        var cutoff = DateTime.UtcNow.AddDays(-days);

        var query = repository.Set()
            .Where(t =>
                t.AccountId == accountId &&
                (t.SourceCloudAccountId == cloudAccountId || t.DestinationCloudAccountId == cloudAccountId) &&
                t.StartDate >= cutoff &&
                t.TransferStatus == TransferStatus.Error);

        if (userId.HasValue)
        {
            // The value is copied into a local so the expression captures a plain Guid rather than
            // the nullable.
            var uid = userId.Value;
            query = query.Where(t => t.UserId == uid);
        }

        // This count includes errors with a null or empty message, so TotalErrors can exceed the
        // sum of the grouped counts below.
        var totalErrors = await query.CountAsync(cancellationToken);

        // The same top limit caps both lists. LastOccurrence falls back to StartDate when a
        // transfer has no EndDate, and the order among groups with equal counts is not fixed here.
        var topMessages = await query
            .Where(t => t.ErrorMessage != null && t.ErrorMessage != "")
            .GroupBy(t => t.ErrorMessage!)
            .Select(g => new ErrorGroupItem
            {
                ErrorMessage = g.Key,
                Count = g.Count(),
                LastOccurrence = g.Max(t => t.EndDate ?? t.StartDate)
            })
            .OrderByDescending(e => e.Count)
            .Take(top)
            .ToListAsync(cancellationToken);

        // Sorting happens before Take, so the rows kept are the latest by EndDate, or by StartDate
        // when EndDate is missing. Linked account and drive names are read only when their id is
        // set and are null otherwise.
        var recentErrors = await query
            .OrderByDescending(t => t.EndDate ?? t.StartDate)
            .Take(top)
            .Select(t => new TransferHistoryDetail
            {
                Id = t.Id,
                UserId = t.UserId,
                AccountId = t.AccountId,
                UserEmail = t.User.Email,
                UserName = t.User.Username,
                Origin = t.Origin,
                Direction = t.Direction,
                TransferStatus = t.TransferStatus,
                StartDate = t.StartDate,
                EndDate = t.EndDate,
                SourceCloudAccountId = t.SourceCloudAccountId,
                SourceCloudProvider = t.SourceCloudProvider,
                SourceBucket = t.SourceBucket,
                SourcePath = t.SourcePath,
                SourceCloudAccountName = t.SourceCloudAccountId != null
                    ? t.SourceCloudAccount!.Name
                    : null,
                DestinationCloudAccountId = t.DestinationCloudAccountId,
                DestinationCloudProvider = t.DestinationCloudProvider,
                DestinationBucket = t.DestinationBucket,
                DestinationPath = t.DestinationPath,
                DestinationCloudAccountName = t.DestinationCloudAccountId != null
                    ? t.DestinationCloudAccount!.Name
                    : null,
                TotalObjects = t.TotalObjects,
                TransferredObjects = t.TransferredObjects,
                FailedObjects = t.FailedObjects,
                SkippedObjects = t.SkippedObjects,
                TotalSize = t.TotalSize,
                TransferredSize = t.TransferredSize,
                AverageSpeed = t.AverageSpeed,
                ErrorMessage = t.ErrorMessage,
                Name = t.Name,
                SharedCloudDriveId = t.SharedCloudDriveId,
                CloudBackupId = t.CloudBackupId,
                SharedCloudDriveName = t.SharedCloudDriveId != null
                    ? t.SharedCloudDrive!.Name
                    : null
            })
            .ToListAsync(cancellationToken);

        return new CloudAccountErrorSummaryData
        {
            TotalErrors = totalErrors,
            TopErrorMessages = topMessages,
            RecentErrors = recentErrors
        };
    }
}
