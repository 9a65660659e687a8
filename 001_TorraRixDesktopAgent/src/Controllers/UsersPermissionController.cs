/*
 * Exposes permission management as HTTP endpoints under the UsersPermission route, covering four
 * pairs: user–project, user–shared cloud drive, user group–project and user group–shared cloud
 * drive. Each pair has add, edit and delete actions plus two paged lookups, one from each side of
 * the pair. Every action forwards its arguments to the injected IUserPermissionService, always
 * passing the query-string token first, and holds no state of its own beyond that service
 * reference. Add, edit and delete return an empty 200 once the service task completes. Lookups
 * wrap the service result in a 200. No action catches exceptions, so service failures propagate to
 * the ASP.NET Core pipeline.
 */
using TorraRix.Desktop.Services.Backend;
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Web;
using Microsoft.AspNetCore.Mvc;

namespace TorraRix.Desktop.Agent.Controllers
{
    /// <summary>
    /// The [controller] token resolves to the class name minus the Controller suffix, so all routes
    /// below sit under UsersPermission/. ApiController enables automatic model-state validation and
    /// binding-source inference.
    /// </summary>
    [Route("[controller]")]
    [ApiController]
    public class UsersPermissionController : AgentControllerBase
    {
        /// <summary>
        /// This is the only dependency the actions use. The notification group is handed to the
        /// base class and not kept here.
        /// </summary>
        private readonly IUserPermissionService _userPermissionService;
        /// <summary>
        /// Injected by the DI container. The web-socket group goes straight to AgentControllerBase,
        /// whose use of it is outside this class.
        /// </summary>
        public UsersPermissionController(IUserPermissionService userPermissionService, IWebSocketGroup<Notification> notificationWebSocketGroup) : base(notificationWebSocketGroup)
        {
            _userPermissionService = userPermissionService;
        }
        /// <summary>
        /// The body is a JSON array, so several permissions are added in one request. The token
        /// comes from the query string, not from a header.
        /// </summary>
        [HttpPost("users_project_permission")]
        public async Task<IActionResult> AddUserProjectPermission([FromBody] UserProjectPermission[] userProjectPermissions, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            // The service takes the token before the payload, the reverse of the action's
            // parameter order. Keep that in mind when adding similar endpoints.
            await _userPermissionService.AddUserProjectPermission(token, userProjectPermissions, cancellationToken);
            return Ok();
        }
        /// <summary>
        /// Shares the POST route path and is told apart only by the PUT verb. Renaming the path for
        /// one verb would split the pair for clients.
        /// </summary>
        [HttpPut("users_project_permission")]
        public async Task<IActionResult> EditUserProjectPermission([FromBody] UserProjectPermission[] userProjectPermissions, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            await _userPermissionService.EditUserProjectPermission(token, userProjectPermissions, cancellationToken);
            return Ok();
        }

        /// <summary>
        /// Id and token have no binding attributes. Under ApiController, simple types like Guid and
        /// string are inferred as query parameters, so callers send ?id=...&amp;token=... with no
        /// body.
        /// </summary>
        [HttpDelete("users_project_permission")]
        public async Task<IActionResult> DeleteUserProjectPermission(Guid id, string token, CancellationToken cancellationToken = default)
        {
            await _userPermissionService.DeleteUserProjectPermission(token, id, cancellationToken);
            return Ok();
        }

        /// <summary>
        /// Lookup endpoints page with 1-based page and pagesize defaulting to 50. For example,
        /// page=3&amp;pagesize=20 asks the service for the third block of twenty. Sortfield is a
        /// dotted property path handed through unchanged, and the optional username filter stays
        /// null when omitted.
        /// </summary>
        [HttpGet("get_users_assigned_to_project")]
        public async Task<ActionResult<DTOResDesktopObject<UserProjectPermissionDTO>>> GetUsersAssignedToProject([FromQuery] string token, [FromQuery] Guid projectId, [FromQuery] int page = 1, [FromQuery] int pagesize = 50, [FromQuery] string sortfield = "User.Username", [FromQuery] bool descending = false, [FromQuery] string username = null, CancellationToken cancellationToken = default)
        {
            // The service result is wrapped in Ok, so the response is always 200 when the call
            // succeeds, whether or not any rows match.
            return Ok(await _userPermissionService.GetUsersAssignedToProject(token, projectId, page, pagesize, sortfield, descending, username, cancellationToken));
        }

        /// <summary>
        /// The mirror of the lookup above: fixed on a user instead of a project, sorted by
        /// Project.Name by default, filtered by name rather than username.
        /// </summary>
        [HttpGet("get_projects_assigned_to_user")]
        public async Task<ActionResult<DTOResDesktopObject<UserProjectPermissionDTO>>> GetProjectsAssignedToUser([FromQuery] string token, [FromQuery] Guid userId, [FromQuery] int page = 1, [FromQuery] int pagesize = 50, [FromQuery] string sortfield = "Project.Name", [FromQuery] bool descending = false, [FromQuery] string name = null, CancellationToken cancellationToken = default)
        {
            return Ok(await _userPermissionService.GetProjectsAssignedToUser(token, userId, page, pagesize, sortfield, descending, name, cancellationToken));
        }

        /// <summary>
        /// Clients must use the route segment exactly as written, users_sharedclouddrive_permision.
        /// The edit and delete actions below share it, so changing it here alone would split the
        /// verbs.
        /// </summary>
        [HttpPost("users_sharedclouddrive_permision")]
        public async Task<IActionResult> AddUserSharedCloudDrivePermission([FromBody] UserSharedCloudDrivePermission[] userSharedCloudDrivePermissions, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            await _userPermissionService.AddUserSharedCloudDrivePermission(token, userSharedCloudDrivePermissions, cancellationToken);
            return Ok();
        }
        /// <summary>
        /// Accepts an array of edited permissions under the same path as the add action,
        /// distinguished only by PUT.
        /// </summary>
        [HttpPut("users_sharedclouddrive_permision")]
        public async Task<IActionResult> EditUserSharedCloudDrivePermission([FromBody] UserSharedCloudDrivePermission[] userSharedCloudDrivePermissions, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            await _userPermissionService.EditUserSharedCloudDrivePermission(token, userSharedCloudDrivePermissions, cancellationToken);
            return Ok();
        }

        /// <summary>
        /// Id and token are inferred from the query string, as in the project delete action.
        /// </summary>
        [HttpDelete("users_sharedclouddrive_permision")]
        public async Task<IActionResult> DeleteUserSharedCloudDrivePermission(Guid id, string token, CancellationToken cancellationToken = default)
        {
            await _userPermissionService.DeleteUserSharedCloudDrivePermission(token, id, cancellationToken);
            return Ok();
        }

        /// <summary>
        /// Lists users on one shared cloud drive, identified by the sharedCloudDriveId query key.
        /// Paging and sort defaults match the project lookups.
        /// </summary>
        [HttpGet("get_users_assigned_to_sharedclouddrive")]
        public async Task<ActionResult<DTOResDesktopObject<UserSharedCloudDrivePermissionDTO>>> GetUsersAssignedToSharedCloudDrive([FromQuery] string token, [FromQuery] Guid sharedCloudDriveId, [FromQuery] int page = 1, [FromQuery] int pagesize = 50, [FromQuery] string sortfield = "User.Username", [FromQuery] bool descending = false, [FromQuery] string username = null, CancellationToken cancellationToken = default)
        {
            return Ok(await _userPermissionService.GetUsersAssignedToSharedCloudDrive(token, sharedCloudDriveId, page, pagesize, sortfield, descending, username, cancellationToken));
        }

        /// <summary>
        /// The default sort path follows the DTO's property as spelled, SharedClouDrive.
        /// </summary>
        [HttpGet("get_sharedclouddrive_assigned_to_user")]
        public async Task<ActionResult<DTOResDesktopObject<UserSharedCloudDrivePermissionDTO>>> GetSharedCloudDrivesAssignedToUser([FromQuery] string token, [FromQuery] Guid userId, [FromQuery] int page = 1, [FromQuery] int pagesize = 50, [FromQuery] string sortfield = "SharedClouDrive.Name", [FromQuery] bool descending = false, [FromQuery] string name = null, CancellationToken cancellationToken = default)
        {
            // Passes name as the filter; the service decides how it matches.
            return Ok(await _userPermissionService.GetSharedCloudDrivesAssignedToUser(token, userId, page, pagesize, sortfield, descending, name, cancellationToken));
        }

        /// <summary>
        /// User-group project grants use the plural usergroups_ prefix in their route, unlike the
        /// user-group shared cloud drive routes further down.
        /// </summary>
        [HttpPost("usergroups_project_permission")]
        public async Task<IActionResult> AddUserGroupProjectPermission([FromBody] UserGroupProjectPermission[] userGroupProjectPermissions, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            await _userPermissionService.AddUserGroupProjectPermission(token, userGroupProjectPermissions, cancellationToken);
            return Ok();
        }
        /// <summary>
        /// Updates a batch of group-to-project grants; the body array is forwarded as received.
        /// </summary>
        [HttpPut("usergroups_project_permission")]
        public async Task<IActionResult> EditUserGroupProjectPermission([FromBody] UserGroupProjectPermission[] userGroupProjectPermissions, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            await _userPermissionService.EditUserGroupProjectPermission(token, userGroupProjectPermissions, cancellationToken);
            return Ok();
        }

        /// <summary>
        /// Removes one group-to-project grant by id, bound from the query string along with the
        /// token.
        /// </summary>
        [HttpDelete("usergroups_project_permission")]
        public async Task<IActionResult> DeleteUserGroupProjectPermission(Guid id, string token, CancellationToken cancellationToken = default)
        {
            await _userPermissionService.DeleteUserGroupProjectPermission(token, id, cancellationToken);
            return Ok();
        }

        /// <summary>
        /// Default sort is UserGroup.Name, and the optional name filter applies to that listing.
        /// </summary>
        [HttpGet("get_usergroups_assigned_to_project")]
        public async Task<ActionResult<DTOResDesktopObject<UserGroupProjectPermissionDTO>>> GetUserGroupsAssignedToProject([FromQuery] string token, [FromQuery] Guid projectId, [FromQuery] int page = 1, [FromQuery] int pagesize = 50, [FromQuery] string sortfield = "UserGroup.Name", [FromQuery] bool descending = false, [FromQuery] string name = null, CancellationToken cancellationToken = default)
        {
            return Ok(await _userPermissionService.GetUserGroupsAssignedToProject(token, projectId, page, pagesize, sortfield, descending, name, cancellationToken));
        }

        /// <summary>
        /// Lists projects for one group, identified by the userGroupId query key.
        /// </summary>
        [HttpGet("get_projects_assigned_to_usergroup")]
        public async Task<ActionResult<DTOResDesktopObject<UserGroupProjectPermissionDTO>>> GetProjectsAssignedToUserGroup([FromQuery] string token, [FromQuery] Guid userGroupId, [FromQuery] int page = 1, [FromQuery] int pagesize = 50, [FromQuery] string sortfield = "Project.Name", [FromQuery] bool descending = false, [FromQuery] string name = null, CancellationToken cancellationToken = default)
        {
            return Ok(await _userPermissionService.GetProjectsAssignedToUserGroup(token, userGroupId, page, pagesize, sortfield, descending, name, cancellationToken));
        }

        /// <summary>
        /// This route uses the singular usergroup_ prefix, which clients must match exactly; edit
        /// and delete share it.
        /// </summary>
        [HttpPost("usergroup_sharedclouddrive_permission")]
        public async Task<IActionResult> AddUserGroupSharedCloudDrivePermission([FromBody] UserGroupSharedCloudDrivePermission[] userGroupSharedCloudDrivePermissions, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            await _userPermissionService.AddUserGroupSharedCloudDrivePermission(token, userGroupSharedCloudDrivePermissions, cancellationToken);
            return Ok();
        }
        /// <summary>
        /// Accepts a batch of edited group-to-drive grants under the same path, selected by PUT.
        /// </summary>
        [HttpPut("usergroup_sharedclouddrive_permission")]
        public async Task<IActionResult> EditUserGroupSharedCloudDrivePermission([FromBody] UserGroupSharedCloudDrivePermission[] userGroupSharedCloudDrivePermissions, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            await _userPermissionService.EditUserGroupSharedCloudDrivePermission(token, userGroupSharedCloudDrivePermissions, cancellationToken);
            return Ok();
        }

        /// <summary>
        /// Id and token are read from the query string under the same inference as the other
        /// deletes.
        /// </summary>
        [HttpDelete("usergroup_sharedclouddrive_permission")]
        public async Task<IActionResult> DeleteUserGroupSharedCloudDrivePermission(Guid id, string token, CancellationToken cancellationToken = default)
        {
            await _userPermissionService.DeleteUserGroupSharedCloudDrivePermission(token, id, cancellationToken);
            return Ok();
        }

        /// <summary>
        /// The drive id binds from a query key named sharedCloudDrive, not sharedCloudDriveId as in
        /// the user lookup. Clients must send that exact key, or the Guid stays empty.
        /// </summary>
        [HttpGet("get_usergroups_assigned_to_sharedclouddrive")]
        public async Task<ActionResult<DTOResDesktopObject<UserGroupSharedCloudDrivePermissionDTO>>> GetUserGroupsAssignedToSharedCloudDrive([FromQuery] string token, [FromQuery] Guid sharedCloudDrive, [FromQuery] int page = 1, [FromQuery] int pagesize = 50, [FromQuery] string sortfield = "UserGroup.Name", [FromQuery] bool descending = false, [FromQuery] string name = null, CancellationToken cancellationToken = default)
        {
            return Ok(await _userPermissionService.GetUserGroupsAssignedToSharedCloudDrive(token, sharedCloudDrive, page, pagesize, sortfield, descending, name, cancellationToken));
        }

        /// <summary>
        /// Looks up drives for one group via userGroupId. The default sortfield is handed to the
        /// service as written.
        /// </summary>
        [HttpGet("get_sharedclouddrive_assigned_to_usergroup")]
        public async Task<ActionResult<DTOResDesktopObject<UserGroupSharedCloudDrivePermissionDTO>>> GetSharedClouDrivesAssignedToUserGroup([FromQuery] string token, [FromQuery] Guid userGroupId, [FromQuery] int page = 1, [FromQuery] int pagesize = 50, [FromQuery] string sortfield = "SharedCloudDrive.Name", [FromQuery] bool descending = false, [FromQuery] string name = null, CancellationToken cancellationToken = default)
        {
            return Ok(await _userPermissionService.GetSharedCloudDrivesAssignedToUserGroup(token, userGroupId, page, pagesize, sortfield, descending, name, cancellationToken));
        }
    }
}
