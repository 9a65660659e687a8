using TorraRix.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TorraRix.Security.Authentication
{
	/// <summary>
	/// Interface for Okta authentication.
	/// </summary>
	public interface IOktaAuthenticator
	{
		/// <summary>
		/// Generates the SSO URL for the Okta authentication.
		/// </summary>
		/// <param name="callbackUrl"></param>
		/// <param name="json"></param>
		/// <param name="username"></param>
		/// <param name="oktaSSO"></param>
		/// <returns></returns>
		Task<string> GenerateSsoUrl(string callbackUrl, string json, string username, OktaSSO oktaSSO);
		
		/// <summary>
		/// Generates the SSO URL for importing users from Okta.
		/// </summary>
		/// <param name="callbackUrl"></param>
		/// <param name="json"></param>
		/// <param name="oktaSSO"></param>
		/// <returns></returns>
		Task<string> GenerateSsoUrlForImportUsers(string callbackUrl, string json, OktaSSO oktaSSO);

		/// <summary>
		/// Handles the SSO callback from Okta and retrieves user details.
		/// </summary>
		/// <param name="authorizationCode"></param>
		/// <param name="oktaSSO"></param>
		/// <param name="callbackUrl"></param>
		/// <returns></returns>
		Task<UserDetails> Authenticate(string authorizationCode, OktaSSO oktaSSO, string callbackUrl);
		
		/// <summary>
		/// Retrieves the list of users from Okta.
		/// </summary>
		/// <param name="oktaSSO"></param>
		/// <param name="authorizationCode"></param>
		/// <param name="callbackUrl"></param>
		/// <returns></returns>
		Task<List<OktaUser>> GetUsersAsync(OktaSSO oktaSSO, string authorizationCode, string callbackUrl);

		/// <summary>
		/// Retrieves the list of groups from Okta.
		/// </summary>
		/// <param name="oktaSSO"></param>
		/// <param name="authorizationCode"></param>
		/// <param name="callbackUrl"></param>
		/// <returns></returns>
		Task<List<OktaGroup>> GetGroupsAsync(OktaSSO oktaSSO, string authorizationCode, string callbackUrl);

		/// <summary>
		/// Retrieves the list of user-group relations from Okta.
		/// </summary>
		/// <param name="oktaSSO"></param>
		/// <param name="authorizationCode"></param>
		/// <param name="callbackUrl"></param>
		/// <returns></returns>
		Task<List<UserUserGroupRelation>> GetUserUserGroupsAsync(OktaSSO oktaSSO, string authorizationCode, string callbackUrl);
	}
}
