/*
 * SAML contract: build the identity-provider redirect URL, and turn a callback into UserDetails.
 */
using TorraRix.Entities;
using System.Net.Http;

namespace TorraRix.Security.Authentication;

public interface ISamlAuthenticator 
{
    UserDetails Authenticate(string authorizationCode, SamlSSO samlSSO, string callbackUrl);
    string GenerateSsoUrl(string callbackUrl, string username, SamlSSO samlSSO);
}
