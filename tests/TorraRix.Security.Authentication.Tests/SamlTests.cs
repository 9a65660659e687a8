/*
 * Checks that SamlAuthenticator.GenerateSsoUrl builds a redirect to the IdP's SSO address. Its
 * SAMLRequest must decode to an AuthnRequest issued by the SP entity id. Its RelayState must be
 * Base64-encoded JSON that carries the callback URL, account id and username.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Web;
using TorraRix.Entities;

namespace TorraRix.Security.Authentication.Tests;

public class SamlTests
{
    [Fact]
    public void BuildsRedirectUrl()
    {
        var saml = new SamlAuthenticator(new AuthenticatorOptions { AuthenticationType = AuthenticationType.Saml, ConnectionString = "Host=127.0.0.1" });
        var sso = new SamlSSO { AccountId = Guid.NewGuid(), SPEntityId = "urn:torrarix:sp", IdPSSOURL = "http://127.0.0.1:9/idp/sso" };

        var url = new Uri(saml.GenerateSsoUrl("http://127.0.0.1/cb", "ann@example.test", sso));

        // GetLeftPart(UriPartial.Path) drops the query, so this line compares only the scheme,
        // host, port and path.
        Assert.Equal("http://127.0.0.1:9/idp/sso", url.GetLeftPart(UriPartial.Path));
        var query = HttpUtility.ParseQueryString(url.Query);
        // The redirect binding carries the request deflated (raw DEFLATE), then Base64.
        using var inflated = new StreamReader(new DeflateStream(new MemoryStream(Convert.FromBase64String(query["SAMLRequest"])), CompressionMode.Decompress));
        var request = inflated.ReadToEnd();
        Assert.Contains("<samlp:AuthnRequest", request);
        Assert.Contains(">urn:torrarix:sp</saml:Issuer>", request);
        // RelayState is turned from Base64 into bytes and read directly as JSON, then compared as
        // a tuple so that one assertion covers all three fields.
        var state = JsonSerializer.Deserialize<SamlRelayState>(Convert.FromBase64String(query["RelayState"]));
        Assert.Equal(("http://127.0.0.1/cb", sso.AccountId.ToString(), "ann@example.test"), (state.CallbackUrl, state.AccountID, state.Username));
    }
}
