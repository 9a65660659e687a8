/*
 * Carries the JWT to sign out together with the request token.
 */
using TorraRix.Security.Authentication;

namespace TorraRix.Desktop.Services.Models
{
    public struct LogoutRequestModel : IRequestToken
    {
        public string RequestToken { get; set; }
        public string JwtToken { get; set; }
    }
}
