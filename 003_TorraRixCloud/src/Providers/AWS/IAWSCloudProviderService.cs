/*
 * Joins ICloudProviderLoggingService with the transfer contract and exposes
 * AWSCloudProviderServiceOptions as Options.
 */
using TorraRix.Cloud.Storage;
using TorraRix.Entities;

namespace TorraRix.Cloud.Providers.AWS
{
    public interface IAWSCloudProviderService : Providers.ICloudProviderLoggingService, Transfer.ICloudProviderTransferService
    {
        AWSCloudProviderServiceOptions Options { get; }
    }
}
