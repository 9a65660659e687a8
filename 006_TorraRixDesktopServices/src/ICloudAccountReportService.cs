/*
 * Fetches reports for one cloud account asynchronously from the backend. Each call is scoped by a
 * token and an account id, and every one except transfer activity also takes a day window; the
 * top-N reports add a count.
 */
using TorraRix.Desktop.Services.Models;

namespace TorraRix.Desktop.Services;

public interface ICloudAccountReportService
{
    Task<CloudAccountSummaryReport> GetSummaryAsync(string token, Guid cloudAccountId, int days, CancellationToken cancellationToken = default);
    /// <summary>
    /// Transfer activity is filtered by four integer codes (role, origin, status and direction) and
    /// paged. It has no day window, and none of its filters has a default, so every argument must
    /// be supplied.
    /// </summary>
    Task<CloudAccountTransferActivityReport> GetTransferActivityAsync(string token, Guid cloudAccountId, int role, int origin, int status, int direction, int page, int pageSize, CancellationToken cancellationToken = default);
    Task<CloudAccountHistoricalTrendsReport> GetHistoricalTrendsAsync(string token, Guid cloudAccountId, int days, CancellationToken cancellationToken = default);
    Task<CloudAccountOriginBreakdownReport> GetOriginBreakdownAsync(string token, Guid cloudAccountId, int days, CancellationToken cancellationToken = default);
    Task<CloudAccountTopPartnersReport> GetTopPartnersAsync(string token, Guid cloudAccountId, int days, int top, CancellationToken cancellationToken = default);
    Task<CloudAccountTopBucketsReport> GetTopBucketsAsync(string token, Guid cloudAccountId, int days, int top, CancellationToken cancellationToken = default);
    Task<CloudAccountErrorSummaryReport> GetErrorSummaryAsync(string token, Guid cloudAccountId, int days, int top, CancellationToken cancellationToken = default);
    Task<CloudAccountDashboardReport> GetDashboardAsync(string token, Guid cloudAccountId, int days, CancellationToken cancellationToken = default);
}
