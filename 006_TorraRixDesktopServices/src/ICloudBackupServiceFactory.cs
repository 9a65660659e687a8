/*
 * Creates a backup service for a data path and a model. The progress handler is nullable; the
 * account update callback is not.
 */
using TorraRix.Desktop.Services.Core;
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Servives;

namespace TorraRix.Desktop.Services;

public interface ICloudBackupServiceFactory
{
    ICloudBackupService Create(string dataPath, ICloudBackupModel model, Func<FileTransferProgress, Task>? fileTransferProgressHandler, Func<CloudAccount, Task> updateFunc);
}
