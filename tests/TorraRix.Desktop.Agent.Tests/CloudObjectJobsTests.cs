/*
 * Runs bucket and object jobs through the agent's Cloud routes for each cloud type number, using
 * the CloudJobs helpers brought in by the static using. Each case signs in, adds an account of
 * that type, makes a fresh bucket and folder, and uploads two files. It then waits until both are
 * listed, downloads one, tries signed download and upload links, and deletes. Uploads and
 * downloads answer before they finish, so the results are polled with WaitAsync. The second test
 * covers refusals: a missing bucket, a form without a file, and names that climb out of folders.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using static TorraRix.Desktop.Agent.Tests.CloudJobs;

namespace TorraRix.Desktop.Agent.Tests;

/// <summary>
/// Buckets and objects through the agent's Cloud routes on S3 kinds (moto), Azure (Azurite), LocalHttp
/// (Fastr stand-in), Google Cloud Storage, Google Drive, OneDrive and Frame.io (cloud API stand-in),
/// Dropbox and Box (in-process SDK stand-ins).
/// </summary>
public class CloudObjectJobsTests : IClassFixture<CloudJobsAgent>
{
    /// <summary>
    /// xUnit gives every test in this class the same CloudJobsAgent, and each test makes its own
    /// client from it.
    /// </summary>
    private readonly CloudJobsAgent _agent;

    public CloudObjectJobsTests(CloudJobsAgent agent) => _agent = agent;

    [Theory]
    [InlineData(1)]
    [InlineData(4)]
    [InlineData(2048)]
    [InlineData(2)]
    [InlineData(8)]
    [InlineData(16)]
    [InlineData(1024)]
    [InlineData(512)]
    [InlineData(32)]
    [InlineData(128)]
    [InlineData(256)]
    public async Task Upload_lists_downloads_and_deletes(int cloudType)
    {
        using var client = _agent.CreateClient();
        var token = await SignInAsync(client);
        // The cloud type picks the account builder: 4 has its own, 2048 uses FastrAccount with
        // FastrA, 1, 2 and 8 share S3Account with the type passed in, and every other type uses
        // OtherAccount.
        var account = await AddAccountAsync(client, token, cloudType switch { 4 => AzureAccount(), 2048 => FastrAccount(FastrA), 1 or 2 or 8 => S3Account(cloudType), _ => OtherAccount(cloudType) });
        var bucket = await NewBucketAsync(cloudType);
        var folder = NewName("d");

        var buckets = await Json(await client.PostAsJsonAsync("/Cloud/list_buckets", account));
        Assert.Contains(buckets.EnumerateArray(), b => b.GetProperty("name").GetString() == bucket);
        Ok(await client.PostAsJsonAsync("/Cloud/create_folder", new { cloudAccount = account, storageName = bucket, path = "", folderName = folder }));

        // Google Drive finds folders and files by id (the routes carry it); the others by path.
        async Task<JsonElement[]> Objects(string path, string id) => (await Json(await client.PostAsJsonAsync("/Cloud/list_objects",
            new { account, request = new { bucketName = bucket, path, count = 100, id } }))).GetProperty("data").EnumerateArray().ToArray();
        // folderId is null on the first IdOf call, so that call lists the bucket root to find the
        // folder. Later calls list inside the folder. For every type but 1024, IdOf returns null
        // without listing, so each route gets a null id and goes by path.
        string folderId = null;
        async Task<string> IdOf(string name) => cloudType != 1024 ? null : (await Objects(folderId == null ? "" : folder + "/", folderId))
            .First(o => o.GetProperty("name").GetString() == name).GetProperty("id").GetString();
        folderId = await IdOf(folder);

        // Upload from a local path and from a form; both answer at once and finish in the background.
        var content = Bytes(300_000);
        var local = Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.bin");
        await File.WriteAllBytesAsync(local, content);
        // The local file is 300,000 bytes. The call returns before the upload ends, which is why
        // the listing is polled below.
        Ok(await client.PostAsJsonAsync($"/Cloud/upload_object?token={token}", new { cloudAccount = account, storageName = bucket, uploadPath = folder, localFilePath = local, id = folderId }));
        // The form sends Id as an empty string when there is no folder id, because StringContent
        // does not accept null.
        using var form = new MultipartFormDataContent
        {
            { new StringContent(account.GetRawText()), "CloudAccountJson" }, { new StringContent(bucket), "StorageName" },
            { new StringContent(folder), "UploadPath" }, { new ByteArrayContent(Bytes(1000)), "File", "b.bin" }, { new StringContent(folderId ?? ""), "Id" },
        };
        Ok(await client.PostAsync("/Cloud/upload_object_from_form", form));

        // Each entry is encoded as path:size, with any leading slash trimmed, so providers that do
        // and don't start paths with "/" compare alike.
        async Task<string[]> List() => (await Objects(folder + "/", folderId))
            .Select(o => $"{o.GetProperty("path").GetString().TrimStart('/')}:{o.GetProperty("size").GetInt64()}").ToArray();
        // WaitAsync keeps polling while the lambda returns null, which happens until exactly two
        // objects are listed.
        var listed = await WaitAsync(async () => (await List()) is { Length: 2 } l ? l : null);
        Assert.Equal(new[] { $"{folder}/a.bin:{content.Length}", $"{folder}/b.bin:1000" }, listed.Order());

        var target = Directory.CreateTempSubdirectory().FullName;
        var aId = await IdOf("a.bin");
        Ok(await client.PostAsJsonAsync($"/Cloud/download_object?token={token}", new { cloudAccount = account, storageName = bucket, objectKey = $"{folder}/a.bin", downloadPath = target, id = aId }));
        var downloaded = Path.Combine(target, "a.bin");
        Assert.True(await WaitAsync(async () => File.Exists(downloaded) && new FileInfo(downloaded).Length == content.Length));
        await Task.Delay(300);
        Assert.Equal(content, await File.ReadAllBytesAsync(downloaded));

        // Signed links: LocalHttp has none, Box and Frame.io no upload link; Google Cloud Storage signs
        // them offline for Google's own host; the rest are fetched and filled (a Dropbox upload link takes a POST).
        var link = await client.PostAsJsonAsync("/Cloud/generate_download_url", new { cloudAccount = account, storageName = bucket, key = $"{folder}/a.bin", expireHours = 1, id = aId });
        var upLink = await client.PostAsJsonAsync("/Cloud/generate_upload_url", new { cloudAccount = account, storageName = bucket, key = $"{folder}/c.bin", expireHours = 1, contentType = "application/octet-stream", id = folderId });
        using var http = new HttpClient();
        // Type 2048 refuses download links with 499. Type 16's link is only checked for a
        // signature parameter; every other link is fetched and must return the uploaded bytes.
        if (cloudType == 2048)
            Assert.Equal((HttpStatusCode)499, link.StatusCode);
        else if (cloudType == 16)
            Assert.Contains("X-Goog-Signature=", (await Json(link)).GetString());
        else
            Assert.Equal(content, await http.GetByteArrayAsync((await Json(link)).GetString()));
        // Types 2048, 256 and 32 refuse upload links with 499, and type 16's link is again only
        // checked for a signature.
        if (cloudType is 2048 or 256 or 32)
            Assert.Equal((HttpStatusCode)499, upLink.StatusCode);
        else if (cloudType == 16)
            Assert.Contains("X-Goog-Signature=", (await Json(upLink)).GetString());
        else
        {
            // Type 128's link takes a POST and all others a PUT. The x-ms-blob-type header, which
            // Azure Blob Storage requires on a blob upload, is added to every request.
            using var put = new HttpRequestMessage(cloudType == 128 ? HttpMethod.Post : HttpMethod.Put, (await Json(upLink)).GetString()) { Content = new ByteArrayContent(Bytes(10)) };
            put.Content.Headers.ContentType = new("application/octet-stream");
            put.Headers.Add("x-ms-blob-type", "BlockBlob");
            Ok(await http.SendAsync(put));
            // After the 10-byte upload through the link, the listing must grow to three objects
            // and include c.bin at size 10.
            Assert.Contains($"{folder}/c.bin:10", await WaitAsync(async () => (await List()) is { Length: 3 } l ? l : null));
            // IdOf lists again here so that type 1024 gets c.bin's id, which only exists after the
            // upload.
            Ok(await client.PostAsJsonAsync("/Cloud/delete_object", new { cloudAccount = account, storageName = bucket, key = $"{folder}/c.bin", id = await IdOf("c.bin") }));
        }

        Ok(await client.PostAsJsonAsync("/Cloud/delete_object", new { cloudAccount = account, storageName = bucket, key = $"{folder}/a.bin", id = aId }));
        // The listing is read once, without polling, so this checks that the delete is complete by
        // the time its route returns.
        Assert.Equal(new[] { $"{folder}/b.bin:1000" }, await List());
    }

    [Fact]
    public async Task Missing_bucket_and_empty_form_are_refused()
    {
        using var client = _agent.CreateClient();
        var token = await SignInAsync(client);
        var account = await AddAccountAsync(client, token, S3Account());

        // A bucket that does not exist gives 499.
        var missing = await client.PostAsJsonAsync("/Cloud/list_objects", new { account, request = new { bucketName = NewName("missing"), path = "", count = 10 } });
        Assert.Equal((HttpStatusCode)499, missing.StatusCode);

        // A form with an account and storage name but no File part gives 400.
        using var form = new MultipartFormDataContent { { new StringContent(account.GetRawText()), "CloudAccountJson" }, { new StringContent("b"), "StorageName" } };
        var empty = await client.PostAsync("/Cloud/upload_object_from_form", form);
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);

        // The form's file and storage names stay inside the agent's tmp folder.
        var escaped = $"escaped-{Guid.NewGuid():N}.bin";
        // A file name that climbs three levels is still accepted, while the same climb given as
        // the storage name below is refused with 400. In neither case does a file of that name
        // appear in the working directory.
        using var named = new MultipartFormDataContent { { new StringContent(account.GetRawText()), "CloudAccountJson" }, { new StringContent("b"), "StorageName" }, { new ByteArrayContent(Bytes(10)), "File", "../../../" + escaped } };
        Ok(await client.PostAsync("/Cloud/upload_object_from_form", named));
        using var stored = new MultipartFormDataContent { { new StringContent(account.GetRawText()), "CloudAccountJson" }, { new StringContent("../../.."), "StorageName" }, { new ByteArrayContent(Bytes(10)), "File", escaped } };
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/Cloud/upload_object_from_form", stored)).StatusCode);
        Assert.False(File.Exists(Path.Combine(Environment.CurrentDirectory, escaped)));
    }
}
