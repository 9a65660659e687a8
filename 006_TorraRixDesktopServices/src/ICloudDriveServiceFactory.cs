/*
 * Creates a drive service. The progress, notification and state-change handlers are optional,
 * while the account update callback is required.
 */
using TorraRix.Entities;
using TorraRix.Desktop.Services.Core;
using TorraRix.Desktop.Services.Models;

namespace TorraRix.Desktop.Services;

public interface ICloudDriveServiceFactory
{
    ICloudDriveService Create(string dataPath, ICloudDriveModel model, Func<FileTransferProgress, Task>? fileTransferProgressHandler, Func<UserNotification, Task>? userNotificationHandler, Func<StateChangeModel, Task>? stateChangeHandler, Func<CloudAccount, Task> updateFunc);
}
