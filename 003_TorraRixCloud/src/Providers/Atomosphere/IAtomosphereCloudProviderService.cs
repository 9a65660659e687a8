/*
 * Joins ICloudProviderLoggingService and the transfer contract, exposing its options as
 * AtomosphereOptions rather than Options.
 */
namespace TorraRix.Cloud.Providers.Atomosphere
{
    public interface IAtomosphereCloudProviderService : Providers.ICloudProviderLoggingService, Transfer.ICloudProviderTransferService
    {
        AtomosphereCloudProviderServiceOptions AtomosphereOptions { get; }
    }
}
