/*
 * Authenticator whose password sign-in completes at once with an AuthResponse of two empty
 * strings, and whose reset does nothing.
 */
using TorraRix.Error;

namespace TorraRix.Security.Authentication;

public class RestAuthenticator(IAuthenticatorOptions options) : Authenticator(options)
{
    protected override Task<AuthResponse> AuthenticateUser(string username, string password) =>
        Task.FromResult(new AuthResponse("", ""));
    protected override Task ResetPasswordUser(string username, string password) => Task.CompletedTask;
}
