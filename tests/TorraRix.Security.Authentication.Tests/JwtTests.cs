/*
 * Issues a JWT for a signed-in user and validates it inside a test web host. Each GetMe call
 * builds a fresh host that authenticates with the given JwtSecurityManager and serves
 * MeController, which reads the current user from UserProvider. One test checks that a token
 * decodes to the same session and resolves to the right user; the other checks that a token signed
 * with another secret is refused.
 */
using System.Net;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using TorraRix.Entities;

namespace TorraRix.Security.Authentication.Tests;

/// <summary>
/// JWT issue and validation through JwtSecurityManager in a test web host; the action reads the
/// current user through UserProvider.
/// </summary>
public class JwtTests(AuthDatabase db) : IClassFixture<AuthDatabase>
{
    /// <summary>
    /// Both secrets in use are 32 characters long, so the two managers differ only in their key.
    /// </summary>
    static JwtSecurityManager Manager(IAuthenticator auth, string secret) =>
        new(auth, new JwtOptions { Secret = secret, Issuer = "http://127.0.0.1", ExpirationTimeout = 60 });

    /// <summary>
    /// A new host per request; AddApplicationPart brings in MeController from this assembly, and
    /// UseAuthentication runs before MapControllers so the bearer token is checked on /api/me.
    /// </summary>
    async Task<HttpResponseMessage> GetMe(JwtSecurityManager manager, string token)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Services.AddJwtAuthentication(manager);
        builder.Services.AddControllers().AddApplicationPart(typeof(JwtTests).Assembly);
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddScoped<IUserProvider, UserProvider>();
        await using var app = builder.Build();
        app.UseAuthentication();
        app.MapControllers();
        await app.StartAsync();
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/me");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await app.GetTestClient().SendAsync(request);
    }

    [Fact]
    public async Task IssuedTokenGivesCurrentUser()
    {
        var auth = new CustomAuthenticator(db.Options());
        // Added with the Okta provider so the reply shows that provider rather than the default.
        var username = db.AddUser(AuthProvider.Okta);
        var user = await auth.InitiateAuthAsync(new AuthRequest(username, "pw"));
        var manager = Manager(auth, new string('k', 32));

        // Decoding the issued token gives back the session id of the signed-in user.
        var decoded = await manager.DecodeToken(manager.GenerateToken(user));
        Assert.Equal(user.SessionId, decoded.SessionId);

        var response = await GetMe(manager, manager.GenerateToken(user));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // MeController replies with username and provider joined by a bar.
        Assert.Equal($"{username}|Okta", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task RefusesTokenWithOtherSignature()
    {
        var auth = new CustomAuthenticator(db.Options());
        var user = await auth.InitiateAuthAsync(new AuthRequest(db.AddUser(), "pw"));
        // Signed with the x secret but checked by a manager holding the k secret, so validation
        // fails and the host answers 401.
        var forged = Manager(auth, new string('x', 32)).GenerateToken(user);

        var response = await GetMe(Manager(auth, new string('k', 32)), forged);
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }
}

/// <summary>
/// Route api/me, open to every user type through UserAuthorize; it returns the current user's
/// username and auth provider joined by a bar.
/// </summary>
[ApiController, Route("api/me"), UserAuthorize(UserType.All)]
public class MeController(IUserProvider users) : ControllerBase
{
    [HttpGet]
    public string Get() => $"{users.CurrentUser.Username}|{users.CurrentUser.AuthProvider}";
}
