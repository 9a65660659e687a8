/*
 * Exposes user-group management over HTTP as a thin pass-through. Each action binds its query and
 * body inputs and forwards them, with the caller's token and the request's cancellation token, to
 * one call on the injected user-group service. It then wraps whatever comes back in a 200 OK. This
 * controller does no checks or transformations of its own and catches nothing, so any exception
 * from the service propagates up the pipeline.
 */
using Microsoft.AspNetCore.Mvc;
using TorraRix.Desktop.Services.Backend;
using TorraRix.Web;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Desktop.Services.Models;
using TorraRix.Security.Authentication;

namespace TorraRix.Desktop.Agent.Controllers
{
    /// <summary>
    /// The [controller] token resolves to "UserGroup", giving routes such as UserGroup/get_all.
    /// ApiController makes model-validation failures return 400 before an action runs.
    /// </summary>
    [Route("[controller]")]
    [ApiController]
    public class UserGroupController : AgentControllerBase
    {
        /// <summary>
        /// Sole dependency for every endpoint; each action awaits exactly one call on it.
        /// </summary>
        readonly IUserGroupService _userGroupService;

        /// <summary>
        /// The notification group is only handed to the base constructor; nothing in this class
        /// uses it.
        /// </summary>
        public UserGroupController(IUserGroupService userGroupService, IWebSocketGroup<Notification> notificationWebSocketGroup):
            base(notificationWebSocketGroup)
        {
            _userGroupService = userGroupService;
        }

        /// <summary>
        /// Defaults are page 1, pagesize 50, sorted by Name ascending. A null name means no filter.
        /// Values are not range-checked here, so a page of 0 or a negative size reaches the service
        /// unchanged.
        /// </summary>
        [HttpGet("get_all")]
        public async Task<ActionResult<DTOCollection<UserGroup>>> Get([FromQuery] string token, [FromQuery] int page = 1, [FromQuery] int pagesize = 50, [FromQuery] string sortfield = "Name", [FromQuery] bool descending = false, [FromQuery] string? name = null, CancellationToken cancellationToken = default)
        {
            var res = await _userGroupService.GetUserGroups(token, page, pagesize, sortfield, descending, name, cancellationToken);
            return Ok(res);
        }
        /// <summary>
        /// Same paging, sort and filter parameters as get_all, but returns the service's detailed
        /// result shape.
        /// </summary>
        [HttpGet("get_all_with_details")]
        public async Task<ActionResult<DTOResDesktopObject<UserGroupWithDetailsDTO>>> GetAllWithDetails([FromQuery] string token, [FromQuery] int page = 1, [FromQuery] int pagesize = 50, [FromQuery] string sortfield = "Name", [FromQuery] bool descending = false, [FromQuery] string? name = null, CancellationToken cancellationToken = default)
        {
            var res = await _userGroupService.GetUserGroupsWithDetails(token, page, pagesize, sortfield, descending, name, cancellationToken);
            return Ok(res);
        }


        /// <summary>
        /// The service method is spelled InsertuserGroup; its result, the stored group, is returned
        /// as the body.
        /// </summary>
        [HttpPost("insert")]
        public async Task<ActionResult<UserGroup>> Post([FromBody] UserGroup value, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            var res = await _userGroupService.InsertuserGroup(token, value, cancellationToken);
            return Ok(res);
        }

        [HttpPut("update")]
        public async Task<ActionResult<UserGroup>> Put([FromBody] UserGroup value, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
            var res = await _userGroupService.UpdateUserGroup(token, value, cancellationToken);
            return Ok(res);
        }

        /// <summary>
        /// id and token carry no binding attributes; ApiController inference binds such simple
        /// types from the route or query string, here the query.
        /// </summary>
        [HttpDelete("delete")]
        public async Task<ActionResult> Delete(Guid id, string token, CancellationToken cancellationToken = default)
        {
            await _userGroupService.DeleteUserGroup(token, id, cancellationToken);
            return Ok();
        }


        /// <summary>
        /// The default sort key is a dotted path through the relation to the user, unlike the group
        /// listing's plain Name.
        /// </summary>
        [HttpGet("get_assigned_users")]
        public async Task<ActionResult<DTOResDesktopObject<UserUserGroupDTO>>> GetUsers([FromQuery] string token, [FromQuery] Guid userGroupId, [FromQuery] int page = 1, [FromQuery] int pagesize = 50, [FromQuery] string sortfield = "User.Username", [FromQuery] bool descending = false, [FromQuery] string? username = null, CancellationToken cancellationToken = default)
        {
            var res = await _userGroupService.GetAssignedUsers(token, page, pagesize, sortfield, descending, userGroupId, username, cancellationToken);
            return Ok(res);
        }

        /// <summary>
        /// Mirror of get_assigned_users keyed by userId, sorted by default on the related group's
        /// name.
        /// </summary>
        [HttpGet("get_assigned_usergroups")]
        public async Task<ActionResult<DTOResDesktopObject<UserUserGroupDTO>>> GetUserGroups([FromQuery] string token, [FromQuery] Guid userId, [FromQuery] int page = 1, [FromQuery] int pagesize = 50, [FromQuery] string sortfield = "UserGroup.Name", [FromQuery] bool descending = false, [FromQuery] string? name = null, CancellationToken cancellationToken = default)
        {
            var res = await _userGroupService.GetAssignedUserGroups(token, page, pagesize, sortfield, descending, userId, name, cancellationToken);
            return Ok(res);
        }

        /// <summary>
        /// The whole array goes to the service in one call; an empty array is forwarded as-is.
        /// </summary>
        [HttpPost("assign_users")]
        public async Task<ActionResult> AssignUsers([FromBody] UserUserGroup[] value, [FromQuery] string token, CancellationToken cancellationToken = default)
        {
             await _userGroupService.AssignUser(token, value, cancellationToken);
            return Ok();
        }

        /// <summary>
        /// cancellationToken has no default, but ASP.NET still binds it from the request's abort
        /// signal.
        /// </summary>
        [HttpDelete("unassign_user")]
        public async Task<ActionResult> UnassignUsers(Guid id, string token, CancellationToken cancellationToken )
        {
            await _userGroupService.UnAssignUser(token, id, cancellationToken);
            return Ok();
        }
        /// <summary>
        /// The attribute still applies despite the blank line; token binds from the query by
        /// inference.
        /// </summary>
        [HttpPost("import_users")]

        public async Task<ActionResult> ImportUsers([FromBody] List<UserUserGroupRelation> values, string token, CancellationToken cancellationToken = default)
        {
            await _userGroupService.ImportUsers(token, values, cancellationToken);
            return Ok();
        }
    }
}
