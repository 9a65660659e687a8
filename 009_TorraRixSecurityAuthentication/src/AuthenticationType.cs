/*
 * Lists the sign-in mechanisms an IAuthenticatorFactory can create an authenticator for.
 */
namespace TorraRix.Security.Authentication;

public enum AuthenticationType
{
    REST,

    Custom,

    AwsCognito,

    GoogleAuth,

    EntraID,

    Okta,

    Saml,

    ApiToken,
}
