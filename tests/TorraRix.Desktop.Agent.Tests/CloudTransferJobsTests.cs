/*
 * Tests the agent's three ways of copying between the two Fastr servers, A and B: a server
 * transfer, a chunked P2P transfer and a client upload from a local file, each started over HTTP
 * with the token from SignInAsync. Each test starts from objects that exist only as files on disk,
 * mostly written straight into A's bucket folder, and starts a job. It then polls the job's status
 * endpoint until a final state and checks the copied bytes on disk and, for server and client
 * jobs, the matching /TransferHistory entry. The P2P and client tests also cancel a job that
 * cannot finish soon, and probe unknown ids.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using static TorraRix.Desktop.Agent.Tests.CloudJobs;

namespace TorraRix.Desktop.Agent.Tests;

/// <summary>
/// Server-to-server, P2P and client transfers between the two Fastr stand-ins through the agent, with
/// their status, cancel and the transfer history the backend stand-in keeps.
/// </summary>
public class CloudTransferJobsTests : IClassFixture<CloudJobsAgent>
{
    /// <summary>
    /// The transferStatus values that HistoryStatusAsync accepts as final. Any other value in a
    /// history entry is passed over.
    /// </summary>
    private const int Completed = 4, Canceled = 8;
    private readonly CloudJobsAgent _agent;

    public CloudTransferJobsTests(CloudJobsAgent agent) => _agent = agent;

    /// <summary>
    /// Writes the bytes as a file under A's root in the bucket folder, so the job has a source
    /// object under that key. The name from NewName keeps tests apart when they share the servers.
    /// </summary>
    private static string PutOnA(byte[] content)
    {
        var key = NewName("x") + ".bin";
        File.WriteAllBytes(Path.Combine(FastrRootA, "bucket", key), content);
        return key;
    }

    /// <summary>
    /// Reads the user's whole transfer history and takes the first entry with this name whose
    /// status is Completed or Canceled. FirstOrDefault gives 0 while no such entry exists, and that
    /// 0 is the default the lambda hands to WaitAsync.
    /// </summary>
    private static async Task<int> HistoryStatusAsync(HttpClient client, string token, string name) =>
        await WaitAsync(async () => (await Json(await client.GetAsync($"/TransferHistory/get_all?token={token}"))).GetProperty("data").EnumerateArray()
            .Where(h => h.GetProperty("name").GetString() == name).Select(h => h.GetProperty("transferStatus").GetInt32()).FirstOrDefault(s => s is Completed or Canceled));

    [Fact]
    public async Task Server_transfer_copies_between_Fastr_servers()
    {
        using var client = _agent.CreateClient();
        var token = await SignInAsync(client);
        var content = Bytes(500_000);
        var key = PutOnA(content);

        var started = await Json(await client.PostAsJsonAsync($"/Cloud/server_transfer/initiate?token={token}", new
        {
            sourceServerUrl = FastrA, sourceBucket = "bucket", sourcePath = key, targetServerUrl = FastrB, targetBucket = "bucket", targetPath = "s2s/" + key
        }));
        var id = started.GetProperty("transferId").GetString();
        // The pattern binds the status body to s and yields it only once status is "completed" or
        // "failed", and default before that. A failed copy therefore ends the wait and shows up in
        // the assertion.
        var status = await WaitAsync(async () => (await Json(await client.GetAsync($"/Cloud/server_transfer/{id}/status"))) is var s && s.GetProperty("status").GetString() is "completed" or "failed" ? s : default);

        // Status and byte count are checked together. With the 500,000-byte source, a completed
        // job must report bytesTransferred = 500,000.
        Assert.Equal(("completed", (long)content.Length), (status.GetProperty("status").GetString(), status.GetProperty("bytesTransferred").GetInt64()));
        // The target path "s2s/" + key becomes the s2s subfolder under B's bucket folder, and its
        // content must equal the source byte for byte.
        Assert.Equal(content, await File.ReadAllBytesAsync(Path.Combine(FastrRootB, "bucket", "s2s", key)));
        Assert.Equal(Completed, await HistoryStatusAsync(client, token, key));
        // A delete of a job that has already completed is answered with 400, not a success code.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync($"/Cloud/server_transfer/{id}")).StatusCode);
    }

    [Fact]
    public async Task P2P_transfer_completes_and_a_cancelled_one_stays_cancelled()
    {
        using var client = _agent.CreateClient();
        var token = await SignInAsync(client);
        // Both accounts come from FastrAccount, one per server. Start passes them as source and
        // target, while targetServerUrl can point elsewhere.
        var source = await AddAccountAsync(client, token, FastrAccount(FastrA));
        var target = await AddAccountAsync(client, token, FastrAccount(FastrB));
        // 3,000,000 bytes is more than one chunk at chunkSizeMB = 1, so the copy must join several
        // chunks.
        var content = Bytes(3_000_000);
        var key = PutOnA(content);

        // Starts a P2P copy of the same source key. Only the target URL and path vary, and
        // overwrite = true lets a path that already exists be written again.
        async Task<string> Start(string targetUrl, string path) => (await Json(await client.PostAsJsonAsync($"/Cloud/p2p_transfer/initiate?token={token}", new
        {
            sourceAccount = source, targetAccount = target, sourceBucket = "bucket", sourcePath = key, targetServerUrl = targetUrl, targetBucket = "bucket", targetPath = path, overwrite = true, chunkSizeMB = 1
        }))).GetProperty("transferId").GetString();
        async Task<string> Status(string id) => (await Json(await client.GetAsync($"/Cloud/p2p_transfer/{id}/status"))).GetProperty("status").GetString();

        var done = await Start(FastrB, "p2p/" + key);
        // "cancelled" is also a final state here, so an unexpected cancel fails the assertion
        // rather than timing out.
        Assert.Equal("completed", await WaitAsync(async () => await Status(done) is var s && s is "completed" or "failed" or "cancelled" ? s : null));
        Assert.Equal(content, await File.ReadAllBytesAsync(Path.Combine(FastrRootB, "bucket", "p2p", key)));

        // The target never answers, so the copy can only end by the cancel, which comes at once.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS pick a free loopback port. The listener never accepts, so the agent's
        // request to it gets no HTTP answer.
        silent.Start();
        // LocalEndpoint holds the chosen port only after Start, which is why the URL is built
        // here.
        var cancelled = await Start($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}", "held.bin");
        Ok(await client.PostAsync($"/Cloud/p2p_transfer/{cancelled}/cancel", null));
        // Gives the agent 1.5 s to stop the job before its status is read.
        await Task.Delay(1500);
        Assert.Equal("cancelled", await Status(cancelled));
        // The cancelled job must also appear in /p2p_transfer/all with the same status.
        Assert.Contains((await Json(await client.GetAsync("/Cloud/p2p_transfer/all"))).EnumerateArray(),
            t => t.GetProperty("transferId").GetString() == cancelled && t.GetProperty("status").GetString() == "cancelled");

        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Cloud/p2p_transfer/nope/status")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/Cloud/p2p_transfer/nope/cancel", null)).StatusCode);
    }

    /// <summary>
    /// Uploads to a LocalHttp account run as client transfers; the account's Fastr settings (read with the
    /// started user's token) slow the upload down so that it can be cancelled.
    /// </summary>
    [Fact]
    public async Task Client_transfer_completes_and_a_cancelled_one_stays_cancelled()
    {
        using var client = _agent.CreateClient();
        var token = await SignInAsync(client);
        Ok(await client.PostAsync($"/Management/command/Start?token={token}", null));
        var fast = await AddAccountAsync(client, token, FastrAccount(FastrB));
        var slow = await AddAccountAsync(client, token, FastrAccount(FastrA));
        // Throttles the A-side account to 200,000 bytes per second. The 2,000,000-byte upload
        // below then needs about 10 s, while it is cancelled after 0.5 s.
        Ok(await client.PostAsJsonAsync($"/FastrSettings/insert?token={token}", new { cloudAccountId = slow.GetProperty("id").GetString(), maxUploadBytesPerSecond = 200_000, verifyChecksum = true, active = true }));
        // Local source files for upload_object are written here, beside each other, under fresh
        // names.
        var dir = Directory.CreateTempSubdirectory().FullName;

        // Writes size bytes to a local file, then asks the agent to upload it into the client
        // folder of the account's bucket. The returned id is the client-transfer id.
        async Task<string> Upload(JsonElement account, string name, int size)
        {
            await File.WriteAllBytesAsync(Path.Combine(dir, name), Bytes(size));
            return (await Json(await client.PostAsJsonAsync($"/Cloud/upload_object?token={token}", new { cloudAccount = account, storageName = "bucket", uploadPath = "client", localFilePath = Path.Combine(dir, name) })))
                .GetProperty("id").GetString();
        }
        async Task<string> Status(string id) => (await Json(await client.GetAsync($"/Cloud/client_transfer/{id}/status"))).GetProperty("status").GetString();

        var small = NewName("c") + ".bin";
        var done = await Upload(fast, small, 100_000);
        // "error" is also accepted as a final state, so a failed upload ends the wait and fails
        // the assertion.
        Assert.Equal("completed", await WaitAsync(async () => await Status(done) is var s && s is "completed" or "error" ? s : null));
        Assert.Equal(Completed, await HistoryStatusAsync(client, token, small));
        // The finished upload must still be listed in /client_transfer/all by its id.
        Assert.Contains((await Json(await client.GetAsync("/Cloud/client_transfer/all"))).EnumerateArray(), t => t.GetProperty("transferId").GetString() == done);

        var big = NewName("c") + ".bin";
        // Goes to the throttled account on server A.
        var cancelled = await Upload(slow, big, 2_000_000);
        await Task.Delay(500);
        Ok(await client.PostAsync($"/Cloud/client_transfer/{cancelled}/cancel", null));
        await Task.Delay(1000);
        Assert.Equal("cancelled", await Status(cancelled));
        Assert.Equal(Canceled, await HistoryStatusAsync(client, token, big));
        // Passes when the object is missing or shorter than 2,000,000 bytes. Only a complete copy
        // on A fails the test.
        Assert.False(File.Exists(Path.Combine(FastrRootA, "bucket", "client", big)) && new FileInfo(Path.Combine(FastrRootA, "bucket", "client", big)).Length == 2_000_000);

        // A local path that does not exist fails at once instead of being retried.
        var missing = (await Json(await client.PostAsJsonAsync($"/Cloud/upload_object?token={token}", new { cloudAccount = fast, storageName = "bucket", uploadPath = "client", localFilePath = Path.Combine(dir, "missing.bin") }))).GetProperty("id").GetString();
        // The missing local file gets status "error". The extra argument 10 is passed to WaitAsync
        // along with the lambda.
        Assert.Equal("error", await WaitAsync(async () => await Status(missing) is var s && s is "completed" or "error" ? s : null, 10));

        // A second cancel of the already cancelled job is answered with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"/Cloud/client_transfer/{cancelled}/cancel", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Cloud/client_transfer/nope/status")).StatusCode);
    }
}
