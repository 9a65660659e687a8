/*
 * Provider and transfer contract exposing BoxCloudProviderServiceOptions through Options.
 */
using TorraRix.Entities;

namespace TorraRix.Cloud.Providers.Box
{
    public interface IBoxCloudProviderService : ICloudProviderService, Transfer.ICloudProviderTransferService
    {
        BoxCloudProviderServiceOptions Options { get; }
    }
}
