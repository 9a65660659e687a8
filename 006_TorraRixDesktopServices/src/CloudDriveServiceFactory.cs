/*
 * Builds the full set of services for one cloud drive. Create makes sure the local folder exists,
 * then opens a LiteDB file named dataPath plus ".db" in shared connection mode and wraps it in a
 * FileStateManager. It then wires the caller's progress callback into the uploader, downloader and
 * encryptor. One circuit breaker is shared by the directory watcher and the uploader. One provider
 * transfer service and one encryptor are shared by the uploader and the downloader. Finally it
 * forwards every file state change to the caller's stateChangeHandler, tagged with the drive name.
 */
using TorraRix.Cloud;
using TorraRix.Cloud.Transfer;
using TorraRix.Desktop.Services.Core;
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using LiteDB;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading.Tasks;

namespace TorraRix.Desktop.Services
{
    /// <summary>
    /// Holds only shared dependencies; each Create call builds a fresh, independent object graph
    /// for the drive it is given.
    /// </summary>
    public class CloudDriveServiceFactory : ICloudDriveServiceFactory
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly ICloudProviderTransferFactory _cloudProviderFactory;
        private readonly ICloudDriveOsServiceFactory _cloudDriveOsServiceFactory;
        private readonly IFileOperationBudget _fileOperationBudget;


        public CloudDriveServiceFactory(
            ILoggerFactory loggerFactory, 
            ICloudProviderTransferFactory cloudProviderFactory, 
            ICloudDriveOsServiceFactory cloudDriveOsServiceFactory,
            IFileOperationBudget fileOperationBudget
            )
        {
            _loggerFactory = loggerFactory;
            _cloudProviderFactory = cloudProviderFactory;
            _cloudDriveOsServiceFactory = cloudDriveOsServiceFactory;
            // Only the budget is null-checked here, so a missing budget fails at construction. A
            // null logger or factory would only fail later, inside Create.
            _fileOperationBudget = fileOperationBudget ?? throw new ArgumentNullException(nameof(fileOperationBudget));
        }


        public ICloudDriveService Create(string dataPath, ICloudDriveModel model, Func<FileTransferProgress, Task> fileTransferProgressHandler,
            Func<Core.UserNotification, Task> userNotificationHandler, Func<StateChangeModel, Task> stateChangeHandler, Func<CloudAccount, Task> updateFunc)
        {
            // CreateDirectory also creates any missing parent folders, so a nested LocalPath that
            // does not exist yet is built in full.
            if (!Directory.Exists(model.LocalPath))
            {
                Directory.CreateDirectory(model.LocalPath);
            }

            // common cloud/os services
            FileStateManager fileStateManager = new FileStateManager(new LiteDatabase(new ConnectionString($"filename={dataPath}.db") { Connection = ConnectionType.Shared }), _loggerFactory);

            // A null fileTransferProgressHandler makes ?. yield null, and ?? swaps in a completed
            // task, so progress reports become no-ops instead of throwing.
            var options = new FileUploaderOptions()
            {
                AllowDelete = model.AllowDelete,
                Progress = new Progress<FileTransferProgress>(async t => await (fileTransferProgressHandler?.Invoke(t) ?? Task.CompletedTask))
            };

            // The failure threshold and recovery time come from the uploader options' own values,
            // so the breaker and the uploader use the same settings.
            var circuitBreaker = new FileSystemCircuitBreaker(
                options.CircuitBreakerFailureThreshold,
                options.CircuitBreakerRecoverySeconds,
                _loggerFactory.CreateLogger<FileSystemCircuitBreaker>());

            var directoryWatcher = new DirectoryWatcher(model.LocalPath, model, fileStateManager,
                circuitBreaker, _loggerFactory);

            // The provider is picked by the account's cloud type, and updateFunc is passed along
            // so the provider can hand back account changes.
            ICloudProviderTransferService cloudProviderRestService = _cloudProviderFactory.CreateProvider(model.Account.CloudType, updateFunc, _loggerFactory);

            // Downloads reuse the upload Progress instance, so both directions report through the
            // same handler.
            var downloadOptions = new FileDownloaderOptions()
            {
                Progress = options.Progress
            };

            // The encryptor gets its own Progress wrapper around the same handler, with the same
            // null fallback as the upload options.
            var fileEncryptor = new FileEncryptor(
                model,
                new Progress<FileTransferProgress>(async t => await (fileTransferProgressHandler?.Invoke(t) ?? Task.CompletedTask)),
                _loggerFactory
                );

            FileUploader fileUploader = new FileUploader(directoryWatcher,
                cloudProviderRestService, model, fileEncryptor, model.TransferOptions, _fileOperationBudget, options, circuitBreaker, _loggerFactory);

            FileDownloader fileDownloader = new FileDownloader(fileStateManager, cloudProviderRestService, model, fileEncryptor, model.TransferOptions, _fileOperationBudget,
                downloadOptions, _loggerFactory);

            ICloudDriveOsService cloudDriveOsService = _cloudDriveOsServiceFactory.Create(model, _loggerFactory);

            // Populate the DB generation fields
            cloudDriveOsService.DatabaseGeneration = fileStateManager.Generation;
            // These values are read from the state manager once, at creation time, and set on the
            // OS service.
            cloudDriveOsService.AdoptedExistingRecords = fileStateManager.AdoptedExistingRecords;

            // Shares are disabled: no messages are sent or received.
            IServiceBusService<SharedDriveNotification> serviceBusService = new DisabledServiceBusService<SharedDriveNotification>();

            // Because the bus is the disabled one, this notifier has no live channel to send or
            // receive on.
            var sharedCloudDriveNotification = new SharedCloudDriveNotification(fileUploader, model.UserModel, serviceBusService, _loggerFactory);

            CloudDriveService cloudDriveService = new CloudDriveService(
                cloudDriveOsService, model, fileUploader, fileDownloader, cloudProviderRestService, fileStateManager, fileEncryptor, _loggerFactory,
                sharedCloudDriveNotification, serviceBusService, userNotificationHandler
                );

            // The subscription is attached only after the drive service is built, so the handler
            // sees changes raised from then on.
            fileStateManager.StateChanged += async (s, e) =>
            {
                // For Renaming and RenameDeleting, OldPath is sent as null. For example, a Renamed
                // event from a.txt to b.txt keeps OldPath a.txt, while a Renaming event does not.
                var oldPath = e.State == FileState.RenameDeleting || e.State == FileState.Renaming ? null : e.OldPath;
                // The handler is checked on each event, so a null stateChangeHandler silently
                // drops every change.
                if (stateChangeHandler == null)
                    return;
                await stateChangeHandler(new StateChangeModel()
                {
                    Path = e.Path,
                    OldPath = oldPath,
                    State = e.State,
                    StorageName = model.Name,
                    Sequence = e.Sequence
                });
            };

            return cloudDriveService;
        }
    }
}
