/*
 * Runs the Dropbox provider against files under DROPBOX_STUB_ROOT. The temp folder is static, so
 * every test in the class shares it, and each instance sets the variable again before building its
 * provider. Tests use a random prefix or file name so they don't see each other's files.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TorraRix.Cloud.Transfer;
using TorraRix.Entities;
using TorraRix.Error;

namespace TorraRix.Cloud.Tests;

/// <summary>
/// The Dropbox provider as the factory builds it, on the Dropbox.Api stand-in (files in
/// DROPBOX_STUB_ROOT; its signed links are served on 127.0.0.1).
/// </summary>
public class DropboxProviderTests
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "dropbox-test-" + Guid.NewGuid().ToString("N"));
    private readonly ICloudProviderTransferService _provider;

    public DropboxProviderTests()
    {
        Environment.SetEnvironmentVariable("DROPBOX_STUB_ROOT", Root);
        _provider = ((ICloudProviderTransferFactory)new CloudProviderFactory()).CreateProvider(CloudProvider.Dropbox, _ => Task.CompletedTask, NullLoggerFactory.Instance);
    }

    private static CloudAccount Account() => LocalHosts.Account(CloudProvider.Dropbox, "", "dropbox-token");

    [Fact]
    public async Task Dropbox_jobs()
    {
        // Eight hex digits of a GUID keep this run's objects apart within the shared root.
        var prefix = "/jobs-" + Guid.NewGuid().ToString("N")[..8] + "/";
        await ProviderJobs.RunAsync(_provider, Account(), "Dropbox", prefix);
        // After the job set two files remain, a.txt and c.txt, so a page of one must carry a
        // continuation token for the other.
        var page = await _provider.GetStorageObjects(Account(), "Dropbox", prefix, count: 1);
        Assert.Single(page.Data);
        Assert.NotNull(page.ContinuationToken);
    }

    [Fact]
    public async Task Missing_file_is_refused()
    {
        // A fresh GUID in the name makes sure the file cannot exist.
        await Assert.ThrowsAnyAsync<TorraRixException>(() => _provider.GetObjectMetadata(Account(), "Dropbox", "/missing-" + Guid.NewGuid().ToString("N") + ".txt"));
    }
}
