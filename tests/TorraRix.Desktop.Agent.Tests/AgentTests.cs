/*
 * Boots the real agent in memory with WebApplicationFactory. It checks that health and the Swagger
 * document answer, that a server-transfer initiate without a target is rejected, and that
 * cancelling a transfer whose source never replies aborts the agent's outbound request. For that
 * last case, a TCP listener on a free loopback port plays a silent source, so the agent's request
 * hangs until cancellation closes it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace TorraRix.Desktop.Agent.Tests;

/// <summary>
/// Starts the agent as Program builds it (its appsettings.json, all services and controllers) and
/// asks its own endpoints.
/// </summary>
public class AgentTests : IClassFixture<WebApplicationFactory<Program>>
{
    /// <summary>
    /// One factory is shared by the three tests, and each test creates its own client.
    /// </summary>
    private readonly WebApplicationFactory<Program> _factory;

    public AgentTests(WebApplicationFactory<Program> factory) => _factory = factory;

    [Fact]
    public async Task Health_and_swagger_answer()
    {
        using var client = _factory.CreateClient();

        var health = await client.GetAsync("/Management/health");
        Assert.Equal(HttpStatusCode.OK, health.StatusCode);
        using var healthJson = JsonDocument.Parse(await health.Content.ReadAsStringAsync());
        Assert.Equal("ok", healthJson.RootElement.GetProperty("status").GetString());
        // A freshly booted agent reports Stopped until it receives a Start command.
        Assert.Equal("Stopped", healthJson.RootElement.GetProperty("runState").GetString());

        var swagger = await client.GetAsync("/swagger/v1/swagger.json");
        Assert.Equal(HttpStatusCode.OK, swagger.StatusCode);
        using var doc = JsonDocument.Parse(await swagger.Content.ReadAsStringAsync());
        Assert.Equal("TorraRix Desktop API", doc.RootElement.GetProperty("info").GetProperty("title").GetString());
        var paths = doc.RootElement.GetProperty("paths");
        // A management route and a transfer route must both appear, showing both controller groups
        // are registered.
        Assert.True(paths.TryGetProperty("/Management/health", out _));
        Assert.True(paths.TryGetProperty("/Cloud/server_transfer/initiate", out _));
    }

    [Fact]
    public async Task Initiate_without_target_is_refused()
    {
        using var client = _factory.CreateClient();
        // Only the source fields are given, and the missing target makes the request fail with
        // 400.
        var res = await client.PostAsJsonAsync("/Cloud/server_transfer/initiate", new { sourceServerUrl = "http://127.0.0.1:1", sourceBucket = "b", sourcePath = "f" });
        Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode);
        // An unknown transfer id gives 404 on its status route.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Cloud/server_transfer/nope/status")).StatusCode);
    }

    /// <summary>
    /// The source server accepts the connection and never answers; cancelling the transfer must
    /// abort the agent's request to it and leave the status "cancelled".
    /// </summary>
    [Fact]
    public async Task Cancel_stops_the_running_transfer()
    {
        // Port 0 lets the operating system pick a free port, which is read back from
        // LocalEndpoint.
        using var source = new TcpListener(IPAddress.Loopback, 0);
        source.Start();
        var port = ((IPEndPoint)source.LocalEndpoint).Port;
        using var client = _factory.CreateClient();

        var res = await client.PostAsJsonAsync("/Cloud/server_transfer/initiate", new
        {
            sourceServerUrl = $"http://127.0.0.1:{port}", sourceBucket = "b", sourcePath = "f.bin",
            targetServerUrl = $"http://127.0.0.1:{port}", targetBucket = "t", targetPath = "f.bin"
        });
        // 202 Accepted: the transfer goes on in the background and the reply only carries its id.
        Assert.Equal(HttpStatusCode.Accepted, res.StatusCode);
        var id = JsonDocument.Parse(await res.Content.ReadAsStringAsync()).RootElement.GetProperty("transferId").GetString();

        // Waiting up to 20 s for the agent to connect proves the transfer is running before it is
        // cancelled; the accepted socket is held open and never answered.
        using var held = await source.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/Cloud/server_transfer/{id}")).StatusCode);

        // The agent closes its side once the transfer's token is cancelled.
        var stream = held.GetStream();
        var buffer = new byte[4096];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // The loop reads until the agent closes the connection (a read of 0 bytes) or resets it
        // (IOException). If neither happens within 10 s, the token's cancellation exception
        // escapes and fails the test.
        try { while (await stream.ReadAsync(buffer, timeout.Token) > 0) { } }
        catch (IOException) { }

        // A short pause gives the transfer time to record its cancelled status after the socket
        // closes.
        await Task.Delay(300);
        var status = JsonDocument.Parse(await client.GetStringAsync($"/Cloud/server_transfer/{id}/status")).RootElement;
        Assert.Equal("cancelled", status.GetProperty("status").GetString());
    }
}
