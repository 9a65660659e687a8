/*
 * Exposes shared cloud drive management under the /SharedCloudDrive route: plain and detailed
 * paged listings, insert, update and delete. Each action forwards the query token and its other
 * bound values to the injected ISharedCloudDriveService. It returns the service's result with
 * status 200, or an empty 200 for delete.
 */
using TorraRix.Data;
using TorraRix.Desktop.Services.Backend;
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace TorraRix.Desktop.Agent.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class SharedCloudDriveController : AgentControllerBase
    {
        private readonly ISharedCloudDriveService _sharedCloudDriveService;
        public SharedCloudDriveController(ISharedCloudDriveService sharedCloudDriveService, IWebSocketGroup<Notification> notificationWebSocketGroup) : base(notificationWebSocketGroup) {
            this._sharedCloudDriveService = sharedCloudDriveService;
        }

        /// <summary>
        /// Unlike the detailed listing and the project listings, this action is declared to return
        /// DTOCollection rather than DTOResDesktopObject, so it uses a different wrapper type.
        /// </summary>
        [HttpGet("get_all")]
        public async Task<ActionResult<DTOCollection<SharedCloudDrive>>> Get([FromQuery]string token, [FromQuery]int page = 1, [FromQuery]int pagesize = 50, [FromQuery]string sortfield = "Name", [FromQuery]bool descending = false, [FromQuery]string name = default, CancellationToken cancellationToken = default)
        {
            // With the defaults, /SharedCloudDrive/get_all?token=t asks the service for page 1 of
            // 50, sorted by Name ascending, with name null.
            var result = await  _sharedCloudDriveService.GetSharedCloudDrives(token, page, pagesize, sortfield, descending, name, cancellationToken);
            return Ok(result);
        }

        [HttpGet("get_all_with_details")]
        public async Task<ActionResult<DTOResDesktopObject<SharedCloudDriveWithDetailsDTO>>> GetAllWithDetails([FromQuery]string token, [FromQuery]int page = 1, [FromQuery]int pagesize = 50, [FromQuery]string sortfield = "Name", [FromQuery]bool descending = false, [FromQuery]string name = default, CancellationToken cancellationToken = default)
        {
            // Takes the same parameters and defaults as get_all and differs only in the service
            // method and the result element type.
            var result = await _sharedCloudDriveService.GetSharedCloudDrivesWithDetails(token, page, pagesize, sortfield, descending, name, cancellationToken);
            return Ok(result);
        }

        /// <summary>
        /// The drive is bound from the JSON body and the token from the query; the response carries
        /// the drive the service returns.
        /// </summary>
        [HttpPost("insert")]
        public async Task<ActionResult<SharedCloudDrive>> Post([FromBody]SharedCloudDrive value, [FromQuery]string token, CancellationToken cancellationToken = default)
        {
            var result = await _sharedCloudDriveService.InsertSharedCloudDrive(token, value, cancellationToken);
            return Ok(result);
        }

        [HttpPut("update")]
        public async Task<ActionResult<SharedCloudDrive>> Put([FromBody]SharedCloudDrive value, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            var result = await _sharedCloudDriveService.UpdateSharedCloudDrive(token, value, cancellationToken);
            return Ok(result);
        }

        /// <summary>
        /// Under [ApiController] inference, the id and token bind from the query string, and
        /// success returns no body.
        /// </summary>
        [HttpDelete("delete")]
        public async Task<ActionResult> Delete(Guid id, string token, CancellationToken cancellationToken = default)
        {
            await _sharedCloudDriveService.DeleteSharedCloudDrive(token, id, cancellationToken);
            return Ok();
        }    
    }
}
