/*
 * Ranks the partner cloud accounts that one cloud account exchanged transfers with over a recent
 * window, once as source and once as destination. A shared base query (account, start date cutoff,
 * optional user) feeds two grouped queries, which are awaited in turn and combined into a
 * TopPartnersData.
 */
using TorraRix.Cloud;
using TorraRix.Data;
using TorraRix.DataAccess;
using TorraRix.Entities;
using TorraRix.Security;
using TorraRix.Services;
using TorraRix.Services.Services;
using TorraRix.Messaging;
using Microsoft.EntityFrameworkCore;

using Microsoft.Extensions.Logging;



namespace TorraRix.Services.Services
{
    public partial class TransferHistoryService
    {
        /// <summary>
        /// Each partner row counts every transfer in its group, but TotalBytes adds only completed
        /// ones; for example, 5 transfers with 2 completed of 100 and 50 bytes give TransferCount 5
        /// and TotalBytes 150.
        /// </summary>
        public async Task<TopPartnersData> GetTopPartnersAsync(
    Guid accountId,
    Guid cloudAccountId,
    int top = 10,
    int days = 30,
    Guid? userId = null,
    CancellationToken cancellationToken = default)
        {
            // With the default days of 30 the window starts 30 days before now in UTC; a negative
            // value moves the cutoff into the future.
            var cutoff = DateTime.UtcNow.AddDays(-days);
            // The repository is disposed when the method returns, after both queries have
            // finished.
            using var repository = this.CreateRepository();
            // Base query: filter by AccountId, date range
            var baseQuery = ((GenericRepository<TransferHistory>)repository).Set()
                .Where(t => t.AccountId == accountId && t.StartDate >= cutoff);


            // Optional user filter
            if (userId.HasValue)
            {
                // Copying to a local makes the filter compare against a plain Guid rather than the
                // nullable parameter.
                var uid = userId.Value;
                baseQuery = baseQuery.Where(t => t.UserId == uid);
            }

            // Transfers where the selected cloud account is the source
            var directedQuery = baseQuery
                .Where(t => t.SourceCloudAccountId == cloudAccountId);

            // Top partners as SOURCE
            var topSourcePartners = await directedQuery
                .GroupBy(t => t.DestinationCloudAccountId)
                .Select(g => new PartnerAccountItem
                {
                    PartnerCloudAccountId = g.Key,
                    PartnerCloudAccountName = g.Key != null
                        ? g.FirstOrDefault(t => t.DestinationCloudAccount != null).DestinationCloudAccount.Name
                        : null,
                    PartnerCloudProvider = g.Max(t => t.DestinationCloudProvider),
                    TransferCount = g.Count(),
                    TotalBytes = g.Sum(t => t.TransferStatus == TransferStatus.Completed ? t.TransferredSize : 0),
                })
                .OrderByDescending(p => p.TransferCount)
                .Take(top)
                .ToListAsync(cancellationToken);

            // Top partners as DESTINATION
            var topDestinationPartners = await baseQuery
                .Where(t => t.DestinationCloudAccountId == cloudAccountId)
                .GroupBy(t => t.SourceCloudAccountId)
                .Select(g => new PartnerAccountItem
                {
                    PartnerCloudAccountId = g.Key,
                    PartnerCloudAccountName = g.Key != null
                        ? g.FirstOrDefault(t => t.SourceCloudAccount != null).SourceCloudAccount.Name
                        : null,
                    PartnerCloudProvider = g.Max(t => t.SourceCloudProvider),
                    TransferCount = g.Count(),
                    TotalBytes = g.Sum(t => t.TransferStatus == TransferStatus.Completed ? t.TransferredSize : 0),
                })
                .OrderByDescending(p => p.TransferCount)
                .Take(top)
                .ToListAsync(cancellationToken);


            // Either list can be empty, and a top of zero or less yields no rows; rows with equal
            // counts have no defined order.
            return new TopPartnersData
            {
                AsSource = topSourcePartners,
                AsDestination = topDestinationPartners
            };
        }
    }

}
