/*
 * Drives the agent's HTTP endpoints end to end through a client from the shared
 * AccountJobsFactory, covering storage keys, buckets, Fastr servers and their settings,
 * cloud-to-cloud transfers, transfer history and cloud-account reports. Each test first gets an
 * owner token from NewOwner and passes it as the token query parameter on every call, then creates
 * cloud accounts through CloudAccount. Most calls go through Json, which checks for 200 before
 * parsing the body. History rows are written straight through IDesktopTransferHistoryService from
 * the factory's services, and the reports read back the same rows over HTTP.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using TorraRix.Desktop.Services.Backend;
using TorraRix.Entities;
using static TorraRix.Desktop.Agent.Tests.AccountJobsFactory;

namespace TorraRix.Desktop.Agent.Tests;

/// <summary>Storage keys and buckets, Fastr servers and settings, transfers, transfer history and cloud-account reports through the agent.</summary>
public class StorageTransferJobsTests : IClassFixture<AccountJobsFactory>
{
    /// <summary>
    /// Shared by both tests through IClassFixture; each test makes its own owner, and assertions on
    /// totals such as 0 or 2 depend on that token seeing only the rows the test wrote.
    /// </summary>
    private readonly AccountJobsFactory _factory;

    public StorageTransferJobsTests(AccountJobsFactory factory) => _factory = factory;

    /// <summary>
    /// Checks for 200 through Is before reading the body, so a failing call stops the test at the
    /// request that failed rather than at a later property lookup.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage res)
    {
        await Is(HttpStatusCode.OK, res);
        // Clone detaches the root element from the parsed JsonDocument, so the returned element
        // stays valid on its own.
        return JsonDocument.Parse(await res.Content.ReadAsStringAsync()).RootElement.Clone();
    }

    /// <summary>
    /// Inserts a cloud account with provider 1 and fixed keys and returns its id as a string;
    /// callers pass it back as cloudAccountId or parse it with Guid.Parse.
    /// </summary>
    private static async Task<string> CloudAccount(HttpClient agent, string token, string name) =>
        (await Json(await agent.PostAsJsonAsync($"/Cloud/insert_account?token={token}", new { name, cloudProvider = 1, accessKey = "k", secretKey = "s" }))).GetProperty("id").GetString()!;

    [Fact]
    public async Task Storage_keys_buckets_fastr_servers_and_settings()
    {
        using var agent = _factory.CreateClient();
        var (_, token) = await _factory.NewOwner(agent, "storage");
        var cloudAccountId = await CloudAccount(agent, token, "managed");

        // Storage keys: the secret is shown once, then listed without it.
        var key = await Json(await agent.PostAsJsonAsync($"/Storage/create_storage_key?token={token}", new { name = "ci-key", cloudAccountId, permission = 1, allBuckets = true }));
        Assert.False(string.IsNullOrEmpty(key.GetProperty("secretKey").GetString()));
        // Listing right after creation, so index 0 of data is the key just made.
        var keys = await Json(await agent.GetAsync($"/Storage/get_storage_key?token={token}"));
        Assert.Equal("ci-key", keys.GetProperty("data")[0].GetProperty("name").GetString());
        await Is(HttpStatusCode.OK, await agent.DeleteAsync($"/Storage/delete_storage_key?id={key.GetProperty("id").GetString()}&token={token}"));
        // After the delete the owner has no keys left, so total drops to 0.
        Assert.Equal(0, (await Json(await agent.GetAsync($"/Storage/get_storage_key?token={token}"))).GetProperty("total").GetInt32());

        // Buckets: create, read, update, delete.
        await Is(HttpStatusCode.OK, await agent.PostAsJsonAsync($"/Storage/create_bucket?token={token}", new { cloudAccountId, bucketName = "media", isPublic = false, versioningEnabled = true }));
        // The same account and name pair is the body of every bucket_status call that follows.
        var bucket = new { cloudAccountId, bucketName = "media" };
        // versioningEnabled was set to true at creation, so this read shows the create call kept
        // it.
        Assert.True((await Json(await agent.PostAsJsonAsync($"/Storage/bucket_status?token={token}", bucket))).GetProperty("versioningEnabled").GetBoolean());
        // The update sends only isPublic; the next status read checks it flipped to true.
        await Is(HttpStatusCode.OK, await agent.PutAsJsonAsync($"/Storage/update_bucket?token={token}", new { cloudAccountId, bucketName = "media", isPublic = true }));
        Assert.True((await Json(await agent.PostAsJsonAsync($"/Storage/bucket_status?token={token}", bucket))).GetProperty("isPublic").GetBoolean());
        await Is(HttpStatusCode.OK, await agent.DeleteAsync($"/Storage/delete_bucket?cloudAccountId={cloudAccountId}&bucketName=media&token={token}"));
        // A deleted bucket no longer returns 200; the status code is cast to int because
        // HttpStatusCode has no named member for 499.
        Assert.Equal(499, (int)(await agent.PostAsJsonAsync($"/Storage/bucket_status?token={token}", bucket)).StatusCode);

        // Fastr servers.
        var server = await Json(await agent.PostAsJsonAsync($"/Fastr/insert?token={token}", new { name = "edge", serviceUrl = "http://127.0.0.1", port = "9000", username = "u", password = "p", active = true }));
        var serverId = server.GetProperty("id").GetString();
        // manage_share is sent every field of the server again, with shared set to true.
        await Is(HttpStatusCode.OK, await agent.PutAsJsonAsync($"/Fastr/manage_share?token={token}", new { id = serverId, name = "edge", serviceUrl = "http://127.0.0.1", port = "9000", username = "u", password = "p", shared = true }));
        var servers = await Json(await agent.GetAsync($"/Fastr/get_all?token={token}"));
        // Matches the raw JSON text, and passes that text as the message so a failure prints what
        // the list held.
        Assert.True(servers.ToString().Contains("\"shared\":true"), servers.ToString());
        // The delete answers with a bare JSON boolean, read with GetBoolean.
        Assert.True((await Json(await agent.DeleteAsync($"/Fastr/delete?id={serverId}&token={token}"))).GetBoolean());
        Assert.DoesNotContain("edge", (await Json(await agent.GetAsync($"/Fastr/get_all?token={token}"))).ToString());
        // An insert carrying only a name is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await agent.PostAsJsonAsync($"/Fastr/insert?token={token}", new { name = "edge" })).StatusCode);

        // Fastr settings, own and for another user of the account.
        var settings = await Json(await agent.PostAsJsonAsync($"/FastrSettings/insert?token={token}", new { cloudAccountId, maxUploadBytesPerSecond = 1000 }));
        // Reads back the 1000 given at insert, by cloud account id.
        Assert.Equal(1000, (await Json(await agent.GetAsync($"/FastrSettings/get_by_cloud_account/{cloudAccountId}?token={token}"))).GetProperty("maxUploadBytesPerSecond").GetInt64());
        // The update targets the row by the id returned from insert and raises the limit to 2000.
        await Json(await agent.PutAsJsonAsync($"/FastrSettings/update?token={token}", new { id = settings.GetProperty("id").GetString(), cloudAccountId, maxUploadBytesPerSecond = 2000 }));
        Assert.Contains("2000", (await Json(await agent.GetAsync($"/FastrSettings/get_all?token={token}"))).ToString());
        // A second user of the same account; the username gets the first 8 hex characters of a new
        // Guid so repeated runs do not clash.
        var member = await Json(await agent.PostAsJsonAsync($"/User/insert_user?token={token}", new { email = NewEmail("fastr"), username = "fastr-" + Guid.NewGuid().ToString("N")[..8], firstname = "F", lastname = "L" }));
        var userId = member.GetProperty("id").GetString();
        // Per-user settings carry userId next to cloudAccountId and are read back through
        // get_all/{userId}.
        var forUser = await Json(await agent.PostAsJsonAsync($"/FastrSettings/insert_for_user?token={token}", new { cloudAccountId, userId, maxDownloadBytesPerSecond = 77 }));
        await Json(await agent.PutAsJsonAsync($"/FastrSettings/update_for_user?token={token}", new { id = forUser.GetProperty("id").GetString(), cloudAccountId, userId, maxDownloadBytesPerSecond = 88 }));
        Assert.Contains("88", (await Json(await agent.GetAsync($"/FastrSettings/get_all/{userId}?token={token}"))).ToString());
        await Is(HttpStatusCode.OK, await agent.DeleteAsync($"/FastrSettings/delete_for_user?id={forUser.GetProperty("id").GetString()}&token={token}"));
        // After delete_for_user that user has no settings left.
        Assert.Equal(0, (await Json(await agent.GetAsync($"/FastrSettings/get_all/{userId}?token={token}"))).GetProperty("total").GetInt32());
        await Is(HttpStatusCode.OK, await agent.DeleteAsync($"/FastrSettings/delete?id={settings.GetProperty("id").GetString()}&token={token}"));
        Assert.Equal(0, (await Json(await agent.GetAsync($"/FastrSettings/get_all?token={token}"))).GetProperty("total").GetInt32());
        // Without the token query parameter the agent answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await agent.GetAsync("/Storage/get_storage_key")).StatusCode);
    }

    [Fact]
    public async Task Transfers_history_and_cloud_account_reports()
    {
        using var agent = _factory.CreateClient();
        // A separate owner from the first test, with its own prefix.
        var (_, token) = await _factory.NewOwner(agent, "transfer");
        var source = await CloudAccount(agent, token, "source");
        var target = await CloudAccount(agent, token, "target");

        // Cloud-to-cloud transfer: requested, listed, cancelled.
        await Is(HttpStatusCode.OK, await agent.PostAsJsonAsync($"/Transfer/transfer?token={token}", new
        {
            sourceCloudAccountId = source, sourceBucket = "a", sourcePath = "x/", destinationCloudAccountId = target, destinationBucket = "b", destinationPath = "y/",
        }));
        // Lists transfers with type=-1; the request just made is the first row of data.
        var transfers = await Json(await agent.GetAsync($"/Transfer/get_all?token={token}&type=-1"));
        var transfer = transfers.GetProperty("data")[0];
        // A new request starts in Created.
        Assert.Equal((int)TransferStatus.Created, transfer.GetProperty("transferStatus").GetInt32());
        await Is(HttpStatusCode.OK, await agent.PostAsJsonAsync($"/Transfer/cancel_transfer?token={token}", new { id = transfer.GetProperty("id").GetString() }));
        // After cancel_transfer the same first row reads Canceled.
        Assert.Equal((int)TransferStatus.Canceled, (await Json(await agent.GetAsync($"/Transfer/get_all?token={token}&type=-1"))).GetProperty("data")[0].GetProperty("transferStatus").GetInt32());
        // A source account id that was never inserted gives 499 instead of 200.
        Assert.Equal(499, (int)(await agent.PostAsJsonAsync($"/Transfer/transfer?token={token}", new { sourceCloudAccountId = Guid.NewGuid(), destinationCloudAccountId = target })).StatusCode);

        // History rows as the agent's drive jobs write them.
        var history = _factory.Services.GetRequiredService<IDesktopTransferHistoryService>();
        // A random drive id that only the first history row carries, so get_by_drive and the drive
        // trends see that row alone.
        var driveId = Guid.NewGuid();
        // Insert returns the stored row, nullable, hence the ! below; its status then moves from
        // Running to Completed, with 1 of 1 objects and 1000 of 1000 bytes, through UpdateStatus.
        var done = await history.Insert(new TransferHistory
        {
            SourceCloudAccountId = Guid.Parse(source), DestinationCloudAccountId = Guid.Parse(target), SourceBucket = "a", DestinationBucket = "b", Name = "done.bin",
            Origin = TransferHistoryOrigin.Drive, Direction = TransferHistoryDirection.Upload, TransferStatus = TransferStatus.Running, SharedCloudDriveId = driveId,
            TotalObjects = 1, TotalSize = 1000,
        }, token);
        done!.TransferStatus = TransferStatus.Completed;
        done.TransferredObjects = 1;
        done.TransferredSize = 1000;
        await history.UpdateStatus(done, token);
        // The second row is a failed direct download tied to backup-1, so status, backup and error
        // filters each pick exactly one of the two rows.
        await history.Insert(new TransferHistory
        {
            SourceCloudAccountId = Guid.Parse(source), DestinationCloudAccountId = Guid.Parse(target), SourceBucket = "a", DestinationBucket = "c", Name = "bad.bin",
            Origin = TransferHistoryOrigin.Direct, Direction = TransferHistoryDirection.Download, TransferStatus = TransferStatus.Error, ErrorMessage = "denied",
            CloudBackupId = "backup-1",
        }, token);

        // Both rows belong to this owner, so the total is 2; filtering on Error leaves 1.
        Assert.Equal(2, (await Json(await agent.GetAsync($"/TransferHistory/get_all?token={token}"))).GetProperty("total").GetInt32());
        Assert.Equal(1, (await Json(await agent.GetAsync($"/TransferHistory/get_all?token={token}&status={(int)TransferStatus.Error}"))).GetProperty("total").GetInt32());
        var byDrive = await Json(await agent.GetAsync($"/TransferHistory/get_by_drive?token={token}&sharedCloudDriveId={driveId}"));
        Assert.Equal("done.bin", byDrive.GetProperty("data")[0].GetProperty("name").GetString());
        Assert.Equal("bad.bin", (await Json(await agent.GetAsync($"/TransferHistory/get_by_backup?token={token}&cloudBackupId=backup-1"))).GetProperty("data")[0].GetProperty("name").GetString());
        // days=7 gives seven entries; the completed row, written during the test, is counted in
        // the last one, index 6.
        var trend = await Json(await agent.GetAsync($"/TransferHistory/get_trends_by_drive?token={token}&sharedCloudDriveId={driveId}&days=7"));
        Assert.Equal(7, trend.GetArrayLength());
        Assert.Equal(1, trend[6].GetProperty("completedCount").GetInt32());
        // The backup trend counts the Error row as failed in that same last entry.
        Assert.Equal(1, (await Json(await agent.GetAsync($"/TransferHistory/get_trends_by_backup?token={token}&cloudBackupId=backup-1&days=7")))[6].GetProperty("failedCount").GetInt32());

        // Reports on the source account.
        var summary = await Json(await agent.GetAsync($"/CloudAccountReport/summary/{source}?token={token}"));
        // Both history rows name source as SourceCloudAccountId, so they count as transfers from
        // it: one completed, one failed.
        Assert.Equal(2, summary.GetProperty("transfersAsSource").GetInt32());
        Assert.Equal(1, summary.GetProperty("completedCount").GetInt32());
        Assert.Equal(1, summary.GetProperty("failedCount").GetInt32());
        Assert.Equal(2, (await Json(await agent.GetAsync($"/CloudAccountReport/transfer_activity/{source}?token={token}"))).GetProperty("data").GetArrayLength());
        Assert.Equal(1, (await Json(await agent.GetAsync($"/CloudAccountReport/error_summary/{source}?token={token}"))).GetProperty("totalErrors").GetInt32());
        // target is the name given to the destination account, and it shows up among the partners.
        Assert.Contains("target", (await Json(await agent.GetAsync($"/CloudAccountReport/top_partners/{source}?token={token}"))).ToString());
        // The quotes make the match hit the JSON string "a" rather than any letter a in the text.
        Assert.Contains("\"a\"", (await Json(await agent.GetAsync($"/CloudAccountReport/top_buckets/{source}?token={token}"))).ToString());
        // These two reports are only checked for a 200 answer and a JSON body.
        await Json(await agent.GetAsync($"/CloudAccountReport/origin_breakdown/{source}?token={token}"));
        await Json(await agent.GetAsync($"/CloudAccountReport/historical_trends/{source}?token={token}&days=7"));
        var dashboard = await Json(await agent.GetAsync($"/CloudAccountReport/dashboard/{source}?token={token}"));
        // The dashboard's summary agrees with the summary report on 2 transfers.
        Assert.Equal(2, dashboard.GetProperty("summary").GetProperty("totalTransfers").GetInt32());

        // The row is deleted by the Id returned from Insert; one row is left afterwards.
        await Is(HttpStatusCode.OK, await agent.DeleteAsync($"/TransferHistory/delete?id={done.Id}&token={token}"));
        Assert.Equal(1, (await Json(await agent.GetAsync($"/TransferHistory/get_all?token={token}"))).GetProperty("total").GetInt32());
        // Reports also answer 401 without a token.
        Assert.Equal(HttpStatusCode.Unauthorized, (await agent.GetAsync($"/CloudAccountReport/summary/{source}")).StatusCode);
    }
}
