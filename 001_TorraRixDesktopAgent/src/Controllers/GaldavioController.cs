using TorraRix.Desktop.Services.Backend;
using TorraRix.Desktop.Services.Core;
using TorraRix.Desktop.Services.Models;
using TorraRix.Web;
using Microsoft.AspNetCore.Mvc;

namespace TorraRix.Desktop.Agent.Controllers;

/// <summary>
/// Provides operations for managing Atomosphere account sync and integration.
/// </summary>
[Route("[controller]")]
[ApiController]
public class GaldavioController : AgentControllerBase
{
    private readonly IDesktopAgentApp _desktopAgentApp;
    /// <summary>
    /// Also kept here to send the sync-specific notification, besides the generic one sent by the
    /// base class.
    /// </summary>
    private readonly IWebSocketGroup<TorraRix.Desktop.Services.Models.Notification> _notificationWebSocketGroup;

    /// <summary>
    /// Initializes a new instance of the <see cref="GaldavioController"/> class.
    /// </summary>
    /// <param name="notificationWebSocketGroup">The notification WebSocket group.</param>
    /// <param name="desktopAgentApp">The desktop agent application instance.</param>
    public GaldavioController(
        IWebSocketGroup<TorraRix.Desktop.Services.Models.Notification> notificationWebSocketGroup,
        IDesktopAgentApp desktopAgentApp)
        : base(notificationWebSocketGroup)
    {
        _desktopAgentApp = desktopAgentApp;
        _notificationWebSocketGroup = notificationWebSocketGroup;
    }

    /// <summary>
    /// Synchronizes the Atomosphere shared cloud drive and notifies connected clients.
    /// </summary>
    /// <returns>Success indicator.</returns>
    [HttpPost("sync")]
    public async Task<ActionResult> Sync()
    {
        // The notification follows the sync, so clients hear of it only after a sync that did not
        // throw.
        await _desktopAgentApp.SyncSharedCloudDrive();

        // Notify frontend that Galdavio sync is complete
        _notificationWebSocketGroup.SendAsync(new TorraRix.Desktop.Services.Models.Notification
        {
            Type = TorraRix.Desktop.Services.Models.NotificationType.Operation,
            Data = new AppNotification
            {
                Operation = OperationType.Update,
                EndpointAddress = "/galdavio/sync",
                HttpMethod = "POST",
                Data = "galdavio_connected"
            }
        });

        // Sent right after the not-awaited broadcast above, so the response may reach the caller
        // before clients are notified.
        return Ok(new { IsSuccess = true, Message = "Atomosphere sync completed." });
    }
}
