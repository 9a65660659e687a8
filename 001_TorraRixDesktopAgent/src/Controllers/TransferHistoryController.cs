/*
 * Provides read access to transfer history records and daily trend data, plus deletion, under the
 * "TransferHistory" route. Listings can be unfiltered, scoped to a shared cloud drive by Guid, or
 * scoped to a cloud backup by string id. Each listing forwards its paging, sorting and status
 * arguments to the desktop transfer-history service unchanged. Every action returns 200 with the
 * service result and lets service exceptions propagate.
 */
using TorraRix.Desktop.Services.Backend;
using TorraRix.Desktop.Services.Models;
using TorraRix.Services;
using TorraRix.Services.Services;
using TorraRix.Web;
using Microsoft.AspNetCore.Mvc;

namespace TorraRix.Desktop.Agent.Controllers;

[Route("[controller]")]
[ApiController]
public class TransferHistoryController : AgentControllerBase
{
    /// <summary>
    /// Injected through the constructor; it is the only dependency the actions use.
    /// </summary>
    private readonly IDesktopTransferHistoryService _transferHistoryService;

    public TransferHistoryController(IWebSocketGroup<Notification> notificationWebSocketGroup, IDesktopTransferHistoryService transferHistoryService) : base(notificationWebSocketGroup)
    {
        _transferHistoryService = transferHistoryService;
    }

    /// <summary>
    /// Origin, status and direction default to 0 and are passed on as numbers.
    /// </summary>
    [HttpGet("get_all")]
    public async Task<ActionResult<DTOResDesktopObject<TransferHistoryDetail>>> GetAll([FromQuery] string token, [FromQuery] int page = 1, [FromQuery] int pagesize = 50, [FromQuery] string sortfield = nameof(TransferHistoryDetail.StartDate), [FromQuery] bool descending = true, [FromQuery] int origin = 0, [FromQuery] int status = 0, [FromQuery] int direction = 0, CancellationToken cancellationToken = default)
    {
        var resAll = await _transferHistoryService.GetAll(token, page, pagesize, sortfield, descending, origin, status, direction, cancellationToken);
        return Ok(resAll);
    }

    /// <summary>
    /// The drive id is a Guid bound from the query; unlike GetAll, the service receives status
    /// before the paging arguments.
    /// </summary>
    [HttpGet("get_by_drive")]
    public async Task<ActionResult<DTOResDesktopObject<TransferHistoryDetail>>> GetByDrive([FromQuery] string token, [FromQuery] Guid sharedCloudDriveId, [FromQuery] int status = 0, [FromQuery] int page = 1, [FromQuery] int pagesize = 50, [FromQuery] string sortfield = nameof(TransferHistoryDetail.StartDate), [FromQuery] bool descending = true, CancellationToken cancellationToken = default)
    {
        var resAll = await _transferHistoryService.GetByDrive(token, sharedCloudDriveId, status, page, pagesize, sortfield, descending, cancellationToken);
        return Ok(resAll);
    }

    /// <summary>
    /// The backup id is bound as a string rather than a Guid, so model binding applies no format
    /// check before it reaches the service.
    /// </summary>
    [HttpGet("get_by_backup")]
    public async Task<ActionResult<DTOResDesktopObject<TransferHistoryDetail>>> GetByBackup([FromQuery] string token, [FromQuery] string cloudBackupId, [FromQuery] int status = 0, [FromQuery] int page = 1, [FromQuery] int pagesize = 50, [FromQuery] string sortfield = nameof(TransferHistoryDetail.StartDate), [FromQuery] bool descending = true, CancellationToken cancellationToken = default)
    {
        var resAll = await _transferHistoryService.GetByBackup(token, cloudBackupId, status, page, pagesize, sortfield, descending, cancellationToken);
        return Ok(resAll);
    }

    /// <summary>
    /// The days window defaults to 30 and is passed through without bounds checking, so zero or
    /// negative values reach the service as given.
    /// </summary>
    [HttpGet("get_trends_by_drive")]
    public async Task<ActionResult<List<TransferTrendDay>>> GetTrendsByDrive([FromQuery] string token, [FromQuery] Guid sharedCloudDriveId, [FromQuery] int days = 30, CancellationToken cancellationToken = default)
    {
        var res = await _transferHistoryService.GetTrendsByDrive(token, sharedCloudDriveId, days, cancellationToken);
        return Ok(res);
    }

    /// <summary>
    /// Mirrors the drive trend query but keys on the string backup id, with the same 30-day
    /// default.
    /// </summary>
    [HttpGet("get_trends_by_backup")]
    public async Task<ActionResult<List<TransferTrendDay>>> GetTrendsByBackup([FromQuery] string token, [FromQuery] string cloudBackupId, [FromQuery] int days = 30, CancellationToken cancellationToken = default)
    {
        var res = await _transferHistoryService.GetTrendsByBackup(token, cloudBackupId, days, cancellationToken);
        return Ok(res);
    }

    [HttpDelete("delete")]
    public async Task<ActionResult> Delete([FromQuery] Guid id, [FromQuery] string token, CancellationToken cancellationToken = default)
    {
        // The service takes the record id before the token, the reverse of most calls here.
        await _transferHistoryService.Delete(id, token, cancellationToken);
        return Ok();
    }
}
