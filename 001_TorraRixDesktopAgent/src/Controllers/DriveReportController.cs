/*
 * Serves read-only report endpoints for one cloud drive, which is named by the drive id in the
 * route. Each action first awaits the agent app's load, then resolves the drive with
 * FindDriveOrThrow. The report service builds the summary, sync health, file state, distribution
 * and dashboard reports, and three of these also receive the app's active file transfers. Transfer
 * activity and historical trends instead query the transfer history backend with the caller's
 * token, keyed by the drive's SharedDriveId parsed as a GUID, and fall back to empty data when it
 * does not parse.
 */
using TorraRix.Desktop.Services;
using TorraRix.Desktop.Services.Backend;
using TorraRix.Desktop.Services.Models;
using TorraRix.Error;
using TorraRix.Web;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using System.Threading;

namespace TorraRix.Desktop.Agent.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class DriveReportController : AgentControllerBase
    {
        /// <summary>
        /// The app supplies the drive list, the load wait and the active transfers, while the
        /// report service builds the locally computed reports.
        /// </summary>
        private readonly IDesktopAgentApp _desktopAgentApp;
        private readonly IDriveReportService _reportService;
        /// <summary>
        /// Backend client for transfer history rows and trend days; each call to it carries the
        /// token taken from the query string.
        /// </summary>
        private readonly IDesktopTransferHistoryService _transferHistoryService;

        /// <summary>
        /// The notification WebSocket group goes only to the base class; the other three services
        /// are kept for the actions.
        /// </summary>
        public DriveReportController(
            IWebSocketGroup<Notification> notificationWebSocketGroup,
            IDesktopAgentApp desktopAgentApp,
            IDriveReportService reportService,
            IDesktopTransferHistoryService transferHistoryService) : base(notificationWebSocketGroup)
        {
            _desktopAgentApp = desktopAgentApp;
            _reportService = reportService;
            _transferHistoryService = transferHistoryService;
        }

        /// <summary>
        /// GET /DriveReport/summary/{driveId}
        /// Total files + total size
        /// </summary>
        [HttpGet("summary/{driveId}")]
        public async Task<ActionResult<DriveSummaryReport>> GetSummary(string driveId,
            CancellationToken cancellationToken)
        {
            // Awaited before the lookup, so the drive list and active transfers are read only
            // after the app has loaded; the request's cancellation token is handed to the wait.
            await _desktopAgentApp.WaitForLoadAsync(cancellationToken);
            var driveService = FindDriveOrThrow(driveId);
            // The app's current active transfers are passed along with the drive service, and the
            // report service decides how they count.
            var report = _reportService.GetSummary(driveService, _desktopAgentApp.ActiveFileTransfers);
            return Ok(report);
        }

        /// <summary>
        /// GET /DriveReport/sync_health/{driveId}
        /// Synced %, pending, errors, conflicts
        /// </summary>
        [HttpGet("sync_health/{driveId}")]
        public async Task<ActionResult<DriveSyncHealthReport>> GetSyncHealth(string driveId,
            CancellationToken cancellationToken)
        {
            await _desktopAgentApp.WaitForLoadAsync(cancellationToken);
            var driveService = FindDriveOrThrow(driveId);
            var report = _reportService.GetSyncHealth(driveService, _desktopAgentApp.ActiveFileTransfers);
            return Ok(report);
        }

        /// <summary>
        /// GET /DriveReport/transfer_activity/{driveId}
        /// </summary>
        [HttpGet("transfer_activity/{driveId}")]
        public async Task<ActionResult<DriveTransferActivityReport>> GetTransferActivity(string driveId,
            [FromQuery] string token,
            [FromQuery] int direction = 0,
            [FromQuery] int status = 0,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 50,
            CancellationToken cancellationToken = default)
        {
            await _desktopAgentApp.WaitForLoadAsync(cancellationToken);
            var driveService = FindDriveOrThrow(driveId);
            // Starts empty with a total of 0, so a drive whose SharedDriveId is not a GUID still
            // gets a report with no rows and no backend call.
            var data = new List<TorraRix.Services.Services.TransferHistoryDetail>();
            int total = 0;
            // A direction is filtered here, not by the backend, so it is given every row (one page
            // of all rows) and the page is cut after filtering.
            bool filtered = direction == 1 || direction == 2;
            if (Guid.TryParse(driveService.CloudInfo.SharedDriveId, out Guid driveIdGuid))
            {
                // The status filter and the StartDate sort are passed to the backend unchanged;
                // only the paging depends on whether a direction filter is active.
                var resRows = await _transferHistoryService.GetByDrive(token, driveIdGuid, status, filtered ? 1 : page, filtered ? int.MaxValue : pageSize,
                    "StartDate", true, cancellationToken);
                // A null Data from the backend becomes an empty list so the direction filters
                // below can run on it.
                data = resRows.Data ?? [];
                total = resRows.Total;
            }

            string directionStr = "All";
            if (direction == 1)
            {
                // client to cloud 
                data = data.Where(t => t.Direction == Entities.TransferHistoryDirection.Upload).ToList();
                // Total is replaced by the filtered count, because the backend's total includes
                // rows of both directions.
                total = data.Count;
                directionStr = "Upload";
            }
            else if (direction == 2)
            {
                // cloud to client
                data = data.Where(t => t.Direction == Entities.TransferHistoryDirection.Download).ToList();
                total = data.Count;
                directionStr = "Download";
            }
            // Only directions 1 and 2 reach this cut; any other value, including 0, keeps the
            // backend's own paging and the label All. Example: direction=1, page=3, pageSize=50
            // asks the backend for page 1 with int.MaxValue rows, keeps the uploads, sets total to
            // their count, then skips 100 and takes 50.
            if (filtered)
                data = data.Skip((page - 1) * pageSize).Take(pageSize).ToList();

            // Page and PageSize echo the request even when filtering made the backend call use
            // page 1.
            var resTransfers = new DriveTransferActivityReport()
            {
                DriveId = driveService.CloudInfo.Id,
                Direction = directionStr,
                Data = data,
                Total = total,
                Page = page,
                PageSize = pageSize
            };
            return Ok(resTransfers);
        }

        /// <summary>
        /// GET /DriveReport/file_states/{driveId}
        /// List of paged file states
        /// </summary>
        [HttpGet("file_states/{driveId}")]
        public async Task<ActionResult<DriveFileStateReport>> GetFileStates(string driveId, [FromQuery] int state = 0, [FromQuery] int page = 1,
            [FromQuery] int pageSize = 50, CancellationToken cancellationToken = default)
        {
            await _desktopAgentApp.WaitForLoadAsync(cancellationToken);
            var driveService = FindDriveOrThrow(driveId);
            // File states need no active transfers, and state, page and pageSize go unchanged to
            // the report service, which does the paging.
            var report = _reportService.GetFileStates(driveService, state, page, pageSize);
            return Ok(report);
        }

        /// <summary>
        /// GET /DriveReport/file_distribution/{driveId}
        /// </summary>
        [HttpGet("file_distribution/{driveId}")]
        public async Task<ActionResult<DriveFileDistributionReport>> GetFileDistribution(string driveId, [FromQuery] int topFiles = 20,
            [FromQuery] int topDirectories = 20, CancellationToken cancellationToken = default)
        {
            await _desktopAgentApp.WaitForLoadAsync(cancellationToken);
            var driveService = FindDriveOrThrow(driveId);
            // topFiles and topDirectories default to 20 and are handed unchanged to the report
            // service.
            var report = _reportService.GetFileDistribution(driveService, topFiles, topDirectories);
            return Ok(report);
        }

        /// <summary>
        /// GET /DriveReport/historical_trends/{driveId}?days=30
        /// </summary>
        [HttpGet("historical_trends/{driveId}")]
        public async Task<ActionResult<DriveHistoricalTrendsReport>> GetHistoricalTrends(string driveId, [FromQuery] string token, 
            [FromQuery] int days = 30, CancellationToken cancellationToken = default)
        {
            await _desktopAgentApp.WaitForLoadAsync(cancellationToken);
            var driveService = FindDriveOrThrow(driveId);
            
            // Fetch raw trend days from backend
            List<TorraRix.Services.Services.TransferTrendDay>? trendDays = [];
            // If SharedDriveId does not parse as a GUID, the backend is skipped and the report is
            // built from no trend days.
            if (Guid.TryParse(driveService.CloudInfo.SharedDriveId, out Guid driveIdGuid))
            {
                trendDays = await _transferHistoryService.GetTrendsByDrive(token, driveIdGuid, days, cancellationToken);
            }

            // The ?? [] covers a null result from the backend, and the drive's name is passed in
            // for the report.
            var report = _reportService.BuildHistoricalTrends(
                trendDays ?? [],
                driveService.CloudInfo.Name);
                
            return Ok(report);
        }

        /// <summary>
        /// GET /DriveReport/dashboard/{driveId}
        /// All reports in one call
        /// </summary>
        [HttpGet("dashboard/{driveId}")]
        public async Task<ActionResult<DriveDashboardReport>> GetDashboard(string driveId, CancellationToken cancellationToken = default)
        {
            await _desktopAgentApp.WaitForLoadAsync(cancellationToken);
            var driveService = FindDriveOrThrow(driveId);
            // A single call builds the combined dashboard from the drive and the app's active
            // transfers.
            var report = _reportService.GetFullDashboard(driveService, _desktopAgentApp.ActiveFileTransfers);
            return Ok(report);
        }

        private ICloudDriveService FindDriveOrThrow(string driveId)
        {
            // Matches CloudInfo.Id without regard to case; if several drives share an id, the
            // first one in the list wins.
            var driveService = _desktopAgentApp.CloudDriveServices.FirstOrDefault(t => t.CloudInfo.Id.Equals(driveId, StringComparison.OrdinalIgnoreCase));
            if (driveService == null)
            {
                // An unknown id ends the request with a validation exception that carries the code
                // NOT_FOUND, so no report is built.
                throw new TorraRixValidationException("Cloud drive not found", "NOT_FOUND");
            }
            return driveService;
        }
    }
}
