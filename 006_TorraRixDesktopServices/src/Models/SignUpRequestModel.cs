/*
 * Sign-up request whose name and email are required and capped at 50 characters; the email is also
 * format-checked.
 */
using TorraRix.Log;
using TorraRix.Security.Authentication;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Desktop.Services.Models;

public struct SignUpRequestModel : IRequestToken
{
    public string RequestToken { get; set; }
    [Required]
    [MaxLength(50)]
    public string Name { get; set; }
    [Required]
    [MaxLength(50)]
    [EmailAddress]
    public string Email { get; set; }
    [Required]
    [NotLoggable]
    public string Password { get; set; }
}
