/*
 * Exposes create, read, update and delete endpoints for Fastr settings records in two parallel
 * sets, plain routes and per-user routes, where each route calls the matching method of
 * IDesktopFastrSettingsService. Every action passes the caller's token from the query string and
 * the request's cancellation token straight through. Each returns the service result in a 200
 * response, or an empty 200 for the deletes. Exceptions from the service are not caught here.
 */
using TorraRix.Desktop.Services.Backend;
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Web;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using System.Threading;

namespace TorraRix.Desktop.Agent.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class FastrSettingsController : AgentControllerBase
    {
        /// <summary>
        /// All data access goes through this service, and the controller keeps no state of its own.
        /// </summary>
        private readonly IDesktopFastrSettingsService _fastrSettingsService;

        /// <summary>
        /// The notification group is passed to the base class; only the settings service is stored.
        /// </summary>
        public FastrSettingsController
        (
            IWebSocketGroup<Notification> notificationWebSocketGroup,
            IDesktopFastrSettingsService fastrSettingsService
        )
        : base(notificationWebSocketGroup)
        {
            _fastrSettingsService = fastrSettingsService;
        }

        /// <summary>
        /// GET: /FastrSettings/get_all
        /// </summary>
        [HttpGet("get_all")]
        public async Task<ActionResult<DTOResDesktopObject<FastrSettings>>> GetAll([FromQuery] string token, CancellationToken cancellationToken = default)
        {
            // The DTOResDesktopObject wrapper comes from the service; the controller only adds Ok
            // around it.
            var res = await _fastrSettingsService.GetAll(token, cancellationToken);
            return Ok(res);
        }

        /// <summary>
        /// GET: /FastrSettings/get_all/{userId}
        /// </summary>
        [HttpGet("get_all/{userId}")]
        public async Task<ActionResult<DTOResDesktopObject<FastrSettings>>> GetAllForUser(Guid userId, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            // userId comes from the route, so get_all/{userId} is a separate route from the
            // parameterless get_all.
            var res = await _fastrSettingsService.GetAllForUser(userId, token, cancellationToken);
            return Ok(res);
        }

        /// <summary>
        /// GET: /FastrSettings/get_by_cloud_account/{cloudAccountId}
        /// </summary>
        [HttpGet("get_by_cloud_account/{cloudAccountId}")]
        public async Task<ActionResult<FastrSettings>> GetByCloudAccount(Guid cloudAccountId, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            // The cloud account id comes from the route and is the only key used for this lookup.
            var res = await _fastrSettingsService.GetByCloudAccountId(cloudAccountId, token, cancellationToken);
            return Ok(res);
        }

        /// <summary>
        /// POST: /FastrSettings/insert
        /// </summary>
        [HttpPost("insert")]
        public async Task<ActionResult<FastrSettings>> Insert([FromBody] FastrSettings value, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            // Apart from [ApiController]'s automatic 400 when the model state is invalid, any
            // checks on the body take place in the service.
            var res = await _fastrSettingsService.Insert(value, token, cancellationToken);
            return Ok(res);
        }

        /// <summary>
        /// POST: /FastrSettings/insert_for_user
        /// </summary>
        [HttpPost("insert_for_user")]
        public async Task<ActionResult<FastrSettings>> InsertForUser([FromBody] FastrSettings value, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            // Same body and token handling as insert; the only difference is that InsertForUser is
            // called.
            var res = await _fastrSettingsService.InsertForUser(value, token, cancellationToken);
            return Ok(res);
        }

        /// <summary>
        /// PUT: /FastrSettings/update
        /// </summary>
        [HttpPut("update")]
        public async Task<ActionResult<FastrSettings>> Update([FromBody] FastrSettings value, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            // The updated record returned by the service is sent back as the response body.
            var res = await _fastrSettingsService.Update(value, token, cancellationToken);
            return Ok(res);
        }

        /// <summary>
        /// PUT: /FastrSettings/update_for_user
        /// </summary>
        [HttpPut("update_for_user")]
        public async Task<ActionResult<FastrSettings>> UpdateForUser([FromBody] FastrSettings value, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            // Mirrors update but calls UpdateForUser, and the controller treats both alike.
            var res = await _fastrSettingsService.UpdateForUser(value, token, cancellationToken);
            return Ok(res);
        }

        /// <summary>
        /// DELETE: /FastrSettings/delete
        /// </summary>
        [HttpDelete("delete")]
        public async Task<ActionResult> Delete([FromQuery] Guid id, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            // id is bound from the query string explicitly, and Ok carries no body once the
            // deletion returns.
            await _fastrSettingsService.Delete(id, token, cancellationToken);
            return Ok();
        }

        /// <summary>
        /// DELETE: /FastrSettings/delete_for_user
        /// </summary>
        [HttpDelete("delete_for_user")]
        public async Task<ActionResult> DeleteForUser([FromQuery] Guid id, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            // Mirrors delete but calls DeleteForUser, with the same query binding and empty
            // response.
            await _fastrSettingsService.DeleteForUser(id, token, cancellationToken);
            return Ok();
        }
    }
}
