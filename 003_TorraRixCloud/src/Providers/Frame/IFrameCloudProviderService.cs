/*
 * Provider and transfer contract exposing its options as FrameOptions.
 */
namespace TorraRix.Cloud.Providers.Frame
{
    public interface IFrameCloudProviderService : ICloudProviderService, Transfer.ICloudProviderTransferService
    {
        FrameCloudProviderServiceOptions FrameOptions { get; }
    }
}
