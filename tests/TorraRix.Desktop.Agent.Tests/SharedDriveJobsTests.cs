/*
 * Checks that a shared drive granted on the backend reaches the agent and is removed again when
 * the grant is revoked. It talks to the backend with the agent's bearer token and to the agent
 * through DriveAgent.Client. It listens on the /notification WebSocket for the messages that
 * follow /Galdavio/sync and /Management/sync_shareddrive. While the drive is mounted, the test
 * also checks its filtered transfer activity and a refused delete. ReceiveUntilAsync skips
 * unrelated socket messages until a marker shows up.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace TorraRix.Desktop.Agent.Tests;

/// <summary>
/// Shared drives granted on the backend stand-in reach the agent through Galdavio sync and
/// Management/sync_shareddrive; /notification hears about both.
/// </summary>
public class SharedDriveJobsTests : IClassFixture<DriveAgent>
{
    private readonly DriveAgent _agent;

    public SharedDriveJobsTests(DriveAgent agent) => _agent = agent;

    [Fact]
    public async Task Granted_drive_is_mounted_by_galdavio_sync_and_dropped_when_revoked()
    {
        // Backend calls carry the same bearer token the agent holds, so the drive and grant belong
        // to the agent's user.
        using var backend = new HttpClient { BaseAddress = new Uri(DriveAgent.BackendUrl) };
        backend.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _agent.Token);
        // userinfo supplies the userId that the grant below is made out to.
        var me = await DriveAgent.Json(await backend.GetAsync("api/user/userinfo"));
        var account = await DriveAgent.Json(await backend.PostAsJsonAsync("api/desktop/insert", DriveAgent.Account()));
        // The fresh prefix is used both in the drive's name and as its storage prefix, so the
        // drive can be told apart from others in the bucket.
        _agent.NewPrefix(out var prefix);
        var shared = await DriveAgent.Json(await backend.PostAsJsonAsync("api/sharedclouddrive/insert", new
        {
            name = "shared-" + prefix, active = true, cloudAccountId = account.GetProperty("id").GetGuid(),
            storageName = DriveAgent.Bucket, storageId = DriveAgent.Bucket, prefix, objectsPerFolder = 100, allowDelete = true
        }));
        var sharedId = shared.GetProperty("id").GetString()!;
        // The grant id is chosen here so that the same grant can be deleted by id at the end.
        var grantId = Guid.NewGuid();
        (await backend.PostAsJsonAsync("api/permission/users_sharedclouddrive_permision", new[]
        {
            new { id = grantId, userId = me.GetProperty("userId").GetString(), sharedCloudDriveId = sharedId, permissionType = 1 }
        })).EnsureSuccessStatusCode();

        // The socket is opened before the sync starts, so the galdavio_connected message cannot be
        // sent before anyone listens.
        using var socket = await ConnectAsync(_agent, "/notification");
        var sync = await DriveAgent.Json(await _agent.Client.PostAsync("/Galdavio/sync", null));
        Assert.True(sync.GetProperty("isSuccess").GetBoolean());
        Assert.Contains("galdavio_connected", await ReceiveUntilAsync(socket, "galdavio_connected"));

        var drives = await DriveAgent.Json(await _agent.Client.GetAsync("/Management/clouddrive"));
        // Single fails the test if the shared drive is missing or listed twice.
        var drive = drives.EnumerateArray().Single(d => d.GetProperty("id").GetString() == sharedId);
        Assert.True(drive.GetProperty("sharedDrive").GetBoolean());
        Assert.Equal("shared-" + prefix, drive.GetProperty("name").GetString());
        Assert.Equal(1, drive.GetProperty("permissionType").GetInt32());
        var localPath = drive.GetProperty("localPath").GetString()!;
        // Mounting the drive creates its local folder, and the last assertion expects that folder
        // to be gone after the revoke.
        Assert.True(Directory.Exists(localPath));

        // The drive's transfer activity filtered by direction pages over all of its history.
        (await backend.PostAsJsonAsync("api/transferhistory/insert", new { sharedCloudDriveId = sharedId, direction = 1, startDate = DateTime.UtcNow.AddMinutes(-2), name = "up.txt" })).EnsureSuccessStatusCode();
        (await backend.PostAsJsonAsync("api/transferhistory/insert", new { sharedCloudDriveId = sharedId, direction = 2, startDate = DateTime.UtcNow.AddMinutes(-1), name = "down.txt" })).EnsureSuccessStatusCode();
        // The token is escaped because it travels in the query string. direction=1 with pageSize=1
        // keeps only the upload entry out of the two inserted above.
        var uploads = await DriveAgent.Json(await _agent.Client.GetAsync($"/DriveReport/transfer_activity/{sharedId}?token={Uri.EscapeDataString(_agent.Token)}&direction=1&pageSize=1"));
        // total counts the upload entries only, so the direction 2 entry does not add to it.
        Assert.Equal(1, uploads.GetProperty("total").GetInt32());
        Assert.Equal("up.txt", uploads.GetProperty("data").EnumerateArray().Single().GetProperty("name").GetString());

        // A read-only drive refuses deletes.
        var file = Path.Combine(localPath, "nope.txt");
        // nope.txt need not exist: the agent refuses the delete with 403 on the drive's permission
        // alone.
        Assert.Equal(HttpStatusCode.Forbidden, (await _agent.Client.PostAsync($"/Management/object_delete?path={Uri.EscapeDataString(file)}", null)).StatusCode);

        (await backend.DeleteAsync($"api/permission/users_sharedclouddrive_permision?id={grantId}")).EnsureSuccessStatusCode();
        // Runs after the grant is deleted on the backend, so this sync finds the drive no longer
        // granted.
        Assert.Equal(HttpStatusCode.OK, (await _agent.Client.PostAsync("/Management/sync_shareddrive", null)).StatusCode);
        Assert.Contains("sync_shareddrive", await ReceiveUntilAsync(socket, "sync_shareddrive"));
        drives = await DriveAgent.Json(await _agent.Client.GetAsync("/Management/clouddrive"));
        // The drive must leave the agent's drive list, not just lose its folder.
        Assert.DoesNotContain(drives.EnumerateArray(), d => d.GetProperty("id").GetString() == sharedId);
        Assert.False(Directory.Exists(localPath));
    }

    [Fact]
    public async Task Sockets_refuse_plain_requests()
    {
        // A plain GET without a WebSocket upgrade is answered with 400 on both socket endpoints.
        Assert.Equal(HttpStatusCode.BadRequest, (await _agent.Client.GetAsync("/notification")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _agent.Client.GetAsync("/statechange")).StatusCode);
    }

    public static async Task<WebSocket> ConnectAsync(DriveAgent agent, string path)
    {
        // Uses the in-process test server's WebSocket client, so the socket reaches the app
        // through the test host and not a network port.
        var ws = agent.Factory.Server.CreateWebSocketClient();
        return await ws.ConnectAsync(new Uri(agent.Factory.Server.BaseAddress, path), CancellationToken.None);
    }

    /// <summary>Reads text messages until one contains <paramref name="marker"/>.</summary>
    public static async Task<string> ReceiveUntilAsync(WebSocket socket, string marker, int seconds = 20)
    {
        // A single timeout covers the whole call, not each message. When it fires, ReceiveAsync
        // throws and the test fails.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        // A 64 KB buffer is reused for every frame. Longer messages are gathered across several
        // receives.
        var buffer = new byte[64 * 1024];
        while (true)
        {
            // A fresh stream per message keeps frames of one message from running into the next.
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, timeout.Token);
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            var text = Encoding.UTF8.GetString(message.ToArray());
            // The match ignores case. Messages without the marker are dropped and the loop waits
            // for the next one.
            if (text.Contains(marker, StringComparison.OrdinalIgnoreCase))
                return text;
        }
    }
}
