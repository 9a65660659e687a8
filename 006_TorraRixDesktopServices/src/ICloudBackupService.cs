/*
 * Backup service contract that joins cloud info, file synchronization and a runnable lifecycle,
 * and exposes its uploader, model and file state manager.
 */
using TorraRix.Cloud.Storage;
using TorraRix.Desktop.Services.Core;
using TorraRix.Desktop.Services.Models;

namespace TorraRix.Desktop.Services;

public interface ICloudBackupService : ICloudInfoProvider, IFileSynchronizer, TorraRix.Servives.IRunnableService
{
    IFileUploader Uploader { get; }
    ICloudBackupModel CloudInfo { get; }
    IFileStateManager FileStateManager { get; }
    bool PathAvailable { get; }

}
