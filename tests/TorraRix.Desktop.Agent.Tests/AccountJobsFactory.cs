using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace TorraRix.Desktop.Agent.Tests;

/// <summary>
/// The agent as Program builds it, pointed at the backend stand-in (TORRARIX_BACKEND_URL from
/// .ci/start-backend.sh, or one started by hand on 127.0.0.1:5080 with Backend:TestRoutes=true).
/// Helpers sign up and log in fresh users through the agent's own routes.
/// </summary>
public sealed class AccountJobsFactory : WebApplicationFactory<Program>
{
    public static readonly string BackendUrl = Environment.GetEnvironmentVariable("TORRARIX_BACKEND_URL") ?? "http://127.0.0.1:5080/";
    public const string Password = "Secret-pass-1";
    private readonly HttpClient _backend = new() { BaseAddress = new Uri(BackendUrl) };

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("Settings:ServiceUrl", BackendUrl);
        builder.UseSetting("Settings:LoginUrl", BackendUrl);
    }

    /// <summary>Asserts the status, showing the body when it differs.</summary>
    public static async Task<HttpResponseMessage> Is(HttpStatusCode expected, HttpResponseMessage res)
    {
        if (res.StatusCode != expected) Assert.Fail($"{(int)res.StatusCode} {res.RequestMessage?.RequestUri?.PathAndQuery}: {await res.Content.ReadAsStringAsync()}");
        return res;
    }

    public static string NewEmail(string prefix) => $"{prefix}-{Guid.NewGuid().ToString("N")[..12]}@example.test";

    /// <summary>The mails the stand-in would have sent to this address, oldest first.</summary>
    public async Task<List<string>> MailsTo(string email)
    {
        using var doc = JsonDocument.Parse(await _backend.GetStringAsync($"test/outbox?to={Uri.EscapeDataString(email)}"));
        return doc.RootElement.EnumerateArray().Select(m => m.GetProperty("body").GetString()!).ToList();
    }

    public static string Field(string mail, string label) => Regex.Match(mail, label + @": (\S+)").Groups[1].Value;

    /// <summary>Marks the account of this user paid (the stand-in's only way; billing itself stays unpaid).</summary>
    public Task Activate(string username, int subscriptionType, string priceId) =>
        _backend.PostAsJsonAsync("test/activate_subscription", new { username, subscriptionType, priceId, quantity = 1 });

    public static async Task<string> Login(HttpClient agent, string username, string password)
    {
        var res = await agent.PostAsJsonAsync("/Authentication/login", new { username, password, type = 0 });
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
        return doc.RootElement.GetProperty("jwtToken").GetString()!;
    }

    /// <summary>Signs up an account owner through the agent, confirms with the mailed token, logs in.</summary>
    public async Task<(string Email, string Token)> NewOwner(HttpClient agent, string prefix)
    {
        var email = NewEmail(prefix);
        await Is(HttpStatusCode.OK, await agent.PostAsJsonAsync("/Authentication/signup", new { name = prefix, email, password = Password }));
        var token = Field((await MailsTo(email)).Last(), "Your confirmation token");
        var confirmed = await agent.PostAsJsonAsync("/Authentication/confirm_signup", new { token });
        Assert.True(await confirmed.Content.ReadFromJsonAsync<bool>());
        return (email, await Login(agent, email, Password));
    }
}
