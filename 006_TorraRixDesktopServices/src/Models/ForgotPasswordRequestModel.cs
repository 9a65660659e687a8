/*
 * Request to start a password reset for a Username, which validation requires, plus a request
 * token.
 */
using TorraRix.Log;
using TorraRix.Security.Authentication;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Desktop.Services.Models
{
    public struct ForgotPasswordRequestModel : IRequestToken
    {
        [Required]
        public string Username { get; set; }

        public string RequestToken { get; set; }
    }
}
