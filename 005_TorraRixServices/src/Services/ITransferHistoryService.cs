/*
 * Transfer history contract: one filtered detail query plus asynchronous analytics over a day
 * window. The analytics cover trends per drive, backup or cloud account, origin breakdowns, top
 * partners, top buckets and error summaries. Each analytics call is scoped by account, and the
 * cloud account calls take an optional user.
 */
using TorraRix.Data;
using TorraRix.Entities;

namespace TorraRix.Services.Services
{
    /// <summary>
    /// Unlike the other services here, this one inherits IEntityServiceBase instead of the separate
    /// read and write bases.
    /// </summary>
    public interface ITransferHistoryService : IEntityServiceBase<TransferHistory>
    {
        /// <summary>
        /// This is the only synchronous member, and it takes predicate and filter options like the
        /// other detail queries.
        /// </summary>
        DTOCollection<TransferHistoryDetail> GetAllDetails(System.Linq.Expressions.Expression<System.Func<TransferHistory, bool>> predicate, DTOFilterOption option);

        /// <summary>
        /// Drive trends key the drive by Guid, while backup trends below key the backup by a string
        /// id.
        /// </summary>
        Task<List<TransferTrendDay>> GetTrendsByDrive(Guid accountId, Guid sharedCloudDriveId, int days, CancellationToken cancellationToken = default);
        Task<List<TransferTrendDay>> GetTrendsByBackup(Guid accountId, string cloudBackupId, int days, CancellationToken cancellationToken = default);

        /// <summary>
        /// The cloud account calls share this parameter shape: accountId, a nullable userId,
        /// cloudAccountId, a days window and a cancellation token that defaults to none.
        /// </summary>
        Task<CloudAccountSummaryData> GetCloudAccountSummary(
            Guid accountId,
            Guid? userId,
            Guid cloudAccountId,
            int days,
            CancellationToken cancellationToken = default);

        Task<List<TransferTrendDay>> GetTrendsByCloudAccount(
            Guid accountId,
            Guid? userId,
            Guid cloudAccountId,
            int days,
            CancellationToken cancellationToken = default);

        Task<List<OriginBreakdownItem>> GetOriginBreakdownByCloudAccount(
            Guid accountId,
            Guid? userId,
            Guid cloudAccountId,
            int days,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// The top-N calls, this one and the two below, add an int top parameter placed before the
        /// token.
        /// </summary>
        Task<TopPartnersData> GetTopPartnersByCloudAccount(
            Guid accountId,
            Guid? userId,
            Guid cloudAccountId,
            int days,
            int top,
            CancellationToken cancellationToken = default);

        Task<TopBucketsData> GetTopBucketsByCloudAccount(
            Guid accountId,
            Guid? userId,
            Guid cloudAccountId,
            int days,
            int top,
            CancellationToken cancellationToken = default);

        Task<CloudAccountErrorSummaryData> GetErrorSummaryByCloudAccount(
            Guid accountId,
            Guid? userId,
            Guid cloudAccountId,
            int days,
            int top,
            CancellationToken cancellationToken = default);
    }
}
