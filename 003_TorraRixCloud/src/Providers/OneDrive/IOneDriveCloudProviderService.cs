/*
 * Provider and transfer contract exposing OneDriveCloudProviderServiceOptions as Options.
 */
using TorraRix.Entities;

namespace TorraRix.Cloud.Providers.OneDrive
{
    public interface IOneDriveCloudProviderService : ICloudProviderService, Transfer.ICloudProviderTransferService
    {
        OneDriveCloudProviderServiceOptions Options { get; }
    }
}
