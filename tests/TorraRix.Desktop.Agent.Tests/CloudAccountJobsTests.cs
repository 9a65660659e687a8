/*
 * Runs the agent's Cloud routes end to end against the configured backend, with each test signing
 * up a new user through SignInAsync and sending its bearer token as a query parameter. The tests
 * cover stored accounts (insert, list, read, share, mailing a download link, delete), OAuth
 * linking for four providers, managed storage buckets and IDrive storage. Calls are checked
 * through Json and Ok, which throw HttpRequestException on any non-success status. A test that
 * expects a failure reads the status code directly instead. An agent status of 499 is expected
 * whenever the backend cannot find the account, code or bucket asked for.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using static TorraRix.Desktop.Agent.Tests.CloudJobs;

namespace TorraRix.Desktop.Agent.Tests;

/// <summary>
/// Cloud accounts, OAuth linking, managed storage and IDrive through the agent's Cloud routes, kept by
/// the backend stand-in.
/// </summary>
public class CloudAccountJobsTests : IClassFixture<CloudJobsAgent>
{
    /// <summary>
    /// xUnit builds one agent host for the whole class and passes the same instance to every test;
    /// tests stay apart by signing up their own users.
    /// </summary>
    private readonly CloudJobsAgent _agent;

    public CloudAccountJobsTests(CloudJobsAgent agent) => _agent = agent;

    [Fact]
    public async Task Accounts_insert_list_read_share_send_link_and_delete()
    {
        using var client = _agent.CreateClient();
        var token = await SignInAsync(client);
        var ids = new List<string>();
        // Expected cloudType of each inserted account, in insert order. The first three come from
        // S3Account (1), AzureAccount (4) and FastrAccount (2048). types[3..] is { 2, 8, 16, 32,
        // 64, 4096, 8192 }, so seven more accounts are built inline with moto keys, for ten in
        // all.
        var types = new[] { 1, 4, 2048, 2, 8, 16, 32, 64, 4096, 8192 };
        // The cast to object gives the inline accounts the same element type as the helper results
        // so Concat can join them. The join order must match types, because the assert below
        // compares the two by position.
        foreach (var account in new[] { S3Account(), AzureAccount(), FastrAccount(FastrA) }.Concat(types[3..].Select(t => (object)new { cloudType = t, name = NewName("c"), accessKey = "k", secretKey = "s", serviceUrl = Moto, active = true })))
            ids.Add((await AddAccountAsync(client, token, account)).GetProperty("id").GetString());

        var listed = await Json(await client.GetAsync($"/Cloud/accounts?token={token}"));
        // Each inserted id is looked up in the list, so the order the backend lists accounts in
        // does not matter.
        Assert.Equal(types, ids.Select(id => listed.EnumerateArray().Single(a => a.GetProperty("id").GetString() == id).GetProperty("cloudType").GetInt32()));

        var read = await Json(await client.GetAsync($"/Cloud/account?id={ids[0]}&token={token}"));
        Assert.False(read.GetProperty("shared").GetBoolean());
        // Round-tripping the read account as a dictionary sends every field back to manage_share
        // unchanged, with only the shared flag flipped.
        var shared = JsonSerializer.Deserialize<Dictionary<string, object>>(read.GetRawText());
        shared["shared"] = true;
        Ok(await client.PutAsJsonAsync($"/Cloud/manage_share?token={token}", shared));
        Assert.True((await Json(await client.GetAsync($"/Cloud/account?id={ids[0]}&token={token}"))).GetProperty("shared").GetBoolean());

        // A unique recipient makes the outbox query below return only this test's mail, so index 0
        // is that mail.
        var to = NewName("r") + "@example.test";
        Ok(await client.PostAsJsonAsync($"/Cloud/send_download_url?token={token}", new { email = to, cloudAccountId = ids[0], storageName = "b", key = "k.txt", expireHours = 2 }));
        using var backend = new HttpClient { BaseAddress = new Uri(CloudJobsAgent.Backend) };
        Assert.Contains("Key: k.txt", (await backend.GetFromJsonAsync<JsonElement>($"test/outbox?to={to}"))[0].GetProperty("body").GetString());

        // Delete answers a JSON boolean rather than an empty body.
        Assert.True((await Json(await client.DeleteAsync($"/Cloud/delete?id={ids[0]}&token={token}"))).GetBoolean());
        Assert.DoesNotContain((await Json(await client.GetAsync($"/Cloud/accounts?token={token}"))).EnumerateArray(), a => a.GetProperty("id").GetString() == ids[0]);
        // The deleted account and an unknown one are not found by the backend; the agent reports it.
        Assert.Equal((HttpStatusCode)499, (await client.GetAsync($"/Cloud/account?id={ids[0]}&token={token}")).StatusCode);
        // A random id was never stored, so it fails the same way as the deleted one.
        Assert.Equal((HttpStatusCode)499, (await client.GetAsync($"/Cloud/account?id={Guid.NewGuid()}&token={token}")).StatusCode);
        // A token the agent does not accept gives 401 rather than the 499 used for missing data.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/Cloud/accounts?token=wrong")).StatusCode);
    }

    /// <summary>
    /// Runs once per provider. The provider name builds both route names, and the number is the
    /// cloudType the linked account must carry.
    /// </summary>
    [Theory]
    [InlineData("dropbox", 128)]
    [InlineData("box", 256)]
    [InlineData("onedrive", 512)]
    [InlineData("googledrive", 1024)]
    public async Task OAuth_linking_makes_an_account(string provider, int cloudType)
    {
        using var client = _agent.CreateClient();
        var token = await SignInAsync(client);
        // Nothing listens on the redirect URL; the browser client stops at the redirect and only
        // its Location header is read.
        const string redirect = "http://127.0.0.1/linked";

        // A string result comes back as plain text.
        var url = await Ok(await client.PostAsJsonAsync($"/Cloud/generate_{provider}_authorization_url?token={token}", new { redirectURL = redirect, cloudName = "linked " + provider })).Content.ReadAsStringAsync();
        // The consent page (the stand-in's) sends the browser back to the redirect URL with a code.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // With AllowAutoRedirect off, the response is the redirect itself, so Location holds the
        // redirect URL with its query.
        var back = (await browser.GetAsync(url)).Headers.Location!;
        Assert.StartsWith(redirect, back.ToString());
        var query = System.Web.HttpUtility.ParseQueryString(back.Query);

        // The callback gets the code and state from the redirect plus the same redirect URL that
        // was used to build the authorization URL.
        var account = await Json(await client.PostAsJsonAsync($"/Cloud/{provider}_authorization_callback?token={token}", new { code = query["code"], state = query["state"], redirectURL = redirect }));
        Assert.Equal((cloudType, "linked " + provider), (account.GetProperty("cloudType").GetInt32(), account.GetProperty("name").GetString()));
        Assert.Contains((await Json(await client.GetAsync($"/Cloud/accounts?token={token}"))).EnumerateArray(), a => a.GetProperty("id").GetString() == account.GetProperty("id").GetString());

        // A code is good once.
        var again = await client.PostAsJsonAsync($"/Cloud/{provider}_authorization_callback?token={token}", new { code = query["code"], state = query["state"], redirectURL = redirect });
        // Replaying the already used code is refused, and the agent reports it as 499.
        Assert.Equal((HttpStatusCode)499, again.StatusCode);
    }

    [Fact]
    public async Task Managed_storage_buckets_and_usage()
    {
        using var client = _agent.CreateClient();
        var token = await SignInAsync(client);
        var bucket = NewName("m");

        // add_storage creates a managed account together with its first bucket, named by
        // bucketName.
        var account = await Json(await client.PostAsJsonAsync($"/Cloud/add_storage?token={token}", new { cloudAccountName = "managed", bucketName = bucket }));
        Assert.True(account.GetProperty("internalStorage").GetBoolean());
        Ok(await client.PostAsync($"/Cloud/create_bucket?bucketName={bucket}2&token={token}", null));
        var info = await Json(await client.GetAsync($"/Cloud/get_cloud_info?token={token}"));
        // Order() sorts the names so the backend's order does not matter; the plain name sorts
        // before the same name with "2" appended.
        Assert.Equal(new[] { bucket, bucket + "2" }, info.GetProperty("bucketsInfo").EnumerateArray().Select(b => b.GetProperty("bucketName").GetString()).Order());
        Assert.Equal(0, (await Json(await client.GetAsync($"/Cloud/get_bucket_info?bucketName={bucket}&token={token}"))).GetProperty("objectCount").GetInt64());

        Ok(await client.DeleteAsync($"/Cloud/delete_bucket?bucketName={bucket}2&token={token}"));
        // After deletion, bucket info for the removed bucket is not found.
        Assert.Equal((HttpStatusCode)499, (await client.GetAsync($"/Cloud/get_bucket_info?bucketName={bucket}2&token={token}")).StatusCode);
        Assert.True((await Json(await client.DeleteAsync($"/Cloud/delete_storage?id={account.GetProperty("id").GetString()}&token={token}"))).GetBoolean());
    }

    [Fact]
    public async Task IDrive_storage_buckets_and_usage()
    {
        using var client = _agent.CreateClient();
        var token = await SignInAsync(client);

        // storageTier 1 is reused by the usage queries below.
        var account = await Json(await client.PostAsJsonAsync($"/Cloud/idrive_add_storage?token={token}", new { cloudAccountName = "idrive", bucketTitle = NewName("i"), regionName = "local", storageTier = 1 }));
        var id = account.GetProperty("id").GetString();
        Assert.True(account.GetProperty("internalStorage").GetBoolean());
        Ok(await client.PostAsync($"/Cloud/idrive_create_bucket?bucketName=extra&cloudAccountId={id}&token={token}", null));
        Ok(await client.DeleteAsync($"/Cloud/idrive_delete_bucket?bucketName=extra&cloudAccountId={id}&token={token}"));
        // Deleting the already removed bucket a second time is not found.
        Assert.Equal((HttpStatusCode)499, (await client.DeleteAsync($"/Cloud/idrive_delete_bucket?bucketName=extra&cloudAccountId={id}&token={token}")).StatusCode);
        // Only the shape of the region list is checked, not its entries.
        Assert.Equal(JsonValueKind.Array, (await Json(await client.GetAsync($"/Cloud/idrive_regions?token={token}"))).ValueKind);
        // A new user's tier has no usage yet, so both usage figures are 0.
        Assert.Equal(0, (await Json(await client.GetAsync($"/Cloud/idrive_get_usage?storageTier=1&token={token}"))).GetDouble());
        Assert.Equal(0, (await Json(await client.GetAsync($"/Cloud/idrive_get_daily_usage?storageTier=1&token={token}"))).GetDouble());
        Assert.True((await Json(await client.DeleteAsync($"/Cloud/idrive_delete_storage?id={id}&token={token}"))).GetBoolean());
    }
}
