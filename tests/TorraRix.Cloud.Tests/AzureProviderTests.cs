/*
 * Runs the Azure provider, built by the factory with an update callback that does nothing, against
 * Azurite. The account carries the Azurite URL as its ServiceUrl, so the provider's calls go to
 * that host. Each test first makes its own empty container with a separate Blob SDK client, then
 * runs either the shared job set or a single provider call in it.
 */
using System.Text;
using Azure.Storage;
using Azure.Storage.Blobs;
using Microsoft.Extensions.Logging.Abstractions;
using TorraRix.Cloud.Transfer;
using TorraRix.Entities;
using TorraRix.Error;

namespace TorraRix.Cloud.Tests;

/// <summary>
/// The Azure provider as the factory builds it, on Azurite (.ci/start-azurite.sh) through the
/// account's ServiceUrl.
/// </summary>
public class AzureProviderTests
{
    /// <summary>
    /// One provider serves every test in the class; each test's separation comes from its fresh
    /// container.
    /// </summary>
    private static readonly ICloudProviderTransferService Provider =
        ((ICloudProviderTransferFactory)new CloudProviderFactory()).CreateProvider(CloudProvider.Azure, _ => Task.CompletedTask, NullLoggerFactory.Instance);

    private static CloudAccount Account() =>
        LocalHosts.Account(CloudProvider.Azure, LocalHosts.AzuriteAccount, LocalHosts.AzuriteKey, LocalHosts.Azurite);

    private static async Task<string> NewContainerAsync()
    {
        // "t" plus 20 hex digits gives a 21-character lowercase name, which fits Azure's container
        // naming rules.
        var name = "t" + Guid.NewGuid().ToString("N")[..20];
        var service = new BlobServiceClient(new Uri(LocalHosts.Azurite), new StorageSharedKeyCredential(LocalHosts.AzuriteAccount, LocalHosts.AzuriteKey));
        await service.CreateBlobContainerAsync(name);
        return name;
    }

    [Fact]
    public async Task Azure_jobs()
    {
        await ProviderJobs.RunAsync(Provider, Account(), await NewContainerAsync());
    }

    [Fact]
    public async Task Copy_returns_the_copied_blob_metadata()
    {
        var container = await NewContainerAsync();
        var data = Encoding.UTF8.GetBytes("copy me");
        await Provider.UploadObjectAsync(Account(), container, "a.txt", new MemoryStream(data), ProviderJobs.Options);
        // The copy's returned metadata is expected to report the source's size, 7 bytes for "copy
        // me".
        var copied = await Provider.CopyObjectAsync(Account(), container, "a.txt", container, "b.txt", ProviderJobs.Options);
        Assert.Equal(data.Length, copied.Size);
    }

    [Fact]
    public async Task Missing_blob_is_not_found()
    {
        var container = await NewContainerAsync();
        // A blob that was never uploaded is expected to surface as TorraRixNotFoundException, not
        // as a storage SDK error.
        await Assert.ThrowsAsync<TorraRixNotFoundException>(() => Provider.GetObjectMetadata(Account(), container, "missing.txt"));
    }
}
