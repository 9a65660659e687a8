/*
 * Exposes the agent's account endpoints under the Authentication route and forwards each request,
 * plus a token where one is needed, to one of two services without changing it. Login, logout, MFA
 * response and forgot-password go to IAuthenticationService; sign-up, confirmation, Google
 * sign-in, user profile, subscription and password reset go to IUserService. Each action wraps the
 * service result in a 200 response, or returns an empty 200 when the call yields nothing, so a
 * failure can only surface as an exception thrown by the service.
 */
using TorraRix.Desktop.Agent.Services.Backend;
using TorraRix.Desktop.Services.Models;
using TorraRix.Web;
using Microsoft.AspNetCore.Mvc;

namespace TorraRix.Desktop.Agent.Controllers;

[Route("[controller]")]
[ApiController]
public class AuthenticationController : AgentControllerBase
{
    private readonly IAuthenticationService _authenticationService;
    private readonly IUserService _userService;

    /// <summary>
    /// The notification socket group is not used here; it is only handed on to the base class.
    /// </summary>
    public AuthenticationController(IAuthenticationService authenticationService,
        IUserService userService,
        IWebSocketGroup<Notification> notificationWebSocketGroup) : base(notificationWebSocketGroup)
    {
        _authenticationService = authenticationService;
        _userService = userService;
    }

    [HttpPost("login")]
    public async Task<ActionResult<LoginResponseModel>> Login([FromBody] LoginRequestModel request,
        CancellationToken cancellationToken = default)
    {
        var res = await _authenticationService.Login(request, cancellationToken);
        return Ok(res);
    }

    [HttpPost("logout")]
    public async Task<ActionResult> LogOut([FromBody] LogoutRequestModel request, CancellationToken cancellationToken = default)
    {
        await _authenticationService.Logout(request, cancellationToken);
        return Ok();
    }

    /// <summary>
    /// Returns the same LoginResponseModel type as Login, so a client can treat both replies alike.
    /// </summary>
    [HttpPost("mfa_respond")]
    public async Task<ActionResult<LoginResponseModel>> MfaRespond([FromBody] MfaRequestModel request,
        CancellationToken cancellationToken = default)
    {
        var res = await _authenticationService.MfaRespond(request, cancellationToken);
        return Ok(res);
    }

    [HttpPost("forgot_password")]
    public async Task<ActionResult> ForgotPassword([FromBody] ForgotPasswordRequestModel request, CancellationToken cancellationToken = default)
    {
        await _authenticationService.ForgotPassword(request, cancellationToken);

        return Ok();
    }

    /// <summary>
    /// Unlike the login actions, SignUp, ConfirmSignUp and ResendConfirmationEmail take no
    /// cancellation token, so an aborted request does not stop the service call.
    /// </summary>
    [HttpPost("signup")]
    public async Task<ActionResult> SignUp([FromBody] SignUpRequestModel request)
    {
        await _userService.SignUp(request);

        return Ok();
    }

    [HttpPost("confirm_signup")]
    public async Task<ActionResult<bool>> ConfirmSignUp([FromBody] ConfirmSignUpRequestModel request)
    {
        var res = await _userService.ConfirmSignUp(request);

        return Ok(res);
    }

    [HttpPost("resend_confirmation_email")]
    public async Task<ActionResult> ResendConfirmationEmail([FromBody] ResendConfirmationEmailRequestModel request)
    {
        await _userService.ResendConfirmationEmail(request);

        return Ok();
    }

    /// <summary>
    /// Runs sign-up and then login with the same request, in that order, so the caller gets the
    /// login result in one round trip; if sign-up throws, login is never attempted.
    /// </summary>
    [HttpPost("google_signup")]
    public async Task<ActionResult<string>> GoogleSignUp([FromBody] GoogleAuthRequestModel request,
        CancellationToken cancellationToken)
    {
        await _userService.GoogleSignUp(request, cancellationToken);
        var res = await _userService.GoogleLogin(request, cancellationToken);
        return Ok(res);
    }

    [HttpPost("google_login")]
    public async Task<ActionResult<string>> GoogleLogin([FromBody] GoogleAuthRequestModel request,
        CancellationToken cancellationToken)
    {
        var res = await _userService.GoogleLogin(request, cancellationToken);
        return Ok(res);
    }

    /// <summary>
    /// With no binding attribute, ApiController inference binds the string token from the query
    /// string, the same source that UpdateUser and ResetPassword name explicitly.
    /// </summary>
    [HttpGet("user")]
    public async Task<ActionResult<UserModel>> GetUser(string token,
        CancellationToken cancellationToken)
    {
        var res = await _userService.GetUser(token, cancellationToken);
        return Ok(res);
    }

    [HttpPut("update_user")]
    public async Task<ActionResult<UserModel>> UpdateUser([FromBody] UpdateUserRequestModel request,
        [FromQuery] string token,
        CancellationToken cancellationToken)
    {
        var res = await _userService.UpdateUser(token, request, cancellationToken);
        return Ok(res);
    }

    [HttpPut("update_subscription")]
    public async Task<ActionResult> UpdateSubscription([FromBody] UpdateSubscriptionRequest request,
        [FromQuery] string token,
        CancellationToken cancellationToken)
    {
        await _userService.UpdateSubscription(token, request, cancellationToken);
        return Ok();
    }

    [HttpPost("reset_password")]
    public async Task<ActionResult> ResetPassword([FromBody] ResetPasswordRequestModel request,
        [FromQuery] string token,
        CancellationToken cancellationToken)
    {
        await _userService.ResetPassword(token, request, cancellationToken);
        return Ok();
    }
}
