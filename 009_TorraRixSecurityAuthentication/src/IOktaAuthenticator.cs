/*
 * Okta contract: build a sign-in URL, where the identifier comes back as state and the username is
 * a hint, or build a user-import URL. Exchange an authorization code for UserDetails, or use a
 * code and callback URL to read users, groups and user-group pairs.
 */
using TorraRix.Entities;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using static TorraRix.Security.Authentication.OktaAuthenticator;

namespace TorraRix.Security.Authentication;

public interface IOktaAuthenticator
{
    Task<UserDetails> Authenticate(string authorizationCode, OktaSSO oktaSSO, string callbackUrl);
    Task<string> GenerateSsoUrl(string callbackUrl, string identifier, string username, OktaSSO oktaSSO);
    Task<string> GenerateSsoUrlForImportUsers(string callbackUrl, string identifier, OktaSSO oktaSSO);

    Task<List<OktaGroup>> GetGroupsAsync(OktaSSO oktaSSO, string authorizationCode, string callbackUrl);

    Task<List<OktaUser>> GetUsersAsync(OktaSSO oktaSSO, string authorizationCode, string callbackUrl);

    Task<List<UserUserGroupRelation>> GetUserUserGroupsAsync(OktaSSO oktaSSO, string authorizationCode, string callbackUrl);
}
