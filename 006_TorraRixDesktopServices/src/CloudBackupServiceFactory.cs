/*
 * Builds the backup service for one backup model. It opens a LiteDB file beside dataPath, wraps it
 * in a FileStateManager and creates one circuit breaker and one cloud provider. These shared
 * pieces feed both the service and a delegate that builds uploaders. An uploader is built now only
 * if the model's local folder exists; otherwise the service gets null plus the delegate, so it can
 * build one later.
 */
using TorraRix.Cloud;
using TorraRix.Cloud.Transfer;
using TorraRix.Desktop.Services.Core;
using TorraRix.Desktop.Services.Models;
using LiteDB;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading.Tasks;

namespace TorraRix.Desktop.Services
{
    public class CloudBackupServiceFactory : ICloudBackupServiceFactory
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly ICloudProviderTransferFactory _cloudProviderFactory;
        private readonly IFileOperationBudget _fileOperationBudget;

        public CloudBackupServiceFactory(ILoggerFactory loggerFactory, ICloudProviderTransferFactory cloudProviderFactory, IFileOperationBudget fileOperationBudget)
        {
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            _cloudProviderFactory = cloudProviderFactory ?? throw new ArgumentNullException(nameof(cloudProviderFactory));
            _fileOperationBudget = fileOperationBudget ?? throw new ArgumentNullException(nameof(fileOperationBudget));
        }

        public ICloudBackupService Create(string dataPath, Models.ICloudBackupModel model, Func<FileTransferProgress, Task> fileTransferProgressHandler, Func<TorraRix.Entities.CloudAccount, Task> updateFunc)
        {
            // Shared connection mode lets other LiteDatabase instances open the same file; for
            // example, dataPath "backups/a" opens "backups/a.db".
            ConnectionString connectionString = new ConnectionString();
            connectionString.Connection = ConnectionType.Shared;
            connectionString.Filename = $"{dataPath}.db";
            LiteDatabase database = new LiteDatabase(connectionString);
            FileStateManager stateManager = new FileStateManager(database, _loggerFactory);

            // Deletes are not propagated. A null progress handler is replaced by
            // Task.CompletedTask, so reports are simply dropped.
            var uploaderOptions = new FileUploaderOptions
            {
                AllowDelete = false,
                Progress = new Progress<FileTransferProgress>(async t => await (fileTransferProgressHandler?.Invoke(t) ?? Task.CompletedTask))
            };

            // The threshold and recovery time come from the option defaults, since the initializer
            // above leaves them unset. One breaker is shared by the watcher, the uploader and the
            // service, so they all count failures together.
            var circuitBreaker = new FileSystemCircuitBreaker(
                uploaderOptions.CircuitBreakerFailureThreshold,
                uploaderOptions.CircuitBreakerRecoverySeconds,
                _loggerFactory.CreateLogger<FileSystemCircuitBreaker>());

            // The null-forgiving operator only silences the compiler, so a model without an
            // Account throws NullReferenceException here.
            ICloudProviderTransferService cloudService = _cloudProviderFactory.CreateProvider(model.Account!.CloudType, updateFunc, _loggerFactory);

            // Each call builds a new watcher and encryptor but reuses the same cloud service,
            // state manager, options and breaker.
            Func<IFileUploader> fileUploader = () =>
            {
                var watcher = new DirectoryWatcher(model.LocalPath!, model, stateManager, circuitBreaker, _loggerFactory);
                // The encryptor gets its own Progress instance that reports to the same handler as
                // the uploader options.
                var encryptor = new FileEncryptor(model, new Progress<FileTransferProgress>(async t => await (fileTransferProgressHandler?.Invoke(t) ?? Task.CompletedTask)), _loggerFactory);
                return new FileUploader(
                    watcher,
                    cloudService,
                    model,
                    encryptor,
                    model.TransferOptions,
                    _fileOperationBudget,
                    uploaderOptions,
                    circuitBreaker,
                    _loggerFactory);
            };

            IFileUploader? uploader = null;
            // Directory.Exists returns false for a null or missing path, which leaves the uploader
            // null.
            if (Directory.Exists(model.LocalPath))
                uploader = fileUploader.Invoke();

            return new CloudBackupService(model, uploader, cloudService, stateManager, circuitBreaker, fileUploader, _loggerFactory);
        }
    }
}
