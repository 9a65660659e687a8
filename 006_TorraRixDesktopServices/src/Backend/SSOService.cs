/*
 * Handles single sign-on. It gets a sign-in URL, exchanges an authentication request for a string
 * result, reads a user's group relations, and manages Okta, SAML and Entra ID configuration. Each
 * call passes a path under api/sso to SendAsync of HttpClientServiceBase. GetSSOUrl and
 * Authenticate are the only calls that take no token argument and pass null, so they can be made
 * before the caller holds one. The three providers share one shape: setup with POST, read with
 * GET, update with PUT, delete with DELETE.
 */
using System.Net.Http.Json;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Security;
using TorraRix.Security.Authentication;
using TorraRix;
using System.Net.Http;
using TorraRix.Servives;
using TorraRix.Desktop.Services.Models;

namespace TorraRix.Desktop.Services.Backend;

public class SSOService : HttpClientServiceBase, ISSOService {
  public SSOService(HttpClient client)
    :base(client)
  {
  }

  public async Task<SSOUrlResponse> GetSSOUrl(SSOUrlRequest request, CancellationToken cancellationToken = default)
  {
    return await SendAsync<SSOUrlResponse>(
      httpMethod: HttpMethod.Post,
      url: "api/sso/sso_url",
      value: request,
      token: null,
      cancellationToken: cancellationToken );
  }

  /// <summary>
  /// Uses the same request type as GetSSOUrl, but sends it with a token to a separate import-user
  /// path.
  /// </summary>
  public async Task<SSOUrlResponse> GetSSOUrlForImportUser(string token, SSOUrlRequest request, CancellationToken cancellationToken = default)
  {
    return await SendAsync<SSOUrlResponse>(
      httpMethod: HttpMethod.Post,
      url: "api/sso/sso_url_import_user",
      value: request,
      token: token,
      cancellationToken: cancellationToken);
  }

  /// <summary>
  /// Reads the response as a plain string, not a wrapper object.
  /// </summary>
  public async Task<string> Authenticate(SSOAuthenticateRequest request, CancellationToken cancellationToken = default)
  {
    return await SendAsync<string>(
      httpMethod: HttpMethod.Post,
      url: "api/sso/authenticate",
      value: request,
      token: null,
      cancellationToken: cancellationToken );
  }

  /// <summary>
  /// Both values are escaped, so a code with '+', '&amp;' or '=' reaches the server whole; a null
  /// code is sent empty. A null callbackUrl throws before any request is sent.
  /// </summary>
  public async Task<List<UserUserGroupRelation>> GetUserUserGroups(string token, string authorizationCode, string callbackUrl, CancellationToken cancellationToken = default)
  {
    return await SendAsync<List<UserUserGroupRelation>>(
      httpMethod: HttpMethod.Get,
      url: $"api/sso/get_user_usergroups?authorizationCode={Uri.EscapeDataString(authorizationCode ?? "")}&callbackUrl={Uri.EscapeDataString(callbackUrl)}",
      value: null,
      token: token,
      cancellationToken: cancellationToken);
  }

  /// <summary>
  /// No Okta call passes an id; the call carries only the token and, for setup and update, the
  /// body.
  /// </summary>
  public async Task<OktaSSO> SetupOkta(string token, OktaSSO value, CancellationToken cancellationToken = default)
  {
    return await SendAsync<OktaSSO>(
      httpMethod: HttpMethod.Post,
      url: "api/sso/setup_okta",
      value: value,
      token: token,
      cancellationToken: cancellationToken );
  }

  /// <summary>
  /// The return type admits null, so callers should test the result before use.
  /// </summary>
  public async Task<OktaSSO?> GetOkta(string token, CancellationToken cancellationToken = default)
  {
    return await SendAsync<OktaSSO?>(
      httpMethod: HttpMethod.Get,
      url: "api/sso/get_okta",
      value: null,
      token: token,
      cancellationToken: cancellationToken);
  }

  /// <summary>
  /// Returns the OktaSSO produced by the call rather than value.
  /// </summary>
  public async Task<OktaSSO> UpdateOkta(string token, OktaSSO value, CancellationToken cancellationToken = default)
  {
    return await SendAsync<OktaSSO>(
      httpMethod: HttpMethod.Put,
      url: "api/sso/update_okta",
      value: value,
      token: token,
      cancellationToken: cancellationToken );
  }

  /// <summary>
  /// Sends no body and reads no result; only completion is awaited.
  /// </summary>
  public async Task DeleteOkta(string token, CancellationToken cancellationToken = default)
  {
    await SendAsync(
      httpMethod: HttpMethod.Delete,
      url: "api/sso/delete_okta",
      value: null,
      token: token,
      cancellationToken: cancellationToken );
  }

  // SAML SSO methods
  public async Task<SamlSSO> SetupSaml(string token, SamlSSO value, CancellationToken cancellationToken = default)
  {
    // Mirrors SetupOkta, with a SamlSSO body.
    return await SendAsync<SamlSSO>(
      httpMethod: HttpMethod.Post,
      url: "api/sso/setup_saml",
      value: value,
      token: token,
      cancellationToken: cancellationToken);
  }

  /// <summary>
  /// As with GetOkta, the result may be null.
  /// </summary>
  public async Task<SamlSSO?> GetSaml(string token, CancellationToken cancellationToken = default)
  {
    return await SendAsync<SamlSSO?>(
      httpMethod: HttpMethod.Get,
      url: "api/sso/get_saml",
      value: null,
      token: token,
      cancellationToken: cancellationToken);
  }

  /// <summary>
  /// Sends the full SamlSSO with PUT and returns the object from the call.
  /// </summary>
  public async Task<SamlSSO> UpdateSaml(string token, SamlSSO value, CancellationToken cancellationToken = default)
  {
    return await SendAsync<SamlSSO>(
      httpMethod: HttpMethod.Put,
      url: "api/sso/update_saml",
      value: value,
      token: token,
      cancellationToken: cancellationToken);
  }

  /// <summary>
  /// Removes the SAML setup with no body; nothing is read back.
  /// </summary>
  public async Task DeleteSaml(string token, CancellationToken cancellationToken = default)
  {
    await SendAsync(
      httpMethod: HttpMethod.Delete,
      url: "api/sso/delete_saml",
      value: null,
      token: token,
      cancellationToken: cancellationToken);
  }

  // EntraID SSO methods
  public async Task<EntraIDSSO> SetupEntraID(string token, EntraIDSSO value, CancellationToken cancellationToken = default)
  {
    // These paths spell entraId with a capital I, while the other provider paths are all lower
    // case.
    return await SendAsync<EntraIDSSO>(
      httpMethod: HttpMethod.Post,
      url: "api/sso/setup_entraId",
      value: value,
      token: token,
      cancellationToken: cancellationToken);
  }

  /// <summary>
  /// The result may be null, as with the other provider Get calls.
  /// </summary>
  public async Task<EntraIDSSO?> GetEntraID(string token, CancellationToken cancellationToken = default)
  {
    return await SendAsync<EntraIDSSO?>(
      httpMethod: HttpMethod.Get,
      url: "api/sso/get_entraId",
      value: null,
      token: token,
      cancellationToken: cancellationToken);
  }

  /// <summary>
  /// Returns the EntraIDSSO produced by the call, not value.
  /// </summary>
  public async Task<EntraIDSSO> UpdateEntraID(string token, EntraIDSSO value, CancellationToken cancellationToken = default)
  {
    return await SendAsync<EntraIDSSO>(
      httpMethod: HttpMethod.Put,
      url: "api/sso/update_entraId",
      value: value,
      token: token,
      cancellationToken: cancellationToken);
  }

  /// <summary>
  /// Deletes the Entra ID setup and awaits completion only.
  /// </summary>
  public async Task DeleteEntraID(string token, CancellationToken cancellationToken = default)
  {
    await SendAsync(
      httpMethod: HttpMethod.Delete,
      url: "api/sso/delete_entraId",
      value: null,
      token: token,
      cancellationToken: cancellationToken);
  }
}
