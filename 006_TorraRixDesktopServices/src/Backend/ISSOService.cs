/*
 * Declares the single sign-on calls: building a login URL, exchanging an authorization code for an
 * application JWT, reading a user's group relations, and setting up, reading, updating and
 * deleting the Okta, SAML and EntraID provider configurations. Each provider has the same
 * four-call shape. None of those provider calls takes an id, only a token and, for setup and
 * update, the full configuration value.
 */
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Security.Authentication;

namespace TorraRix.Desktop.Services.Backend
{
    public interface ISSOService
    {
        // ── Login URL generation ──────────────────────────────────────────────

        Task<SSOUrlResponse?> GetSSOUrl(SSOUrlRequest request, CancellationToken cancellationToken = default);

        /// <summary>
        /// Unlike GetSSOUrl, which takes no token, this variant for importing users takes a token
        /// as well as the request.
        /// </summary>
        Task<SSOUrlResponse?> GetSSOUrlForImportUser(string token, SSOUrlRequest request, CancellationToken cancellationToken = default);


        /// <summary>
        /// Exchanges the OAuth authorization code (received in the browser callback) for an application JWT.
        /// Returns the JWT on success, or null if the code is invalid/expired.
        /// </summary>
        Task<string?> Authenticate(SSOAuthenticateRequest request, CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes an optional authorization code and the callback URL and returns a nullable list of
        /// UserUserGroupRelation, the same list type that IUserGroupService.ImportUsers accepts.
        /// </summary>
        Task<List<UserUserGroupRelation>?> GetUserUserGroups(string token, string? authorizationCode, string callbackUrl, CancellationToken cancellationToken = default);

        // ── Okta CRUD ─────────────────────────────────────────────────────────

        Task<OktaSSO?> SetupOkta(string token, OktaSSO value, CancellationToken cancellationToken = default);
        /// <summary>
        /// Reads take only the token. Update takes the full OktaSSO value and, like Setup, returns
        /// a nullable OktaSSO.
        /// </summary>
        Task<OktaSSO?> GetOkta(string token, CancellationToken cancellationToken = default);
        Task<OktaSSO?> UpdateOkta(string token, OktaSSO value, CancellationToken cancellationToken = default);
        Task DeleteOkta(string token, CancellationToken cancellationToken = default);

        // ── SAML CRUD ─────────────────────────────────────────────────────────

        Task<SamlSSO?> SetupSaml(string token, SamlSSO value, CancellationToken cancellationToken = default);
        Task<SamlSSO?> GetSaml(string token, CancellationToken cancellationToken = default);
        Task<SamlSSO?> UpdateSaml(string token, SamlSSO value, CancellationToken cancellationToken = default);
        Task DeleteSaml(string token, CancellationToken cancellationToken = default);

        // ── EntraID CRUD ──────────────────────────────────────────────────────

        Task<EntraIDSSO?> SetupEntraID(string token, EntraIDSSO value, CancellationToken cancellationToken = default);
        Task<EntraIDSSO?> GetEntraID(string token, CancellationToken cancellationToken = default);
        Task<EntraIDSSO?> UpdateEntraID(string token, EntraIDSSO value, CancellationToken cancellationToken = default);
        Task DeleteEntraID(string token, CancellationToken cancellationToken = default);
    }
}
