/*
 * Starts SAML 2.0 single sign-on from the service-provider side by building the URL that sends the
 * browser to the identity provider. GenerateSsoUrl writes an AuthnRequest with the SP entity id as
 * Issuer, asking for the answer by HTTP-POST to a fixed assertion consumer URL. It compresses that
 * request through DeflateToBase64 and adds a Base64 JSON SamlRelayState. Password sign-in and
 * reset on this class complete at once without effect.
 */
using TorraRix.Entities;
using TorraRix.Error;
using Google.Apis.Auth;
using Google.Apis.Auth.OAuth2;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;

namespace TorraRix.Security.Authentication;

public class SamlAuthenticator : Authenticator, ISamlAuthenticator
{
	public SamlAuthenticator(IAuthenticatorOptions options) : base(options)
	{

	}

	/// <summary>
	/// Builds an HTTP-Redirect style link: the AuthnRequest is deflated and Base64-encoded, and
	/// RelayState is Base64 JSON carrying the callback, account and username back through the
	/// provider.
	/// </summary>
	public string GenerateSsoUrl(string callbackUrl, string username, SamlSSO samlSSO)
	{
		try
		{
			// A null samlSSO fails here and is rethrown as TorraRixValidationException.
			var spEntityId = samlSSO.SPEntityId;
			var acsUrl = "https://app.sso-service.example/api/sso/saml_acs";
			var idpSsoUrl = samlSSO.IdPSSOURL;

			// Construye el estado como JSON y lo codifica en Base64
			var relayState = new SamlRelayState {
				CallbackUrl = callbackUrl, 
				AccountID = samlSSO.AccountId.ToString(),
				Username = username
			};
			var relayStateJson = JsonSerializer.Serialize(relayState);
			var base64RelayState = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(relayStateJson));
			var base64IdpSsoUrl = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(idpSsoUrl));

			// Each request gets a new ID made of an underscore plus a Guid, because an XML ID may
			// not start with a digit; IssueInstant is UTC in the round-trip "o" format.
			var authnRequest = $@"
                                    <samlp:AuthnRequest xmlns:samlp=""urn:oasis:names:tc:SAML:2.0:protocol""
                                        ID=""_{Guid.NewGuid()}""
                                        Version=""2.0""
                                        IssueInstant=""{DateTime.UtcNow.ToString("o")}""
                                        ProtocolBinding=""urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST""
                                        AssertionConsumerServiceURL=""{acsUrl}"">
                                        <saml:Issuer xmlns:saml=""urn:oasis:names:tc:SAML:2.0:assertion"">{spEntityId}</saml:Issuer>
                                    </samlp:AuthnRequest>";

			// Base64 output can contain +, / and =, so both query values below are URL-encoded
			// after encoding.
			var encodedAuthnRequest = DeflateToBase64(authnRequest);

			// Crea la URL final con la solicitud SAML y RelayState codificado
			return $"{idpSsoUrl}?SAMLRequest={HttpUtility.UrlEncode(encodedAuthnRequest)}&RelayState={HttpUtility.UrlEncode(base64RelayState)}";
		}
		catch (Exception ex)
		{
			throw new TorraRixValidationException("Error generating SSO URL", ex);
		}
	}

	public UserDetails Authenticate(string authorizationCode, SamlSSO samlSSO, string callbackUrl)
	{
		try
		{
			return new UserDetails();
		}
		catch (Exception ex)
		{
			throw new TorraRixValidationException("Error authenticating user", ex);
		}

	}

	/// <summary>
	/// DeflateStream writes raw DEFLATE without a zlib header, as the SAML redirect binding
	/// expects. The inner using closes the stream before ToArray so the last compressed block is
	/// flushed into output.
	/// </summary>
	private static string DeflateToBase64(string text)
	{
		var bytes = System.Text.Encoding.UTF8.GetBytes(text);
		using var output = new MemoryStream();
		using (var deflate = new DeflateStream(output, CompressionLevel.Optimal))
		{
			deflate.Write(bytes, 0, bytes.Length);
		}
		return Convert.ToBase64String(output.ToArray());
	}

	private async Task<UserDetails> GetUserDetails(string accessToken, string userInfoEndpoint)
	{
		using var httpClient = new HttpClient();
		httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

		var response = await httpClient.GetAsync(userInfoEndpoint);
		response.EnsureSuccessStatusCode();

		var content = await response.Content.ReadAsStringAsync();
		var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
		return JsonSerializer.Deserialize<UserDetails>(content, options);
	}

	private string GetAccessToken(SamlSSO samlSSO, string authorizationCode, string callbackUrl)
	{
		throw new TorraRixValidationException("Not Implemented");
	}

	protected override Task<AuthResponse> AuthenticateUser(string username, string password)
	{
		AuthResponse result = new AuthResponse("", "");
		return Task.FromResult(result);
	}
	protected override Task ResetPasswordUser(string username, string password)
	{
		return Task.CompletedTask;
	}


}

public class SamlRelayState
{
	public string CallbackUrl { get; set; }
	public string AccountID { get; set; }
	public string Username { get; set; }
}
