/*
 * Exercises the agent's Management and DriveReport HTTP routes for cloud drives. It registers,
 * lists, re-homes, syncs in both directions, renames and deletes a drive, reads the drive's
 * reports, resolves local paths to drives, and lists the local file system. All tests share one
 * DriveAgent fixture, so a drive left by one test is still there for the next; fresh ids and
 * prefixes keep their names apart. The bucket side is read and written as a local folder path.
 * Syncing runs in the background, so results are polled with DriveAgent.Until rather than checked
 * once.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorraRix.Desktop.Agent.Tests;

/// <summary>Cloud drives through the agent's Management routes.</summary>
public class CloudDriveJobsTests : IClassFixture<DriveAgent>
{
    /// <summary>
    /// xUnit builds one DriveAgent for the whole class and passes the same instance to each test.
    /// </summary>
    private readonly DriveAgent _agent;

    public CloudDriveJobsTests(DriveAgent agent) => _agent = agent;

    [Fact]
    public async Task Drive_is_created_synced_both_ways_changed_and_deleted()
    {
        var client = _agent.Client;
        var cloud = _agent.NewPrefix(out var prefix);
        var id = Guid.NewGuid().ToString();
        // Both registrations send the same body except driveType, so the second one reuses the id
        // that the first one failed with. maximumCacheSize is 1 << 30 = 1,073,741,824 bytes, and a
        // 2-second sync interval keeps the polling waits short.
        object Drive(int driveType) => new
        {
            id, name = "drive-" + prefix, storageName = DriveAgent.Bucket, storageId = DriveAgent.Bucket, prefix, driveName = "D",
            driveType, syncType = 2, allowDelete = true, maximumCacheSize = 1L << 30, syncIntervalSeconds = 2,
            transferOptions = DriveAgent.Options(), account = DriveAgent.Account()
        };
        // A virtual drive cannot be registered here (no /usr/bin/open): refused and not kept, so the
        // same drive can then be added as a folder drive.
        Assert.Equal(499, (int)(await client.PostAsJsonAsync("/Management/clouddrive", Drive(1))).StatusCode);
        // The raw list text must not contain the id, which shows the refused registration left
        // nothing behind.
        Assert.DoesNotContain(id, await client.GetStringAsync("/Management/clouddrive"));
        var created = await DriveAgent.Json(await client.PostAsJsonAsync("/Management/clouddrive", Drive(2)));
        // The cache folder the agent picks ends in the drive id and exists as soon as the drive is
        // created.
        var cachePath = created.GetProperty("localPath").GetString()!;
        Assert.EndsWith(id, cachePath);
        Assert.True(Directory.Exists(cachePath));

        var all = await DriveAgent.Json(await client.GetAsync("/Management/clouddrive"));
        Assert.Contains(all.EnumerateArray(), d => d.GetProperty("id").GetString() == id);
        // exist_clouddrive answers "1" for a path under a drive's cache even though x.txt was
        // never written, and "0" for the temp root, which is outside every drive.
        Assert.Equal("1", await client.GetStringAsync($"/Management/exist_clouddrive?path={Uri.EscapeDataString(Path.Combine(cachePath, "x.txt"))}"));
        Assert.Equal("0", await client.GetStringAsync($"/Management/exist_clouddrive?path={Uri.EscapeDataString(_agent.Temp)}"));

        // Move the drive's cache to a temp folder of the test.
        var local = Directory.CreateDirectory(Path.Combine(_agent.Temp, prefix)).FullName;
        // The created drive is echoed back in full with only localPath changed, and the same node
        // is reused for the rename below, so that update keeps the new path.
        var moved = JsonNode.Parse(created.GetRawText())!;
        moved["localPath"] = local;
        await DriveAgent.Json(await client.PutAsJsonAsync($"/Management/clouddrive_change_cache/{id}", moved));
        // Asking by a path under the new folder must find exactly one drive, and its localPath
        // must be that folder, so the cache move took effect.
        var byPath = await DriveAgent.Json(await client.GetAsync($"/Management/clouddrive?path={Uri.EscapeDataString(Path.Combine(local, "x.txt"))}"));
        Assert.Equal(local, byPath.EnumerateArray().Single().GetProperty("localPath").GetString());

        await File.WriteAllTextAsync(Path.Combine(local, "up.txt"), "from the folder");
        // Nothing triggers the upload: the drive notices the new local file by itself, while the
        // download below is started through the sync route.
        await DriveAgent.Until(() => DriveAgent.Read(Path.Combine(cloud, "up.txt")) == "from the folder", "up.txt reaches the bucket");
        await File.WriteAllTextAsync(Path.Combine(cloud, "down.txt"), "from the bucket");
        var sync = await DriveAgent.Json(await client.GetAsync($"/Management/clouddrive/sync/{id}"));
        Assert.False(string.IsNullOrEmpty(sync.GetProperty("result").GetString()));
        await DriveAgent.Until(() => DriveAgent.Read(Path.Combine(local, "down.txt")) == "from the bucket", "down.txt reaches the folder");

        // lastSyncCompletedUtc stays JSON null until a sync has finished, so the test waits for
        // any other value.
        await DriveAgent.Until(async () => (await DriveAgent.Json(await client.GetAsync($"/Management/drive_info/{id}"))).GetProperty("lastSyncCompletedUtc").ValueKind != JsonValueKind.Null, "a sync completes");

        moved["name"] = "renamed-" + prefix;
        await DriveAgent.Json(await client.PutAsJsonAsync($"/Management/clouddrive/{id}", moved));
        all = await DriveAgent.Json(await client.GetAsync("/Management/clouddrive"));
        Assert.Equal("renamed-" + prefix, all.EnumerateArray().Single(d => d.GetProperty("id").GetString() == id).GetProperty("name").GetString());

        // An unknown id gives 404 on the sync and drive_info routes but 499 on the update route.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Management/clouddrive/sync/nope")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Management/drive_info/nope")).StatusCode);
        Assert.Equal(499, (int)(await client.PutAsJsonAsync("/Management/clouddrive/nope", moved)).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/Management/clouddrive/{id}")).StatusCode);
        all = await DriveAgent.Json(await client.GetAsync("/Management/clouddrive"));
        Assert.DoesNotContain(all.EnumerateArray(), d => d.GetProperty("id").GetString() == id);
        // Deleting the drive removes its current cache folder. The first cache folder is no longer
        // the drive's, so the test removes it; the non-recursive Delete would throw if anything
        // had been left inside it.
        Assert.False(Directory.Exists(local));
        Directory.Delete(cachePath);
    }

    [Fact]
    public async Task Drive_reports_count_the_synced_file()
    {
        var client = _agent.Client;
        // CreateDriveAsync returns the drive's Id and Name and its Local and Cloud folders, which
        // the checks below read from.
        var drive = await _agent.CreateDriveAsync("R", syncType: 2);
        var file = Path.Combine(drive.Local, "report.txt");
        await File.WriteAllTextAsync(file, "12345");
        await DriveAgent.Until(() => DriveAgent.Read(Path.Combine(drive.Cloud, "report.txt")) == "12345", "report.txt is uploaded");

        // DriveReport routes take the agent token in the query string, and the extra query text is
        // appended after it.
        async Task<JsonElement> Report(string name, string query = "") =>
            await DriveAgent.Json(await client.GetAsync($"/DriveReport/{name}/{drive.Id}?token={Uri.EscapeDataString(_agent.Token)}{query}"));

        // The test waits until sync_health counts the file as Normal, so the reports that follow
        // see the finished sync state.
        await DriveAgent.Until(async () => (await Report("sync_health")).GetProperty("filesNormal").GetInt64() == 1, "report.txt is Normal");
        var summary = await Report("summary");
        Assert.Equal(drive.Name, summary.GetProperty("name").GetString());
        Assert.Equal(1, summary.GetProperty("totalFiles").GetInt64());
        // "12345" is 5 bytes, which is the total size the summary must report.
        Assert.Equal(5, summary.GetProperty("totalSizeBytes").GetInt64());
        var states = await Report("file_states");
        Assert.Equal(1, states.GetProperty("total").GetInt32());
        Assert.Equal("report.txt", states.GetProperty("files").EnumerateArray().Single().GetProperty("fileName").GetString());
        // Only the text of each largestFiles entry is searched, so the check holds wherever in the
        // entry the name sits.
        Assert.Contains((await Report("file_distribution")).GetProperty("largestFiles").EnumerateArray(), f => f.ToString().Contains("report.txt"));
        Assert.Equal(drive.Id, (await Report("dashboard")).GetProperty("summary").GetProperty("driveId").GetString());
        // A drive of one's own has no shared drive id, so the backend's history has nothing for it.
        var activity = await Report("transfer_activity", "&direction=1");
        Assert.Equal("Upload", activity.GetProperty("direction").GetString());
        Assert.Equal(0, activity.GetProperty("total").GetInt32());
        // transfersPerDay must be a JSON array even for a drive without any transfer history.
        Assert.Equal(JsonValueKind.Array, (await Report("historical_trends")).GetProperty("transfersPerDay").ValueKind);

        // These requests carry an unknown id and no token, and both routes refuse them with 499.
        Assert.Equal(499, (int)(await client.GetAsync("/DriveReport/summary/nope")).StatusCode);
        Assert.Equal(499, (int)(await client.GetAsync("/DriveReport/file_states/nope")).StatusCode);
    }

    [Fact]
    public async Task Path_requests_work_beside_a_drive_without_a_drive_name()
    {
        // The drive has no drive name, and exist_clouddrive must still resolve a path under its
        // cache; the finally block deletes it so it does not linger in the shared fixture.
        var drive = await _agent.CreateDriveAsync(null, syncType: 2);
        try
        {
            Assert.Equal("1", await _agent.Client.GetStringAsync($"/Management/exist_clouddrive?path={Uri.EscapeDataString(Path.Combine(drive.Local, "x.txt"))}"));
        }
        finally
        {
            await _agent.Client.DeleteAsync($"/Management/clouddrive/{drive.Id}");
        }
    }

    [Fact]
    public async Task Local_file_system_is_listed()
    {
        var client = _agent.Client;
        var root = Directory.CreateDirectory(Path.Combine(_agent.Temp, "fs-" + Guid.NewGuid().ToString("N")[..8])).FullName;
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        await File.WriteAllTextAsync(Path.Combine(root, "f.txt"), "x");

        // The root "/" must appear among the listed drives.
        Assert.Contains("/", (await DriveAgent.Json(await client.GetAsync("/Management/list_drives"))).EnumerateArray().Select(d => d.GetString()));
        await _agent.CreateDriveAsync("Q", syncType: 2);
        // After the drive "Q" is created, Q must be missing from the available names while E must
        // still be offered.
        var letters = (await DriveAgent.Json(await client.GetAsync("/Management/list_available_drives"))).EnumerateArray().Select(d => d.GetString()).ToList();
        Assert.Contains("E", letters);
        Assert.DoesNotContain("Q", letters);
        // Only subdirectories come back, as full paths, so f.txt is left out.
        Assert.Equal([Path.Combine(root, "sub")], (await DriveAgent.Json(await client.GetAsync($"/Management/list_directories?path={Uri.EscapeDataString(root)}"))).EnumerateArray().Select(d => d.GetString()));
        var entries = await DriveAgent.Json(await client.GetAsync($"/Management/list_files_directories?path={Uri.EscapeDataString(root)}"));
        // Entries are encoded as name:objectType, with 1 for the file and 2 for the folder, and
        // sorted so the order of the listing does not matter.
        Assert.Equal(["f.txt:1", "sub:2"], entries.EnumerateArray().Select(e => $"{e.GetProperty("fileName").GetString()}:{e.GetProperty("objectType").GetInt32()}").Order());
        // Listing a folder that does not exist yields an empty array, not an error.
        Assert.Empty((await DriveAgent.Json(await client.GetAsync($"/Management/list_files_directories?path={Uri.EscapeDataString(Path.Combine(root, "missing"))}"))).EnumerateArray());
    }
}
