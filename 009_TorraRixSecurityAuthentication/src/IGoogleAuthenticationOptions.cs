/*
 * Declares the required client ID and client secret for Google authentication settings.
 */
using TorraRix.Common;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Security.Authentication;

public interface IGoogleAuthenticationOptions : IOptionBase
{
    [Required]
    string ClientId { get; }
    [Required]
    string ClientSecret { get; }
}
