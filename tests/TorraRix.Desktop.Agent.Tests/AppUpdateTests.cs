using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace TorraRix.Desktop.Agent.Tests;

/// <summary>
/// The update routes on Linux: AppUpdaterService resolves no appcast URL here (only Windows and
/// macOS have one), so no updater is built even with every update URL set; check_update reports
/// no update with the configured version, and update has nothing to install.
/// </summary>
public class AppUpdateTests(WebApplicationFactory<Program> factory) : IClassFixture<WebApplicationFactory<Program>>
{
    [Fact]
    public async Task Check_update_reports_no_update_and_update_installs_nothing_on_linux()
    {
        using var client = factory.WithWebHostBuilder(b =>
        {
            b.UseSetting("Settings:AppVersion", "7.7.7");
            b.UseSetting("Settings:WindowsUpdateUrl", "http://127.0.0.1:1/appcast.xml");
            b.UseSetting("Settings:MacUpdateUrl", "http://127.0.0.1:1/appcast.xml");
        }).CreateClient();

        var check = await client.GetFromJsonAsync<JsonElement>("/Management/check_update");
        Assert.False(check.GetProperty("isUpdateRequired").GetBoolean());
        Assert.Equal("7.7.7", check.GetProperty("currentVersion").GetString());
        Assert.Equal("", check.GetProperty("newVersion").GetString());

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/Management/update", null)).StatusCode);
        var health = await client.GetFromJsonAsync<JsonElement>("/Management/health");
        Assert.Equal("ok", health.GetProperty("status").GetString());
    }
}
