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
    }
}
