/*
 * Provider and transfer contract exposing GoogleCloudProviderServiceOptions as GoogleOptions, not
 * Options.
 */
using TorraRix.Entities;

namespace TorraRix.Cloud.Providers.Google
{
    public interface IGoogleCloudProviderService : ICloudProviderService, Transfer.ICloudProviderTransferService
    {
        GoogleCloudProviderServiceOptions GoogleOptions { get; }
    }
}
