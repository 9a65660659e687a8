using System.Collections.Specialized;
using System.Net;
using System.Web;

namespace TorraRix.Tests.Shared;

/// <summary>
/// The Okta stand-in (stubs/Okta, started by .ci/start-okta.sh with stubs/Okta/okta-data.json on
/// https://127.0.0.1): its issuer, the callback registered there, and signing in on its page.
/// </summary>
internal static class OktaStandIn
{
    public const string Callback = "https://127.0.0.1:5001/sso/okta/callback";
    public static readonly string Issuer = Environment.GetEnvironmentVariable("OKTA_STUB_ISSUER") ?? "https://127.0.0.1/oauth2/default";

    /// <summary>Signs in on the page behind an authorization URL, as a browser would, and returns the query of the redirect to the callback.</summary>
    public static async Task<NameValueCollection> SignInAsync(string url, string username, string password)
    {
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        Assert.Contains("<form method=\"post\">", await browser.GetStringAsync(url));
        var response = await browser.PostAsync(url, new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = username, ["password"] = password }));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var location = response.Headers.Location!.ToString();
        Assert.StartsWith(Callback + "?", location);
        return HttpUtility.ParseQueryString(new Uri(location).Query);
    }
}
