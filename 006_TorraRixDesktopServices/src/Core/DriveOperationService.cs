using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorraRix.Cloud.Storage;
using TorraRix.Desktop.Services.Backend;
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Cloud;
using TorraRix.Cloud.Providers;
using TorraRix.Cloud.Transfer;
using TorraRix.Error;
using TorraRix.Servives;
using Microsoft.Extensions.Logging;

namespace TorraRix.Desktop.Services.Core
{
    /// <summary>
    /// Default implementation of <see cref="IDriveOperationService"/>. Provider-generic — drives
    /// the cloud-side operation through <see cref="ICloudProviderService"/> so any provider that
    /// implements the interface (Dropbox, Box, S3, …) is handled identically.
    /// </summary>
    /// <remarks>
    /// Concurrency rule: one cloud operation per drive at a time (enforced via a per-drive
    /// <see cref="SemaphoreSlim"/>). Local state migration is applied eagerly so the user sees the
    /// destination row with <see cref="FileState.Renaming"/> immediately; settled on completion.
    /// </remarks>
    public class DriveOperationService : IDriveOperationService
    {
        private readonly ICloudDriveRegistry _driveRegistry;
        private readonly ICloudProviderFactory _cloudProviderFactory;
        private readonly IOperationProgressNotifier _progressNotifier;
        private readonly IDesktopTransferHistoryService _transferHistoryService;
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger<DriveOperationService> _logger;

        /// <summary>
        /// Maximum time a copy waits for the destination folder to acquire its cloud id
        /// when the id is not yet known at operation start (the destination folder may still
        /// be being created in the cloud).
        /// </summary>
        private static readonly TimeSpan DestinationContainerIdWait = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan DestinationContainerIdPollInterval = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Maximum time a copy waits for the SOURCE file to finish uploading before giving up,
        /// so a mid-upload source is not copied with partial contents.
        /// </summary>
        private static readonly TimeSpan SourceUploadSettleWait = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan SourceUploadSettlePollInterval = TimeSpan.FromSeconds(1);

        private readonly ConcurrentDictionary<string, Task> _operationRegistry = new();
        private readonly ConcurrentDictionary<ICloudDriveService, SemaphoreSlim> _driveSemaphores = new();

        /// <summary>
        /// Recently observed copy sources that were still <see cref="FileState.Uploading"/> when
        /// the settle wait expired — keyed by <c>DriveId|source-path</c>, valued by the
        /// observation time. Fresh entries are refused fast so repeated retries of an
        /// always-busy source do not each burn the full wait. After the window elapses, one
        /// attempt gets the full wait again.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _unsettledCopySources =
            new(StringComparer.OrdinalIgnoreCase);

        public DriveOperationService(
            ICloudDriveRegistry driveRegistry,
            ICloudProviderFactory cloudProviderFactory,
            IOperationProgressNotifier progressNotifier,
            IDesktopTransferHistoryService transferHistoryService,
            ILoggerFactory loggerFactory)
        {
            _driveRegistry = driveRegistry ?? throw new ArgumentNullException(nameof(driveRegistry));
            _cloudProviderFactory = cloudProviderFactory ?? throw new ArgumentNullException(nameof(cloudProviderFactory));
            _progressNotifier = progressNotifier ?? throw new ArgumentNullException(nameof(progressNotifier));
            _transferHistoryService = transferHistoryService ?? throw new ArgumentNullException(nameof(transferHistoryService));
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            _logger = loggerFactory.CreateLogger<DriveOperationService>();
        }

        public Task<string> CopyObjectAsync(string sourcePath, string destPath, CancellationToken ct = default)
            => ExecuteAsync(OperationKind.Copy, sourcePath, destPath, newName: null, ct);

        public Task<string> MoveObjectAsync(string sourcePath, string destPath, CancellationToken ct = default)
            => ExecuteAsync(OperationKind.Move, sourcePath, destPath, newName: null, ct);

        public async Task<string> RenameObjectAsync(string sourcePath, string newName, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(newName))
            {
                throw new TorraRixValidationException("New name must not be empty.");
            }
            // Trim trailing whitespace but keep leading whitespace as the user typed it.
            var trimmed = newName.TrimEnd();
            if (trimmed.Length > 0)
            {
                newName = trimmed;
            }

            // Compute destination path under the same parent. sourcePath is the canonical
            // local-form path of the file/folder being renamed.
            string normalisedSource = sourcePath?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string parent = Path.GetDirectoryName(normalisedSource);
            string destPath = string.IsNullOrEmpty(parent)
                ? newName
                : Path.Combine(parent, newName);

            // Renaming to the current path is a no-op.
            if (string.Equals(FileStateManager.NormalizePath(destPath),
                              FileStateManager.NormalizePath(sourcePath),
                              StringComparison.OrdinalIgnoreCase))
            {
                var noopId = Guid.NewGuid().ToString();
                await _progressNotifier.PublishAsync(noopId, bytesTransferred: 0, totalBytes: 0, status: TransferProgressStatus.Completed.ToString());
                _logger?.LogInformation(
                    "Drive Rename no-op — trimmed new name matches the current name (operationId={OperationId}) src='{Src}'",
                    noopId, sourcePath);
                return noopId;
            }

            return await ExecuteAsync(OperationKind.Rename, sourcePath, destPath, newName, ct);
        }

        private async Task<string> ExecuteAsync(OperationKind operation, string sourcePath, string destPath, string newName, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                throw new TorraRixValidationException("Source path must not be empty.");
            }
            if (string.IsNullOrWhiteSpace(destPath))
            {
                throw new TorraRixValidationException("Destination path must not be empty.");
            }

            var operationId = Guid.NewGuid().ToString();

            // Resolve drives up-front. Operations across drives are not supported.
            ICloudDriveService sourceDriveSvc = FindCloudDriveByPath(sourcePath);
            ICloudDriveService destDriveSvc = FindCloudDriveByPath(destPath);

            if (sourceDriveSvc == null)
            {
                throw new TorraRixNotFoundException($"Source drive not found for path '{sourcePath}'.");
            }
            if (destDriveSvc == null)
            {
                throw new TorraRixNotFoundException($"Destination drive not found for path '{destPath}'.");
            }
            // Drives are compared by reference, so the same mount seen through two service
            // instances still counts as cross-drive.
            if (!ReferenceEquals(sourceDriveSvc, destDriveSvc))
            {
                throw new TorraRixValidationException("Cross-drive copy/move is not supported", "CROSS_DRIVE_NOT_SUPPORTED");
            }

            var drive = sourceDriveSvc;
            var cloudInfo = drive.CloudInfo;
            var stateManager = drive.FileStateManager;

            // Resolve cloud-side keys. IsFolder is determined from the local disk + state DB.
            string srcKey = cloudInfo.PathToKey(sourcePath);
            string dstKey = cloudInfo.PathToKey(destPath);
            string bucket = cloudInfo.StorageName;

            // Look up the source state record for source-id capture and folder-detection.
            var srcState = stateManager.Get(sourcePath);
            // The folder test takes any of four signals: the state record, the local disk, or a
            // trailing separator of either kind. A folder with no state record, no local directory
            // and no trailing separator is treated as a file.
            bool isFolder = srcState?.IsDirectory == true
                            || Directory.Exists(sourcePath)
                            || sourcePath.EndsWith("/", StringComparison.Ordinal)
                            || sourcePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal);

            // A source with no recorded cloud id on a parent-style cloud: recover the id first so
            // the provider call can address the object by id. Providers that resolve metadata by
            // path are asked directly; otherwise, or when that yields nothing, the parent
            // container is listed and the single child matching name and kind supplies the id.
            string sourceId = srcState?.Id;
            // Id recovery runs only for parent-style clouds. Elsewhere an empty source id goes
            // straight to the provider call.
            if (string.IsNullOrEmpty(sourceId) && cloudInfo.IsParentStyle)
            {
                var recoveryProvider = _cloudProviderFactory.CreateProvider(
                    cloudInfo.Account.CloudType,
                    NoOpAccountUpdate,
                    _loggerFactory);

                bool usePathMetadataCall = recoveryProvider.SupportsPathMetadataLookup;
                if (!usePathMetadataCall)
                {
                    _logger?.LogDebug(
                        "Drive {Operation}: provider={Provider} resolves metadata by object id only; skipping the path lookup for '{Src}' and recovering the id from its parent container.",
                        operation, cloudInfo.Account?.CloudType, sourcePath);
                }

                if (usePathMetadataCall)
                {
                    try
                    {
                        // The metadata lookup for a folder needs the trailing-slash key form,
                        // while srcKey itself stays slash-free until later.
                        string lookupKey = isFolder && !srcKey.EndsWith("/", StringComparison.Ordinal)
                            ? srcKey + "/"
                            : srcKey;
                        var meta = await recoveryProvider.GetObjectMetadata(
                            cloudInfo.Account, bucket, lookupKey, ct).ConfigureAwait(false);
                        // Only a non-empty id is persisted. An empty result leaves sourceId empty,
                        // so the parent-listing fallback still runs.
                        if (!string.IsNullOrEmpty(meta.ObjectId))
                        {
                            sourceId = meta.ObjectId;
                            // Persist the resolved id so subsequent operations find it.
                            stateManager.SetCloudId(sourcePath, sourceId);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogDebug(
                            ex,
                            "Drive {Operation}: safety-net metadata id lookup failed for '{Src}' (provider={Provider}); trying parent-listing recovery.",
                            operation, sourcePath, cloudInfo.Account?.CloudType);
                    }
                }

                // Fall back to parent-listing recovery when the metadata lookup returned no id.
                if (string.IsNullOrEmpty(sourceId))
                {
                    try
                    {
                        var recoveredId = await TryRecoverIdByListingParent(
                            recoveryProvider, stateManager, cloudInfo, bucket, sourcePath, isFolder, ct)
                            .ConfigureAwait(false);
                        if (!string.IsNullOrEmpty(recoveredId))
                        {
                            sourceId = recoveredId;
                            stateManager.SetCloudId(sourcePath, sourceId);
                            _logger?.LogInformation(
                                "Drive {Operation}: recovered cloud id for '{Src}' by listing its parent container.",
                                operation, sourcePath);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Recovery is best-effort: without an id the provider call below
                        // proceeds path-based.
                        _logger?.LogDebug(
                            ex,
                            "Drive {Operation}: parent-listing id recovery failed for '{Src}'. The provider call below will surface the underlying error.",
                            operation, sourcePath);
                    }
                }
            }

            // Provider-shaped id of the destination's PARENT container, handed to the provider as
            // the target folder. Resolved before any destination record is pre-migrated.
            string destContainerId = ResolveDestinationContainerId(stateManager, cloudInfo, destPath);


            // Source folder with pending cloud-creation: rename and move avoid the API round-trip
            // because the folder is not yet known to the cloud. Re-rooting the state DB subtree to
            // the destination path completes the operation locally; the pending create then
            // happens at the destination.
            if ((operation == OperationKind.Rename || operation == OperationKind.Move)
                && isFolder
                && srcState != null
                && srcState.State == FileState.Uploading)
            {
                // Both retry queues are cleared first, so an older queued rename cannot replay
                // against the re-rooted records.
                stateManager.ClearPendingRenameRetry(sourcePath);
                stateManager.ClearPendingRenameRetry(destPath);
                ReRootPendingCreateSubtree(stateManager, cloudInfo, sourcePath, destPath);
                await _progressNotifier.PublishAsync(operationId, bytesTransferred: 0, totalBytes: 0,
                    status: TransferProgressStatus.Completed.ToString());
                _logger?.LogInformation(
                    "Drive {Operation} of folder with pending cloud-creation — re-rooted local subtree to destination (operationId={OperationId}) src='{Src}' dst='{Dst}'",
                    operation, operationId, sourcePath, destPath);
                return operationId;
            }

            // Add trailing slashes for folder operations.
            if (isFolder)
            {
                if (!srcKey.EndsWith("/", StringComparison.Ordinal)) srcKey += "/";
                if (!dstKey.EndsWith("/", StringComparison.Ordinal)) dstKey += "/";
            }

            // Paths flipped to Renaming while the cloud op runs, so background polls do not
            // reconcile them mid-operation.
            var guardedPaths = ComputeGuardedPaths(stateManager, operation, sourcePath, destPath, isFolder);

            // Source records captured before the Renaming flip; their states are restored at the
            // destination once the cloud op settles.
            IReadOnlyList<FileStateModel> sourceSubtree = !isFolder
                ? (srcState is not null
                    ? new List<FileStateModel> { srcState }
                    : (IReadOnlyList<FileStateModel>)Array.Empty<FileStateModel>())
                : stateManager.GetByPathPrefix(sourcePath);

            // preGuardStates, destPaths and destRecordCreated live outside the try so the catch
            // can roll back exactly what was claimed before the throw.
            var preGuardStates = new Dictionary<string, FileState>(StringComparer.OrdinalIgnoreCase);
            var destPaths = new List<DestRecordInfo>();
            bool destRecordCreated = false;

            // A failure during setup releases whatever state had already been claimed before the
            // exception propagates.
            try {

                // Eagerly flip the guard set to Renaming.
                foreach (var p in guardedPaths)
                {
                    var pre = stateManager.Get(p);
                    // A path already at Renaming is not recorded, so a setup rollback leaves it at
                    // Renaming instead of restoring a state it never owned here.
                    if (pre != null && pre.State != FileState.Renaming)
                    {
                        preGuardStates[p] = pre.State;
                    }
                    stateManager.SetState(p, FileState.Renaming);
                }

                // Copy: make sure a record exists at destPath, remembering whether it was created here.
                if (operation == OperationKind.Copy)
                {
                    // This is read before the upsert. Only a record this call created is removed
                    // on rollback; an existing destination record is kept.
                    destRecordCreated = stateManager.Get(destPath) is null;
                    stateManager.SetStateUpsert(destPath, FileState.Renaming, isDirectory: isFolder);
                }

                // For rename/move: clear any queued rename retry for the source or destination so
                // it cannot overtake this newer operation.
                if (operation == OperationKind.Rename || operation == OperationKind.Move)
                {
                    stateManager.ClearPendingRenameRetry(sourcePath);
                    stateManager.ClearPendingRenameRetry(destPath);
                }
                // Pre-migrate destination records at Renaming so the destination row appears
                // immediately; for folders the whole source subtree is mirrored.
                FileState sourceRootState = cloudInfo is ICloudDriveModel { SyncType: CloudDriveSyncType.Stream } ? FileState.OnlineOnly : FileState.Normal;
                destPaths = PreMigrateAddDestRecords(stateManager, operation, sourcePath, destPath, srcState, sourceSubtree, isFolder, destContainerId, sourceRootState);
                await _progressNotifier.PublishAsync(operationId, bytesTransferred: 0, totalBytes: 0,
                    status: TransferProgressStatus.LocalWorkStarted.ToString());
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex,
                    "Drive operation {Operation} could not be started (operationId={OperationId}) src='{Src}' dst='{Dst}' — releasing the state it had already claimed",
                    operation, operationId, sourcePath, destPath);
                // The rollback runs before rethrowing, so the caller gets the original exception
                // and no background task is ever registered.
                ReleaseOperationSetup(stateManager, operation, destPath, destRecordCreated, preGuardStates, destPaths);
                throw;
            }

            // Kick off background cloud operation.
            var task = Task.Run(async () =>
            {
                try
                {
                    await ExecuteCloudOperationAsync(
                        operationId, operation, drive, cloudInfo,
                        sourcePath, destPath, newName,
                        srcKey, dstKey, bucket, sourceId,
                        destContainerId,
                        isFolder, sourceSubtree, guardedPaths, preGuardStates, destPaths);
                }
                catch (Exception ex)
                {
                    // This is the last-chance catch for the fire-and-forget task. Without it an
                    // escaped exception would go unobserved.
                    _logger?.LogError(ex,
                        "Unhandled exception escaped ExecuteCloudOperationAsync (operationId={OperationId})",
                        operationId);
                }
            });
            // The background task can finish and run TryRemove before this line executes. The
            // assignment then re-adds a completed task that nothing removes.
            _operationRegistry[operationId] = task;

            _logger?.LogInformation(
                "Drive operation {Operation} kickoff (operationId={OperationId}) src='{Src}' dst='{Dst}' isFolder={IsFolder}",
                operation, operationId, sourcePath, destPath, isFolder);
            return operationId;
        }

        /// <summary>
        /// Wraps <see cref="ExecuteCloudOperationCoreAsync"/> in a per-drive semaphore so only
        /// one cloud operation per drive executes at a time. The semaphore is released and the
        /// operation unregistered on every exit path.
        /// </summary>
        private async Task ExecuteCloudOperationAsync(
            string operationId, OperationKind operation, ICloudDriveService drive,
            ICloudInfo cloudInfo,
            string sourcePath, string destPath, string newName,
            string srcKey, string dstKey, string bucket, string sourceId,
            string destContainerId,
            bool isFolder, IReadOnlyList<FileStateModel> sourceSubtree,
            List<string> guardedPaths, Dictionary<string, FileState> preGuardStates, List<DestRecordInfo> destPaths)
        {
            // Hold the per-drive semaphore for the entire cloud-op so concurrent submissions
            // cannot stomp on each other's state-DB migrations.
            var semaphore = _driveSemaphores.GetOrAdd(drive, _ => new SemaphoreSlim(1, 1));
            // The wait has no cancellation or timeout. A hung provider call blocks every later
            // operation on the same drive.
            await semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                await ExecuteCloudOperationCoreAsync(
                    operationId, operation, drive, cloudInfo,
                    sourcePath, destPath, newName,
                    srcKey, dstKey, bucket, sourceId,
                    destContainerId,
                    isFolder, sourceSubtree, guardedPaths, preGuardStates, destPaths).ConfigureAwait(false);
            }
            finally
            {
                // Release and unregister run on every exit path, including the core method
                // throwing from its own finally.
                semaphore.Release();
                _operationRegistry.TryRemove(operationId, out _);
            }
        }

        private async Task ExecuteCloudOperationCoreAsync(
            string operationId, OperationKind operation, ICloudDriveService drive,
            ICloudInfo cloudInfo,
            string sourcePath, string destPath, string newName,
            string srcKey, string dstKey, string bucket, string sourceId,
            // Provider-shaped container id for `destPath`'s PARENT folder (NOT destPath's own
            // id). Forwarded to the provider's copy/move call as `targetFolderId`.
            string destContainerId,
            bool isFolder, IReadOnlyList<FileStateModel> sourceSubtree,
            List<string> guardedPaths, Dictionary<string, FileState> preGuardStates, List<DestRecordInfo> destPaths)
        {
            var stateManager = drive.FileStateManager;

            // The default arms map an unknown kind to Copy behaviour. The enum has only three
            // members, so they are not reached today.
            var fileOperation = operation switch
            {
                OperationKind.Copy => FileTransferMode.Copy,
                OperationKind.Move => FileTransferMode.Move,
                OperationKind.Rename => FileTransferMode.Rename,
                _ => FileTransferMode.Copy,
            };
            var historyDirection = operation switch
            {
                OperationKind.Copy => TransferHistoryDirection.Cloud_to_Cloud_Copy,
                OperationKind.Move => TransferHistoryDirection.Cloud_to_Cloud_Move,
                OperationKind.Rename => TransferHistoryDirection.Cloud_to_Cloud_Rename,
                _ => TransferHistoryDirection.Cloud_to_Cloud_Copy,
            };

            long totalBytes = 0;
            int completedCount = 0;
            int failedCount = 0;
            // Progress<T> posts its callback through the captured synchronization context or the
            // thread pool. The notifier publish is fire-and-forget, so its failures are not
            // observed.
            IProgress<ITransferProgress> inner = new Progress<ITransferProgress>(p =>
            {
                _ = _progressNotifier.PublishAsync(operationId, p.Bytes, p.Size, p.Status.ToString());
            });
            IProgress<ITransferProgress> progress = new ProgressAdapter(
                inner, fileOperation, cloudInfo,
                onCompleted: bytes =>
                {
                    Interlocked.Add(ref totalBytes, bytes);
                    Interlocked.Increment(ref completedCount);
                },
                onFailed: () => Interlocked.Increment(ref failedCount));

            var startUtc = DateTime.UtcNow;
            TransferHistory historyRecord = null;

            // History is recorded only when a JWT token is available. Without one, historyRecord
            // stays null and the final update is skipped.
            var token = (cloudInfo as ICloudDriveModel)?.UserModel.JWTToken
                      ?? drive.CloudInfo?.UserModel.JWTToken;
            if (!string.IsNullOrEmpty(token))
            {
                string name = isFolder
                    ? Path.GetFileName(sourcePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                    : Path.GetFileName(sourcePath);
                var history = new TransferHistory
                {
                    Origin = TransferHistoryOrigin.Drive,
                    Direction = historyDirection,
                    TransferStatus = TransferStatus.InProgress,
                    StartDate = startUtc,
                    SourcePath = sourcePath,
                    DestinationPath = destPath,
                    SourceCloudAccountId = cloudInfo.Account?.Id,
                    DestinationCloudAccountId = cloudInfo.Account?.Id,
                    SourceCloudProvider = cloudInfo.Account?.CloudType,
                    DestinationCloudProvider = cloudInfo.Account?.CloudType,
                    SourceBucket = cloudInfo.StorageName ?? string.Empty,
                    DestinationBucket = cloudInfo.StorageName ?? string.Empty,
                    Name = string.IsNullOrEmpty(name) ? sourcePath : name,
                    TotalSize = 0,
                    TotalObjects = 0,
                };
                if (Guid.TryParse(cloudInfo.SharedDriveId, out var drvId))
                {
                    history.SharedCloudDriveId = drvId;
                }
                try
                {
                    // A failed insert is only logged. The cloud operation still runs; it just has
                    // no history row to update.
                    historyRecord = await _transferHistoryService.Insert(history, token);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Failed to record drive {Operation} transfer history", operation);
                }
            }

            Exception terminalException = null;
            bool cloudOpSucceeded = false;
            try
            {
                // This creates a fresh provider for the operation, separate from the recovery
                // provider used during setup.
                var provider = _cloudProviderFactory.CreateProvider(
                    cloudInfo.Account.CloudType,
                    NoOpAccountUpdate,
                    _loggerFactory);

                var options = cloudInfo.TransferOptions;
                // Leaf name of the destination, passed to the copy/move call.
                string objectName = isFolder
                    ? Path.GetFileName(destPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                    : Path.GetFileName(destPath);

                // An S3 copy whose destination folder has no cloud id yet waits for the id to
                // appear (the folder may still be being created) before the copy starts.
                if (operation == OperationKind.Copy
                    && cloudInfo.Account?.CloudType == CloudProvider.AWS
                    && string.IsNullOrEmpty(destContainerId))
                {
                    // This waits up to 30 seconds polling once per second while holding the drive
                    // semaphore, so other operations on the drive queue behind it.
                    destContainerId = await WaitForDestinationContainerIdAsync(stateManager, cloudInfo, destPath);
                    if (string.IsNullOrEmpty(destContainerId))
                    {
                        throw new TorraRixException(
                            $"Copy aborted: the destination folder for '{destPath}' has no cloud id yet, so there is no container for the copy to land in. It is still being created in the cloud — retry once it has finished.");
                    }
                    _logger?.LogInformation(
                        "Drive Copy: destination container id resolved after waiting (operationId={OperationId}) dst='{Dst}'",
                        operationId, destPath);
                }

                // A copy of a file that is still being uploaded waits for the upload to settle,
                // so the destination does not receive partial contents. A source that recently
                // outlasted the wait is refused without waiting again.
                if (operation == OperationKind.Copy
                    && !isFolder
                    && stateManager.Get(sourcePath)?.State == FileState.Uploading)
                {
                    string unsettledKey = UnsettledSourceKey(cloudInfo, sourcePath);
                    string stillUploadingMessage =
                        $"Copy aborted: the source '{sourcePath}' is still being uploaded, so there are no complete contents to copy yet — retry once the upload has finished.";
                    // A verdict younger than the 60-second settle window refuses at once. This
                    // keeps repeated retries of a busy source from each spending a full minute
                    // holding the semaphore.
                    if (HasFreshUnsettledVerdict(unsettledKey))
                    {
                        _logger?.LogInformation(
                            "Drive Copy: source is still uploading and already outlasted the settle wait — not waiting again (operationId={OperationId}) src='{Src}'",
                            operationId, sourcePath);
                        throw new TorraRixException(stillUploadingMessage);
                    }

                    _logger?.LogInformation(
                        "Drive Copy: source is still uploading — waiting for it to settle before copying (operationId={OperationId}) src='{Src}'",
                        operationId, sourcePath);
                    var settleOutcome = await WaitForSourceUploadToSettleAsync(drive, stateManager, sourcePath);
                    if (settleOutcome == SourceSettleOutcome.TimedOut)
                    {
                        // Only a timeout records a verdict. An abandoned wait leaves no entry, so
                        // the next attempt waits again.
                        _unsettledCopySources[unsettledKey] = DateTime.UtcNow;
                        PruneUnsettledCopySources();
                        throw new TorraRixException(stillUploadingMessage);
                    }
                    if (settleOutcome == SourceSettleOutcome.Abandoned)
                    {
                        throw new TorraRixException(
                            $"Copy aborted: the drive was stopped while waiting for the source '{sourcePath}' to finish uploading.");
                    }
                    // A settled source clears any stale verdict so a later copy of the same path
                    // waits normally.
                    _unsettledCopySources.TryRemove(unsettledKey, out _);
                    _logger?.LogInformation(
                        "Drive Copy: source upload settled, continuing (operationId={OperationId}) src='{Src}'",
                        operationId, sourcePath);
                }

                ObjectMetadata copyResult = default;
                switch (operation)
                {
                    case OperationKind.Copy:
                        // The provider calls get CancellationToken.None, so the caller's token
                        // never stops a cloud operation once it has started.
                        copyResult = await provider.CopyObjectAsync(
                            cloudInfo.Account, bucket, srcKey, bucket, dstKey, options, CancellationToken.None, progress,
                            sourceId, name: objectName, destId: destContainerId);

                        // Parent-style clouds return the new object's id for a copied file;
                        // persist it on the destination record.
                        if (!isFolder && cloudInfo.IsParentStyle && !string.IsNullOrEmpty(copyResult.ObjectId))
                        {
                            stateManager.SetCloudId(destPath, copyResult.ObjectId);
                            _logger?.LogInformation(
                                "Drive Copy: persisted new cloud id for copied object '{Dest}'.",
                                destPath);
                        }
                        break;
                    case OperationKind.Move:
                        await provider.MoveObjectAsync(
                            cloudInfo.Account, bucket, srcKey, bucket, dstKey, options, CancellationToken.None, progress,
                            sourceId, name: objectName, destId: destContainerId);
                        break;
                    case OperationKind.Rename:
                        await provider.RenameObjectAsync(
                            cloudInfo.Account, bucket, srcKey, newName, options, CancellationToken.None, progress,
                            sourceId);
                        break;
                }

                // On an encrypted local cache the encrypted blobs follow a move/rename.
                if (operation != OperationKind.Copy)
                {
                    // The encrypted blobs move only after the cloud call succeeds. If this step
                    // throws, the operation is reported as failed even though the cloud side
                    // already moved.
                    if (cloudInfo.LocalCacheEncrypted && drive.Encryptor is not null)
                    {
                        if (!isFolder)
                        {
                            await drive.Encryptor.MoveEncryptedFileAsync(sourcePath, destPath, CancellationToken.None);
                        }
                        else
                        {
                            // For a folder, each file of the captured subtree is moved to its
                            // translated destination path.
                            foreach (var child in sourceSubtree)
                            {
                                // Directory rows are skipped; moving the file blobs to translated
                                // paths covers the folder contents.
                                if (child.IsDirectory)
                                {
                                    continue;
                                }
                                var newPath = TranslateChildPath(child.Path, sourcePath, destPath);
                                await drive.Encryptor.MoveEncryptedFileAsync(child.Path, newPath, CancellationToken.None);
                            }
                        }
                    }
                }

                await _progressNotifier.PublishAsync(operationId, bytesTransferred: 0, totalBytes: 0,
                    status: TransferProgressStatus.Completed.ToString());
                _logger?.LogInformation(
                    "Drive operation {Operation} completed (operationId={OperationId}) src='{Src}' dst='{Dst}' isFolder={IsFolder}",
                    operation, operationId, sourcePath, destPath, isFolder);
                // Success is set last in the try, after the Completed publish. Any failure before
                // this line leaves cloudOpSucceeded false for all cleanup below.
                cloudOpSucceeded = true;
            }
            catch (OperationCanceledException oce)
            {
                terminalException = oce;
                await _progressNotifier.PublishAsync(operationId, bytesTransferred: 0, totalBytes: 0,
                    status: TransferProgressStatus.Failed.ToString());
                _logger?.LogWarning(
                    "Drive operation {Operation} canceled (operationId={OperationId})",
                    operation, operationId);
            }
            catch (TorraRixValidationException vex)
            {
                terminalException = vex;
                await _progressNotifier.PublishAsync(operationId, bytesTransferred: 0, totalBytes: 0,
                    status: TransferProgressStatus.Failed.ToString());
                _logger?.LogWarning(vex,
                    "Drive operation {Operation} validation failed (operationId={OperationId}) src='{Src}' dst='{Dst}'",
                    operation, operationId, sourcePath, destPath);
            }
            catch (TorraRixException cfex)
            {
                terminalException = cfex;
                await _progressNotifier.PublishAsync(operationId, bytesTransferred: 0, totalBytes: 0,
                    status: TransferProgressStatus.Failed.ToString());
                _logger?.LogError(cfex,
                    "Drive operation {Operation} failed (operationId={OperationId}) src='{Src}' dst='{Dst}'",
                    operation, operationId, sourcePath, destPath);
            }
            catch (Exception ex)
            {
                terminalException = ex;
                await _progressNotifier.PublishAsync(operationId, bytesTransferred: 0, totalBytes: 0,
                    status: TransferProgressStatus.Failed.ToString());
                _logger?.LogError(ex,
                    "Drive operation {Operation} unexpected exception (operationId={OperationId}) src='{Src}' dst='{Dst}'",
                    operation, operationId, sourcePath, destPath);
            }
            finally
            {
                // A failed rename of an object with a composite cloud id is queued for a later
                // retry that re-uses its cloud id.
                if (operation == OperationKind.Rename && !cloudOpSucceeded && terminalException is not null
                    && IsCompositeContainerId(sourceId))
                {
                    try
                    {
                        var now = DateTime.UtcNow;
                        stateManager.RecordPendingRenameRetry(new PendingRenameRetry
                        {
                            DestPath = destPath,
                            OldPath = sourcePath,
                            CloudId = sourceId,
                            NewName = newName,
                            SourceKey = srcKey,
                            Attempts = 0,
                            LastAttemptUtc = now,
                            FirstFailedUtc = now,
                        });
                        _logger?.LogInformation(
                            "Drive Rename failed — queued cloud-rename retry (operationId={OperationId}) src='{Src}' dst='{Dst}'",
                            operationId, sourcePath, destPath);
                    }
                    catch (Exception qex)
                    {
                        _logger?.LogWarning(qex,
                            "Failed to queue cloud-rename retry for '{Dst}'", destPath);
                    }
                }

                // Re-key or remove the source records for rename/move once the cloud op settled.
                try
                {
                    // Each cleanup step has its own try, so one failing step does not skip the
                    // state restore and history update that follow.
                    FinalizeMigration(stateManager, operation, sourcePath, destPath, sourceSubtree, isFolder, cloudOpSucceeded);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex,
                        "FinalizeMigration failed (operationId={OperationId}) src='{Src}' dst='{Dst}' — continuing cleanup",
                        operationId, sourcePath, destPath);
                }

                // Guarded paths are restored to their captured state (Normal when none was
                // captured) unless they are also a destination path, whose state is settled below.
                var authoritativeDestinationPaths = BuildAuthoritativeDestinationPathSet(
                    destPath,
                    destPaths.Select(info => info.DestPath));
                foreach (var p in guardedPaths)
                {
                    if (ShouldRestoreGuardedPathToNormal(authoritativeDestinationPaths, p))
                    {
                        var restoreState = preGuardStates.TryGetValue(p, out var capturedState)
                            ? SettledState(capturedState, FileState.Normal)
                            : FileState.Normal;
                        try { stateManager.SetState(p, restoreState); }
                        catch (Exception ex)
                        {
                            _logger?.LogWarning(ex, "Failed to restore state for '{Path}' (background cleanup)", p);
                        }
                    }
                }
                foreach (var destInfo in destPaths)
                {
                    try
                    {
                        // Folder copy failures drop the rows without a Deleted announcement; only
                        // file destinations publish the removal.
                        if (operation == OperationKind.Copy && !cloudOpSucceeded)
                        {
                            // A failed copy drops its destination records; only file
                            // destinations announce the removal.
                            DropFailedCopyDestination(stateManager, destInfo.DestPath, announceRemoval: !isFolder);
                            if (!isFolder)
                                _logger?.LogInformation(
                                    "Drive Copy failed — destination dropped and its removal announced (operationId={OperationId}) dst='{Dst}'",
                                    operationId, destInfo.DestPath);
                        }
                        else
                        {
                            // Copy: always Temporary. Move/Rename: the captured source state.
                            var settleState = operation == OperationKind.Copy ? FileState.Temporary : destInfo.OriginalSourceState;
                            // An in-flight transient state is never re-applied.
                            if (settleState == FileState.RenameDeleting || settleState == FileState.Renaming)
                            {
                                _logger?.LogWarning(
                                    "Drive {Operation}: refusing to settle '{Path}' at the in-flight state {State} (operationId={OperationId}); leaving the record as it stands.",
                                    operation, destInfo.DestPath, settleState, operationId);
                                continue;
                            }
                            stateManager.SetState(destInfo.DestPath, settleState);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex, "Failed to restore state for migrated path '{Path}'", destInfo.DestPath);
                    }
                }

                // Copy: settle the top-level destination record when it was not among the
                // pre-migrated records — Temporary on success, dropped on failure.
                if (operation == OperationKind.Copy
                    && !destPaths.Any(dest => string.Equals(dest.DestPath, destPath, StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        if (cloudOpSucceeded)
                            stateManager.SetState(destPath, FileState.Temporary);
                        else
                        {
                            DropFailedCopyDestination(stateManager, destPath, announceRemoval: !isFolder);
                            if (!isFolder)
                                _logger?.LogInformation(
                                    "Drive Copy failed — destination dropped and its removal announced (operationId={OperationId}) dst='{Dst}'",
                                    operationId, destPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex, "Failed to settle copy destination '{Path}'", destPath);
                    }
                }

                if (historyRecord != null && !string.IsNullOrEmpty(token))
                {
                    var endUtc = DateTime.UtcNow;
                    historyRecord.TransferStatus = terminalException == null
                        ? TransferStatus.Completed
                        : TransferStatus.Failed;
                    historyRecord.EndDate = endUtc;
                    // completedCount and failedCount are read without Interlocked. Progress
                    // callbacks can still be running on other threads when this executes.
                    historyRecord.TransferredSize = Interlocked.Read(ref totalBytes);
                    historyRecord.TransferredObjects = completedCount;
                    historyRecord.FailedObjects = failedCount;
                    // Speed is computed only when bytes moved, and the duration is floored at 1
                    // second. For example, 5,000,000 bytes in 0.2 seconds records 5,000,000 bytes
                    // per second rather than 25,000,000.
                    if (historyRecord.TransferredSize > 0)
                    {
                        var seconds = Math.Max(1, (endUtc - historyRecord.StartDate).TotalSeconds);
                        historyRecord.AverageSpeed = historyRecord.TransferredSize / seconds;
                    }
                    historyRecord.ErrorMessage = terminalException?.Message;
                    try
                    {
                        await _transferHistoryService.UpdateStatus(historyRecord, token);
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex, "Failed to update drive {Operation} transfer history", operation);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the set of normalized destination paths of an operation: the top-level
        /// destination and every captured destination path.
        /// </summary>
        internal static HashSet<string> BuildAuthoritativeDestinationPathSet(
            string topLevelDestinationPath,
            IEnumerable<string> capturedDestinationPaths)
        {
            // Empty normalized paths are skipped, so a null destination never ends up in the set.
            void AddNormalized(HashSet<string> paths, string path)
            {
                var normalized = FileStateManager.NormalizePath(path);
                if (!string.IsNullOrEmpty(normalized))
                {
                    paths.Add(normalized);
                }
            }

            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddNormalized(paths, topLevelDestinationPath);
            if (capturedDestinationPaths is not null)
            {
                foreach (var path in capturedDestinationPaths)
                {
                    AddNormalized(paths, path);
                }
            }
            return paths;
        }

        /// <summary>
        /// A guarded path is restored (to its captured state, else Normal) only when its
        /// normalized form is not one of the operation's destination paths.
        /// </summary>
        internal static bool ShouldRestoreGuardedPathToNormal(
            ISet<string> authoritativeDestinationPaths,
            string guardedPath)
        {
            var normalized = FileStateManager.NormalizePath(guardedPath);
            // An unnormalizable path or a missing set always restores to Normal.
            return string.IsNullOrEmpty(normalized)
                || authoritativeDestinationPaths is null
                || !authoritativeDestinationPaths.Contains(normalized);
        }

        private ICloudDriveService FindCloudDriveByPath(string path)
        {
            // Both sides get exactly one trailing separator before the prefix test, so a drive
            // mounted at "D:\Cloud" does not claim "D:\CloudOther\file". The first registered
            // drive that matches wins, so overlapping mount roots depend on registry order.
            string normalised = $"{path.TrimEnd('/', '\\')}{Path.DirectorySeparatorChar}";
            return _driveRegistry.CloudDriveServices.FirstOrDefault(
                t => normalised.StartsWith(
                    $"{t.CloudInfo.LocalPath.TrimEnd('/', '\\')}{Path.DirectorySeparatorChar}",
                    StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Releases the claims <see cref="ExecuteAsync"/>'s setup phase had already made when it
        /// fails before the operation task is started: guarded paths get their captured states
        /// back, pre-migrated destination records are removed, and a destination record the copy
        /// created is removed. Errors are logged and swallowed so the original exception surfaces.
        /// </summary>
        private void ReleaseOperationSetup(
            IFileStateManager stateManager,
            OperationKind operation,
            string destPath,
            bool destRecordCreated,
            Dictionary<string, FileState> preGuardStates,
            List<DestRecordInfo> destPaths)
        {
            foreach (var kvp in preGuardStates)
            {
                try
                {
                    stateManager.SetState(kvp.Key, kvp.Value);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Failed to release the guard on '{Path}'", kvp.Key);
                }
            }

            foreach (var destInfo in destPaths)
            {
                try
                {
                    stateManager.Remove(destInfo.DestPath);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Failed to drop the pre-migrated destination record '{Path}'", destInfo.DestPath);
                }
            }

            if (operation == OperationKind.Copy && destRecordCreated)
            {
                try
                {
                    stateManager.Remove(destPath);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Failed to drop the claimed destination record '{Path}'", destPath);
                }
            }
        }

        /// <summary>
        /// Drops a failed copy's destination record. With <paramref name="announceRemoval"/> a
        /// Deleted record is written first so observers learn of the removal.
        /// </summary>
        private static void DropFailedCopyDestination(IFileStateManager stateManager, string destPath, bool announceRemoval)
        {
            // The Deleted record is written with synchronizeEvents before the removal, so
            // observers see the deletion before the row disappears.
            if (announceRemoval)
            {
                var pre = stateManager.Get(destPath);
                var now = DateTime.UtcNow;
                stateManager.Add(new FileStateModel
                {
                    Path = destPath,
                    State = FileState.Deleted,
                    IsDirectory = pre?.IsDirectory ?? false,
                    Size = 0,
                    LastModifiedDateUtc = now,
                    LastReadWriteDateUtc = now,
                }, invokeEvent: true);
            }
            stateManager.Remove(destPath);
        }

        /// <summary>
        /// Build the list of paths the guard should flip to Renaming for this operation.
        /// The source (and for folders its subtree) is guarded for Move/Rename; the destination
        /// and, for folders, its existing subtree are always guarded.
        /// </summary>
        private static List<string> ComputeGuardedPaths(
            IFileStateManager stateManager,
            OperationKind operation,
            string sourcePath,
            string destPath,
            bool isFolder)
        {
            var paths = new List<string>(capacity: 16);

            // Copy never guards the source, so the source stays readable and syncable during a
            // copy.
            if (operation != OperationKind.Copy)
            {
                paths.Add(sourcePath);
            }
            paths.Add(destPath);

            if (isFolder)
            {
                if (operation != OperationKind.Copy)
                {
                    foreach (var child in stateManager.GetByPathPrefix(sourcePath))
                    {
                        // These comparisons are ordinal and case-sensitive, unlike the
                        // case-insensitive path handling elsewhere. A root row whose stored case
                        // differs is added a second time.
                        if (!string.Equals(child.Path, sourcePath, StringComparison.Ordinal))
                        {
                            paths.Add(child.Path);
                        }
                    }
                }
                foreach (var existingDest in stateManager.GetByPathPrefix(destPath))
                {
                    if (!string.Equals(existingDest.Path, destPath, StringComparison.Ordinal))
                    {
                        paths.Add(existingDest.Path);
                    }
                }
            }

            return paths;
        }

        /// <summary>
        /// Translates a path UNDER an old folder root to its location under the new folder root.
        /// A path that is not under the old root is returned unchanged.
        /// </summary>
        private static string TranslateChildPath(string childPath, string oldRoot, string newRoot)
        {
            var sep = Path.DirectorySeparatorChar;
            // A child path is treated as under the old root only when the character right after
            // the prefix is a separator, so a sibling such as "C:\a\oldX" is not re-rooted when
            // the old root is "C:\a\old". The comparison is ordinal, so a root that differs only
            // in case is not matched and the path comes back unchanged.
            var oldRootTrimmed = oldRoot?.TrimEnd(sep, '/') ?? string.Empty;
            // Not actually this root's child (sibling with the same prefix, e.g. /oldX)
            if (!childPath.StartsWith(oldRootTrimmed, StringComparison.Ordinal)
                || (childPath.Length != oldRootTrimmed.Length && childPath[oldRootTrimmed.Length] != sep
                    && childPath[oldRootTrimmed.Length] != '/'))
            {
                return childPath;
            }
            // The relative tail keeps its leading separator, which is then stripped. For example,
            // "C:\a\old\x\y.txt" with old root "C:\a\old" and new root "C:\b\new" becomes
            // "C:\b\new\x\y.txt", and the root itself maps to "C:\b\new".
            var childRelative = childPath.Substring(oldRootTrimmed.Length);
            var newRootTrimmed = newRoot.TrimEnd(sep, '/');
            var relativeAfterSep = childRelative.TrimStart(sep, '/');
            if (string.IsNullOrEmpty(relativeAfterSep))
            {
                return newRootTrimmed;
            }
            return $"{newRootTrimmed}{sep}{relativeAfterSep}";
        }

        /// <summary>
        /// Re-roots a folder subtree that has no cloud id yet to a new destination path. Records
        /// at <paramref name="sourcePath"/> and descendants are removed and re-added at the
        /// destination with state Uploading, no id and ParentId resolved for the new parent.
        /// </summary>
        private static void ReRootPendingCreateSubtree(
            IFileStateManager stateManager,
            ICloudInfo cloudInfo,
            string sourcePath,
            string destPath)
        {
            var subtree = new List<FileStateModel>();
            var sourceRec = stateManager.Get(sourcePath);
            if (sourceRec != null)
            {
                subtree.Add(sourceRec);
            }
            // The trailing separator restricts the prefix query to descendants; the root record
            // was fetched on its own above.
            subtree.AddRange(stateManager.GetByPathPrefix(sourcePath + Path.DirectorySeparatorChar));

            // Every record is removed first, then all are re-added, so a destination path that
            // overlaps the source subtree is not removed after being re-added.
            foreach (var rec in subtree)
            {
                stateManager.Remove(rec.Path);
            }

            var cloudRootTrimmed = cloudInfo.LocalPath?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            var now = DateTime.UtcNow;
            foreach (var rec in subtree)
            {
                var newPath = TranslateChildPath(rec.Path, sourcePath, destPath);
                var newPathTrimmed = newPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var newParentPath = Directory.GetParent(newPathTrimmed)?.FullName;
                var newParentId = "";
                // On a parent-style cloud, a new parent directly under the drive root uses
                // StorageId. Otherwise the parent's record id is used, and "" if the parent has
                // none yet, for example a parent re-rooted in the same pass that is itself
                // awaiting creation.
                if (cloudInfo.IsParentStyle && newParentPath != null)
                {
                    if (cloudRootTrimmed != null
                        && string.Equals(
                            newParentPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                            cloudRootTrimmed,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        newParentId = cloudInfo.StorageId;
                    }
                    else
                    {
                        newParentId = stateManager.Get(newParentPath)?.Id ?? "";
                    }
                }

                // Ids are dropped because nothing in the subtree exists in the cloud yet. The
                // pending create then runs from the new paths.
                stateManager.Add(rec with
                {
                    Path = newPath,
                    State = FileState.Uploading,
                    Id = null,
                    ParentId = newParentId,
                    ObjectName = Path.GetFileName(newPathTrimmed),
                    LastReadWriteDateUtc = now,
                }, invokeEvent: true);
            }
        }

        /// <summary>
        /// Cheap local check: looks like a composite cloud id ("vPath$name[$latest]") rather
        /// than a path-style id.
        /// </summary>
        private static bool IsCompositeContainerId(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return false;
            // At least one '$' separator with non-empty first and second segments.
            var segments = id.Split('$');
            return segments.Length >= 2 && segments[0].Length > 0 && segments[1].Length > 0;
        }

        /// <summary>
        /// The state a destination settles to: the captured source state, or
        /// <paramref name="settledFallbackState"/> when the captured state was an in-flight
        /// rename state.
        /// </summary>
        private static FileState SettledState(FileState capturedState, FileState settledFallbackState)
        {
            return capturedState is FileState.RenameDeleting or FileState.Renaming
                ? settledFallbackState
                : capturedState;
        }

        /// <summary>
        /// Pre-inserts destination records in the State DB at FileState.Renaming so the pending
        /// operation shows in the UI immediately. For folder operations the entire source subtree
        /// is mirrored to the destination path.
        /// </summary>
        /// <returns>Each destination path with the state it settles to once the cloud op
        /// completes.</returns>
        private static List<DestRecordInfo> PreMigrateAddDestRecords(
            IFileStateManager stateManager,
            OperationKind operation,
            string sourcePath,
            string destPath,
            FileStateModel srcRecord,
            IReadOnlyList<FileStateModel> sourceSubtree,
            bool isFolder,
            string destContainerId,
            FileState settledFallbackState)
        {
            var result = new List<DestRecordInfo>();
            var now = DateTime.UtcNow;

            if (!isFolder)
            {
                if (srcRecord == null)
                {
                    return result;
                }

                // Rename/move keep the source id on the destination; a copy's destination is a
                // new object, so it gets no id.
                string preMigParent = (operation == OperationKind.Move
                    && IsCompositeContainerId(destContainerId))
                    ? destContainerId
                    : srcRecord.ParentId;
                var preMigratedDest = new FileStateModel
                {
                    Path = destPath,
                    Id = operation == OperationKind.Copy ? null : srcRecord.Id,
                    ParentId = preMigParent,
                    ObjectName = Path.GetFileName(destPath),
                    State = FileState.Renaming,
                    Size = srcRecord.Size,
                    LastModifiedDateUtc = now,
                    LastReadWriteDateUtc = now,
                    IsDirectory = srcRecord.IsDirectory,
                };

                stateManager.Add(preMigratedDest, invokeEvent: true);
                // Settle back to the source's captured state when the cloud op completes.
                result.Add(new DestRecordInfo { DestPath = destPath, OriginalSourceState = SettledState(srcRecord.State, settledFallbackState) });
                return result;
            }

            // Folder: pre-create destination subtree mirror of sourceSubtree (source row at
            // destPath plus every descendant translated to destPath).
            foreach (var child in sourceSubtree)
            {
                var childNewPath = TranslateChildPath(child.Path, sourcePath, destPath);
                // The root row is always a folder; descendants keep their own IsDirectory flag.
                bool childIsFolderRow = string.Equals(
                    child.Path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    sourcePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    StringComparison.Ordinal);
                var preMigratedChild = new FileStateModel
                {
                    Path = childNewPath,
                    Id = operation == OperationKind.Copy ? null : child.Id,
                    ParentId = child.ParentId,
                    ObjectName = Path.GetFileName(childNewPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
                    State = FileState.Renaming,
                    Size = child.Size,
                    LastModifiedDateUtc = now,
                    LastReadWriteDateUtc = now,
                    IsDirectory = childIsFolderRow || child.IsDirectory,
                };

                stateManager.Add(preMigratedChild, invokeEvent: true);
                // Settle back to the source's captured state when the cloud op completes.
                result.Add(new DestRecordInfo { DestPath = childNewPath, OriginalSourceState = SettledState(child.State, settledFallbackState) });
            }
            return result;
        }

        /// <summary>
        /// Re-keys or removes source state-manager records after a rename or move, whether the
        /// cloud op succeeded or not. No-op for copy. Only records that still carry the captured
        /// identity or an in-flight rename state are touched.
        /// </summary>
        private static void FinalizeMigration(
            IFileStateManager stateManager,
            OperationKind operation,
            string sourcePath,
            string destPath,
            IReadOnlyList<FileStateModel> sourceSubtree,
            bool isFolder,
            bool cloudOpSucceeded)
        {
            if (operation == OperationKind.Copy)
            {
                return;
            }

            // On cloud success every captured source record with an id is marked as a local
            // rename.
            if (cloudOpSucceeded)
            {
                // Marking is keyed by the captured id and the old path, before the source rows are
                // removed below.
                foreach (var child in sourceSubtree)
                {
                    if (!string.IsNullOrEmpty(child.Id))
                    {
                        stateManager.MarkLocalRename(child.Id, child.Path);
                    }
                }
            }

            if (!isFolder)
            {
                var finalizeSource = sourceSubtree.Count > 0 ? sourceSubtree[0] : null;
                RemoveSourceRecord(stateManager, finalizeSource, sourcePath, cloudOpSucceeded);
            }
            else
            {
                var sourceNormalized = FileStateManager.NormalizePath(sourcePath);
                foreach (var child in sourceSubtree)
                {
                    // Only the root row of a successful folder rename goes through
                    // ApplyCloudRename. Moves and the descendants of a rename go through
                    // RemoveSourceRecord.
                    if (string.Equals(FileStateManager.NormalizePath(child.Path), sourceNormalized, StringComparison.OrdinalIgnoreCase)
                        && cloudOpSucceeded
                        && operation == OperationKind.Rename
                        && !string.IsNullOrEmpty(destPath))
                    {
                        var currentSourceChild = stateManager.Get(sourcePath);
                        if (currentSourceChild is not null
                            && ((!string.IsNullOrEmpty(child.Id)
                                    && string.Equals(currentSourceChild.Id, child.Id, StringComparison.Ordinal))
                                || currentSourceChild.State is FileState.Renaming or FileState.RenameDeleting))
                        {
                            var renamed = new FileStateModel
                            {
                                Path = destPath,
                                State = child.State,
                                IsDirectory = true,
                                Id = child.Id,
                                ParentId = child.ParentId,
                                ObjectName = Path.GetFileName(destPath),
                                Size = child.Size,
                                LastModifiedDateUtc = child.LastModifiedDateUtc,
                                LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime(),
                            };
                            // If ApplyCloudRename returns false, the code falls through to the
                            // plain identity-checked removal.
                            if (stateManager.ApplyCloudRename(sourcePath, renamed))
                            {
                                // Announce the removal of the old path, then drop it.
                                stateManager.Add(new FileStateModel
                                {
                                    Path = sourcePath,
                                    State = FileState.Deleted,
                                    IsDirectory = true,
                                    Size = child.Size,
                                    LastModifiedDateUtc = DateTime.UtcNow.ToUniversalTime(),
                                    LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime(),
                                }, invokeEvent: true);
                                stateManager.Remove(sourcePath);
                                continue;
                            }
                        }
                    }
                    RemoveSourceRecord(stateManager, child, child.Path, cloudOpSucceeded);
                }
            }
        }

        /// <summary>
        /// Removes the record at <paramref name="path"/> only if it still has the captured
        /// identity or an in-flight rename state, so a concurrent replacement survives. On cloud
        /// success the removal is announced with a Deleted record first.
        /// </summary>
        private static void RemoveSourceRecord(
            IFileStateManager stateManager,
            FileStateModel record,
            string path,
            bool cloudOpSucceeded)
        {
            var currentSource = stateManager.Get(path);
            if (currentSource is null)
            {
                return;
            }

            // The identity test needs a non-empty captured id. A record without an id is removed
            // only while it is still in an in-flight rename state.
            bool sameIdentity = !string.IsNullOrEmpty(record?.Id)
                && string.Equals(currentSource.Id, record.Id, StringComparison.Ordinal);
            bool inFlightRename = currentSource.State is FileState.Renaming or FileState.RenameDeleting;
            if (!sameIdentity && !inFlightRename)
            {
                return;
            }

            if (cloudOpSucceeded)
            {
                stateManager.Add(new FileStateModel
                {
                    Path = path,
                    State = FileState.Deleted,
                    IsDirectory = record?.IsDirectory ?? false,
                    Size = record?.Size ?? 0,
                    LastModifiedDateUtc = DateTime.UtcNow.ToUniversalTime(),
                    LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime(),
                }, invokeEvent: true);
            }
            stateManager.Remove(path);
        }

        private static Task NoOpAccountUpdate(CloudAccount a) => Task.CompletedTask;

        /// <summary>
        /// Resolves the id of the parent container of <paramref name="destPath"/>:
        /// <list type="bullet">
        ///   <item><description>No parent, or the parent is the cloud drive root — return
        ///     <see cref="ICloudInfo.StorageId"/>.</description></item>
        ///   <item><description>Otherwise — the parent's state-manager Id, which may be null
        ///     when there is no record or the folder is still being created.</description></item>
        /// </list>
        /// </summary>
        private static string? ResolveDestinationContainerId(IFileStateManager stateManager, ICloudInfo cloudInfo, string destPath)
        {
            // An empty destination path resolves to the drive's storage root id.
            if (string.IsNullOrEmpty(destPath)) return cloudInfo.StorageId;
            var parentPath = Path.GetDirectoryName(destPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.IsNullOrEmpty(parentPath)) return cloudInfo.StorageId;

            var parentTrimmed = parentPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var cloudRootTrimmed = (cloudInfo.LocalPath ?? string.Empty)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.Equals(parentTrimmed, cloudRootTrimmed, StringComparison.OrdinalIgnoreCase))
            {
                return cloudInfo.StorageId; // drive root
            }
            // A missing parent record and a record with no id both return null.
            return stateManager.Get(parentPath)?.Id;
        }

        /// <summary>
        /// Polls until the destination's parent container id is available or the wait window
        /// elapses.
        /// </summary>
        /// <returns>The resolved container id, or <c>null</c> when none became available.</returns>
        private static async Task<string?> WaitForDestinationContainerIdAsync(
            IFileStateManager stateManager,
            ICloudInfo cloudInfo,
            string destPath)
        {
            var deadline = DateTime.UtcNow + DestinationContainerIdWait;
            // The first check happens after one poll interval, so even an id that is already
            // available costs a one-second delay.
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(DestinationContainerIdPollInterval);
                var id = ResolveDestinationContainerId(stateManager, cloudInfo, destPath);
                if (!string.IsNullOrEmpty(id))
                {
                    return id;
                }
            }
            return null;
        }

        /// <summary>
        /// Key for the recent still-unsettled sources: drive id + source path.
        /// </summary>
        private static string UnsettledSourceKey(ICloudInfo? cloudInfo, string sourcePath)
            => (cloudInfo?.Id ?? string.Empty) + "|" + sourcePath;

        /// <summary>
        /// True while a recent observation recorded the source as still
        /// <see cref="FileState.Uploading"/> and that observation is younger than the settle
        /// window. Expired entries are evicted on access.
        /// </summary>
        private bool HasFreshUnsettledVerdict(string key)
        {
            if (!_unsettledCopySources.TryGetValue(key, out var observedAt))
            {
                return false;
            }
            // The freshness window reuses the 60-second settle wait, so a refusal lasts at most as
            // long as one full wait.
            if (DateTime.UtcNow - observedAt < SourceUploadSettleWait)
            {
                return true;
            }
            _unsettledCopySources.TryRemove(key, out _);
            return false;
        }

        /// <summary>
        /// Best-effort sweep of expired verdicts so one-shot sources cannot accumulate between
        /// accesses.
        /// </summary>
        private void PruneUnsettledCopySources()
        {
            var cutoff = DateTime.UtcNow - SourceUploadSettleWait;
            // Removing entries while enumerating is allowed on ConcurrentDictionary; the
            // enumeration just may not reflect the removals.
            foreach (var entry in _unsettledCopySources)
            {
                if (entry.Value < cutoff)
                {
                    _unsettledCopySources.TryRemove(entry.Key, out _);
                }
            }
        }

        /// <summary>
        /// Polls the copy source's tracked state while it stays <see cref="FileState.Uploading"/>:
        /// <list type="bullet">
        ///   <item><description><see cref="SourceSettleOutcome.Settled"/> — the record is gone or
        ///     no longer Uploading.</description></item>
        ///   <item><description><see cref="SourceSettleOutcome.Abandoned"/> — the drive is
        ///     <see cref="RunnableServiceStatus.Canceled"/> or
        ///     <see cref="RunnableServiceStatus.Orphaned"/>.</description></item>
        ///   <item><description><see cref="SourceSettleOutcome.TimedOut"/> — the wait window
        ///     elapsed.</description></item>
        /// </list>
        /// </summary>
        private static async Task<SourceSettleOutcome> WaitForSourceUploadToSettleAsync(
            ICloudDriveService drive,
            IFileStateManager stateManager,
            string sourcePath)
        {
            var deadline = DateTime.UtcNow + SourceUploadSettleWait;

            while (true)
            {
                var record = stateManager.Get(sourcePath);
                // A missing record counts as settled, so a source deleted mid-wait lets the copy
                // proceed and fail at the provider instead.
                if (record is null || record.State != FileState.Uploading)
                {
                    return SourceSettleOutcome.Settled;
                }
                if (drive.Status is RunnableServiceStatus.Canceled or RunnableServiceStatus.Orphaned)
                {
                    return SourceSettleOutcome.Abandoned;
                }
                // The deadline is checked before the delay, so the final check can land up to one
                // poll interval past 60 seconds.
                if (DateTime.UtcNow >= deadline)
                {
                    return SourceSettleOutcome.TimedOut;
                }

                await Task.Delay(SourceUploadSettlePollInterval);
            }
        }

        /// <summary>
        /// Outcome of the copy source-settle wait.
        /// </summary>
        private enum SourceSettleOutcome
        {
            /// <summary>Source's state left Uploading — proceed with the copy.</summary>
            Settled,

            /// <summary>Wait window elapsed with the source still Uploading.</summary>
            TimedOut,

            /// <summary>Drive stopped while waiting.</summary>
            Abandoned
        }

        /// <summary>
        /// Fallback cloud-id recovery for a source whose id is missing: lists the source's
        /// PARENT container and returns the id of the single child matching the source's name
        /// and kind, or <c>null</c> when there is no parent id, no match or more than one match.
        /// </summary>
        private static async Task<string?> TryRecoverIdByListingParent(
            ICloudProviderService provider,
            IFileStateManager stateManager,
            ICloudInfo cloudInfo,
            string bucket,
            string sourcePath,
            bool isFolder,
            CancellationToken ct)
        {
            // This reuses the destination resolver on the source path, so it returns the source's
            // parent id, or the storage root when the parent is the drive root.
            var parentContainerId = ResolveDestinationContainerId(stateManager, cloudInfo, sourcePath);
            if (string.IsNullOrEmpty(parentContainerId))
            {
                // No parent container id — nothing to list.
                return null;
            }

            var sourceLeaf = Path.GetFileName(sourcePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.IsNullOrEmpty(sourceLeaf))
            {
                return null;
            }

            // The listing takes the parent folder in cloud-key form.
            var parentLocalDir = Path.GetDirectoryName(sourcePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            var parentKey = string.IsNullOrEmpty(parentLocalDir) ? string.Empty : cloudInfo.PathToKey(parentLocalDir);

            var wantType = isFolder ? CloudStorageObjectType.DIRECTORY : CloudStorageObjectType.FILE;
            string? continuation = null;
            string? foundId = null;
            int matchCount = 0;
            do
            {
                var page = await provider.GetStorageObjects(
                    cloudInfo.Account, bucket, parentKey,
                    true, continuation, 1000, parentContainerId)
                    .ConfigureAwait(false);
                if (page?.Data != null)
                {
                    foreach (var obj in page.Data)
                    {
                        if (obj.Type != wantType)
                        {
                            continue;
                        }
                        // Name: the object's Name when present, otherwise the leaf of its local path.
                        var leafName = !string.IsNullOrEmpty(obj.Name)
                            ? obj.Name
                            : Path.GetFileName(cloudInfo.KeyToPath(obj.Path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                        // Names are matched ordinally and case-sensitively. A cloud object that
                        // differs only in case does not count as a match.
                        if (!string.Equals(leafName, sourceLeaf, StringComparison.Ordinal))
                        {
                            continue;
                        }
                        matchCount++;
                        // A second match returns null at once, even mid-page. An ambiguous name
                        // never yields an id.
                        if (matchCount > 1)
                        {
                            // Several candidates: ambiguous, recover nothing.
                            return null;
                        }
                        foundId = obj.Id;
                    }
                }
                continuation = page?.ContinuationToken;
            } while (!string.IsNullOrEmpty(continuation));

            // Only a single match is used.
            return matchCount == 1 ? foundId : null;
        }

        /// <summary>
        /// Wraps provider progress into <see cref="FileTransferProgress"/> for the operation and
        /// counts completed bytes and failures.
        /// </summary>
        private sealed class ProgressAdapter : IProgress<ITransferProgress>
        {
            private readonly IProgress<ITransferProgress> _inner;
            private readonly FileTransferMode _mode;
            private readonly ICloudInfo _cloudInfo;
            private readonly Action<long> _onCompleted;
            private readonly Action _onFailed;

            public ProgressAdapter(
                IProgress<ITransferProgress> inner,
                FileTransferMode mode,
                ICloudInfo cloudInfo,
                Action<long> onCompleted,
                Action onFailed)
            {
                _inner = inner;
                _mode = mode;
                _cloudInfo = cloudInfo;
                _onCompleted = onCompleted;
                _onFailed = onFailed;
            }

            public void Report(ITransferProgress value)
            {
                if (value is null)
                {
                    return;
                }

                // The Path field is left empty. Consumers get per-file progress by transfer id,
                // not by path.
                var adapted = new FileTransferProgress
                {
                    TransferId = value.TransferId,
                    TransferMode = _mode,
                    Status = value.Status,
                    StorageType = _cloudInfo?.StorageType ?? StorageType.Cloud,
                    Path = string.Empty,
                    Bytes = value.Bytes,
                    Size = value.Size,
                    Exception = value.Exception,
                    Speed = value.Speed,
                    Duration = value.Duration,
                    StartTimeUtc = value.StartTimeUtc,
                    ProgressTimeUtc = value.ProgressTimeUtc,
                    CloudInfo = _cloudInfo,
                };

                // The completed and failed counters fire once per report with that status. A
                // provider that reports Completed more than once for an item is counted each time.
                if (value.Status == TransferProgressStatus.Completed)
                {
                    _onCompleted?.Invoke(value.Bytes);
                }
                else if (value.Status == TransferProgressStatus.Failed)
                {
                    _onFailed?.Invoke();
                }

                _inner?.Report(adapted);
            }
        }

        private struct DestRecordInfo
        {
            public string DestPath;
            public FileState OriginalSourceState;
        }

        private enum OperationKind
        {
            Copy,
            Move,
            Rename
        }
    }
}
