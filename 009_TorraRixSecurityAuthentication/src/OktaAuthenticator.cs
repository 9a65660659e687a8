/*
 * Signs users in through Okta using OpenID Connect and reads users and groups from Okta's
 * management API. Each public method first loads the discovery document found under
 * OktaSSO.OpenIdURL. It then either builds an authorization URL for the browser or trades an
 * authorization code at the token endpoint for an access token. That token goes as a Bearer header
 * to the userinfo endpoint, giving UserDetails, or to /api/v1 paths on the host taken from
 * OpenIdURL, giving the DTOs declared below. No state is kept between calls, every request builds
 * its own HttpClient, and failures mostly reach callers as TorraRixValidationException.
 */
using TorraRix.Entities;
using TorraRix.Error;
using Google.Apis.Auth;
using Google.Apis.Auth.OAuth2;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace TorraRix.Security.Authentication;

public class OktaAuthenticator : Authenticator, IOktaAuthenticator
{

	public OktaAuthenticator(IAuthenticatorOptions options) : base(options)
	{
	}

	public async Task<string> GenerateSsoUrlForImportUsers(string callbackUrl, string identifier, OktaSSO oktaSSO)
	{
		try
		{
			// Besides openid, email and profile, this URL asks for okta.users.read and
			// okta.groups.read so the returned code can be used by the import methods below; state
			// is the fixed value OktaUserImport.
			var config = await GetOpenIdConnectConfiguration(oktaSSO.OpenIdURL);
			return $"{config.AuthorizationEndpoint}?" +
				$"client_id={oktaSSO.ClientId}&" +
				$"response_type=code&" +
				$"redirect_uri={Uri.EscapeDataString(callbackUrl)}&" +
				$"scope=okta.users.read%20okta.groups.read%20openid%20email%20profile&" +
				$"state=OktaUserImport";
		}
		catch (Exception ex)
		{
			throw new TorraRixValidationException("Error generating SSO URL", ex);
		}
	}

	public async Task<string> GenerateSsoUrl(string callbackUrl, string identifier, string username, OktaSSO oktaSSO)
	{
		try
		{
			// The identifier travels as the OAuth state and comes back unchanged on the callback;
			// username is sent as login_hint. A null username makes Uri.EscapeDataString throw,
			// which surfaces as TorraRixValidationException.
			var config = await GetOpenIdConnectConfiguration(oktaSSO.OpenIdURL);
			return $"{config.AuthorizationEndpoint}?" +
				$"client_id={oktaSSO.ClientId}&" +
				$"response_type=code&" +
				$"redirect_uri={Uri.EscapeDataString(callbackUrl)}&" +
				$"scope=openid%20email%20profile&" +
				$"login_hint={Uri.EscapeDataString(username)}&" +
				$"state={Uri.EscapeDataString(identifier)}";
		}
		catch (Exception ex)
		{
			throw new TorraRixValidationException("Error generating SSO URL", ex);
		}
	}
	
	public async Task<UserDetails> Authenticate(string authorizationCode, OktaSSO oktaSSO, string callbackUrl)
	{
		try
		{
			var openIdConfig = await GetOpenIdConnectConfiguration(oktaSSO.OpenIdURL);

			using (var client = new HttpClient())
			{
				// Authorization-code exchange: redirect_uri has to equal the one used in the
				// authorization URL, and no scope is sent here, so the token carries what the code
				// was granted.
				var tokenRequest = new FormUrlEncodedContent(new[] {
				new KeyValuePair<string, string>("grant_type", "authorization_code"),
				new KeyValuePair<string, string>("code", authorizationCode),
				new KeyValuePair<string, string>("client_id", oktaSSO.ClientId),
				new KeyValuePair<string, string>("client_secret", oktaSSO.ClientSecret),
				new KeyValuePair<string, string>("redirect_uri", callbackUrl)
				});

				var response = await client.PostAsync(openIdConfig.TokenEndpoint, tokenRequest);
				// A non-success status throws HttpRequestException, which the catch below wraps.
				response.EnsureSuccessStatusCode();

				var content = await response.Content.ReadAsStringAsync();
				var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
				var tokenResponse = JsonSerializer.Deserialize<JsonElement>(content, options);
				// GetProperty throws when the JSON has no access_token, which also ends as
				// TorraRixValidationException.
				var accessToken = tokenResponse.GetProperty("access_token").GetString();

				return await GetUserDetails(accessToken, openIdConfig.UserInfoEndpoint);
			}
		}
		catch (Exception ex)
		{
			throw new TorraRixValidationException("Error authenticating user", ex);
		}
	}

	public async Task<List<OktaUser>> GetUsersAsync(OktaSSO oktaSSO, string authorizationCode, string callbackUrl)
	{
		try
		{
			// Management calls go to the scheme and host of OpenIdURL, not to its path; see
			// ExtractOktaDomain.
			var domain = ExtractOktaDomain(oktaSSO.OpenIdURL);
			// Each import method does its own code exchange with the code it is given.
			var accessToken = await GetAccessToken(oktaSSO, authorizationCode, callbackUrl);
			return await GetOktaDataAsync<List<OktaUser>>($"{domain}/api/v1/users", accessToken);
		}
		catch (Exception ex)
		{
			throw new TorraRixValidationException("Error getting users", ex);
		}
	}

	public async Task<List<OktaGroup>> GetGroupsAsync(OktaSSO oktaSSO, string authorizationCode, string callbackUrl)
	{
		// Same flow as GetUsersAsync against /api/v1/groups. With no local catch, a bad OpenIdURL
		// surfaces as the exception from new Uri, while token and fetch errors arrive already
		// wrapped.
		var domain = ExtractOktaDomain(oktaSSO.OpenIdURL);
		var accessToken = await GetAccessToken(oktaSSO, authorizationCode, callbackUrl);
		return await GetOktaDataAsync<List<OktaGroup>>($"{domain}/api/v1/groups", accessToken);
	}

	public async Task<List<UserUserGroupRelation>> GetUserUserGroupsAsync(OktaSSO oktaSSO, string authorizationCode, string callbackUrl)
	{
		try
		{
			var domain = ExtractOktaDomain(oktaSSO.OpenIdURL);
			var accessToken = await GetAccessToken(oktaSSO, authorizationCode, callbackUrl);
			// Reads every page of users first; then one extra request per user reads that user's
			// groups, so n users cost n + 1 management calls after the token exchange.
			List<OktaUser> oktaUsers = await GetOktaDataAsync<List<OktaUser>>($"{domain}/api/v1/users", accessToken);

			var userGroupRelations = new List<UserUserGroupRelation>();

			foreach (OktaUser oktaUser in oktaUsers)
			{
				// Fresh Guid ids are created here, so these are new objects with no link to stored
				// rows. The email doubles as the username, and every imported user is an active
				// BasicUser with Okta as provider. A user without a profile throws
				// NullReferenceException, which is wrapped below.
				var userModel = new User
				{
					Id = Guid.NewGuid(),
					Email = oktaUser.Profile.Email,
					Firstname = oktaUser.Profile.FirstName,
					Lastname = oktaUser.Profile.LastName,
					Username = oktaUser.Profile.Email,
					UserType = UserType.BasicUser,
					Status = UserStatus.Active,
					AuthProvider = AuthProvider.Okta
				};

				var groupModels = new List<UserGroup>();

				var url = $"{domain}/api/v1/users/{oktaUser.Id}/groups";
				var userGroups = await GetOktaDataAsync<List<OktaGroup>>(url, accessToken);

				foreach (OktaGroup oktaGroup in userGroups)
				{
					// A group shared by two users becomes two UserGroup objects with different
					// Ids, so matching groups across relations is possible only by Name.
					var groupModel = new UserGroup
					{
						Id = Guid.NewGuid(),
						Name = oktaGroup.Profile.Name,
						Active = true,
					};
					groupModels.Add(groupModel);
				}

				var relation = new UserUserGroupRelation
				{
					User = userModel,
					UserGroups = groupModels,
				};

				userGroupRelations.Add(relation);
			}

			return userGroupRelations;
		}
		catch (Exception ex)
		{
			throw new TorraRixValidationException("Error getting user user group relations", ex);
		}
	}

	private async Task<UserDetails> GetUserDetails(string accessToken, string userInfoEndpoint)
	{
		using var httpClient = new HttpClient();
		// Calls userinfo with the access token; claims not present in the reply stay null in the
		// result.
		httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

		var response = await httpClient.GetAsync(userInfoEndpoint);
		response.EnsureSuccessStatusCode();

		var content = await response.Content.ReadAsStringAsync();
		var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
		return JsonSerializer.Deserialize<UserDetails>(content, options);
	}

	private async Task<OpenIdConnectConfiguration> GetOpenIdConnectConfiguration(string metadataAddress)
	{
		try
		{
			var openIdConfigUrl = $"{metadataAddress}/.well-known/openid-configuration";

			var httpClient = new HttpClient();
			var documentRetriever = new HttpDocumentRetriever(httpClient);
			var configurationRetriever = new OpenIdConnectConfigurationRetriever();

			// A new manager is built per call, so nothing is cached across calls and every public
			// method downloads the discovery document again.
			var configurationManager = new ConfigurationManager<OpenIdConnectConfiguration>(
				openIdConfigUrl,
				configurationRetriever,
				documentRetriever
			);

			return await configurationManager.GetConfigurationAsync();
		}
		catch (Exception ex)
		{
			// Thrown as a plain Exception; the public callers wrap it once more in
			// TorraRixValidationException.
			throw new Exception("Error getting OpenIdConnectConfiguration", ex);
		}
	}

	/// <summary>
	/// Reads the response and deserializes it; when the result is a list, further pages named in
	/// the Link header with rel="next" are read and appended.
	/// </summary>
	private async Task<T> GetOktaDataAsync<T>(string url, string accessToken)
	{
		try
		{
			using (var httpClient = new HttpClient())
			{
				// The header is set on the client, so each later page request reuses the same
				// token.
				httpClient.DefaultRequestHeaders.Authorization =
					new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
				var usersResponse = await httpClient.GetAsync(url);
				usersResponse.EnsureSuccessStatusCode();
				var usersContent = await usersResponse.Content.ReadAsStringAsync();
				var users = JsonSerializer.Deserialize<T>(usersContent,
					new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
				var nextUrl = GetNextLink(usersResponse);
				// The pattern binds the first page's list, and later pages are appended into it. A
				// T that is not a list, or a null first result, skips paging and is returned as it
				// is.
				while (nextUrl != null && users is System.Collections.IList allItems)
				{
					var pageResponse = await httpClient.GetAsync(nextUrl);
					pageResponse.EnsureSuccessStatusCode();
					var pageContent = await pageResponse.Content.ReadAsStringAsync();
					var page = JsonSerializer.Deserialize<T>(pageContent,
						new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) as System.Collections.IList;
					// A page that deserializes to null or to a non-list stops paging and keeps
					// what was gathered.
					if (page == null)
						break;
					foreach (var item in page)
						allItems.Add(item);
					// Paging ends when a response's Link header has no next relation.
					nextUrl = GetNextLink(pageResponse);
				}
				return users;
			}
		}
		catch (Exception ex)
		{
			throw new TorraRixValidationException("Error getting Okta data", ex);
		}
	}

	private static string GetNextLink(HttpResponseMessage response)
	{
		if (!response.Headers.TryGetValues("Link", out var links))
			return null;
		foreach (var link in links)
		{
			foreach (var part in link.Split(','))
			{
				var segments = part.Split(';');
				for (int i = 1; i < segments.Length; i++)
				{
					var param = segments[i].Trim();
					if (param == "rel=\"next\"" || param == "rel=next")
						return segments[0].Trim().Trim('<', '>');
				}
			}
		}
		return null;
	}

	private string ExtractOktaDomain(string metadataUrl)
	{
		var uri = new Uri(metadataUrl);
		return $"{uri.Scheme}://{uri.Host}";
	}

	private async Task<string> GetAccessToken(OktaSSO oktaSSO, string authorizationCode, string callbackUrl)
	{
		try
		{
			var openIdConfig = await GetOpenIdConnectConfiguration(oktaSSO.OpenIdURL);

			using (var client = new HttpClient())
			{
				// Same exchange as Authenticate, but it also requests okta.users.read and
				// okta.groups.read and returns the raw access token instead of user details.
				var tokenRequest = new FormUrlEncodedContent(new[]
				{
					new KeyValuePair<string, string>("grant_type", "authorization_code"),
					new KeyValuePair<string, string>("code", authorizationCode),
					new KeyValuePair<string, string>("client_id", oktaSSO.ClientId),
					new KeyValuePair<string, string>("client_secret", oktaSSO.ClientSecret),
					new KeyValuePair<string, string>("redirect_uri", callbackUrl),
					new KeyValuePair<string, string>("scope", "okta.users.read okta.groups.read")
				});

				var response = await client.PostAsync(openIdConfig.TokenEndpoint, tokenRequest);
				response.EnsureSuccessStatusCode();

				var content = await response.Content.ReadAsStringAsync();
				var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
				var tokenResponse = JsonSerializer.Deserialize<JsonElement>(content, options);
				return tokenResponse.GetProperty("access_token").GetString();
			}
		}
		catch (Exception ex)
		{
			throw new TorraRixValidationException("Error getting access token", ex);
		}
	}

	/// <summary>
	/// Completes at once with an AuthResponse of two empty strings; username and password are not
	/// read.
	/// </summary>
	protected override Task<AuthResponse> AuthenticateUser(string username, string password)
	{
		AuthResponse result = new AuthResponse("", "");
		return Task.FromResult(result);
	}
	/// <summary>
	/// Completes at once without changing anything.
	/// </summary>
	protected override Task ResetPasswordUser(string username, string password)
	{
		return Task.CompletedTask;
	}
}

/// <summary>
/// One entry from /api/v1/users. Non-nullable created and lastUpdated become DateTime.MinValue when
/// absent; the nullable dates stay null.
/// </summary>
public class OktaUser
{
	[System.Text.Json.Serialization.JsonPropertyName("id")]
	public string Id { get; set; }

	[System.Text.Json.Serialization.JsonPropertyName("status")]
	public string Status { get; set; }

	[System.Text.Json.Serialization.JsonPropertyName("created")]
	public DateTime Created { get; set; }

	[System.Text.Json.Serialization.JsonPropertyName("activated")]
	public DateTime? Activated { get; set; }

	[System.Text.Json.Serialization.JsonPropertyName("statusChanged")]
	public DateTime? StatusChanged { get; set; }

	[System.Text.Json.Serialization.JsonPropertyName("lastLogin")]
	public DateTime? LastLogin { get; set; }

	[System.Text.Json.Serialization.JsonPropertyName("lastUpdated")]
	public DateTime LastUpdated { get; set; }

	[System.Text.Json.Serialization.JsonPropertyName("passwordChanged")]
	public DateTime? PasswordChanged { get; set; }

	[System.Text.Json.Serialization.JsonPropertyName("type")]
	public OktaUserType Type { get; set; }

	[System.Text.Json.Serialization.JsonPropertyName("profile")]
	public UserProfile Profile { get; set; }
}

public class UserProfile
{
	[System.Text.Json.Serialization.JsonPropertyName("email")]
	public string Email { get; set; }

	[System.Text.Json.Serialization.JsonPropertyName("firstName")]
	public string FirstName { get; set; }

	[System.Text.Json.Serialization.JsonPropertyName("lastName")]
	public string LastName { get; set; }
}

public class OktaUserType
{
	[System.Text.Json.Serialization.JsonPropertyName("id")]
	public string Id { get; set; }
}

/// <summary>
/// One entry from /api/v1/groups or /api/v1/users/{id}/groups; of these fields, import copies only
/// Profile.Name.
/// </summary>
public class OktaGroup
{
	[System.Text.Json.Serialization.JsonPropertyName("id")]
	public string Id { get; set; }

	[System.Text.Json.Serialization.JsonPropertyName("created")]
	public DateTime Created { get; set; }

	[System.Text.Json.Serialization.JsonPropertyName("lastUpdated")]
	public DateTime LastUpdated { get; set; }

	[System.Text.Json.Serialization.JsonPropertyName("type")]
	public string Type { get; set; }

	[System.Text.Json.Serialization.JsonPropertyName("profile")]
	public GroupProfile Profile { get; set; }
}

public class GroupProfile
{
	[System.Text.Json.Serialization.JsonPropertyName("name")]
	public string Name { get; set; }

	[System.Text.Json.Serialization.JsonPropertyName("description")]
	public string Description { get; set; }
}

/// <summary>
/// Maps the standard OpenID Connect claims email, given_name and family_name; the attributes fix
/// these names regardless of casing options.
/// </summary>
public class UserDetails
{
	[System.Text.Json.Serialization.JsonPropertyName("email")]
	public string Email { get; set; }

	[System.Text.Json.Serialization.JsonPropertyName("given_name")]
	public string FirstName { get; set; }

	[System.Text.Json.Serialization.JsonPropertyName("family_name")]
	public string LastName { get; set; }
}
