/*
 * Runs a cloud backup through the agent's management and report routes against a storage fixture.
 * A local folder under the fixture's temp directory is backed up to a fresh prefix; a file is
 * uploaded, changed and uploaded again, and then the reports are read. Upload effects are awaited
 * by polling with DriveAgent.Until, because the backup syncs on a two-second interval in the
 * background. Deleting the backup removes it from the list and the reports, while the local file
 * stays.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorraRix.Desktop.Agent.Tests;

/// <summary>Cloud backups and their reports through the agent's routes.</summary>
public class BackupJobsTests : IClassFixture<DriveAgent>
{
    private readonly DriveAgent _agent;

    public BackupJobsTests(DriveAgent agent) => _agent = agent;

    [Fact]
    public async Task Backup_uploads_new_and_changed_files_and_reports_them()
    {
        var client = _agent.Client;
        // NewPrefix gives a unique prefix for this run and returns the path under which
        // DriveAgent.Read sees that prefix's uploaded objects.
        var cloud = _agent.NewPrefix(out var prefix);
        var local = Directory.CreateDirectory(Path.Combine(_agent.Temp, prefix)).FullName;
        var file = Path.Combine(local, "kept.txt");
        await File.WriteAllTextAsync(file, "v1");
        var backup = new
        {
            name = "backup-" + prefix, localPath = local, storageName = DriveAgent.Bucket, storageId = DriveAgent.Bucket, prefix,
            syncIntervalSeconds = 2, active = true, transferOptions = DriveAgent.Options(), account = DriveAgent.Account()
        };
        // keepFileAfterUpload is not sent, yet the created backup reports it as true, and the
        // local file is still there at the end.
        var created = await DriveAgent.Json(await client.PostAsJsonAsync("/Management/cloudbackup", backup));
        var id = created.GetProperty("id").GetString()!;
        Assert.True(created.GetProperty("keepFileAfterUpload").GetBoolean());
        // Posting the same backup again gets 499.
        Assert.Equal(499, (int)(await client.PostAsJsonAsync("/Management/cloudbackup", backup)).StatusCode);

        await DriveAgent.Until(() => DriveAgent.Read(Path.Combine(cloud, "kept.txt")) == "v1", "the new file is uploaded");
        var listed = await DriveAgent.Json(await client.GetAsync("/Management/cloudbackup"));
        Assert.Equal(local, listed.EnumerateArray().Single(b => b.GetProperty("id").GetString() == id).GetProperty("localPath").GetString());

        // Update (restarts the backup with new transfer options), then change the file.
        var edited = JsonNode.Parse(created.GetRawText())!;
        edited["transferOptions"]!["concurrentFiles"] = 3;
        await DriveAgent.Json(await client.PutAsJsonAsync($"/Management/cloudbackup/{id}", edited));
        listed = await DriveAgent.Json(await client.GetAsync("/Management/cloudbackup"));
        Assert.Equal(3, listed.EnumerateArray().Single(b => b.GetProperty("id").GetString() == id).GetProperty("transferOptions").GetProperty("concurrentFiles").GetInt32());
        await File.WriteAllTextAsync(file, "v2 changed");
        await DriveAgent.Until(() => DriveAgent.Read(Path.Combine(cloud, "kept.txt")) == "v2 changed", "the changed file is uploaded");
        // The test waits until the file-state report counts one file in the Normal state.
        await DriveAgent.Until(async () => (await Report("file_states")).GetProperty("stateCounts").EnumerateArray()
            .Any(c => c.GetProperty("state").GetString() == "Normal" && c.GetProperty("count").GetInt32() == 1), "kept.txt is Normal");

        // This local function builds each report URL with the id and the escaped token, plus any
        // extra query text.
        async Task<JsonElement> Report(string name, string query = "") =>
            await DriveAgent.Json(await client.GetAsync($"/BackupReport/{name}/{id}?token={Uri.EscapeDataString(_agent.Token)}{query}"));

        var summary = await Report("summary");
        Assert.Equal("backup-" + prefix, summary.GetProperty("backupName").GetString());
        Assert.Equal(1, summary.GetProperty("totalFiles").GetInt64());
        // 10 bytes is the length of "v2 changed", the file's current content.
        Assert.Equal(10, summary.GetProperty("totalSizeBytes").GetInt64());
        Assert.Equal(1, (await Report("sync_health")).GetProperty("filesNormal").GetInt64());
        var states = await Report("file_states");
        Assert.Equal("kept.txt", states.GetProperty("files").EnumerateArray().Single().GetProperty("fileName").GetString());
        var distribution = await Report("file_distribution");
        Assert.Contains(distribution.GetProperty("fileCountByExtension").EnumerateArray(), c => c.GetProperty("label").GetString()!.Contains("txt"));
        Assert.Equal(id, (await Report("dashboard")).GetProperty("summary").GetProperty("backupId").GetString());

        // Both uploads were recorded in the backend's transfer history under this backup.
        await DriveAgent.Until(async () => (await Report("transfer_activity")).GetProperty("total").GetInt32() >= 2, "the uploads reach the transfer history", 20);
        var trends = await Report("historical_trends", "&days=7");
        // At least 12 bytes: 2 for "v1" plus 10 for "v2 changed" across the two uploads.
        Assert.True(trends.GetProperty("cumulativeDataTransferred").GetInt64() >= 12);

        // A report call with an unknown id and no token gives 499, and so does updating an unknown
        // backup.
        Assert.Equal(499, (int)(await client.GetAsync("/BackupReport/summary/nope")).StatusCode);
        Assert.Equal(499, (int)(await client.PutAsJsonAsync("/Management/cloudbackup/nope", edited)).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/Management/cloudbackup/{id}")).StatusCode);
        listed = await DriveAgent.Json(await client.GetAsync("/Management/cloudbackup"));
        Assert.DoesNotContain(listed.EnumerateArray(), b => b.GetProperty("id").GetString() == id);
        // The local file is still there after the backup is deleted.
        Assert.Equal("v2 changed", DriveAgent.Read(file));
        // Reports for the deleted backup answer 499.
        Assert.Equal(499, (int)(await client.GetAsync($"/BackupReport/summary/{id}")).StatusCode);
    }
}
