/*
 * Exercises CustomAuthenticator sessions against the AuthDatabase fixture, whose users log in with
 * "pw". A login opens a session that LoadSessionAsync finds until KillSessionAsync ends it. Logins
 * beyond maxSessions fail with SESSION_MAXOUT, and an unknown username fails with AUTH. Each test
 * adds its own user, so session counts do not build up across the shared fixture.
 */
using TorraRix.Error;

namespace TorraRix.Security.Authentication.Tests;

public class SessionTests(AuthDatabase db) : IClassFixture<AuthDatabase>
{
    [Fact]
    public async Task LoadsAndKillsSession()
    {
        var auth = new CustomAuthenticator(db.Options());
        var username = db.AddUser();
        var user = await auth.InitiateAuthAsync(new AuthRequest(username, "pw", "127.0.0.1"));

        var loaded = await auth.LoadSessionAsync(user);
        Assert.Equal(user.SessionId, loaded.SessionId);
        Assert.Equal(username, loaded.Username);

        await auth.KillSessionAsync(user);
        // After the kill, the same user object no longer loads. The test pins the error code
        // rather than the message.
        var ex = await Assert.ThrowsAsync<TorraRixValidationException>(() => auth.LoadSessionAsync(user));
        Assert.Equal("SESSION", ex.ErrorCode);
    }

    [Fact]
    public async Task RefusesLoginBeyondSessionLimit()
    {
        var auth = new CustomAuthenticator(db.Options(maxSessions: 2));
        var username = db.AddUser();
        await auth.InitiateAuthAsync(new AuthRequest(username, "pw"));
        var second = await auth.InitiateAuthAsync(new AuthRequest(username, "pw"));

        var ex = await Assert.ThrowsAsync<TorraRixValidationException>(() => auth.InitiateAuthAsync(new AuthRequest(username, "pw")));
        Assert.Equal("SESSION_MAXOUT", ex.ErrorCode);

        // Ending one of the two open sessions frees a slot, so the next login must succeed.
        await auth.KillSessionAsync(second);
        await auth.InitiateAuthAsync(new AuthRequest(username, "pw"));
    }

    [Fact]
    public async Task RefusesUnknownUser()
    {
        var auth = new CustomAuthenticator(db.Options());
        var ex = await Assert.ThrowsAsync<TorraRixValidationException>(() => auth.InitiateAuthAsync(new AuthRequest("nobody@example.test", "pw")));
        Assert.Equal("AUTH", ex.ErrorCode);
    }
}
