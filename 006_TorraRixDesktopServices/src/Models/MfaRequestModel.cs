/*
 * Answers an MFA challenge with the required user code, marked NotLoggable, the required Session
 * string and a request token.
 */
using TorraRix.Log;
using TorraRix.Security.Authentication;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Desktop.Services.Models
{
    public struct MfaRequestModel : IRequestToken
    {
        [Required]
        [NotLoggable]
        public string UserCode { get; set; }

        [Required]
        public string Session { get; set; }


        public string RequestToken { get; set; }
    }
}
