/*
 * Builds an OS drive service from a drive model and a logger factory.
 */
using TorraRix.Desktop.Services.Models;
using Microsoft.Extensions.Logging;

namespace TorraRix.Desktop.Services;

public interface ICloudDriveOsServiceFactory
{
    ICloudDriveOsService Create(ICloudDriveModel model, ILoggerFactory loggerFactory);
}
