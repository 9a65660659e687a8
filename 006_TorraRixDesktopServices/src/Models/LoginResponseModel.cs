/*
 * Result of a sign-in: a JWT, a challenge type and a session, all marked required, plus a request
 * token.
 */
using TorraRix.Entities;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Desktop.Services.Models
{

    public struct LoginResponseModel
    {
        [Required]
        public string JwtToken { get; set; }

        [Required]
        public ChallengeType Challenge { get; set; }

        [Required]
        public string Session { get; set; }

        public string RequestToken { get; set; }

    }
}
