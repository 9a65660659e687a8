/*
 * Provider and transfer contract for Azure, exposing AzureCloudProviderServiceOptions as Options.
 */
using TorraRix.Entities;

namespace TorraRix.Cloud.Providers.Azure
{
    public interface IAzureCloudProviderService : Providers.ICloudProviderService, Transfer.ICloudProviderTransferService
    {
        AzureCloudProviderServiceOptions Options { get; }
    }
}
