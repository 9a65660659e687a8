/*
 * Exposes project management over HTTP under the /Projects route: plain and detailed paged
 * listings, insert, update, delete, and the links between projects and shared cloud drives. Every
 * action takes the caller's token from the query string. It hands that token, with the other bound
 * values, to the injected IProjectService and returns the service's result with status 200, or an
 * empty 200 for actions with nothing to return. The controller keeps no state besides the service
 * reference. Paging, sorting, filtering and persistence are left to the service.
 */
using TorraRix.Data;
using TorraRix.Desktop.Services;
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
    public class ProjectsController : AgentControllerBase
    {
        private readonly IProjectService _projectService;
        /// <summary>
        /// The notification socket group goes only to the base constructor; no action in this
        /// controller reads it.
        /// </summary>
        public ProjectsController(IProjectService projectService, IWebSocketGroup<Notification> notificationWebSocketGroup) : base(notificationWebSocketGroup) {
            this._projectService = projectService;
        }

        /// <summary>
        /// Each omitted query value takes its default. For example,
        /// /Projects/get_all?token=t&amp;page=3 reaches the service as page 3 with page size 50,
        /// sorted by Name ascending, and with name left null.
        /// </summary>
        [HttpGet("get_all")]
        public async Task<ActionResult<DTOResDesktopObject<Project>>> Get([FromQuery]string token, [FromQuery]int page = 1, [FromQuery]int pagesize = 50, [FromQuery]string sortfield = "Name", [FromQuery]bool descending = false, [FromQuery]string name = default, CancellationToken cancellationToken = default)
        {
            var result = await  _projectService.GetProjects(token, page, pagesize, sortfield, descending, name, cancellationToken);
            return Ok(result);
        }
        /// <summary>
        /// Same parameters and defaults as get_all; only the service method and the element type of
        /// the result differ.
        /// </summary>
        [HttpGet("get_all_with_details")]
        public async Task<ActionResult<DTOResDesktopObject<ProjectWithDetailsDTO>>> GetAllWithDetails([FromQuery] string token, [FromQuery] int page = 1, [FromQuery] int pagesize = 50, [FromQuery] string sortfield = "Name", [FromQuery] bool descending = false, [FromQuery] string name = default, CancellationToken cancellationToken = default)
        {
            var result = await _projectService.GetProjectsWithDetails(token, page, pagesize, sortfield, descending, name, cancellationToken);
            return Ok(result);
        }

        /// <summary>
        /// The project is bound from the JSON body and the token from the query string. The
        /// response carries the project the service returns, not the posted one.
        /// </summary>
        [HttpPost("insert")]
        public async Task<ActionResult<Project>> Post([FromBody]Project value, [FromQuery]string token, CancellationToken cancellationToken = default)
        {
            var result = await _projectService.InsertProject(token, value, cancellationToken);
            return Ok(result);
        }

        [HttpPut("update")]
        public async Task<ActionResult<Project>> Put([FromBody]Project value, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            var result = await _projectService.UpdateProject(token, value, cancellationToken);
            return Ok(result);
        }

        /// <summary>
        /// Under [ApiController], the unattributed id and token are bound from the query string, as
        /// in /Projects/delete?id=...&amp;token=t. On success the response has no body.
        /// </summary>
        [HttpDelete("delete")]
        public async Task<ActionResult> Delete(Guid id, string token, CancellationToken cancellationToken = default)
        {
            await _projectService.DeleteProject(token, id, cancellationToken);
            return Ok();
        }
        /*======================METHODS===============================
         * GetSharedCloudDrives*/

        [HttpGet("get_assigned_sharedclouddrives")]
        public async Task<ActionResult<DTOResDesktopObject<SharedCloudDriveProjectDTO>>> GetSharedCloudDrives([FromQuery]string token, [FromQuery] Guid projectId, [FromQuery]int page = 1, [FromQuery]int pagesize = 50, [FromQuery]string sortfield = "SharedCloudDrive.Name", [FromQuery]bool descending = false, CancellationToken cancellationToken = default)
        {
            // The parameter order differs between the action and the service: projectId comes
            // right after the token in the action but after descending in the service call.
            // Reordering either list needs care here. The dotted default sort field is passed to
            // the service unchanged.
            var result = await _projectService.GetAssignedSharedCloudDrives(token, page, pagesize, sortfield, descending, projectId, cancellationToken);
            return Ok(result);
        }
        /// <summary>
        /// Mirrors the previous action, keyed by one shared cloud drive instead of one project. It
        /// returns the same DTO type, sorts by Project.Name by default, and moves
        /// sharedCloudDriveId to the same position in the service call.
        /// </summary>
        [HttpGet("get_assigned_projects")]
        public async Task<ActionResult<DTOResDesktopObject<SharedCloudDriveProjectDTO>>> GetProjects([FromQuery]string token, [FromQuery] Guid sharedCloudDriveId, [FromQuery]int page = 1, [FromQuery]int pagesize = 50, [FromQuery]string sortfield = "Project.Name", [FromQuery]bool descending = false, CancellationToken cancellationToken = default)
        {
            var result = await _projectService.GetAssignedProjects(token, page, pagesize, sortfield, descending, sharedCloudDriveId, cancellationToken);
            return Ok(result);
        }

        /// <summary>
        /// A whole array of links arrives in one request body, and the array, empty or not, is
        /// passed to the service as received.
        /// </summary>
        [HttpPost("assign_sharedclouddrive")]
        public async Task<ActionResult> AssignSharedCloudDrive([FromBody] ProjectSharedCloudDrive[] value, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            await _projectService.AssignSharedCloudDrive(token, value, cancellationToken);
            return Ok();
        }
        /// <summary>
        /// The id names the assignment to remove and, like the token, is bound from the query
        /// string. The cancellation token has no default, but ASP.NET Core still binds it to the
        /// request-aborted token.
        /// </summary>
        [HttpDelete("unassign_sharedclouddrive")]
        public async Task<ActionResult> UnassignSharedCloudDrive(Guid id, string token, CancellationToken cancellationToken)
        {
            await _projectService.UnAssignSharedCloudDrive(token, id, cancellationToken);
            return Ok();
        }
    }
}
