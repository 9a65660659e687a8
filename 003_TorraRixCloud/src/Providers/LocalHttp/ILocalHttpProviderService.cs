/*
 * Provider and transfer contract exposing LocalHttpProviderServiceOptions, the same type the
 * factory overloads accept.
 */
using TorraRix.Entities;

namespace TorraRix.Cloud.Providers.LocalHttp
{
    public interface ILocalHttpProviderService : ICloudProviderService, Transfer.ICloudProviderTransferService
    {
        LocalHttpProviderServiceOptions Options { get; }
    }
}
