/*
 * Provider and transfer contract exposing DropboxCloudProviderServiceOptions as Options; the
 * transfer interface already includes ICloudProviderService.
 */
using TorraRix.Entities;

namespace TorraRix.Cloud.Providers.Dropbox
{
    public interface IDropboxCloudProviderService : ICloudProviderService, Transfer.ICloudProviderTransferService
    {
        DropboxCloudProviderServiceOptions Options { get; }
    }
}
