/*
 * Exercises account jobs through the agent against the backend fixture: sign-up with email
 * confirmation, login and its failures, reading and updating the user, password reset and
 * forgot-password, logout, TOTP MFA setup and challenge, and Google ID-token sign-up and login.
 * Mails the backend sends are fetched with MailsTo and read with Field, so confirmation tokens and
 * mailed passwords come from the real messages. Calls that need a session pass the token in the
 * query string.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using OtpNet;

namespace TorraRix.Desktop.Agent.Tests;

/// <summary>Sign-up, login, MFA, own user and password jobs of /Authentication and /User, on the backend stand-in.</summary>
public class AuthenticationJobsTests : IClassFixture<AccountJobsFactory>
{
    private readonly AccountJobsFactory _factory;

    public AuthenticationJobsTests(AccountJobsFactory factory) => _factory = factory;

    /// <summary>
    /// This helper asserts 200 itself, then returns a cloned root so the element outlives the
    /// parsed document.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage res)
    {
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        return JsonDocument.Parse(await res.Content.ReadAsStringAsync()).RootElement.Clone();
    }

    [Fact]
    public async Task Sign_up_confirm_login_update_and_log_out()
    {
        using var agent = _factory.CreateClient();
        var email = AccountJobsFactory.NewEmail("auth");
        Assert.Equal(HttpStatusCode.OK, (await agent.PostAsJsonAsync("/Authentication/signup", new { name = "Auth", email, password = AccountJobsFactory.Password })).StatusCode);

        // Not confirmed yet; a wrong confirmation token is refused; a resent one works.
        Assert.NotEqual(HttpStatusCode.OK, (await agent.PostAsJsonAsync("/Authentication/login", new { username = email, password = AccountJobsFactory.Password })).StatusCode);
        // confirm_signup answers with a JSON boolean, false for an unknown token.
        Assert.False((await Json(await agent.PostAsJsonAsync("/Authentication/confirm_signup", new { token = "wrong" }))).GetBoolean());
        Assert.Equal(HttpStatusCode.OK, (await agent.PostAsJsonAsync("/Authentication/resend_confirmation_email", new { email })).StatusCode);
        var mails = await _factory.MailsTo(email);
        // There are two mails, one from sign-up and one from the resend, and the token is taken
        // from the second.
        Assert.Equal(2, mails.Count);
        Assert.True((await Json(await agent.PostAsJsonAsync("/Authentication/confirm_signup", new { token = AccountJobsFactory.Field(mails[1], "Your confirmation token") }))).GetBoolean());

        // A wrong password is refused; an empty required field never reaches the backend.
        Assert.Equal(HttpStatusCode.Unauthorized, (await agent.PostAsJsonAsync("/Authentication/login", new { username = email, password = "wrong" })).StatusCode);
        // A missing password gives 400, separate from the 401 for a wrong one.
        Assert.Equal(HttpStatusCode.BadRequest, (await agent.PostAsJsonAsync("/Authentication/login", new { username = email })).StatusCode);
        var token = await AccountJobsFactory.Login(agent, email, AccountJobsFactory.Password);

        var me = await Json(await agent.GetAsync($"/Authentication/user?token={token}"));
        Assert.Equal(email, me.GetProperty("username").GetString());
        // The user who signed up is the account owner.
        Assert.True(me.GetProperty("owner").GetBoolean());

        // The reply to update_user shows the user's new first name; the accountName change only
        // shows in the get that follows.
        var updated = await Json(await agent.PutAsJsonAsync($"/Authentication/update_user?token={token}", new { accountName = "Renamed", firstName = "Ada", lastName = "Lovelace" }));
        Assert.Equal("Ada", updated.GetProperty("firstName").GetString());
        Assert.Equal(HttpStatusCode.OK, (await agent.PutAsJsonAsync($"/Authentication/update_subscription?token={token}", new { subscriptionType = 1 })).StatusCode);
        me = await Json(await agent.GetAsync($"/Authentication/user?token={token}"));
        Assert.Equal("Renamed", me.GetProperty("accountName").GetString());
        Assert.Equal(1, me.GetProperty("subscriptionType").GetInt32());

        // Reset: the current password must be right; then the new one logs in.
        Assert.NotEqual(HttpStatusCode.OK, (await agent.PostAsJsonAsync($"/Authentication/reset_password?token={token}", new { currentPassword = "wrong", password = "New-pass-2" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await agent.PostAsJsonAsync($"/Authentication/reset_password?token={token}", new { currentPassword = AccountJobsFactory.Password, password = "New-pass-2" })).StatusCode);
        await AccountJobsFactory.Login(agent, email, "New-pass-2");

        // Forgot password mails a new one.
        Assert.Equal(HttpStatusCode.OK, (await agent.PostAsJsonAsync("/Authentication/forgot_password", new { username = email })).StatusCode);
        // Last() picks the newest mail, the one forgot_password just sent.
        var mailed = AccountJobsFactory.Field((await _factory.MailsTo(email)).Last(), "Your new password");
        await AccountJobsFactory.Login(agent, email, mailed);

        // After logout the token is no longer accepted; without a token the call is refused.
        Assert.Equal(HttpStatusCode.OK, (await agent.PostAsJsonAsync("/Authentication/logout", new { jwtToken = token })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await agent.GetAsync($"/Authentication/user?token={token}")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await agent.GetAsync("/Authentication/user")).StatusCode);
    }

    [Fact]
    public async Task Mfa_set_up_and_answered_with_the_shared_secret()
    {
        using var agent = _factory.CreateClient();
        var (email, token) = await _factory.NewOwner(agent, "mfa");

        var secretRes = await agent.PostAsync($"/User/generate_mfa_token?token={token}", null);
        Assert.Equal(HttpStatusCode.OK, secretRes.StatusCode);
        // generate_mfa_token returns the Base32 secret as a JSON string, so the quotes are trimmed
        // before decoding; Totp then computes codes from the same secret.
        var totp = new Totp(Base32Encoding.ToBytes((await secretRes.Content.ReadAsStringAsync()).Trim('"')));
        // Adding 500000 modulo 1000000 gives a six-digit code that differs from the one computed
        // at that moment: 123456 becomes 623456, and 987654 becomes 487654. D6 keeps any leading
        // zeros.
        var wrong = ((int.Parse(totp.ComputeTotp()) + 500000) % 1000000).ToString("D6");

        Assert.NotEqual(HttpStatusCode.OK, (await agent.PostAsJsonAsync($"/User/set_mfa?token={token}", new { enabled = true, userCode = wrong })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await agent.PostAsJsonAsync($"/User/set_mfa?token={token}", new { enabled = true, userCode = totp.ComputeTotp() })).StatusCode);
        Assert.True((await Json(await agent.GetAsync($"/Authentication/user?token={token}"))).GetProperty("mfa").GetBoolean());

        // With MFA on, login returns a challenge and a session instead of a token; the token only
        // comes from mfa_respond.
        var challenge = await Json(await agent.PostAsJsonAsync("/Authentication/login", new { username = email, password = AccountJobsFactory.Password }));
        Assert.Equal(1, challenge.GetProperty("challenge").GetInt32());
        var session = challenge.GetProperty("session").GetString();
        // A wrong code is refused, and the same session still works on the next call.
        Assert.NotEqual(HttpStatusCode.OK, (await agent.PostAsJsonAsync("/Authentication/mfa_respond", new { userCode = wrong, session })).StatusCode);
        var answered = await Json(await agent.PostAsJsonAsync("/Authentication/mfa_respond", new { userCode = totp.ComputeTotp(), session }));
        var mfaToken = answered.GetProperty("jwtToken").GetString();
        Assert.Equal(email, (await Json(await agent.GetAsync($"/Authentication/user?token={mfaToken}"))).GetProperty("username").GetString());
        // A missing userCode gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await agent.PostAsJsonAsync("/Authentication/mfa_respond", new { session })).StatusCode);
    }

    [Fact]
    public async Task Google_sign_up_and_sign_in()
    {
        using var agent = _factory.CreateClient();
        var email = AccountJobsFactory.NewEmail("google");
        // Encodes as Base64url without padding, the form JWT segments use.
        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Header, claims and signature are joined with dots in JWT form; the claims carry the
        // email and the names that sign-up reads.
        var idToken = $"{B64("{\"alg\":\"none\"}")}.{B64(JsonSerializer.Serialize(new { email, name = "Goo", given_name = "Goo", family_name = "Gle" }))}.sig";

        var signUp = await agent.PostAsJsonAsync("/Authentication/google_signup", new { idToken });
        Assert.Equal(HttpStatusCode.OK, signUp.StatusCode);
        // google_login returns the token as a JSON string, so the surrounding quotes are trimmed.
        var token = (await agent.PostAsJsonAsync("/Authentication/google_login", new { idToken })).Content.ReadAsStringAsync().Result.Trim('"');
        var me = await Json(await agent.GetAsync($"/Authentication/user?token={token}"));
        Assert.Equal(email, me.GetProperty("username").GetString());
        Assert.Equal("Goo", me.GetProperty("firstName").GetString());

        // A token whose email never signed up is refused with 401.
        var unknown = $"{B64("{}")}.{B64(JsonSerializer.Serialize(new { email = AccountJobsFactory.NewEmail("nobody") }))}.sig";
        Assert.Equal(HttpStatusCode.Unauthorized, (await agent.PostAsJsonAsync("/Authentication/google_login", new { idToken = unknown })).StatusCode);
    }
}
