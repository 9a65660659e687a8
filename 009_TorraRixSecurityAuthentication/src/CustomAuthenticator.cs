using TorraRix.Entities;
using TorraRix.Security;
using Microsoft.IdentityModel.JsonWebTokens;

namespace TorraRix.Security.Authentication
{
    /// <summary>
    /// Authenticator that adds nothing to the base class behaviour.
    /// </summary>
    public class CustomAuthenticator : Authenticator
    {
        public CustomAuthenticator(IAuthenticatorOptions options) : base(options)
        {
        }

        // No outside provider: no external session, token or challenge; the base finds the user.
        protected override Task<AuthResponse> AuthenticateUser(string username, string password) =>
            Task.FromResult(new AuthResponse("", ""));
        protected override Task ResetPasswordUser(string username, string password) => Task.CompletedTask;
    }
}
