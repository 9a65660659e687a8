/*
 * Tests file operations inside drives built on the shared DriveAgent fixture. Each test uses its
 * own drive letter and prefix so their files do not meet. Cloud objects are planted by writing
 * into drive.Cloud and checked by reading it back, while drive.Local is the agent's view.
 * Transfers run in the background, so results are awaited with DriveAgent.Until. Copy, move and
 * rename answer an operation id whose completion arrives as a progress message on the
 * /ws/operations SignalR hub. A path outside every drive answers NotFound, while a path that
 * climbs out of a drive with ".." answers 499.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;

namespace TorraRix.Desktop.Agent.Tests;

/// <summary>File operations inside a streamed drive through the Management routes.</summary>
public class DriveFileJobsTests : IClassFixture<DriveAgent>
{
    /// <summary>
    /// object_status values as these tests read them: Normal means the file is kept on disk,
    /// OnlineOnly means it is listed but not stored locally.
    /// </summary>
    private const int Normal = 0, OnlineOnly = 1;
    private readonly DriveAgent _agent;

    public DriveFileJobsTests(DriveAgent agent) => _agent = agent;

    private HttpClient Client => _agent.Client;
    /// <summary>
    /// Local paths hold separators and a drive colon, so they are escaped before going into a query
    /// string.
    /// </summary>
    private static string Q(string path) => Uri.EscapeDataString(path);
    /// <summary>
    /// Goes through DriveAgent.Json, which fails the test on a non-success status, so the
    /// error-path checks call object_status directly instead.
    /// </summary>
    private async Task<int> StateAsync(string path) => (await DriveAgent.Json(await Client.GetAsync($"/Management/object_status?path={Q(path)}"))).GetInt32();

    [Fact]
    public async Task Cloud_file_is_streamed_downloaded_cached_and_released()
    {
        // Drive letter S; the other tests use M and P.
        var drive = await _agent.CreateDriveAsync("S", syncType: 1);
        // The state-change connection is opened before any file activity so the notice for f.txt
        // is not missed.
        using var states = await SharedDriveJobsTests.ConnectAsync(_agent, "/statechange");
        // Writing into the prefix folder makes f.txt a cloud object; the sync call below makes the
        // agent list it.
        await File.WriteAllTextAsync(Path.Combine(drive.Cloud, "f.txt"), "cloud text");
        var f = Path.Combine(drive.Local, "f.txt");
        await DriveAgent.Json(await Client.GetAsync($"/Management/clouddrive/sync/{drive.Id}"));
        await DriveAgent.Until(async () => (await DriveAgent.Json(await Client.GetAsync($"/Management/object_info?path={Q(f)}"))).GetProperty("found").GetBoolean(), "f.txt is listed");
        Assert.Equal(OnlineOnly, await StateAsync(f));
        // Online-only means the agent knows the file but has not put it on disk.
        Assert.False(File.Exists(f));

        var infos = await DriveAgent.Json(await Client.GetAsync($"/Management/objects_info?path={Q(drive.Local)}"));
        Assert.Contains(infos.EnumerateArray(), o => o.GetProperty("path").GetString() == f);
        var rows = await DriveAgent.Json(await Client.GetAsync("/Management/object_states"));
        Assert.Contains(rows.EnumerateArray(), r => r.GetProperty("path").GetString() == f && r.GetProperty("state").GetInt32() == OnlineOnly);

        // Read once: fetched into the cache, still online-only; then dropped from the cache.
        Assert.Equal(HttpStatusCode.OK, (await Client.GetAsync($"/Management/object_download?path={Q(f)}")).StatusCode);
        // After a plain download, the content is in the cache while the state stays OnlineOnly.
        await DriveAgent.Until(async () => DriveAgent.Read(f) == "cloud text" && await StateAsync(f) == OnlineOnly, "f.txt is read into the cache");
        Assert.Contains("f.txt", await SharedDriveJobsTests.ReceiveUntilAsync(states, "f.txt"));
        Assert.Equal(HttpStatusCode.OK, (await Client.PostAsync($"/Management/object_remove_from_cache?path={Q(f)}", null)).StatusCode);
        Assert.False(File.Exists(f));

        // Made offline: kept locally; released again: back to online-only.
        Assert.Equal(HttpStatusCode.OK, (await Client.GetAsync($"/Management/object_make_offline?path={Q(f)}")).StatusCode);
        // make_offline keeps the file on disk and turns the state to Normal.
        await DriveAgent.Until(async () => DriveAgent.Read(f) == "cloud text" && await StateAsync(f) == Normal, "f.txt is kept offline");
        Assert.Equal(HttpStatusCode.OK, (await Client.PostAsync($"/Management/object_remove_offline?path={Q(f)}", null)).StatusCode);
        Assert.False(File.Exists(f));
        Assert.Equal(OnlineOnly, await StateAsync(f));
        // Unlike object_download, read_object leaves the file downloaded with state Normal.
        Assert.Equal(HttpStatusCode.OK, (await Client.PostAsync($"/Management/read_object?path={Q(f)}", null)).StatusCode);
        await DriveAgent.Until(async () => DriveAgent.Read(f) == "cloud text" && await StateAsync(f) == Normal, "f.txt is downloaded for reading");

        // The range is inclusive: start=0 and end=4 covers five bytes, "cloud".
        var stream = await Client.GetAsync($"/Management/get_object_stream?path={Q(f)}&start=0&end=4");
        Assert.Equal("cloud", await stream.Content.ReadAsStringAsync());

        // Error paths: outside the drive, out of its boundary, unknown drive.
        var outside = Path.Combine(_agent.Temp, "elsewhere.txt");
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync($"/Management/object_status?path={Q(outside)}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync($"/Management/object_download?path={Q(outside)}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.PostAsync($"/Management/read_object?path={Q(outside)}", null)).StatusCode);
        // Climbing out of the drive with ".." is refused with 499 rather than NotFound.
        Assert.Equal(499, (int)(await Client.GetAsync($"/Management/object_status?path={Q("S:/../../etc/passwd")}")).StatusCode);
    }

    [Fact]
    public async Task Folder_copy_move_rename_and_delete_reach_the_bucket_with_progress()
    {
        var drive = await _agent.CreateDriveAsync("M", syncType: 1);
        // A concurrent queue because hub callbacks arrive on other threads while Until reads the
        // queue.
        var progress = new ConcurrentQueue<JsonElement>();
        await using var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(_agent.Factory.Server.BaseAddress, "/ws/operations"), o =>
            {
                // The host runs in memory, so the hub client must send through the test server's
                // handler; long polling carries the hub over those plain HTTP requests.
                o.HttpMessageHandlerFactory = _ => _agent.Factory.Server.CreateHandler();
                o.Transports = HttpTransportType.LongPolling;
            }).Build();
        hub.On<JsonElement>("progress", p => progress.Enqueue(p));
        // Started before any operation is issued so no progress message is lost.
        await hub.StartAsync();

        Assert.Equal(HttpStatusCode.OK, (await Client.PostAsJsonAsync("/Management/make_directory", new { path = drive.Local, directoryName = "dir" })).StatusCode);
        var dir = Path.Combine(drive.Local, "dir");
        Assert.True(Directory.Exists(dir));
        await DriveAgent.Until(() => Directory.Exists(Path.Combine(drive.Cloud, "dir")), "dir reaches the bucket");
        // "../escape" would resolve to Temp/escape, beside the drive's folder; it is refused and
        // the next assert checks nothing was created there.
        Assert.Equal(499, (int)(await Client.PostAsJsonAsync("/Management/make_directory", new { path = drive.Local, directoryName = "../escape" })).StatusCode);
        Assert.False(Directory.Exists(Path.Combine(_agent.Temp, "escape")));

        var a = Path.Combine(drive.Local, "a.txt");
        await File.WriteAllTextAsync(a, "alpha");
        // An upload ends with the file in the bucket and its local state Normal.
        await DriveAgent.Until(async () => DriveAgent.Read(Path.Combine(drive.Cloud, "a.txt")) == "alpha" && await StateAsync(a) == Normal, "a.txt is uploaded");

        // The response body is the operation id; the helper waits until a progress message for
        // that id reports Completed.
        async Task Completed(HttpResponseMessage response)
        {
            var id = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, id);
            await DriveAgent.Until(() => progress.Any(p => p.GetProperty("operationId").GetString() == id && p.GetProperty("status").GetString() == "Completed"), $"operation {id} completes");
        }

        var copy = Path.Combine(dir, "b.txt");
        await Completed(await Client.PostAsync($"/Management/object_copy?source={Q(a)}&dest={Q(copy)}", null));
        await DriveAgent.Until(() => DriveAgent.Read(Path.Combine(drive.Cloud, "dir", "b.txt")) == "alpha", "the copy is in the bucket");
        // The copy is made in the bucket, so locally it shows as online-only.
        Assert.Equal(OnlineOnly, await StateAsync(copy));
        // A folder copied onto that existing folder leaves the online-only file already there online-only.
        Assert.Equal(HttpStatusCode.OK, (await Client.PostAsJsonAsync("/Management/make_directory", new { path = drive.Local, directoryName = "src" })).StatusCode);
        await Completed(await Client.PostAsync($"/Management/object_copy?source={Q(Path.Combine(drive.Local, "src"))}&dest={Q(dir)}", null));
        Assert.Equal(OnlineOnly, await StateAsync(copy));
        // A folder still holding objects has not been renamed away; a key holding none has.
        Assert.False((await DriveAgent.Json(await Client.GetAsync($"/Management/get_directory_rename_status?path={Q(dir)}"))).GetBoolean());

        var moved = Path.Combine(drive.Local, "c.txt");
        await Completed(await Client.PostAsync($"/Management/object_move?source={Q(copy)}&dest={Q(moved)}", null));
        // A move counts as done only once the old key is gone from the bucket too.
        await DriveAgent.Until(() => DriveAgent.Read(Path.Combine(drive.Cloud, "c.txt")) == "alpha" && !File.Exists(Path.Combine(drive.Cloud, "dir", "b.txt")), "the move is in the bucket");

        await Completed(await Client.PostAsync($"/Management/object_rename?source={Q(moved)}&newName=d.txt", null));
        await DriveAgent.Until(() => DriveAgent.Read(Path.Combine(drive.Cloud, "d.txt")) == "alpha" && !File.Exists(Path.Combine(drive.Cloud, "c.txt")), "the rename is in the bucket");
        Assert.Equal(OnlineOnly, await StateAsync(Path.Combine(drive.Local, "d.txt")));

        // "gone" never existed, so no objects remain under it and the status is true.
        Assert.True((await DriveAgent.Json(await Client.GetAsync($"/Management/get_directory_rename_status?path={Q(Path.Combine(drive.Local, "gone"))}"))).GetBoolean());

        var d = Path.Combine(drive.Local, "d.txt");
        // Delete answers OK at once; its arrival in the bucket is polled for below.
        Assert.Equal(HttpStatusCode.OK, (await Client.PostAsync($"/Management/object_delete?path={Q(d)}", null)).StatusCode);
        await DriveAgent.Until(() => !File.Exists(Path.Combine(drive.Cloud, "d.txt")), "the delete reaches the bucket");
        Assert.False(File.Exists(d));

        var outside = Path.Combine(_agent.Temp, "elsewhere.txt");
        Assert.Equal(HttpStatusCode.NotFound, (await Client.PostAsync($"/Management/object_copy?source={Q(a)}&dest={Q(outside)}", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.PostAsync($"/Management/object_rename?source={Q(outside)}&newName=x", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.PostAsync($"/Management/object_delete?path={Q(outside)}", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync($"/Management/get_directory_rename_status?path={Q(outside)}")).StatusCode);
    }

    /// <summary>LocalHttp has no signed links, so this drive is on S3 (moto, MOTO_URL).</summary>
    [Fact]
    public async Task Presigned_urls_upload_and_download_through_s3()
    {
        // MOTO_URL when set and non-empty, otherwise the local moto default.
        var moto = Environment.GetEnvironmentVariable("MOTO_URL") is { Length: > 0 } m ? m : "http://127.0.0.1:5000";
        var bucket = "drive-" + Guid.NewGuid().ToString("N")[..12];
        using var plain = new HttpClient();
        (await plain.PutAsync($"{moto}/{bucket}", null)).EnsureSuccessStatusCode();
        var created = await DriveAgent.Json(await Client.PostAsJsonAsync("/Management/clouddrive", new
        {
            name = bucket, storageName = bucket, storageId = bucket, driveName = "P", driveType = 2, syncType = 1,
            maximumCacheSize = 1L << 30, transferOptions = DriveAgent.Options(),
            account = new { id = Guid.NewGuid(), cloudType = 1, name = "s3", accessKey = "test", secretKey = "test", serviceUrl = moto, active = true }
        }));

        // driveName is the drive's name, here the bucket name, not its letter "P".
        var urls = await DriveAgent.Json(await Client.PostAsJsonAsync("/Management/generate_presigned_urls", new { driveName = bucket, relativePath = "p.txt", uploadKey = "p.txt" }));
        (await plain.PutAsync(urls.GetProperty("uploadUrl").GetString(), new StringContent("signed"))).EnsureSuccessStatusCode();
        Assert.Equal("signed", await plain.GetStringAsync(urls.GetProperty("downloadUrl").GetString()));

        // A relative path climbing out of the drive is refused with 499; an unknown drive name
        // below answers NotFound.
        Assert.Equal(499, (int)(await Client.PostAsJsonAsync("/Management/generate_presigned_urls", new { driveName = bucket, relativePath = "../../x", uploadKey = "x" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.PostAsJsonAsync("/Management/generate_presigned_urls", new { driveName = "nope", relativePath = "p.txt", uploadKey = "x" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Client.DeleteAsync($"/Management/clouddrive/{created.GetProperty("id").GetString()}")).StatusCode);
        // Deleting the drive also removes its local folder.
        Assert.False(Directory.Exists(created.GetProperty("localPath").GetString()));
    }
}
