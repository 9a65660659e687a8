/*
 * Defines Entra ID single sign-on and directory reads: build a sign-in URL for a callback,
 * exchange the returned authorization code for user details, and list users, groups and user-group
 * memberships for one EntraIDSSO configuration.
 */
using TorraRix.Entities;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using static TorraRix.Security.Authentication.EntraIDAuthenticator;

namespace TorraRix.Security.Authentication;

public interface IEntraIDAuthenticator
{
    Task<EntraUserDetails> Authenticate(string authorizationCode, EntraIDSSO entraIDSSO, string callbackUrl);
    Task<string> GenerateSsoUrl(string callbackUrl, string identifier, string username, EntraIDSSO entraIDSSO);

    Task<List<GraphUser>> GetUsersAsync(EntraIDSSO entraIDSSO);
    
    Task<List<GraphGroup>> GetGroupsAsync(EntraIDSSO entraIDSSO);
    
    Task<List<UserUserGroupRelation>> GetUserUserGroupsAsync(EntraIDSSO entraIDSSO);
}
