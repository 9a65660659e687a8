/*
 * Authentication calls that take no token argument: request a token, log in, log out, answer an
 * MFA challenge and start a password reset. Login and MfaRespond return the same response model.
 */
using TorraRix.Desktop.Services.Models;

namespace TorraRix.Desktop.Agent.Services.Backend;

public interface IAuthenticationService
{
    Task<string> RequestToken(CancellationToken cancellationToken = default);
    Task<LoginResponseModel> Login(LoginRequestModel loginRequest, CancellationToken cancellationToken = default);
    Task Logout(LogoutRequestModel logoutRequest, CancellationToken cancellationToken = default);
    Task<LoginResponseModel> MfaRespond(MfaRequestModel mfaRequest, CancellationToken cancellationToken = default);
    Task ForgotPassword(ForgotPasswordRequestModel forgotPasswordRequest, CancellationToken cancellationToken = default);
}
