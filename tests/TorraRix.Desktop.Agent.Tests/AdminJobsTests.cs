/*
 * Drives the agent's administrative routes end to end against the services hosted by the class
 * fixture. Each test creates a fresh owner through the factory and passes its token as a query
 * parameter on every call that needs a session. The first test covers SSO configuration for three
 * provider kinds, a full OpenID sign-in with user import, API tokens and the account log setting.
 * The second covers billing status around a subscription and the material routes on a cloud
 * account. SsoUrl posts a username and the callback and returns the reply's url, which SignInAsync
 * follows to get a state and a code.
 */
using System.Collections.Specialized;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Web;
using static TorraRix.Desktop.Agent.Tests.AccountJobsFactory;
using static TorraRix.Tests.Shared.OktaStandIn;

namespace TorraRix.Desktop.Agent.Tests;

/// <summary>SSO settings, API tokens, log settings, billing and AdSignal materials through the agent.</summary>
public class AdminJobsTests : IClassFixture<AccountJobsFactory>
{
    /// <summary>
    /// Both tests share this fixture through xUnit's class fixture, so each registers its own owner
    /// with NewOwner instead of reusing the other's account.
    /// </summary>
    private readonly AccountJobsFactory _factory;

    public AdminJobsTests(AccountJobsFactory factory) => _factory = factory;

    /// <summary>
    /// Clone lets the returned element outlive the JsonDocument parsed here, which is not kept or
    /// disposed by the caller.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage res)
    {
        await Is(HttpStatusCode.OK, res);
        return JsonDocument.Parse(await res.Content.ReadAsStringAsync()).RootElement.Clone();
    }

    /// <summary>
    /// Splits the query part of an absolute URL into name/value pairs and is used to pull the state
    /// parameter out of a sign-in URL; new Uri throws if the string is relative.
    /// </summary>
    private static NameValueCollection Query(string url) => HttpUtility.ParseQueryString(new Uri(url).Query);

    /// <summary>
    /// sso_url and sso_url_import_user take the same body, so one helper serves both; the
    /// null-forgiving ! takes the url field as present in every reply.
    /// </summary>
    private static async Task<string> SsoUrl(HttpClient agent, string route, string username) =>
        (await Json(await agent.PostAsJsonAsync(route, new { username, callbackUrl = Callback }))).GetProperty("url").GetString()!;

    [Fact]
    public async Task Sso_settings_api_tokens_and_log_settings()
    {
        using var agent = _factory.CreateClient();
        // NewOwner returns the new owner's email and session token; the email is reused below as
        // the username when requesting import links.
        var (email, token) = await _factory.NewOwner(agent, "sso");

        // Okta (the stand-in of .ci/start-okta.sh): set up, read, update.
        var okta = new { clientId = "client-1", clientSecret = "stand-in-secret", openIdURL = Issuer, active = true };
        // Setup echoes the stored client id back, which is what the assertion reads.
        Assert.Equal("client-1", (await Json(await agent.PostAsJsonAsync($"/SSO/setup_okta?token={token}", okta))).GetProperty("clientId").GetString());
        // A second setup with the same settings fails with 499, so changes have to go through
        // update_okta.
        Assert.Equal(499, (int)(await agent.PostAsJsonAsync($"/SSO/setup_okta?token={token}", okta)).StatusCode);
        // The with expression copies okta with only clientId changed; the get that follows proves
        // the stored value was replaced.
        await Json(await agent.PutAsJsonAsync($"/SSO/update_okta?token={token}", okta with { clientId = "0oa-torrarix-test" }));
        Assert.Equal("0oa-torrarix-test", (await Json(await agent.GetAsync($"/SSO/get_okta?token={token}"))).GetProperty("clientId").GetString());

        // Okta's user, made a user of the account, signs in at Okta; the code gives a token for that user, once.
        var ann = await Json(await agent.PostAsJsonAsync($"/User/insert_user?token={token}", new { email = "ann@example.test", username = "ann@example.test", firstname = "Ann", lastname = "Lee", userType = 64 }));
        // The sign-in URL is requested without a token. SignInAsync follows it at the provider and
        // returns values indexed by state and code.
        var signIn = await SignInAsync(await SsoUrl(agent, "/SSO/sso_url", "ann@example.test"), "ann@example.test", "Ann-Pass-1");
        // The sign-in's state goes back as identifier, together with the code and the same
        // callback URL used to start it.
        var request = new { identifier = signIn["state"], authorizationCode = signIn["code"], callbackUrl = Callback };
        // A successful authenticate returns the token as plain text, which is why it is read as a
        // string and put straight into the next query.
        var annToken = await (await Is(HttpStatusCode.OK, await agent.PostAsJsonAsync("/SSO/authenticate", request))).Content.ReadAsStringAsync();
        Assert.Equal("ann@example.test", (await Json(await agent.GetAsync($"/Authentication/user?token={annToken}"))).GetProperty("username").GetString());
        // Replaying the same state and code is refused, so one code yields one token.
        Assert.Equal(HttpStatusCode.Unauthorized, (await agent.PostAsJsonAsync("/SSO/authenticate", request)).StatusCode);
        var again = Query(await SsoUrl(agent, "/SSO/sso_url", "ann@example.test"))["state"];
        // Pairing a freshly issued state with the already used code is refused as well, so a new
        // identifier cannot revive a spent code.
        Assert.Equal(HttpStatusCode.Unauthorized, (await agent.PostAsJsonAsync("/SSO/authenticate", request with { identifier = again })).StatusCode);

        // Import: a code of the import link gives Okta's users with their groups.
        var code = (await SignInAsync(await SsoUrl(agent, $"/SSO/sso_url_import_user?token={token}", email), "ann@example.test", "Ann-Pass-1"))["code"];
        // The callback URL is escaped because it is itself a URL placed inside this query string.
        var relations = await Json(await agent.GetAsync($"/SSO/get_user_usergroups?token={token}&authorizationCode={code}&callbackUrl={Uri.EscapeDataString(Callback)}"));
        // Each relation is flattened to "email: group, group", so the whole reply, two users in a
        // fixed order, is checked in one comparison.
        Assert.Equal(["ann@example.test: Everyone, Finance", "bob@example.test: Everyone"], relations.EnumerateArray().Select(r =>
            $"{r.GetProperty("user").GetProperty("email")}: {string.Join(", ", r.GetProperty("userGroups").EnumerateArray().Select(g => g.GetProperty("name")))}"));
        // Cleanup removes the user inserted above before the provider is deleted.
        await Is(HttpStatusCode.OK, await agent.DeleteAsync($"/User/delete_user?id={ann.GetProperty("id")}&token={token}"));
        await Is(HttpStatusCode.OK, await agent.DeleteAsync($"/SSO/delete_okta?token={token}"));
        // Once the provider is deleted, get_okta answers 204 No Content rather than an error.
        Assert.Equal(HttpStatusCode.NoContent, (await agent.GetAsync($"/SSO/get_okta?token={token}")).StatusCode);

        // Entra ID and SAML.
        await Json(await agent.PostAsJsonAsync($"/SSO/setup_entraId?token={token}", new { clientId = "entra", clientSecret = "s", openIdURL = "https://127.0.0.1:8443/entra", active = true }));
        Assert.Equal("entra", (await Json(await agent.GetAsync($"/SSO/get_entraId?token={token}"))).GetProperty("clientId").GetString());
        await Json(await agent.PutAsJsonAsync($"/SSO/update_entraId?token={token}", new { clientId = "entra", clientSecret = "s", openIdURL = "https://127.0.0.1:8443/entra", active = false }));
        await Is(HttpStatusCode.OK, await agent.DeleteAsync($"/SSO/delete_entraId?token={token}"));
        var saml = new { certificate = "MIIC", spEntityId = "sp", idPSSOURL = "https://127.0.0.1:8443/saml", active = true };
        await Json(await agent.PostAsJsonAsync($"/SSO/setup_saml?token={token}", saml));
        await Json(await agent.PutAsJsonAsync($"/SSO/update_saml?token={token}", saml with { spEntityId = "sp-2" }));
        Assert.Equal("sp-2", (await Json(await agent.GetAsync($"/SSO/get_saml?token={token}"))).GetProperty("spEntityId").GetString());
        // With SAML configured, the import link is the configured IdP URL carrying a SAMLRequest
        // query parameter.
        Assert.StartsWith("https://127.0.0.1:8443/saml?SAMLRequest=", await SsoUrl(agent, $"/SSO/sso_url_import_user?token={token}", email));
        await Is(HttpStatusCode.OK, await agent.DeleteAsync($"/SSO/delete_saml?token={token}"));
        // After deletion, a SAML setup with no certificate, entity id or IdP URL is rejected with
        // 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await agent.PostAsJsonAsync($"/SSO/setup_saml?token={token}", new { active = true })).StatusCode);

        // API tokens: the backend issues the token value.
        var apiToken = await Json(await agent.PostAsJsonAsync($"/ApiToken/insert?token={token}", new { title = "ci", token = "-" }));
        Assert.NotEqual("-", apiToken.GetProperty("token").GetString());
        var tokens = await Json(await agent.GetAsync($"/ApiToken/get_all?token={token}"));
        // get_all is checked by searching its serialized text for the title, not by reading a
        // field.
        Assert.Contains("ci", tokens.ToString());
        // The API token id is read as a string here, unlike the numeric material ids further down.
        await Is(HttpStatusCode.OK, await agent.DeleteAsync($"/ApiToken/delete?id={apiToken.GetProperty("id").GetString()}&token={token}"));
        Assert.DoesNotContain("ci", (await Json(await agent.GetAsync($"/ApiToken/get_all?token={token}"))).ToString());

        // Account log setting.
        var log = new { token = "t", serverAddress = "127.0.0.1", servicePort = "514", active = true, provider = 1 };
        await Json(await agent.PostAsJsonAsync($"/AccountLogSetting/setup?token={token}", log));
        await Json(await agent.PutAsJsonAsync($"/AccountLogSetting/update?token={token}", log with { servicePort = "1514" }));
        Assert.Equal("1514", (await Json(await agent.GetAsync($"/AccountLogSetting/get?token={token}"))).GetProperty("servicePort").GetString());
        await Is(HttpStatusCode.OK, await agent.DeleteAsync($"/AccountLogSetting/delete?token={token}"));
        // Deleting a log setting that is already deleted gives 499 instead of succeeding silently.
        Assert.Equal(499, (int)(await agent.DeleteAsync($"/AccountLogSetting/delete?token={token}")).StatusCode);
        // With no token at all the call is 401, distinct from the 499 given to authorised calls
        // that fail.
        Assert.Equal(HttpStatusCode.Unauthorized, (await agent.GetAsync("/ApiToken/get_all")).StatusCode);
    }

    [Fact]
    public async Task Billing_stays_unpaid_until_subscribed_and_materials()
    {
        using var agent = _factory.CreateClient();
        var (email, token) = await _factory.NewOwner(agent, "bill");

        // A new account starts with status unpaid.
        Assert.Equal("unpaid", (await Json(await agent.GetAsync($"/Billing/billing_status?token={token}"))).GetProperty("status").GetString());
        // billing_subscribe returns a checkout URL as text that contains the chosen price id; the
        // checks after it show that creating the checkout alone leaves the status unpaid.
        var checkout = await (await Is(HttpStatusCode.OK, await agent.PostAsJsonAsync($"/Billing/billing_subscribe?token={token}", new { priceId = "price_app", baseAddress = "http://127.0.0.1/" }))).Content.ReadAsStringAsync();
        Assert.Contains("priceId=price_app", checkout);
        Assert.Equal("unpaid", (await Json(await agent.GetAsync($"/Billing/billing_status?token={token}"))).GetProperty("status").GetString());
        Assert.Equal(0, (await Json(await agent.GetAsync($"/Billing/active_subscriptions?token={token}"))).GetArrayLength());
        // Unsubscribing with nothing active answers false rather than an error.
        Assert.False((await Json(await agent.PostAsync($"/Billing/billing_unsubscribe?token={token}", null))).GetBoolean());

        // This test's own subscription (the stand-in's test route) makes it active; unsubscribing ends it.
        await _factory.Activate(email, 1, "price_app");
        // Status, the active list and unsubscribe now all reflect the one subscription Activate
        // created.
        Assert.Equal("active", (await Json(await agent.GetAsync($"/Billing/billing_status?token={token}"))).GetProperty("status").GetString());
        Assert.Equal(1, (await Json(await agent.GetAsync($"/Billing/active_subscriptions?token={token}"))).GetArrayLength());
        // true means a subscription was ended, and the status drops back to unpaid afterwards.
        Assert.True((await Json(await agent.PostAsync($"/Billing/billing_unsubscribe?token={token}", null))).GetBoolean());
        Assert.Equal("unpaid", (await Json(await agent.GetAsync($"/Billing/billing_status?token={token}"))).GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, (await agent.GetAsync("/Billing/billing_status")).StatusCode);

        // AdSignal materials on a cloud account of the account.
        var cloud = await Json(await agent.PostAsJsonAsync($"/Cloud/insert_account?token={token}", new { name = "media", cloudProvider = 1, accessKey = "k", secretKey = "s" }));
        var cloudAccountId = cloud.GetProperty("id").GetString();
        var first = await Json(await agent.PostAsJsonAsync($"/AdSignal/add_material?token={token}", new { title = "Ad one", cloudAccountId, storageName = "b", key = "one.mp4", expectedDuration = 30 }));
        var second = await Json(await agent.PostAsJsonAsync($"/AdSignal/add_material?token={token}", new { title = "Ad two", cloudAccountId, storageName = "b", key = "two.mp4", expectedDuration = 30 }));
        // The title filter matches by substring: "one" finds only "Ad one", giving a total of 1.
        var listed = await Json(await agent.GetAsync($"/AdSignal/get_materials?token={token}&title=one"));
        Assert.Equal(1, listed.GetProperty("total").GetInt32());
        // add_material wraps the created item under material, and its numeric id is what
        // compare_materials takes.
        var compared = await Json(await agent.PostAsJsonAsync($"/AdSignal/compare_materials?token={token}", new
        {
            matrialId1 = first.GetProperty("material").GetProperty("id").GetInt32(), matrialId2 = second.GetProperty("material").GetProperty("id").GetInt32(),
        }));
        // The comparison returns both materials.
        Assert.Equal(2, compared.GetProperty("materials").GetArrayLength());
        // An empty title is rejected with 499.
        Assert.Equal(499, (int)(await agent.PostAsJsonAsync($"/AdSignal/add_material?token={token}", new { title = "", cloudAccountId })).StatusCode);
    }
}
