using TorraRix.Desktop.Services.Backend;
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Web;
using Microsoft.AspNetCore.Mvc;

namespace TorraRix.Desktop.Agent.Controllers;

/// <summary>
/// Provides operations for managing account log settings.
/// </summary>
[Route("[controller]")]
[ApiController]
public class AccountLogSettingController : AgentControllerBase
{
    private readonly IAccountLogSettingService _accountLogService;

    /// <summary>
    /// Operator identity comes from the token passed through to the service; the controller does no
    /// checking of its own.
    /// </summary>
    public AccountLogSettingController(
        IAccountLogSettingService accountLogService,
        IWebSocketGroup<Notification> notificationWebSocketGroup)
        : base(notificationWebSocketGroup)
    {
        _accountLogService = accountLogService;
    }

    /// <summary>
    /// Sets up a new account log setting for the authenticated operator.
    /// </summary>
    /// <param name="value">The log setting configuration to create.</param>
    /// <param name="token">The authentication token.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The created account log setting.</returns>
    [HttpPost("setup")]
    public async Task<ActionResult<AccountLogSetting>> SetupAccountLogSetting(
        [FromBody] AccountLogSetting value,
        string token,
        CancellationToken cancellationToken = default)
    {
        var result = await _accountLogService.SetupAccountLogSetting(token, value, cancellationToken);
        return Ok(result);
    }
    /// <summary>
    /// Gets the account log setting for the authenticated operator.
    /// </summary>
    /// <param name="token">The authentication token.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The account log setting.</returns>
    [HttpGet("get")]
    public async Task<ActionResult<AccountLogSetting>> GetAccountLogSetting(
        string token,
        CancellationToken cancellationToken = default)
    {
        var result = await _accountLogService.GetAccountLogSetting(token, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Updates an existing account log setting.
    /// </summary>
    /// <param name="value">The log setting configuration to update.</param>
    /// <param name="token">The authentication token.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The updated account log setting.</returns>
    [HttpPut("update")]
    public async Task<ActionResult<AccountLogSetting>> UpdateAccountLogSetting(
        [FromBody] AccountLogSetting value,
        string token,
        CancellationToken cancellationToken = default)
    {
        var result = await _accountLogService.UpdateAccountLogSetting(token, value, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Deletes the account log setting for the authenticated operator.
    /// </summary>
    /// <param name="token">The authentication token.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>Success indicator.</returns>
    [HttpDelete("delete")]
    public async Task<ActionResult> DeleteAccountLogSetting(
        string token,
        CancellationToken cancellationToken = default)
    {
        await _accountLogService.DeleteAccountLogSetting(token, cancellationToken);
        return Ok();
    }
}
