/*
 * Serves seven read-only report endpoints for one cloud backup, addressed by its id in the route.
 * Every action first awaits WaitForLoadAsync and then resolves the backup with FindBackupOrThrow,
 * so no report is built before that wait completes or for an unknown id. Summary, sync health and
 * dashboard pass the backup and the app's active file transfers to IBackupReportService, while
 * file states and distribution pass paging or top-N limits instead. Transfer activity and
 * historical trends query the backend transfer history service with the caller's token and the
 * backup's cloud id, then wrap or reshape the result.
 */
using TorraRix.Desktop.Services.Models;
using TorraRix.Desktop.Services;
using TorraRix.Error;
using TorraRix.Web;
using Microsoft.AspNetCore.Mvc;

namespace TorraRix.Desktop.Agent.Controllers;

[Route("[controller]")]
[ApiController]
public class BackupReportController : AgentControllerBase
{
    private readonly IDesktopAgentApp _desktopAgentApp;
    private readonly IBackupReportService _reportService;
    private readonly TorraRix.Desktop.Services.Backend.IDesktopTransferHistoryService _transferHistoryService;

    public BackupReportController(
        IWebSocketGroup<Notification> notificationWebSocketGroup,
        IDesktopAgentApp desktopAgentApp,
        IBackupReportService reportService,
        TorraRix.Desktop.Services.Backend.IDesktopTransferHistoryService transferHistoryService)
        : base(notificationWebSocketGroup)
    {
        _desktopAgentApp = desktopAgentApp;
        _reportService = reportService;
        _transferHistoryService = transferHistoryService;
    }

    /// <summary>Report 1 — Backup Summary Report</summary>
    [HttpGet("summary/{backupId}")]
    public async Task<ActionResult<BackupSummaryReport>> GetSummary(
        string backupId,
        CancellationToken cancellationToken)
    {
        // Cancelling the request token aborts this wait, and the action ends before any lookup
        // runs.
        await _desktopAgentApp.WaitForLoadAsync(cancellationToken);

        var backupService = FindBackupOrThrow(backupId);
        var report = _reportService.GetSummary(backupService, _desktopAgentApp.ActiveFileTransfers);
        return Ok(report);
    }

    /// <summary>Report 2 — Sync Health Report</summary>
    [HttpGet("sync_health/{backupId}")]
    public async Task<ActionResult<BackupSyncHealthReport>> GetSyncHealth(
        string backupId,
        CancellationToken cancellationToken)
    {
        await _desktopAgentApp.WaitForLoadAsync(cancellationToken);

        var backupService = FindBackupOrThrow(backupId);
        var report = _reportService.GetSyncHealth(backupService, _desktopAgentApp.ActiveFileTransfers);
        return Ok(report);
    }

    /// <summary>Report 3 — Transfer Activity Report (transfer history from backend API)</summary>
    [HttpGet("transfer_activity/{backupId}")]
    public async Task<ActionResult<BackupTransferActivityReport>> GetTransferActivity(
        string backupId,
        [FromQuery] string token,
        [FromQuery] int status = 0,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50,
        CancellationToken cancellationToken = default)
    {
        await _desktopAgentApp.WaitForLoadAsync(cancellationToken);

        var backupService = FindBackupOrThrow(backupId);
        // The matched backup's own CloudInfo.Id is sent, not the raw route value: a request for
        // ABC that matches backup abc queries the backend with abc. The sort key StartDate and the
        // true flag are fixed, so callers choose only the status filter and the paging.
        var response = await _transferHistoryService.GetByBackup(
            token, backupService.CloudInfo.Id, status, page, pageSize,
            "StartDate", true, cancellationToken);
        // A null Data from the backend becomes an empty list, so the report's Data is never null;
        // Page and PageSize echo the request values rather than anything taken from the response.
        var report = new BackupTransferActivityReport
        {
            BackupId = backupService.CloudInfo.Id,
            Data = response.Data ?? new List<TorraRix.Services.Services.TransferHistoryDetail>(),
            Total = response.Total,
            Page = page,
            PageSize = pageSize
        };
        return Ok(report);
    }

    /// <summary>Report 4 — File State Report (paginated summary)</summary>
    [HttpGet("file_states/{backupId}")]
    public async Task<ActionResult<FileStateReport>> GetFileStates(
        string backupId,
        [FromQuery] int state = 0,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50,
        CancellationToken cancellationToken = default)
    {
        await _desktopAgentApp.WaitForLoadAsync(cancellationToken);

        var backupService = FindBackupOrThrow(backupId);
        // State, page and pageSize are passed through exactly as given; the controller applies no
        // range check of its own.
        var report = _reportService.GetFileStates(backupService, state, page, pageSize);
        return Ok(report);
    }

    /// <summary>Report 5 — File Distribution Report</summary>
    [HttpGet("file_distribution/{backupId}")]
    public async Task<ActionResult<BackupFileDistributionReport>> GetFileDistribution(
        string backupId,
        [FromQuery] int topFiles = 20,
        [FromQuery] int topDirectories = 20,
        CancellationToken cancellationToken = default)
    {
        await _desktopAgentApp.WaitForLoadAsync(cancellationToken);

        var backupService = FindBackupOrThrow(backupId);
        var report = _reportService.GetFileDistribution(backupService, topFiles, topDirectories);
        return Ok(report);
    }

    /// <summary>Report 6 — Historical Trends Report</summary>
    [HttpGet("historical_trends/{backupId}")]
    public async Task<ActionResult<BackupHistoricalTrendsReport>> GetHistoricalTrends(
        string backupId,
        [FromQuery] string token,
        [FromQuery] int days = 30,
        CancellationToken cancellationToken = default)
    {
        await _desktopAgentApp.WaitForLoadAsync(cancellationToken);

        var backupService = FindBackupOrThrow(backupId);
        var trends = await _transferHistoryService.GetTrendsByBackup(
            token, backupService.CloudInfo.Id, days, cancellationToken);
        // A null trend list is replaced by an empty one before the report is built, and the
        // backup's CloudInfo.Name is passed alongside it.
        var report = _reportService.BuildHistoricalTrends(
            trends ?? new List<TorraRix.Services.Services.TransferTrendDay>(),
            backupService.CloudInfo.Name);
        return Ok(report);
    }

    /// <summary>Report 7 — Backup Dashboard Report</summary>
    [HttpGet("dashboard/{backupId}")]
    public async Task<ActionResult<BackupDashboardReport>> GetDashboard(
        string backupId,
        CancellationToken cancellationToken = default)
    {
        await _desktopAgentApp.WaitForLoadAsync(cancellationToken);

        var backupService = FindBackupOrThrow(backupId);
        var report = _reportService.GetFullDashboard(backupService, _desktopAgentApp.ActiveFileTransfers);
        return Ok(report);
    }

    /// <summary>
    /// Matches the route id against each loaded backup's CloudInfo.Id ignoring case and returns the
    /// first hit, so when two ids differ only in case the earlier one wins. No match throws a
    /// validation exception with the NOT_FOUND code instead of returning null, which lets every
    /// caller use the result directly.
    /// </summary>
    private ICloudBackupService FindBackupOrThrow(string backupId)
    {
        var backupService = _desktopAgentApp.CloudBackupServices.FirstOrDefault(
            t => t.CloudInfo.Id.Equals(backupId, StringComparison.OrdinalIgnoreCase));

        return backupService == null
            ? throw new TorraRixValidationException("Cloud backup not found", "NOT_FOUND")
            : backupService;
    }
}
