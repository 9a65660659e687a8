/*
 * Declares the authenticator settings, each validated by attribute: the authentication type,
 * session and token lifetimes, a per-user session cap, and a required connection string.
 */
using TorraRix.Common;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Security.Authentication;

public interface IAuthenticatorOptions : IOptionBase
{
    [Required]
    AuthenticationType AuthenticationType { get; }

    [Range(1, 57816000)]
    int SessionTimeout { get; }

    [Range(1, 1000)]
    int MaxUserSessionCount { get; }

    [Range(1, 43200)]
    int ResetPasswordExpirationTimeout { get; }

    [Range(1, 30)]// 30 days max
    int SignupTokenExpirationDays { get; }

    [Required]
    string ConnectionString { get; }
}
