/*
 * Sign-in credentials: Username, Password and UserType are all marked required, and the password
 * is also marked NotLoggable; RequestToken is optional.
 */
using TorraRix.Entities;
using TorraRix.Log;
using TorraRix.Security.Authentication;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Desktop.Services.Models
{

    public struct LoginRequestModel : IRequestToken
    {
        [Required]
        public string Username { get; set; }

        [Required]
        [NotLoggable]
        public string Password { get; set; }

        [Required]
        public UserType Type { get; set; }

        public string RequestToken { get; set; }

    }
}
