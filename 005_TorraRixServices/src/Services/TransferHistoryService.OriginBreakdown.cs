/*
 * Groups an account's transfers from the last few days that involve one cloud account, as source
 * or destination, by origin, optionally narrowed to one user, and returns each origin's count and
 * completed bytes.
 */
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Messaging;
using TorraRix.Security;
using TorraRix.Servives;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace TorraRix.Services.Services
{
    /// <inheritdoc cref="ITransferHistoryService" />
    public partial class TransferHistoryService
    {
        /// <inheritdoc />
        public async Task<List<OriginBreakdownItem>> GetOriginBreakdownAsync(
            Guid accountId,
            Guid cloudAccountId,
            Guid? userId,
            int days = 30,
            CancellationToken cancellationToken = default)
        {
            using var repo = CreateRepository();
            // With the default 30, only transfers started within the last 30 days, measured in
            // UTC, are kept.
            var cutoff = DateTime.UtcNow.AddDays(-days);

            var query = repo.Set()
                .Where(t => t.AccountId == accountId
                            && (t.SourceCloudAccountId == cloudAccountId
                                || t.DestinationCloudAccountId == cloudAccountId)
                            && t.StartDate >= cutoff);

            if (userId.HasValue)
            {
                // Counts include every status, but only completed transfers add bytes, so two
                // failed transfers give Count 2 and TotalBytes 0.
                var uid = userId.Value;
                query = query.Where(t => t.UserId == uid);
            }

            return await query
                .GroupBy(t => t.Origin)
                .Select(g => new OriginBreakdownItem
                {
                    Origin = g.Key,
                    Count = g.Count(),
                    TotalBytes = g.Sum(t => t.TransferStatus == TransferStatus.Completed ? t.TransferredSize : 0L)
                })
                .ToListAsync(cancellationToken);
        }
    }
}
