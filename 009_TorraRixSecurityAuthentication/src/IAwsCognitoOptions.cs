/*
 * Declares the required Cognito region, client ID and user pool ID, alongside the access and
 * secret keys inherited from IAccessKeySecretKeyProvider.
 */
using TorraRix.Common;
using TorraRix.Entities;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Security.Authentication;

public interface IAwsCognitoOptions : IAccessKeySecretKeyProvider, IOptionBase
{
    [Required]
    string Region { get; }

    [Required]
    string ClientId { get; }

    [Required]
    string UserPoolId { get; }
}
