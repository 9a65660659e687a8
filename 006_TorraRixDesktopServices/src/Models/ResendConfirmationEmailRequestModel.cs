/*
 * Resend-confirmation request. Validation requires the email, caps it at 50 characters and checks
 * its format.
 */
using TorraRix.Security.Authentication;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Desktop.Services.Models;

public struct ResendConfirmationEmailRequestModel : IRequestToken
{
    public string RequestToken { get; set; }
    [Required]
    [MaxLength(50)]
    [EmailAddress]
    public string Email { get; set; }
}
