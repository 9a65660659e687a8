using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using static TorraRix.Desktop.Agent.Tests.CloudJobs;

namespace TorraRix.Desktop.Agent.Tests;

/// <summary>
/// Buckets and objects through the agent's Cloud routes on an S3 account (moto), an Azure account
/// (Azurite) and a LocalHttp account (Fastr stand-in).
/// </summary>
public class CloudObjectJobsTests : IClassFixture<CloudJobsAgent>
{
    private readonly CloudJobsAgent _agent;

    public CloudObjectJobsTests(CloudJobsAgent agent) => _agent = agent;

    [Theory]
    [InlineData(1)]
    [InlineData(4)]
    [InlineData(2048)]
    [InlineData(2)]
    [InlineData(8)]
    public async Task Upload_lists_downloads_and_deletes(int cloudType)
    {
        using var client = _agent.CreateClient();
        var token = await SignInAsync(client);
        var account = await AddAccountAsync(client, token, cloudType switch { 4 => AzureAccount(), 2048 => FastrAccount(FastrA), _ => S3Account(cloudType) });
        var bucket = await NewBucketAsync(cloudType);
        var folder = NewName("d");

        var buckets = await Json(await client.PostAsJsonAsync("/Cloud/list_buckets", account));
        Assert.Contains(buckets.EnumerateArray(), b => b.GetProperty("name").GetString() == bucket);
        Ok(await client.PostAsJsonAsync("/Cloud/create_folder", new { cloudAccount = account, storageName = bucket, path = "", folderName = folder }));

        // Upload from a local path and from a form; both answer at once and finish in the background.
        var content = Bytes(300_000);
        var local = Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.bin");
        await File.WriteAllBytesAsync(local, content);
        Ok(await client.PostAsJsonAsync($"/Cloud/upload_object?token={token}", new { cloudAccount = account, storageName = bucket, uploadPath = folder, localFilePath = local }));
        using var form = new MultipartFormDataContent
        {
            { new StringContent(account.GetRawText()), "CloudAccountJson" }, { new StringContent(bucket), "StorageName" },
            { new StringContent(folder), "UploadPath" }, { new ByteArrayContent(Bytes(1000)), "File", "b.bin" },
        };
        Ok(await client.PostAsync("/Cloud/upload_object_from_form", form));

        async Task<string[]> List() => (await Json(await client.PostAsJsonAsync("/Cloud/list_objects",
            new { account, request = new { bucketName = bucket, path = folder + "/", count = 100 } })))
            .GetProperty("data").EnumerateArray().Select(o => $"{o.GetProperty("path").GetString().TrimStart('/')}:{o.GetProperty("size").GetInt64()}").ToArray();
        var listed = await WaitAsync(async () => (await List()) is { Length: 2 } l ? l : null);
        Assert.Equal(new[] { $"{folder}/a.bin:{content.Length}", $"{folder}/b.bin:1000" }, listed.Order());

        var target = Directory.CreateTempSubdirectory().FullName;
        Ok(await client.PostAsJsonAsync($"/Cloud/download_object?token={token}", new { cloudAccount = account, storageName = bucket, objectKey = $"{folder}/a.bin", downloadPath = target }));
        var downloaded = Path.Combine(target, "a.bin");
        Assert.True(await WaitAsync(async () => File.Exists(downloaded) && new FileInfo(downloaded).Length == content.Length));
        await Task.Delay(300);
        Assert.Equal(content, await File.ReadAllBytesAsync(downloaded));

        // Signed links: S3 and Azure sign them, the LocalHttp provider has none.
        var link = await client.PostAsJsonAsync("/Cloud/generate_download_url", new { cloudAccount = account, storageName = bucket, key = $"{folder}/a.bin", expireHours = 1 });
        var upLink = await client.PostAsJsonAsync("/Cloud/generate_upload_url", new { cloudAccount = account, storageName = bucket, key = $"{folder}/c.bin", expireHours = 1, contentType = "application/octet-stream" });
        if (cloudType == 2048)
        {
            Assert.Equal((HttpStatusCode)499, link.StatusCode);
            Assert.Equal((HttpStatusCode)499, upLink.StatusCode);
        }
        else
        {
            using var http = new HttpClient();
            Assert.Equal(content, await http.GetByteArrayAsync((await Json(link)).GetString()));
            using var put = new HttpRequestMessage(HttpMethod.Put, (await Json(upLink)).GetString()) { Content = new ByteArrayContent(Bytes(10)) };
            put.Content.Headers.ContentType = new("application/octet-stream");
            put.Headers.Add("x-ms-blob-type", "BlockBlob");
            Ok(await http.SendAsync(put));
            Assert.Contains($"{folder}/c.bin:10", await WaitAsync(async () => (await List()) is { Length: 3 } l ? l : null));
            Ok(await client.PostAsJsonAsync("/Cloud/delete_object", new { cloudAccount = account, storageName = bucket, key = $"{folder}/c.bin" }));
        }

        Ok(await client.PostAsJsonAsync("/Cloud/delete_object", new { cloudAccount = account, storageName = bucket, key = $"{folder}/a.bin" }));
        Assert.Equal(new[] { $"{folder}/b.bin:1000" }, await List());
    }

    [Fact]
    public async Task Missing_bucket_and_empty_form_are_refused()
    {
        using var client = _agent.CreateClient();
        var token = await SignInAsync(client);
        var account = await AddAccountAsync(client, token, S3Account());

        var missing = await client.PostAsJsonAsync("/Cloud/list_objects", new { account, request = new { bucketName = NewName("missing"), path = "", count = 10 } });
        Assert.Equal((HttpStatusCode)499, missing.StatusCode);

        using var form = new MultipartFormDataContent { { new StringContent(account.GetRawText()), "CloudAccountJson" }, { new StringContent("b"), "StorageName" } };
        var empty = await client.PostAsync("/Cloud/upload_object_from_form", form);
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
    }
}
