/*
 * Handles account user management, plus the caller's MFA settings and package inquiry, under the
 * "User" route. Each action forwards the query token, together with any body or filter values, to
 * the injected user service and returns 200 with its result. No check is made here on the token or
 * body before the call.
 */
using TorraRix.Data;
using TorraRix.Desktop.Agent.Services.Backend;
using TorraRix.Desktop.Services.Backend;
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Web;
using Microsoft.AspNetCore.Mvc;

namespace TorraRix.Desktop.Agent.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class UserController : AgentControllerBase
    {
        private readonly IUserService _userService;

        /// <summary>
        /// The dependency order differs from the other controllers, but constructor injection
        /// resolves parameters by type, so the order has no effect.
        /// </summary>
        public UserController(IUserService userService, IWebSocketGroup<Notification> notificationWebSocketGroup) : base(notificationWebSocketGroup)
        {
            _userService = userService;
        }

        /// <summary>
        /// The enum filters bind from the query by name or numeric value and default to All, while
        /// username defaults to null. The service takes username, userType and then userStatus, the
        /// reverse of the parameter order here.
        /// </summary>
        [HttpGet("get_all_users")]
        public async Task<ActionResult<DTOResDesktopObject<User>>> GetAll(
            [FromQuery] string token,
            [FromQuery] int page = 1,
            [FromQuery] int pagesize = 50,
            [FromQuery] string sortfield = nameof(TorraRix.Entities.User.CreateDate),
            [FromQuery] bool descending = true,
            [FromQuery] UserStatus userStatus = UserStatus.All,
            [FromQuery] UserType userType = UserType.All,
            [FromQuery] string username = null,
            CancellationToken cancellationToken = default)
        {
            var resAll = await _userService.GetAccountUsers(token, page, pagesize, sortfield, descending, username, userType, userStatus, cancellationToken);
            return Ok(resAll);
        }

        /// <summary>
        /// Binding and defaults are identical to GetAll; only the service method and the returned
        /// element type, UserWithDetailsDTO, differ.
        /// </summary>
        [HttpGet("get_all_users_with_details")]
        public async Task<ActionResult<DTOResDesktopObject<UserWithDetailsDTO>>> GetAllWithDetails(
            [FromQuery] string token,
            [FromQuery] int page = 1,
            [FromQuery] int pagesize = 50,
            [FromQuery] string sortfield = nameof(TorraRix.Entities.User.CreateDate),
            [FromQuery] bool descending = true,
            [FromQuery] UserStatus userStatus = UserStatus.All,
            [FromQuery] UserType userType = UserType.All,
            [FromQuery] string username = null,
            CancellationToken cancellationToken = default)
        {
            var resAll = await _userService.GetAccountUsersWithDetails(token, page, pagesize, sortfield, descending, username, userType, userStatus, cancellationToken);
            return Ok(resAll);
        }

        /// <summary>
        /// The action is named UserSignup, but it maps to insert_user and InsertUser. The User
        /// returned is the service's result, not the posted body.
        /// </summary>
        [HttpPost("insert_user")]
        public async Task<ActionResult<User>> UserSignup(
            [FromBody] User value,
            [FromQuery] string token,
            CancellationToken cancellationToken = default)
        {
            var res = await _userService.InsertUser(token, value, cancellationToken);
            return Ok(res);
        }

        [HttpPut("edit_user")]
        public async Task<ActionResult<User>> EditUser(
            [FromBody] User value,
            [FromQuery] string token,
            CancellationToken cancellationToken = default)
        {
            var res = await _userService.UpdateUser(token, value, cancellationToken);
            return Ok(res);
        }

        /// <summary>
        /// No binding attributes are given, so under ApiController both the Guid id and the token
        /// are inferred as query-string parameters.
        /// </summary>
        [HttpDelete("delete_user")]
        public async Task<ActionResult> DeleteUser(
            Guid id,
            string token,
            CancellationToken cancellationToken = default)
        {
             await _userService.DeleteUser(token, id, cancellationToken);
            return Ok();
        }

        [HttpPost("resend_user_email")]
        public async Task<ActionResult> ResendEmail(
            [FromBody] User value,
            [FromQuery] string token,
            CancellationToken cancellationToken = default
            )
        {
            await _userService.ResendUserEmail(token, value, cancellationToken);
            return Ok();
        }

        /// <summary>
        /// The token is again inferred from the query, while the MFAPreference comes explicitly
        /// from the body.
        /// </summary>
        [HttpPost("set_mfa")]
        public async Task<ActionResult> SetMFAPreference(string token, [FromBody] MFAPreference preference, CancellationToken cancellationToken = default)
        {
            await _userService.SetMFAPreference(token, preference, cancellationToken);
            return Ok();
        }

        /// <summary>
        /// This is a POST with no body; the string the service returns is sent back as the response
        /// content.
        /// </summary>
        [HttpPost("generate_mfa_token")]
        public async Task<ActionResult<string>> AssociateSoftwareTokenAsync(string token, CancellationToken cancellationToken = default)
        {
            var res = await _userService.AssociateSoftwareTokenAsync(token, cancellationToken);
            return Ok(res);
        }

        [HttpGet("package_inquiry")]
        public async Task<ActionResult<PackageInquiry>> PackageInquiry(string token, CancellationToken cancellationToken = default)
        {
            var res = await _userService.PackageInquiry(token, cancellationToken);
            return Ok(res);
        }
    }
}
