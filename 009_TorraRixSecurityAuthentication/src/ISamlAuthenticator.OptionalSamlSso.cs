/*
 * SAML contract in which GenerateSsoUrl may be called without samlSSO, which then defaults to
 * null, and Authenticate maps a callback to UserDetails.
 */
using TorraRix.Entities;
using TorraRix.Error;
using Google.Apis.Auth;
using Google.Apis.Auth.OAuth2;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using System.Net.Http;
using System.Text.Json;
using System.Web;

namespace TorraRix.Security.Authentication;

public interface ISamlAuthenticator
{
    string GenerateSsoUrl(string callbackUrl, string username, SamlSSO samlSSO = null);
    UserDetails Authenticate(string authorizationCode, SamlSSO samlSSO, string v);

}
