using TorraRix.Desktop.Services.Backend;
using TorraRix.Desktop.Services.Models;
using TorraRix.Services;
using TorraRix.Web;
using Microsoft.AspNetCore.Mvc;

namespace TorraRix.Desktop.Agent.Controllers;

/// <summary>
/// Provides operations for managing materials and comparing content with external AD signal service.
/// </summary>
[Route("[controller]")]
[ApiController]
public class AdSignalController : AgentControllerBase
{
    private readonly IAdSignalDesktopService _adSignalService;

    /// <summary>
    /// Initializes a new instance of the <see cref="AdSignalController"/> class.
    /// </summary>
    /// <param name="adSignalService">The application AD signal service instance.</param>
    /// <param name="notificationWebSocketGroup">The notification WebSocket group.</param>
    public AdSignalController(
        IAdSignalDesktopService adSignalService,
        IWebSocketGroup<TorraRix.Desktop.Services.Models.Notification> notificationWebSocketGroup)
        : base(notificationWebSocketGroup)
    {
        _adSignalService = adSignalService;
    }

    /// <summary>
    /// Adds new material to the AD signal database.
    /// </summary>
    /// <param name="request">The material creation parameters.</param>
    /// <param name="token">The authentication token.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The created material response.</returns>
    [HttpPost("add_material")]
    public async Task<ActionResult<CreateMaterialResponse>> AddMaterial(
        [FromBody] AddMaterialRequest request,
        [FromQuery] string token,
        CancellationToken cancellationToken = default)
    {
        var result = await _adSignalService.AddMaterial(token, request, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Retrieves a list of materials from the AD signal database using the specified filter criteria.
    /// </summary>
    /// <param name="token">The authentication token.</param>
    /// <param name="page">The page number to retrieve.</param>
    /// <param name="title">Optional title filter for materials.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A collection of materials matching the filter criteria.</returns>
    [HttpGet("get_materials")]
    public async Task<ActionResult<TorraRix.Desktop.Services.Backend.DTOResDesktopObject<Material>>> GetMaterials(
        [FromQuery] string token,
        [FromQuery] int page = 1,
        [FromQuery] string title = "",
        CancellationToken cancellationToken = default)
    {
        var result = await _adSignalService.GetMaterial(token, page, title, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Compares AD signal content between materials and returns the comparison results.
    /// </summary>
    /// <param name="request">The comparison request.</param>
    /// <param name="token">The authentication token.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The comparison result.</returns>
    [HttpPost("compare_materials")]
    public async Task<ActionResult<CompareMaterialsResponse>> CompareMaterials(
        [FromBody] TorraRix.Desktop.Services.Models.CompareMaterialsRequest request,
        [FromQuery] string token,
        CancellationToken cancellationToken = default)
    {
        var result = await _adSignalService.CompareMaterials(token, request, cancellationToken);
        return Ok(result);
    }
}
