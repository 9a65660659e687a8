/*
 * Provider and transfer contract exposing GoogleDriveCloudProviderServiceOptions as Options.
 */
using TorraRix.Entities;

namespace TorraRix.Cloud.Providers.GoogleDrive
{
  public interface IGoogleDriveCloudProviderService : ICloudProviderService, Transfer.ICloudProviderTransferService
  {
    GoogleDriveCloudProviderServiceOptions Options { get; }
  }
}
