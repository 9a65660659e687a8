/*
 * Runs the Box provider, built by the factory, against files kept under a fresh temp folder that
 * each test instance publishes in BOX_STUB_ROOT. The factory's update callback records every
 * account the provider hands back for saving, so the tests can tell whether credentials were
 * renewed. Credentials travel as BoxCredentials JSON in CredentialsData, and their expiry time
 * decides whether a call refreshes the token first. Dispose clears the variable and deletes the
 * folder.
 */
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using TorraRix.Cloud;
using TorraRix.Cloud.Providers.Box;
using TorraRix.Cloud.Transfer;
using TorraRix.Entities;
using TorraRix.Error;

namespace TorraRix.Cloud.Tests;

/// <summary>
/// The Box provider as the factory builds it, on the Box.V2 stand-in (files in a temp folder).
/// </summary>
public class BoxProviderTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder; uploaded files
    /// land under it along their object paths.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "box-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Stays empty unless the provider asked to save the account, which the refresh test relies on.
    /// </summary>
    private readonly List<CloudAccount> _updated = new();
    private readonly ICloudProviderTransferService _provider;
    private static readonly TransferOptions Options = new() { ChunkSize = 5 * 1024 * 1024, RetryCount = 1, ConcurrentChunks = 1, ConcurrentFiles = 1 };

    public BoxProviderTests()
    {
        // Set before the provider is built and used, so its calls work inside this test's folder.
        Environment.SetEnvironmentVariable("BOX_STUB_ROOT", _root);
        ICloudProviderTransferFactory factory = new CloudProviderFactory();
        _provider = factory.CreateProvider(CloudProvider.Box, a => { _updated.Add(a); return Task.CompletedTask; }, NullLoggerFactory.Instance);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BOX_STUB_ROOT", null);
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    /// <summary>
    /// An expiry in the future keeps the token as it is; one in the past makes the next call
    /// refresh it.
    /// </summary>
    private static CloudAccount Account(DateTime expiry) => new()
    {
        Id = Guid.NewGuid(),
        CloudType = CloudProvider.Box,
        Name = "box",
        CredentialsData = JsonConvert.SerializeObject(new BoxCredentials { AccessToken = "token", RefreshToken = "refresh", ExpiryTime = expiry })
    };

    [Fact]
    public async Task Upload_list_download_delete()
    {
        var account = Account(DateTime.UtcNow.AddHours(1));
        var content = Encoding.UTF8.GetBytes("hello box");

        var uploaded = await _provider.UploadObjectAsync(account, "Box", "docs/a.txt", new MemoryStream(content), Options);
        Assert.Equal(content.Length, uploaded.Size);
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(_root, "docs", "a.txt")));

        // Listing "/" shows only the folder, as "docs/", so listings go one level deep and the
        // file appears only under "docs/".
        var root = await _provider.GetStorageObjects(account, "Box", "/");
        Assert.Equal("docs/", Assert.Single(root.Data).Path);
        var docs = await _provider.GetStorageObjects(account, "Box", "docs/");
        var item = Assert.Single(docs.Data);
        Assert.Equal(("a.txt", "docs/a.txt", (long)content.Length), (item.Name, item.Path, item.Size));

        var target = new MemoryStream();
        await _provider.DownloadObjectAsync(account, "Box", "docs/a.txt", target, Options);
        Assert.Equal(content, target.ToArray());

        await _provider.DeleteObjectAsync(account, "Box", "docs/a.txt");
        Assert.Empty((await _provider.GetStorageObjects(account, "Box", "docs/")).Data);
        // The token was valid for another hour, so no refresh happened and nothing was saved.
        Assert.Empty(_updated);
    }

    [Fact]
    public async Task Job_set()
    {
        await ProviderJobs.RunAsync(_provider, Account(DateTime.UtcNow.AddHours(1)), "Box");
    }

    [Fact]
    public async Task Expired_token_is_refreshed_and_the_account_saved()
    {
        // The token expired a minute ago, so this call first refreshes it. The single saved
        // account must carry a new access token, a new refresh token and a later expiry, and the
        // folder must still be created under the root.
        await _provider.CreateFolderAsync(Account(DateTime.UtcNow.AddMinutes(-1)), "Box", "", "new");

        var saved = Assert.Single(_updated);
        var credentials = JsonConvert.DeserializeObject<BoxCredentials>(saved.CredentialsData);
        Assert.NotEqual("token", credentials.AccessToken);
        Assert.NotEqual("refresh", credentials.RefreshToken);
        Assert.True(credentials.ExpiryTime > DateTime.UtcNow);
        Assert.True(Directory.Exists(Path.Combine(_root, "new")));
    }

    [Fact]
    public async Task Missing_key_fails()
    {
        var account = Account(DateTime.UtcNow.AddHours(1));
        // A key that was never uploaded is expected to fail with some TorraRixException subtype.
        await Assert.ThrowsAnyAsync<TorraRixException>(() => _provider.DownloadObjectAsync(account, "Box", "nope.txt", new MemoryStream(), Options));
    }
}
