using TorraRix.Entities;
using TorraRix.Error;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorraRix.Security.Authentication
{
    using Microsoft.Identity.Client;

    /// <summary>
    /// EntraID Authenticator
    /// </summary>
    /// <seealso cref="TorraRix.Security.Authentication.Authenticator" />
    /// <seealso cref="IEntraIDAuthenticator" />
    public class EntraIDAuthenticator : Authenticator, IEntraIDAuthenticator
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EntraIDAuthenticator" /> class.
        /// </summary>
        /// <param name="options">The options.</param>
        public EntraIDAuthenticator(IAuthenticatorOptions options)
            : base(options)
        {
        }
        
        /// <summary>
        /// Generates the sso url.
        /// </summary>
        /// <param name="callbackUrl">The callback URL.</param>
        /// <param name="identifier">The identifier.</param>
        /// <param name="username">The username.</param>
        /// <param name="entraIDSSO">The EntraID SSO.</param>
        /// <returns></returns>
        /// <exception cref="TorraRixValidationException">Generate SSO Url failed.</exception>
        public async Task<string> GenerateSsoUrl(string callbackUrl, string identifier, string username, EntraIDSSO entraIDSSO)
        {
            try
            {
                var openIdConfig = await GetOpenIdConnectConfiguration(entraIDSSO.OpenIdURL);
                return BuildSsoUrl(openIdConfig, callbackUrl, identifier, username, entraIDSSO);
            }
            catch (Exception ex)
            {
                // Every failure, including network and metadata errors, surfaces as a validation
                // exception with the "AUTH" code, keeping the inner exception for diagnosis.
                throw new TorraRixValidationException("Generate SSO Url failed.", ex, "AUTH");
            }
        }

        /// <summary>
        /// Authenticates the specified authorization code.
        /// </summary>
        /// <param name="authorizationCode">The authorization code.</param>
        /// <param name="entraIDSSO">The EntraID SSO.</param>
        /// <param name="callbackUrl"></param>
        /// <returns></returns>
        /// <exception cref="TorraRixValidationException">EntraID authentication failed.</exception>
        public async Task<EntraUserDetails> Authenticate(string authorizationCode, EntraIDSSO entraIDSSO, string callbackUrl)
        {
            try
            {
                var openIdConfig = await GetOpenIdConnectConfiguration(entraIDSSO.OpenIdURL);
                // Unlike GetAccessToken, the issuer is passed unchanged here, including any
                // "/v2.0" suffix.
                var authority = openIdConfig.Issuer;

                // The redirect URI given here has to be the same one that was placed in the login
                // link, or the code redemption is rejected.
                var app = ConfidentialClientApplicationBuilder.Create(entraIDSSO.ClientId)
                    .WithClientSecret(entraIDSSO.ClientSecret)
                    .WithRedirectUri(callbackUrl) // Must match the registered Redirect URI
                    .WithAuthority(authority, true)
                    .Build();

                // The delegated User.Read scope is what lets the returned token call the /me
                // endpoint in GetUserDetails.
                var scopes = new[] { "https://graph.microsoft.com/User.Read" };
                var result = await app.AcquireTokenByAuthorizationCode(scopes, authorizationCode)
                    .ExecuteAsync();

                return await GetUserDetails(result.AccessToken);

            }
            catch (Exception ex)
            {
                throw new TorraRixValidationException("EntraID authentication failed.", ex, "AUTH");
            }

        }

        /// <summary>
        /// Gets the users asynchronous.
        /// </summary>
        /// <param name="entraIDSSO">The EntraID SSO.</param>
        /// <returns></returns>
        public async Task<List<GraphUser>> GetUsersAsync(EntraIDSSO entraIDSSO)
        {
            // Reading the directory uses an application token, not the signed-in user's, so the
            // app registration needs application permissions to list users and groups.
            string accessToken = await GetAccessToken(entraIDSSO);

            // Azure Graph API request
            var requestUrl = "https://graph.microsoft.com/v1.0/users";
            return await GetGraphDataAsync<GraphUser>(requestUrl, accessToken);
        }

        /// <summary>
        /// Gets the groups asynchronous.
        /// </summary>
        /// <param name="entraIDSSO">The EntraID SSO.</param>
        /// <returns></returns>
        public async Task<List<GraphGroup>> GetGroupsAsync(EntraIDSSO entraIDSSO)
        {
            string accessToken = await GetAccessToken(entraIDSSO);

            // Azure Graph API request
            var requestUrl = "https://graph.microsoft.com/v1.0/groups";
            return await GetGraphDataAsync<GraphGroup>(requestUrl, accessToken);
        }

        /// <summary>
        /// Gets the user user groups asynchronous.
        /// </summary>
        /// <param name="entraIDSSO">The EntraID SSO.</param>
        /// <returns></returns>
        /// <exception cref="TorraRixValidationException">Get user group relations failed.</exception>
        public async Task<List<UserUserGroupRelation>> GetUserUserGroupsAsync(EntraIDSSO entraIDSSO)
        {
            try
            {
                // One application token is acquired up front and reused for every per-user
                // memberOf request below, rather than requesting a new one for each user.
                string accessToken = await GetAccessToken(entraIDSSO);

                // GetUsersAsync acquires its own token, so this method performs two
                // client-credential token requests.
                var users = await GetUsersAsync(entraIDSSO);
                // Users without a mail address are dropped because the mail value becomes both the
                // local email and the username, and a null would leave the account without a login
                // name.
                users = users.Where(x => x.Mail != null).ToList();

                var userGroupRelations = new List<UserUserGroupRelation>();

                foreach (var user in users)
                {
                    // A fresh Guid is created on every call, so the same directory user yields a
                    // different Id each time; callers that match existing accounts must go by
                    // email rather than Id.
                    var userModel = new TorraRix.Entities.User()
                    {
                        Id = Guid.NewGuid(),
                        Email = user.Mail,
                        Firstname = user.GivenName,
                        Lastname = user.Surname,
                        Username = user.Mail,
                        UserType = UserType.Member,
                        Status = UserStatus.Active,
                        AuthProvider = AuthProvider.EntraID
                    };

                    var graphGroups = await GetGraphDataAsync<GraphGroup>("https://graph.microsoft.com/v1.0/users/" + user.Id + "/memberOf", accessToken);
                    // memberOf returns directory objects of several kinds; only entries whose
                    // "@odata.type" is exactly "#microsoft.graph.group" are kept, so other member
                    // kinds never become local groups.
                    graphGroups = graphGroups.Where(obj => obj.OdataType == "#microsoft.graph.group").ToList();

                    var userGroups = new List<Entities.UserGroup>();
                    foreach (var graphGroup in graphGroups)
                    {
                        // Groups get new Guids per user, so a group shared by several users
                        // appears as separate objects with equal names; callers that merge groups
                        // need to match on Name.
                        var userGroup = new Entities.UserGroup()
                        {
                            Id = Guid.NewGuid(),
                            Name = graphGroup.DisplayName,
                            Description = graphGroup.Description,
                            Active = true
                        };
                        userGroups.Add(userGroup);
                    }

                    var userGroupModel = new UserUserGroupRelation()
                    {
                        User = userModel,
                        UserGroups = userGroups
                    };

                    userGroupRelations.Add(userGroupModel);
                }

                return userGroupRelations;
            }
            catch (Exception ex)
            {
                throw new TorraRixValidationException("Get user group relations failed.", ex, "AUTH");
            }
        }

        private async Task<EntraUserDetails> GetUserDetails(string accessToken)
        {
            // Call the Microsoft Graph API to fetch user details
            using var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            var response = await httpClient.GetAsync("https://graph.microsoft.com/v1.0/me");

            // Only the status is checked; a successful response whose body lacks mail yields
            // details with a null Email and Username.
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception("Error fetching user details.");
            }

            var content = await response.Content.ReadAsStringAsync();
            // Graph returns camelCase JSON, and case-insensitive matching is what maps it onto the
            // PascalCase properties of GraphUser.
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true // Enable case-insensitive matching
            };

            var graphUser = JsonSerializer.Deserialize<GraphUser>(content, options);

            // Extract relevant user details
            return new EntraUserDetails
            {
                Email = graphUser.Mail,
                FirstName = graphUser.GivenName,
                LastName = graphUser.Surname,
                Username = graphUser.Mail
            };
        }
        
        private async Task<OpenIdConnectConfiguration> GetOpenIdConnectConfiguration(string metadataAddress)
        {
            // Each call builds a new configuration manager, so the metadata document is downloaded
            // again on every sign-in and directory read instead of being cached.
            var httpClient = new HttpClient();
            var configManager = new ConfigurationManager<OpenIdConnectConfiguration>(
                metadataAddress,
                new OpenIdConnectConfigurationRetriever(),
                new HttpDocumentRetriever(httpClient));
            return await configManager.GetConfigurationAsync();
        }

        private string BuildSsoUrl(OpenIdConnectConfiguration openIdConfig, string callbackUrl, string identifier, string username, EntraIDSSO entraIDSSO)
        {
            // Each parameter value taken from a caller is escaped, so a state or login hint
            // containing "&" or "=" cannot break up the query string. ClientId is inserted
            // unescaped and is expected to be URL-safe.
            return $"{openIdConfig.AuthorizationEndpoint}?" +
                   $"client_id={entraIDSSO.ClientId}&" +
                   $"response_type=code&" +
                   $"redirect_uri={Uri.EscapeDataString(callbackUrl)}&" +
                   $"response_mode=query&" +
                   $"scope=openid+profile+email&" +
                   $"login_hint={Uri.EscapeDataString(username)}&" +
                   $"state={Uri.EscapeDataString(identifier)}";
        }

        private async Task<string> GetAccessToken(EntraIDSSO entraIDSSO)
        {
            var openIdConfig = await GetOpenIdConnectConfiguration(entraIDSSO.OpenIdURL);
            var issuer = openIdConfig.Issuer;
            var versionIndex = issuer.LastIndexOf("/v2.0", StringComparison.OrdinalIgnoreCase);
            if (versionIndex >= 0) issuer = issuer[..versionIndex];

            var app = ConfidentialClientApplicationBuilder.Create(entraIDSSO.ClientId)
                    .WithClientSecret(entraIDSSO.ClientSecret)
                    .WithAuthority(new Uri(issuer), true)
                    .Build();
            var scopes = new[] { "https://graph.microsoft.com/.default" };
            try
            {
                var authResult = await app.AcquireTokenForClient(scopes).ExecuteAsync();
                return authResult.AccessToken;
            }
            catch (MsalServiceException ex)
            {
                throw new ApplicationException($"Error acquiring access token: {ex.Message}", ex);
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"An error occurred while acquiring the access token: {ex.Message}", ex);
            }
        }

        private async Task<List<T>> GetGraphDataAsync<T>(string requestUrl, string accessToken)
        {
            try
            {
                var items = new List<T>();
                var httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                // Graph pages large result sets; the loop follows "@odata.nextLink" until a page
                // lacks one, so the returned list holds every page, not only the first.
                while (!string.IsNullOrEmpty(requestUrl))
                {
                    // Send GET request to the Graph API
                    var response = await httpClient.GetAsync(requestUrl);

                    // Check for a successful response
                    if (!response.IsSuccessStatusCode)
                    {
                        // A failed page throws, so a partial list is never returned; the caller
                        // gets either all pages or an exception.
                        throw new ApplicationException($"Error calling the Graph API: {response.ReasonPhrase}");
                    }

                    // Deserialize the response content
                    var userContent = await response.Content.ReadAsStringAsync();
                    var users = JsonSerializer.Deserialize<GraphResult<T>>(userContent, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true // Allows case-insensitive matching for properties
                    });

                    if (users?.Value != null)
                    {
                        items.AddRange(users.Value);
                    }
                    // A body that deserializes to null also sets the link to null and ends the
                    // loop, rather than requesting the same page again.
                    requestUrl = users?.OdataNextLink;
                }
                return items;
            }
            catch (Exception ex)
            {
                throw new TorraRixValidationException("Get graph data failed.", ex, "AUTH");
            }
        }

        /// <summary>
        /// Authenticates the user.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        /// <returns></returns>
        protected override Task<AuthResponse> AuthenticateUser(string username, string password)
        {
            // Password sign-in is not supported for this provider; it returns an empty response
            // with an unknown challenge instead of throwing.
            return Task.FromResult(new AuthResponse("", "", ChallengeType.Unknown));
        }

        /// <summary>
        /// Resets the password user.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        /// <returns></returns>
        protected override Task ResetPasswordUser(string username, string password)
        {
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Graph User
    /// </summary>
    public class GraphUser
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public string Id { get; set; } = null!;
        /// <summary>
        /// Gets or sets the user principal name.
        /// </summary>
        /// <value>
        /// The user principal name.
        /// </value>
        public string UserPrincipalName { get; set; } = null!;
        /// <summary>
        /// Gets or sets the mail.
        /// </summary>
        /// <value>
        /// The mail.
        /// </value>
        public string? Mail { get; set; } = null!;
        /// <summary>
        /// Gets or sets the name of the given.
        /// </summary>
        /// <value>
        /// The name of the given.
        /// </value>
        public string? GivenName { get; set; } = null!;
        /// <summary>
        /// Gets or sets the surname.
        /// </summary>
        /// <value>
        /// The surname.
        /// </value>
        public string? Surname { get; set; } = null!;
    }

    /// <summary>
    /// Graph Group
    /// </summary>
    public class GraphGroup
    {
        /// <summary>
        /// Gets or sets the odata type.
        /// </summary>
        /// <value>
        /// The odata type.
        /// </value>
        [JsonPropertyName("@odata.type")]
        public string OdataType { get; set; } = null!;
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public string Id { get; set; } = null!;
        /// <summary>
        /// Gets or sets the display name.
        /// </summary>
        /// <value>
        /// The display name.
        /// </value>
        public string DisplayName { get; set; } = null!;
        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        public string Description { get; set; } = null!;
    }

    /// <summary>
    /// Entra User Details
    /// </summary>
    public class EntraUserDetails
    {
        /// <summary>
        /// Gets or sets the email.
        /// </summary>
        /// <value>
        /// The email.
        /// </value>
        public string Email { get; set; }
        /// <summary>
        /// Gets or sets the name of the first.
        /// </summary>
        /// <value>
        /// The name of the first.
        /// </value>
        public string FirstName { get; set; }
        /// <summary>
        /// Gets or sets the name of the last.
        /// </summary>
        /// <value>
        /// The name of the last.
        /// </value>
        public string LastName { get; set; }
        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        /// <value>
        /// The username.
        /// </value>
        public string Username { get; set; }
    }

    /// <summary>
    /// Graph Result 
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class GraphResult<T>
    {
        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        [JsonPropertyName("value")]
        public List<T> Value { get; set; } = null!;
        /// <summary>
        /// Gets or sets the odata next link.
        /// </summary>
        /// <value>
        /// The odata next link.
        /// </value>
        [JsonPropertyName("@odata.nextLink")]
        public string? OdataNextLink { get; set; } = null!;
    }
}
