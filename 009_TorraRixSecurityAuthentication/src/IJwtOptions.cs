/*
 * Declares the required JWT signing secret and issuer, plus an expiration timeout of at least one.
 */
using TorraRix.Common;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Security.Authentication;

public interface IJwtOptions : IOptionBase
{
    [Required]
    string Secret { get; }

    [Required]
    string Issuer { get; }

    [Range(1, int.MaxValue)]
    int ExpirationTimeout { get; }
}
