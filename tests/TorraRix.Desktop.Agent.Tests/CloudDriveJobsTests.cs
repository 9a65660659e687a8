using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorraRix.Desktop.Agent.Tests;

/// <summary>Cloud drives through the agent's Management routes (issue 15).</summary>
public class CloudDriveJobsTests : IClassFixture<DriveAgent>
{
    private readonly DriveAgent _agent;

    public CloudDriveJobsTests(DriveAgent agent) => _agent = agent;

    [Fact]
    public async Task Drive_is_created_synced_both_ways_changed_and_deleted()
    {
        var client = _agent.Client;
        var cloud = _agent.NewPrefix(out var prefix);
        var res = await client.PostAsJsonAsync("/Management/clouddrive", new
        {
            name = "drive-" + prefix, storageName = DriveAgent.Bucket, storageId = DriveAgent.Bucket, prefix, driveName = "D",
            driveType = 2, syncType = 2, allowDelete = true, maximumCacheSize = 1L << 30, syncIntervalSeconds = 2,
            transferOptions = DriveAgent.Options(), account = DriveAgent.Account()
        });
        var created = await DriveAgent.Json(res);
        var id = created.GetProperty("id").GetString()!;
        var cachePath = created.GetProperty("localPath").GetString()!;
        Assert.EndsWith(id, cachePath);
        Assert.True(Directory.Exists(cachePath));

        var all = await DriveAgent.Json(await client.GetAsync("/Management/clouddrive"));
        Assert.Contains(all.EnumerateArray(), d => d.GetProperty("id").GetString() == id);
        Assert.Equal("1", await client.GetStringAsync($"/Management/exist_clouddrive?path={Uri.EscapeDataString(Path.Combine(cachePath, "x.txt"))}"));
        Assert.Equal("0", await client.GetStringAsync($"/Management/exist_clouddrive?path={Uri.EscapeDataString(_agent.Temp)}"));

        // Move the drive's cache to a temp folder of the test.
        var local = Directory.CreateDirectory(Path.Combine(_agent.Temp, prefix)).FullName;
        var moved = JsonNode.Parse(created.GetRawText())!;
        moved["localPath"] = local;
        await DriveAgent.Json(await client.PutAsJsonAsync($"/Management/clouddrive_change_cache/{id}", moved));
        var byPath = await DriveAgent.Json(await client.GetAsync($"/Management/clouddrive?path={Uri.EscapeDataString(Path.Combine(local, "x.txt"))}"));
        Assert.Equal(local, byPath.EnumerateArray().Single().GetProperty("localPath").GetString());

        await File.WriteAllTextAsync(Path.Combine(local, "up.txt"), "from the folder");
        await DriveAgent.Until(() => DriveAgent.Read(Path.Combine(cloud, "up.txt")) == "from the folder", "up.txt reaches the bucket");
        await File.WriteAllTextAsync(Path.Combine(cloud, "down.txt"), "from the bucket");
        var sync = await DriveAgent.Json(await client.GetAsync($"/Management/clouddrive/sync/{id}"));
        Assert.False(string.IsNullOrEmpty(sync.GetProperty("result").GetString()));
        await DriveAgent.Until(() => DriveAgent.Read(Path.Combine(local, "down.txt")) == "from the bucket", "down.txt reaches the folder");

        await DriveAgent.Until(async () => (await DriveAgent.Json(await client.GetAsync($"/Management/drive_info/{id}"))).GetProperty("lastSyncCompletedUtc").ValueKind != JsonValueKind.Null, "a sync completes");

        moved["name"] = "renamed-" + prefix;
        await DriveAgent.Json(await client.PutAsJsonAsync($"/Management/clouddrive/{id}", moved));
        all = await DriveAgent.Json(await client.GetAsync("/Management/clouddrive"));
        Assert.Equal("renamed-" + prefix, all.EnumerateArray().Single(d => d.GetProperty("id").GetString() == id).GetProperty("name").GetString());

        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Management/clouddrive/sync/nope")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Management/drive_info/nope")).StatusCode);
        Assert.Equal(499, (int)(await client.PutAsJsonAsync("/Management/clouddrive/nope", moved)).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/Management/clouddrive/{id}")).StatusCode);
        all = await DriveAgent.Json(await client.GetAsync("/Management/clouddrive"));
        Assert.DoesNotContain(all.EnumerateArray(), d => d.GetProperty("id").GetString() == id);
        Assert.False(Directory.Exists(local));
        Directory.Delete(cachePath);
    }
}
