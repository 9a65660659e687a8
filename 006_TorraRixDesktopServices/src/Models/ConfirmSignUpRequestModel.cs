using TorraRix.Security.Authentication;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Desktop.Services.Models;

/// <summary>
/// Confirms a sign-up with the token sent by e-mail (the backend matches it on the user's Token).
/// </summary>
public struct ConfirmSignUpRequestModel : IRequestToken
{
    public string RequestToken { get; set; }
    [Required]
    public string Token { get; set; }
}
