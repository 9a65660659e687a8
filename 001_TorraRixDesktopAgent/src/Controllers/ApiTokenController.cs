using TorraRix.Data;
using TorraRix.Desktop.Services.Backend;
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Web;
using Microsoft.AspNetCore.Mvc;

namespace TorraRix.Desktop.Agent.Controllers;

/// <summary>
/// API controller for managing API tokens.
/// </summary>
[Route("[controller]")]
[ApiController]
public class ApiTokenController : AgentControllerBase
{
    /// <summary>
    /// Each action takes the caller's token from the query and hands it to the service unchanged.
    /// </summary>
    private readonly IApiTokenService _apiTokenService;

    /// <summary>
    /// Initializes a new instance of the <see cref="ApiTokenController"/> class.
    /// </summary>
    /// <param name="apiTokenService">The API token service.</param>
    /// <param name="notificationWebSocketGroup">The notification WebSocket group.</param>
    public ApiTokenController(
        IApiTokenService apiTokenService,
        IWebSocketGroup<Notification> notificationWebSocketGroup)
        : base(notificationWebSocketGroup)
    {
        _apiTokenService = apiTokenService;
    }

    /// <summary>
    /// Gets all API tokens.
    /// </summary>
    /// <returns>Collection of API tokens.</returns>
    [HttpGet("get_all")]
    public async Task<ActionResult<DTOCollection<ApiToken>>> GetAll(string token, CancellationToken cancellationToken = default)
    {
        var result = await _apiTokenService.GetAll(token);
        return Ok(result);
    }

    /// <summary>
    /// Inserts a new API token entity.
    /// </summary>
    /// <param name="value">The API token to insert.</param>
    /// <returns>The inserted API token.</returns>
    [HttpPost("insert")]
    public async Task<ActionResult<ApiToken>> Insert([FromBody] ApiToken value, [FromQuery] string token, CancellationToken cancellationToken = default)
    {
        var result = await _apiTokenService.Insert(value, token, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Deletes an API token by its unique identifier.
    /// </summary>
    /// <param name="id">The unique identifier of the API token to delete.</param>
    /// <returns>A task that represents the asynchronous delete operation.</returns>
    [HttpDelete("delete")]
    public async Task<ActionResult> Delete([FromQuery] Guid id, [FromQuery] string token, CancellationToken cancellationToken = default)
    {
        await _apiTokenService.Delete(id, token, cancellationToken);
        return Ok();
    }
}
