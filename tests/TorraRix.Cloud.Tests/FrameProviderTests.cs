using Microsoft.Extensions.Logging.Abstractions;
using TorraRix.Cloud.Transfer;
using TorraRix.Entities;
using TorraRix.Error;

namespace TorraRix.Cloud.Tests;

/// <summary>
/// The Frame.io provider as the factory builds it, on the cloud API stand-in's Frame.io routes
/// through the account's ServiceUrl; each token is a user with one project, "Project".
/// </summary>
public class FrameProviderTests
{
    private static readonly ICloudProviderTransferService Provider =
        ((ICloudProviderTransferFactory)new CloudProviderFactory()).CreateProvider(CloudProvider.Frame, _ => Task.CompletedTask, NullLoggerFactory.Instance);

    private static CloudAccount Account() =>
        LocalHosts.Account(CloudProvider.Frame, "", "frame-" + Guid.NewGuid().ToString("N"), LocalHosts.CloudApis + "/frame/v2");

    [Fact]
    public async Task Frame_jobs()
    {
        await ProviderJobs.RunAsync(Provider, Account(), "Project");
    }

    [Fact]
    public async Task Missing_asset_is_not_found()
    {
        var ex = await Assert.ThrowsAsync<TorraRixValidationException>(() => Provider.GetObjectMetadata(Account(), "Project", "jobs/missing.txt"));
        Assert.Equal("NOT_FOUND", ex.ErrorCode);
    }
}
