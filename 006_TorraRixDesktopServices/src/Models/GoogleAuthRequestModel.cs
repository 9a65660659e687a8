/*
 * Carries a Google ID token and a request token; only the ID token is marked NotLoggable.
 */
using TorraRix.Log;
using TorraRix.Security.Authentication;

namespace TorraRix.Desktop.Services.Models
{
    public struct GoogleAuthRequestModel : IRequestToken
    {
        public string RequestToken { get; set; }

        [NotLoggable]
        public string IdToken { get; set; }
    }
}
