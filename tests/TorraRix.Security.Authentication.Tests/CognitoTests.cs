/*
 * Signs users up and in through AwsCognitoAuthenticator against an in-process Cognito service,
 * with users and sessions in the AuthDatabase. Each test first adds a database user with AddUser,
 * then registers it through EnsureUserExists before signing in with InitiateAuthAsync. The MFA
 * test chains setup, a challenge and the answer, using OtpNet to compute codes from the secret
 * that the authenticator returns.
 */
using Microsoft.EntityFrameworkCore;
using OtpNet;
using TorraRix.Entities;
using TorraRix.Error;

namespace TorraRix.Security.Authentication.Tests;

/// <summary>AWS Cognito sign-in, on the in-process Cognito stand-in and PostgreSQL.</summary>
public class CognitoTests(AuthDatabase db) : IClassFixture<AuthDatabase>
{
    // One app client and pool for the class: the stand-in binds a client to one pool.
    static readonly string ClientId = "client-" + Guid.NewGuid().ToString("N"), PoolId = "eu-west-1_" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own authenticator on the
    /// shared static client and pool.
    /// </summary>
    readonly AwsCognitoAuthenticator auth = new(db.Options(), new AwsCognitoOptions
    {
        AccessKey = "test", SecretKey = "test", Region = "eu-west-1", ClientId = ClientId, UserPoolId = PoolId
    });

    [Fact]
    public async Task RegistersAndLogsIn()
    {
        var username = db.AddUser();
        // EnsureUserExists returns a token and the user's sub, which must parse as a Guid.
        var (token, sub) = await auth.EnsureUserExists(username, "Secret-123", ("r@example.test", "Ann", "Lee", false));
        Assert.NotNull(token);
        Assert.True(Guid.TryParse(sub, out _));
        // A second call finds the user already there and gives the same id.
        Assert.Equal(sub, (await auth.EnsureUserExists(username, "Secret-123", ("r@example.test", "Ann", "Lee", false))).UserSub);

        // A plain sign-in returns no challenge and carries the external access token.
        var user = await auth.InitiateAuthAsync(new AuthRequest(username, "Secret-123"));
        Assert.Equal(username, user.Username);
        Assert.Equal(ChallengeType.None, user.SessionInfo.ChallengeType);
        Assert.False(string.IsNullOrEmpty(user.SessionInfo.ExternalAccessToken));
    }

    [Fact]
    public async Task RefusesWrongPassword()
    {
        var username = db.AddUser();
        // Registers without an email; only the password check matters here.
        await auth.EnsureUserExists(username, "Secret-123", (null, "Ann", "Lee", false));

        // A wrong password throws a validation error with code AUTH and leaves no UserSessions row
        // for the user.
        var ex = await Assert.ThrowsAsync<TorraRixValidationException>(() => auth.InitiateAuthAsync(new AuthRequest(username, "Wrong-123")));
        Assert.Equal("AUTH", ex.ErrorCode);
        using var ctx = db.Context();
        Assert.False(await ctx.UserSessions.AnyAsync(s => s.User.Username == username));
    }

    [Fact]
    public async Task SetsUpMfaAndAnswersChallenge()
    {
        var username = db.AddUser();
        await auth.EnsureUserExists(username, "Secret-123", (null, "Ann", "Lee", false));
        // The first sign-in comes before MFA is on, so it has no challenge and its session can set
        // up the software token.
        var first = await auth.InitiateAuthAsync(new AuthRequest(username, "Secret-123"));

        // AssociateSoftwareTokenAsync returns a Base32 secret, and OtpNet's Totp computes the
        // current codes from it.
        var totp = new Totp(Base32Encoding.ToBytes(await auth.AssociateSoftwareTokenAsync(first)));
        await auth.EnableMFAAsync(first, totp.ComputeTotp());
        using (var ctx = db.Context())
            Assert.True((await ctx.Users.SingleAsync(u => u.Username == username)).MFA);

        // Once MFA is on, sign-in stops at a SoftwareTokenMFA challenge and gives no access token
        // yet.
        var pending = await auth.InitiateAuthAsync(new AuthRequest(username, "Secret-123"));
        Assert.Equal(ChallengeType.SoftwareTokenMFA, pending.SessionInfo.ChallengeType);
        Assert.Null(pending.SessionInfo.ExternalAccessToken);

        // Picks a fixed code different from the current one, so the wrong answer cannot match by
        // chance within the same time step.
        var wrong = totp.ComputeTotp() == "000000" ? "111111" : "000000";
        await Assert.ThrowsAsync<TorraRixValidationException>(() => auth.RespondToAuthChallengeAsync(pending, wrong));

        // The right code clears the challenge and returns the access token.
        var done = await auth.RespondToAuthChallengeAsync(pending, totp.ComputeTotp());
        Assert.Equal(ChallengeType.None, done.SessionInfo.ChallengeType);
        Assert.False(string.IsNullOrEmpty(done.SessionInfo.ExternalAccessToken));
        // The kept access token works for calls made after the challenge.
        Assert.False(string.IsNullOrEmpty(await auth.AssociateSoftwareTokenAsync(done)));
    }
}
