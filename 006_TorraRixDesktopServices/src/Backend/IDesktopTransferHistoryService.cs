/*
 * Declares the asynchronous queries and writes for transfer history: paged detail listings,
 * per-day trend lists, per-cloud-account summaries, and insert, status update and delete of
 * TransferHistory records. Every call takes a token string and an optional cancellation token.
 * Listings are filtered by drive, backup or cloud account. The trend and summary calls take a days
 * count, and the top-N calls add a top count.
 */
using TorraRix.Entities;
using TorraRix.Services.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TorraRix.Desktop.Services.Backend
{
    public interface IDesktopTransferHistoryService
    {
        /// <summary>
        /// Paged listing: page and pagesize select the slice, sortfield with descending sets the
        /// order, and origin, status and direction are integer filter codes.
        /// </summary>
        Task<DTOResDesktopObject<TransferHistoryDetail>> GetAll(string token, int page, int pagesize, string sortfield, bool descending,
            int origin, int status, int direction, CancellationToken cancellationToken = default);
        Task<DTOResDesktopObject<TransferHistoryDetail>> GetByDrive(string token, Guid sharedCloudDriveId,
            int status, int page, int pagesize, string sortfield, bool descending, CancellationToken cancellationToken = default);
        /// <summary>
        /// A backup is identified by a string id, whereas drives and cloud accounts are identified
        /// by a Guid.
        /// </summary>
        Task<DTOResDesktopObject<TransferHistoryDetail>> GetByBackup(string token, string cloudBackupId,
            int status, int page, int pagesize, string sortfield, bool descending, CancellationToken cancellationToken = default);
        Task<List<TransferTrendDay>> GetTrendsByDrive(string token, Guid sharedCloudDriveId, int days, CancellationToken cancellationToken = default);
        Task<List<TransferTrendDay>> GetTrendsByBackup(string token, string cloudBackupId, int days, CancellationToken cancellationToken = default);
        Task<CloudAccountSummaryData> GetCloudAccountSummary(string token, Guid cloudAccountId, int days, CancellationToken cancellationToken = default);
        /// <summary>
        /// Adds an integer role filter alongside origin, status and direction. Here the paging
        /// arguments follow the filters, while GetAll puts them before the filters.
        /// </summary>
        Task<DTOResDesktopObject<TransferHistoryDetail>> GetByCloudAccount(string token, Guid cloudAccountId,
            int role, int origin, int status, int direction,
            int page, int pagesize, string sortfield, bool descending, CancellationToken cancellationToken = default);
        Task<List<TransferTrendDay>> GetTrendsByCloudAccount(string token, Guid cloudAccountId, int days, CancellationToken cancellationToken = default);
        Task<List<OriginBreakdownItem>> GetOriginBreakdownByCloudAccount(string token, Guid cloudAccountId, int days, CancellationToken cancellationToken = default);
        Task<TopPartnersData> GetTopPartnersByCloudAccount(string token, Guid cloudAccountId, int days, int top, CancellationToken cancellationToken = default);
        Task<TopBucketsData> GetTopBucketsByCloudAccount(string token, Guid cloudAccountId, int days, int top, CancellationToken cancellationToken = default);
        Task<CloudAccountErrorSummaryData> GetErrorSummaryByCloudAccount(string token, Guid cloudAccountId, int days, int top, CancellationToken cancellationToken = default);
        Task<TransferHistory?> Insert(TransferHistory value, string token, CancellationToken cancellationToken = default);
        Task<TransferHistory?> UpdateStatus(TransferHistory value, string token, CancellationToken cancellationToken = default);
        Task Delete(Guid id, string token, CancellationToken cancellationToken = default);
    }
}
