/*
 * Tests OktaAuthenticator's code flow against a local Okta service: building the authorization
 * URL, trading a code for user details, and importing users, groups and memberships. SignIn
 * follows an authorization URL through the sign-in page and returns the code from the callback
 * query, after checking that the state came back unchanged. Each import call spends its own code,
 * and a code from a plain sign-in link may not be used to list users.
 */
using Microsoft.AspNetCore.WebUtilities;
using TorraRix.Entities;
using TorraRix.Error;
using static TorraRix.Tests.Shared.OktaStandIn;

namespace TorraRix.Security.Authentication.Tests;

/// <summary>
/// Okta code flow and user/group import through OktaAuthenticator, against the Okta stand-in
/// (stubs/Okta, started by .ci/start-okta.sh with stubs/Okta/okta-data.json on https://127.0.0.1).
/// </summary>
public class OktaTests
{
    /// <summary>
    /// ClientId, ClientSecret and the OpenID URL, which is Issuer from OktaStandIn, are shared by
    /// every test.
    /// </summary>
    static readonly OktaSSO Sso = new() { ClientId = "0oa-torrarix-test", ClientSecret = "stand-in-secret", OpenIdURL = Issuer, Active = true };

    readonly OktaAuthenticator auth = new(new AuthenticatorOptions { AuthenticationType = AuthenticationType.Okta, ConnectionString = "Host=127.0.0.1" });

    /// <summary>Signs in on the page behind an authorization URL and returns the code sent to the callback.</summary>
    static async Task<string> SignIn(string url, string username, string password, string state)
    {
        // SignInAsync returns the callback's query parameters; the state check confirms the round
        // trip before the code is used.
        var query = await SignInAsync(url, username, password);
        Assert.Equal(state, query["state"]);
        return query["code"];
    }

    [Fact]
    public async Task BuildsAuthorizationUrl()
    {
        // The state has a space in it, so the check below shows it is encoded into the URL and
        // decoded back intact.
        var url = await auth.GenerateSsoUrl(Callback, "acct 1", "ann@example.test", Sso);

        Assert.StartsWith(Issuer + "/v1/authorize?", url);
        var query = QueryHelpers.ParseQuery(new Uri(url).Query);
        Assert.Equal(Sso.ClientId, query["client_id"].ToString());
        Assert.Equal(Callback, query["redirect_uri"].ToString());
        Assert.Equal("ann@example.test", query["login_hint"].ToString());
        Assert.Equal("acct 1", query["state"].ToString());
    }

    [Fact]
    public async Task ExchangesCodeForUserDetails()
    {
        // The same state, acct-1, is given to GenerateSsoUrl and checked again in SignIn.
        var code = await SignIn(await auth.GenerateSsoUrl(Callback, "acct-1", "ann@example.test", Sso), "ann@example.test", "Ann-Pass-1", "acct-1");

        var user = await auth.Authenticate(code, Sso, Callback);

        Assert.Equal(("ann@example.test", "Ann", "Lee"), (user.Email, user.FirstName, user.LastName));
    }

    [Fact]
    public async Task RefusesReusedOrWrongCode()
    {
        var code = await SignIn(await auth.GenerateSsoUrl(Callback, "acct-1", "bob@example.test", Sso), "bob@example.test", "Bob-Pass-1", "acct-1");
        Assert.Equal("bob@example.test", (await auth.Authenticate(code, Sso, Callback)).Email);

        // A code that has already been redeemed is refused, and so is a made-up one.
        await Assert.ThrowsAsync<TorraRixValidationException>(() => auth.Authenticate(code, Sso, Callback));
        await Assert.ThrowsAsync<TorraRixValidationException>(() => auth.Authenticate("not-a-code", Sso, Callback));
    }

    [Fact]
    public async Task ImportsUsersAndGroups()
    {
        // The import URL returns the fixed state OktaUserImport, not the acct-1 passed here, which
        // is why Code expects that state.
        var url = await auth.GenerateSsoUrlForImportUsers(Callback, "acct-1", Sso);
        // Each import call redeems its own code.
        Task<string> Code() => SignIn(url, "ann@example.test", "Ann-Pass-1", "OktaUserImport");

        var users = await auth.GetUsersAsync(Sso, await Code(), Callback);
        // Users come back in the order ann, then bob, and groups in the order Everyone, then
        // Finance.
        Assert.Equal(["ann@example.test", "bob@example.test"], users.Select(u => u.Profile.Email));

        var groups = await auth.GetGroupsAsync(Sso, await Code(), Callback);
        Assert.Equal(["Everyone", "Finance"], groups.Select(g => g.Profile.Name));

        var relations = await auth.GetUserUserGroupsAsync(Sso, await Code(), Callback);
        // Each relation pairs a User, mapped with the Okta provider, with its groups: ann is in
        // both groups and bob only in Everyone.
        var ann = relations.Single(r => r.User.Username == "ann@example.test");
        Assert.Equal(("Ann", "Lee", AuthProvider.Okta), (ann.User.Firstname, ann.User.Lastname, ann.User.AuthProvider));
        Assert.Equal(["Everyone", "Finance"], ann.UserGroups.Select(g => g.Name));
        Assert.Equal(["Everyone"], relations.Single(r => r.User.Username == "bob@example.test").UserGroups.Select(g => g.Name));
    }

    [Fact]
    public async Task SignInCodeCannotImportUsers()
    {
        // A plain sign-in link asks for no management scopes, so its token may not list users.
        var code = await SignIn(await auth.GenerateSsoUrl(Callback, "acct-1", "ann@example.test", Sso), "ann@example.test", "Ann-Pass-1", "acct-1");

        // GetUsersAsync refuses the sign-in code with a validation error.
        await Assert.ThrowsAsync<TorraRixValidationException>(() => auth.GetUsersAsync(Sso, code, Callback));
    }
}
