using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading.Tasks.Dataflow;
using TorraRix.Cloud.Transfer;
using TorraRix.Desktop.Services.Models;
using Microsoft.Extensions.Logging;

namespace TorraRix.Desktop.Services.Core
{
    public class FileUploader
        : FileTransferBase, Core.IFileUploader
    {
        private readonly BufferBlock<FileStateChangeEventArgs> _changes = new();
        private readonly IFileEncryptor _fileEncryptor;
        private readonly FileSystemCircuitBreaker _circuitBreaker;
        private readonly FileAccessRetryPolicy _retryPolicy;

        // ASPH-192: per-path spin counter for the queue-parking mechanism. Each cycle of
        // "post back to _changes + receive again" increments the counter; transient
        // conditions (parent not yet synced, directory not yet on disk) should clear within
        // a few cycles. A path with a high count indicates a structural mismatch.
        // Cleared on successful progress.
        private readonly ConcurrentDictionary<string, int> _repostSpinCounts = new(StringComparer.OrdinalIgnoreCase);

        // ASPH-193: cancellation seams for superseded uploads. The in-flight upload's linked
        // CTS is registered here, keyed by the normalized local path, for as long as the
        // upload runs; CancelInFlightUpload cancels it.
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _inFlightUploads = new(StringComparer.OrdinalIgnoreCase);

        // Per-folder mutexes (ASPH-207 TOCTOU close). Guards the check-create-record span
        // in CreateFolderAsync for one folder path, so two create events for the same folder
        // cannot both pass the "already recorded" check while the first create has finished
        // cloud-side but hasn't recorded its Id locally yet.
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _folderCreateLocks = new(StringComparer.OrdinalIgnoreCase);

        // A directory the FSW 'Created' event sees may be transient — a staged `shutil.move` /
        // `robocopy` / `git` temp + swap that removes the dir again within milliseconds. Creating
        // it in the cloud anyway (ASPH-167) wastes API budget and leaves a dead remote record.
        // We wait up to this window and only create the folder if it still exists and is still
        // pending; content arriving underneath it ends the wait early.
        private static readonly TimeSpan DirectoryCreateDebounce = TimeSpan.FromSeconds(10);

        // A folder whose record was marked Deleting, or that was locally deleted, less than this
        // window ago is not re-created in the cloud.
        private static readonly TimeSpan RecentDeleteCreateRefusalWindow = TimeSpan.FromSeconds(30);

        private sealed class UploadCorrelationContext
        {
            private bool _captured;

            public string TransferId { get; private set; }

            public bool Capture(string path, FileStream uploadStream, ILogger logger)
            {
                // Capture runs once per context. A retried open reuses the first transfer id, so
                // every report for this upload shares it.
                if (_captured)
                {
                    return true;
                }

                var current = ExtensionUploadTransferId.ReadForOpenFile(
                    path,
                    uploadStream.SafeFileHandle,
                    logger,
                    out var unavailable);
                // When the id read is unavailable, the context stays uncaptured so the next open
                // attempt can try again. The caller turns this into an IOException that the retry
                // policy sees.
                if (unavailable)
                {
                    return false;
                }

                _captured = true;
                TransferId = current;
                return true;
            }
        }

        public FileUploader(IDirectoryWatcher watcher
            , TorraRix.Cloud.Transfer.ICloudProviderTransferService service
            , ICloudInfo cloudInfo
            , IFileEncryptor fileEncryptor
            , TransferOptions transferOptions
            , IFileOperationBudget budget
            , FileUploaderOptions uploadOptions
            , FileSystemCircuitBreaker circuitBreaker
            , ILoggerFactory loggerFactory
        ) : base(service, cloudInfo, transferOptions, budget, uploadOptions.Progress, loggerFactory.CreateLogger<FileUploader>())
        {
            UploadOptions = uploadOptions;
            Watcher = watcher ?? throw new ArgumentNullException(nameof(watcher));
            _fileEncryptor = fileEncryptor;
            _circuitBreaker = circuitBreaker ?? throw new ArgumentNullException(nameof(circuitBreaker));
            _retryPolicy = new FileAccessRetryPolicy(uploadOptions.MaxFileAccessRetries, uploadOptions.InitialRetryDelayMs, uploadOptions.MaxRetryDelayMs);

            // Only Uploading, Deleting and RenameDeleting states are queued. Every other state
            // change is ignored here.
            watcher.FileStateManager.StateChanged += FileStateManager_StateChanged;
        }

        /// <summary>
        /// Fires when a change to a shared drive has been pushed to the cloud.
        /// </summary>
        public event EventHandler<TorraRix.Desktop.Services.Models.SharedDriveNotification>? SharedDriveNotificationRaised;

        public IDirectoryWatcher Watcher { get; }

        private void FileStateManager_StateChanged(object? sender, FileStateChangeEventArgs e)
        {
            switch (e.State)
            {
                case FileState.Uploading:
                case FileState.Deleting:
                case FileState.RenameDeleting:
                    _changes.Post(e);
                    break;
            }
        }

        public FileUploaderOptions UploadOptions { get; }

        /// <summary>
        /// Cancels the currently in-flight upload for <paramref name="path"/> (ASPH-193
        /// supersede seam), if one is registered. Returns true when an in-flight upload was
        /// signalled.
        /// </summary>
        public bool CancelInFlightUpload(string path)
        {
            // The key is normalized in the same way as the one registered in UploadObjectAsync, so
            // different spellings of one path reach the same entry.
            var key = FileStateManager.NormalizePath(path);
            if (!string.IsNullOrEmpty(key) && _inFlightUploads.TryGetValue(key, out var cts))
            {
                // The token source may already be disposed if the upload ends between the lookup
                // and this call; that race is ignored and still reported as signalled.
                try { cts.Cancel(); } catch (ObjectDisposedException) { }
                return true;
            }

            return false;
        }

        protected override async ValueTask StartProcess(int processId, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                FileStateChangeEventArgs? change = null;
                // A fresh correlation context per event, so a transfer id captured for one file
                // never appears in another file's progress or failure report.
                var uploadCorrelation = new UploadCorrelationContext();
                try
                {
                    // Wait for file events
                    change = await _changes.ReceiveAsync(cancellationToken);
                    
                    // some times we need to wait till service is up and runing after restart
                    while (this.Status == Servives.RunnableServiceStatus.Paused)
                    {
                        await Task.Delay(1000, cancellationToken);
                    }
                    
                    // If circuit breaker is open, re-queue the change instead of blocking the loop.
                    // This prevents head-of-line blocking across all drives sharing this uploader.
                    if (!_circuitBreaker.AllowRequest())
                    {
                        if (change != null)
                        {
                            Logger?
                                .LogWarning("Circuit breaker open, re-queuing file for later: {Path}", change.Path);
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    await Task.Delay(_circuitBreaker.RecoveryTimeout, cancellationToken);
                                    _changes.Post(change);
                                }
                                catch (OperationCanceledException)
                                {
                                    // Cancellation token cancelled
                                }
                            }, cancellationToken);
                        }

                        continue;
                    }

                    // Gently sleep before any action.
                    await Task.Delay(100, cancellationToken);
                    
                    // Throttle concurrent cloud file operations for this drive
                    await Budget.WaitAsync(cancellationToken);
                    try
                    {
                        await TransferChangeAsync(change, cancellationToken, uploadCorrelation);
                        // Success is recorded only after a change completes without an exception.
                        // Re-queue returns and skipped deletes count as successes too.
                        _circuitBreaker.RecordSuccess();
                    }
                    finally
                    {
                        // The budget slot is released on every exit from the transfer, including
                        // exceptions, so one failed change cannot starve the drive's other
                        // operations.
                        Budget.Release();
                    }
                }
                catch (TorraRix.Error.TorraRixSecurityException ex) when (ex.ErrorCode == "ACCESS" || ex.ErrorCode == "NOT_FOUND")
                {
                    Logger?.LogError(ex, "Access/NotFound error for file transfer: {Path}", change?.Path);
                    SetFileStateToError(change);
                    ReportTransferFailed(change, ex, uploadCorrelation);
                }
                catch (OperationCanceledException)
                {
                    // Normal cancellation — don't log as error, don't mark file as error
                }
                catch (CircuitBreakerOpenException)
                {
                    // Re-queue the change once the breaker's recovery timeout has passed.
                    if (change != null)
                    {
                        Logger?.LogWarning("Circuit breaker open, re-queuing file for later: {Path}", change.Path);
                        // The change is copied into a local because the loop variable is reset on
                        // the next cycle, before the delayed re-post runs.
                        var capturedChange = change;
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await Task.Delay(_circuitBreaker.RecoveryTimeout, cancellationToken);
                                _changes.Post(capturedChange);
                            }
                            catch (OperationCanceledException) { }
                        }, cancellationToken);
                    }
                }
                catch (FileAccessRetryExhaustedException ex)
                {
                    Logger?.LogError(ex, "File access retries exhausted: {Path}", change?.Path);
                    SetFileStateToError(change);
                    ReportTransferFailed(change, ex, uploadCorrelation);
                }
                catch (FileNotFoundException ex)
                {
                    // File no longer exists (deleted/moved between detection and upload).
                    // Remove from state manager rather than marking as Error.
                    Logger?.LogWarning(ex, "File no longer exists, removing from state: {Path}", change?.Path);
                    // A missing file is not an error state. The record is dropped, so a later
                    // create event starts clean; the Failed report still closes the timeline
                    // entry.
                    ReportTransferFailed(change, ex, uploadCorrelation);
                    try
                    {
                        if (change != null)
                            Watcher.FileStateManager.Remove(change.Path);
                    }
                    catch (Exception removeEx)
                    {
                        Logger?.LogError(removeEx, "Failed to remove missing file state for: {Path}", change?.Path);
                    }
                }
                catch (DirectoryNotFoundException ex)
                {
                    // Directory no longer exists (deleted/moved between detection and upload)
                    Logger?.LogWarning(ex, "Directory no longer exists, removing from state: {Path}", change?.Path);
                    ReportTransferFailed(change, ex, uploadCorrelation);
                    try
                    {
                        if (change != null)
                            Watcher.FileStateManager.Remove(change.Path);
                    }
                    catch (Exception removeEx)
                    {
                        Logger?.LogError(removeEx, "Failed to remove missing directory state for: {Path}", change?.Path);
                    }
                }
                catch (Exception ex)
                {
                    // Only unclassified exceptions feed the breaker. The handled cases above never
                    // open it.
                    _circuitBreaker.RecordFailure();
                    Logger?.LogError(ex, "Unexpected error processing file transfer: {Path}", change?.Path);
                    SetFileStateToError(change);
                    ReportTransferFailed(change, ex, uploadCorrelation);
                }
            }
        }

        private void SetFileStateToError(FileStateChangeEventArgs? change)
        {
            if (change == null)
            {
                return;
            }

            try
            {
                // The Error state is set only when a record exists, so a record removed
                // mid-transfer is not recreated as Error.
                if (Watcher.FileStateManager.Get(change.Path) != null)
                {
                    Watcher.FileStateManager.Update(change.Path, FileState.Error, default);
                }
            }
            catch (Exception updateEx)
            {
                Logger?.LogError(updateEx, "Failed to set Error state for: {Path}", change.Path);
            }
        }

        private void ReportTransferFailed(FileStateChangeEventArgs? change, Exception ex, UploadCorrelationContext uploadCorrelation)
        {
            if (change == null)
            {
                return;
            }

            // Synthesize an error termination so consumers of progress cleanly walk the
            // operation off the timeline.
            Progress?.Report(new FileTransferProgress
            {
                Bytes = 0,
                Size = 0,
                Status = TransferProgressStatus.Failed,
                CloudInfo = CloudInfo,
                Path = change.Path,
                StorageType = CloudInfo.StorageType,
                TransferMode = FileTransferMode.Upload,
                Exception = ex,
                TransferId = uploadCorrelation.TransferId
            });
        }

        public override async Task StartAsync()
        {
            await Watcher.StartAsync();
            await base.StartAsync();
        }

        public override async Task StopAsync()
        {
            await Watcher.StopAsync();
            await base.StopAsync();
        }

        public override async ValueTask DisposeAsync()
        {
            await Watcher.DisposeAsync();
            await base.DisposeAsync();
        }

        /// <summary>
        /// Logs a re-post spin at first occurrence and every 100 cycles thereafter.
        /// See <see cref="_repostSpinCounts"/> for the rationale.
        /// </summary>
        private void NoteRepostSpin(string path, string waitingFor)
        {
            // The count starts at 1 and grows by one on each re-post. Logs appear at 1, 100, 200,
            // and so on, so a stuck path logs about once per hundred cycles instead of every
            // cycle.
            var count = _repostSpinCounts.AddOrUpdate(path, 1, (_, current) => current + 1);
            if (count == 1 || count % 100 == 0)
            {
                Logger?.LogDebug(
                    "Re-queued '{Path}' waiting for {WaitingFor} ({Count} re-posts so far).",
                    path, waitingFor, count);
            }
        }

        private async Task TransferChangeAsync(FileStateChangeEventArgs change, CancellationToken cancellationToken, UploadCorrelationContext uploadCorrelation)
        {
            // A directory event takes the folder-create path first. The code then carries on into
            // the upload branch below, where its record is normally Normal, so it is handled as a
            // file and uploaded.
            if (Directory.Exists(change.Path) && change.State == FileState.Uploading)
            {
                var target = Watcher.FileStateManager.Get(change.Path);

                var parent = Directory.GetParent(change.Path).FullName;

                // Parent-style Clouds (Egnyte) need the cloud-side Id of the parent folder to
                // nest the new folder under. While the folder's record carries no parent id,
                // take it from the parent's live record once the parent has a cloud Id, and
                // re-queue the event.
                if (CloudInfo.IsParentStyle && string.IsNullOrEmpty(target?.ParentId))
                {
                    var parentSnapshot = Watcher.FileStateManager.Get(parent);
                    if (!string.IsNullOrEmpty(parentSnapshot?.Id))
                    {
                        // The parent id is copied into the record but the event is still
                        // re-posted. The next receive re-reads the record and takes the create
                        // path.
                        Watcher.FileStateManager.UpdateParentId(change.Path, parentSnapshot.Id);
                    }
                    NoteRepostSpin(change.Path, "parent cloud id (directory create)");
                    _changes.Post(change);
                    return;
                }

                _repostSpinCounts.TryRemove(change.Path, out _);

                // Each wait is at most 500 ms, so the loop re-checks the record and the disk about
                // twenty times in the 10 s window, and once more if the clock runs out partway
                // through.
                if (DirectoryCreateDebounce > TimeSpan.Zero)
                {
                    // Debounce: wait up to DirectoryCreateDebounce for activity to settle. Content
                    // arriving under the dir ends the wait; a vanished or no longer pending dir
                    // drops the event.
                    var debounceDeadlineUtc = DateTime.UtcNow + DirectoryCreateDebounce;
                    while (DateTime.UtcNow < debounceDeadlineUtc)
                    {
                        var remaining = debounceDeadlineUtc - DateTime.UtcNow;
                        var step = remaining < TimeSpan.FromMilliseconds(500) ? remaining : TimeSpan.FromMilliseconds(500);
                        try
                        {
                            await Task.Delay(step, cancellationToken);
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation during the debounce drops the event silently, without
                            // progress or error state.
                            return;
                        }

                        var current = Watcher.FileStateManager.Get(change.Path);
                        // The event is dropped when the record has gone, is no longer a pending
                        // directory, or the directory no longer exists on disk. This is the
                        // transient-directory case.
                        if (current == null || !current.IsDirectory || current.State != FileState.Uploading || Directory.Exists(change.Path) == false)
                        {
                            return;
                        }

                        // Real content arrived under this dir: proceed with the create instead of
                        // waiting out the rest of DirectoryCreateDebounce.
                        if (Watcher.FileStateManager.GetByPathPrefix(change.Path + Path.DirectorySeparatorChar).Count > 0)
                        {
                            break;
                        }
                    }

                    // A final check after the wait. When the window ran out, the state was last
                    // read up to 500 ms earlier.
                    var confirmed = Watcher.FileStateManager.Get(change.Path);
                    if (confirmed == null || !confirmed.IsDirectory || confirmed.State != FileState.Uploading || Directory.Exists(change.Path) == false)
                    {
                        return;
                    }

                    // refresh target from the confirmed snapshot so the cloud create references the current record
                    target = confirmed;
                    parent = Directory.GetParent(change.Path).FullName;
                }

                // Generate progress event for folder creation
                Progress?.Report(new()
                {
                    Bytes = 0,
                    Size = 0,
                    Status = TransferProgressStatus.Pending,
                    CloudInfo = CloudInfo,
                    Path = change.Path,
                    StorageType = CloudInfo.StorageType,
                    TransferMode = FileTransferMode.Upload,
                    Speed = 0,
                    Exception = null
                });

                // The null-forgiving operator assumes a record exists. On a non-parent-style cloud
                // a directory with no record reaches this line with target null.
                await CreateFolderAsync(change.Path, parent, target!.ObjectName, target?.ParentId, cancellationToken);
                    
                
                Progress?.Report(new()
                {
                    Bytes = 0,
                    Size = 0,
                    Status = TransferProgressStatus.Completed,
                    CloudInfo = CloudInfo,
                    Path = change.Path,
                    StorageType = CloudInfo.StorageType,
                    TransferMode = FileTransferMode.Upload
                });
            }

            // The wrapper rewrites each inner progress report with this change's path and cloud
            // details. Mode is Delete only for a Deleting event, so RenameDeleting reports as
            // Upload.
            var prog = Progress == null ? null : new Progress<ITransferProgress>(p =>
            {
                Progress.Report(new()
                {
                    Bytes = p.Bytes,
                    Size = p.Size,
                    Status = p.Status,
                    CloudInfo = CloudInfo,
                    Path = change.Path,
                    StorageType = CloudInfo.StorageType,
                    TransferMode = change.State == FileState.Deleting
                        ? FileTransferMode.Delete
                        : FileTransferMode.Upload,
                    Speed = p.Speed,
                    Exception = p.Exception,
                    Duration = p.Duration,
                    StartTimeUtc = p.StartTimeUtc,
                    TransferId = uploadCorrelation.TransferId ?? p.TransferId,
                    ProgressTimeUtc = p.ProgressTimeUtc
                });
            });

            if (change.State == FileState.Deleting)
            {
                // When AllowDelete is off, a Deleting event finishes with nothing done: the record
                // stays Deleting and the caller then records success with the breaker.
                if (UploadOptions.AllowDelete)
                {
                    await DeleteObjectAsync(change, prog!, cancellationToken);
                }
            }
            else if (change.State == FileState.RenameDeleting)
            {
                // When OldPath is set this is a rename (file renamed on the local side).
                // Use MoveObjectAsync so the cloud stays in sync without a destructive delete.
                // Otherwise the object is deleted.
                if (!string.IsNullOrEmpty(change.OldPath))
                {
                    await MoveObjectAsync(change, prog!, cancellationToken);
                }
                else
                {
                    await DeleteObjectAsync(change, prog!, cancellationToken);
                }
            }
            else if (CloudInfo.PermissionType == Entities.ResourcePermissionType.View)
            {
                
                Progress?.Report(new()
                {
                    Bytes = 0,
                    Size = 0,
                    Status = TransferProgressStatus.Pending,
                    CloudInfo = CloudInfo,
                    Path = change.Path,
                    StorageType = CloudInfo.StorageType,
                    TransferMode = FileTransferMode.Upload,
                    TransferId = uploadCorrelation.TransferId
                });

                Progress?.Report(new()
                {
                    Bytes = 0,
                    Size = 0,
                    Status = TransferProgressStatus.Failed,
                    CloudInfo = CloudInfo,
                    Path = change.Path,
                    StorageType = CloudInfo.StorageType,
                    TransferMode = FileTransferMode.Upload,
                    Exception = new Exception("Access  denied."),
                    TransferId = uploadCorrelation.TransferId
                });

                // Remove and then Add replaces the record, so it carries no earlier id or state
                // into the Temporary entry.
                Watcher.FileStateManager.Remove(change.Path);

                Watcher.FileStateManager.Add(new()
                {
                    Path = change.Path,
                    State = FileState.Temporary,
                    LastModifiedDateUtc = DateTime.UtcNow.ToUniversalTime(),
                    LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime(),
                    Size = 0,
                }, invokeEvent: true);
            }
            else
            {
                var target = Watcher.FileStateManager.Get(change.Path);
                // A file event whose record is still a directory has not yet settled as a folder
                // on disk, so it is re-queued until the record changes.
                if (target?.IsDirectory == true)
                {
                    NoteRepostSpin(change.Path, "pending-create directory to land on disk");
                    _changes.Post(change);
                    return;
                }

                // Parent-style gate for files (ASPH-167): wait until the file's record carries
                // the cloud Id of its parent folder before attempting the upload.
                if (CloudInfo.IsParentStyle)
                {
                    if (string.IsNullOrEmpty(target?.ParentId))
                    {
                        var parentLocal = Path.GetDirectoryName(change.Path)!;
                        var parentSnapshot = Watcher.FileStateManager.Get(parentLocal);
                        if (!string.IsNullOrEmpty(parentSnapshot?.Id))
                        {
                            Watcher.FileStateManager.UpdateParentId(change.Path, parentSnapshot.Id);
                        }
                        NoteRepostSpin(change.Path, "parent cloud id (file upload)");
                        _changes.Post(change);
                        return;
                    }
                }

                // Otherwise transfer normally.
                _repostSpinCounts.TryRemove(change.Path, out _);
                // On a non-parent-style cloud, a missing record would make target null here.
                await UploadObjectAsync(change.Path, prog!, cancellationToken, target.ParentId, target.ObjectName, uploadCorrelation);
            }
        }
        
        private async Task UploadObjectAsync(string path, IProgress<ITransferProgress> progress, CancellationToken cancellationToken, string? parentId, string? name, UploadCorrelationContext uploadCorrelation)
        {
            var key = CloudInfo.PathToKey(path);

            // A re-upload of a known file supersedes its cloud object. Capture the old id now
            // and delete it after the new upload lands (see below), so that each save does not
            // leak the old object as a separate storage version. Only cloud-drive stores do
            // this; two-way (in-place) stores keep the old object.
            var priorState = Watcher.FileStateManager.Get(path);
            // The old id is read before the upload, because afterwards the record carries the new
            // object's id.
            var supersededCloudId = priorState?.Id;

            // The upload stream and its token source are released before the shared-drive
            // notification and the local-cache encryption below.
            ObjectMetadata so;
            {
                // The open waits at most FileAccessWaitTimeout. A timeout raises TimeoutException,
                // which the main loop treats as an unexpected failure.
                var openTask = OpenFileStream(path, uploadCorrelation, cancellationToken);
                FileStream openedStream;
                try
                {
                    openedStream = await openTask.WaitAsync(UploadOptions.FileAccessWaitTimeout, cancellationToken);
                }
                catch
                {
                    // The open may still complete after the wait ends; release its stream then.
                    _ = openTask.ContinueWith(t => t.Result.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
                    throw;
                }
                using var uploadStream = openedStream;

                cancellationToken.ThrowIfCancellationRequested();

                // ASPH-193: linked token for this upload attempt. It is cancelled after
                // UploadStallTimeout without progress, and it is registered in _inFlightUploads
                // so that CancelInFlightUpload can abort the upload of this exact path.
                using var stallCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // This first deadline covers the time until the first progress report; each later
                // report pushes it out again.
                stallCts.CancelAfter(UploadOptions.UploadStallTimeout);

                var inFlightKey = FileStateManager.NormalizePath(path);
                if (!string.IsNullOrEmpty(inFlightKey))
                {
                    // A second upload of the same path overwrites this entry, so a cancel then
                    // reaches only the newer upload.
                    _inFlightUploads[inFlightKey] = stallCts;
                }

                // ASPH-125: refresh the record's last read/write date at most every 5 minutes
                // while the upload is alive, so a long upload doesn't look stuck.
                DateTime lastHeartbeat = DateTime.UtcNow;
                var prog = progress == null ? null : new Progress<ITransferProgress>(p =>
                {
                    // Every progress report is a sign of life — push the stall deadline out.
                    try { stallCts.CancelAfter(UploadOptions.UploadStallTimeout); }
                    catch (ObjectDisposedException) { }

                    var now = DateTime.UtcNow;
                    // With a 5-minute heartbeat, a 30-minute upload touches the record about six
                    // times, whatever the progress rate.
                    if ((now - lastHeartbeat).TotalMinutes >= 5)
                    {
                        lastHeartbeat = now;
                        try
                        {
                            Watcher.FileStateManager.UpdateLastReadWriteDate(path);
                        }
                        catch (Exception)
                        {
                            // FSM path may have been removed mid-upload (e.g. concurrent delete).
                        }
                    }
                    progress.Report(p);
                });

                try
                {
                    so = await Service.UploadObjectAsync(CloudInfo.Account, CloudInfo.StorageName, key, uploadStream, TransferOptions, stallCts.Token, prog ?? progress, parentId, name);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // Our stall watchdog cancelled the upload (the outer token was not). Convert
                    // to a failure instead of a silent cancellation.
                    throw new TimeoutException($"Upload stalled (no progress for {UploadOptions.UploadStallTimeout.TotalMinutes} minutes): {path}");
                }
                finally
                {
                    if (!string.IsNullOrEmpty(inFlightKey))
                    {
                        // The key/value overload removes the entry only if it still holds this
                        // upload's source, so a newer upload registered for the path is left in
                        // place.
                        _inFlightUploads.TryRemove(new(inFlightKey, stallCts));
                    }
                }

                // Re-check state after the potentially long upload
                // The local client/watcher may have deleted the file (or marked it for deletion) during the upload
                var currentState = Watcher.FileStateManager.Get(path);
                if (currentState == null || currentState.State == FileState.Deleting ||
                    currentState.State == FileState.RenameDeleting || currentState.State == FileState.Deleted ||
                    currentState.State == FileState.Renaming ||
                    (CloudInfo.KeepFileAfterUpload && !File.Exists(path)))
                {
                    // File was deleted locally during the upload - clean up the uploaded cloud object
                    if (!string.IsNullOrEmpty(so.ObjectId))
                    {
                        try
                        {
                            // The delete targets the new object's id, so the superseded object
                            // from before the upload is left in place.
                            await Service.DeleteObjectAsync(CloudInfo.Account, CloudInfo.StorageName, key, cancellationToken, id: so.ObjectId);
                        }
                        catch (Exception ex)
                        {
                            Logger?.LogWarning(ex, "Failed to delete just-uploaded object for deleted path {Path}", path);
                        }
                    }
                    
                    Watcher.FileStateManager.Remove(path);
                    return;
                }

                if (CloudInfo.KeepFileAfterUpload)
                {
                    if (CloudInfo.StorageType == StorageType.CloudDrive)
                    {
                        // The local write time is set to the cloud's modified time, so the next
                        // comparison does not see the file as changed again.
                        FileTimestamps.SetLastWriteTimeFromUtc(path, so.ModifiedDateUtc);
                        Watcher.FileStateManager.Add(new()
                        {
                            Id = so.ObjectId,
                            Path = path,
                            State = FileState.Normal,
                            Size = so.Size,
                            LastModifiedDateUtc = so.ModifiedDateUtc,
                            LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime(),
                        }, invokeEvent: true);
                    }
                    else
                    {
                        var fi = new FileInfo(path);

                        Watcher.FileStateManager.Add(new()
                        {
                            Id = so.ObjectId,
                            Path = path,
                            State = FileState.Normal,
                            Size = fi.Length,
                            LastModifiedDateUtc = fi.LastWriteTimeUtc,
                            LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime(),
                        }, invokeEvent: false);
                        // Add skips a record whose size and time are unchanged, which is the usual
                        // case here, so the Uploading record is settled explicitly.
                        Watcher.FileStateManager.Update(path, FileState.Normal, fi.LastWriteTimeUtc);
                    }
                }
                else
                {
                    Watcher.FileStateManager.Add(new()
                    {
                        Id = so.ObjectId,
                        Path = path,
                        State = FileState.Temporary,
                        Size = so.Size,
                        LastModifiedDateUtc = so.ModifiedDateUtc,
                        LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime(),
                    }, invokeEvent: false);

                    // When local files are not kept, the record becomes a Temporary placeholder
                    // and the local copy is deleted after the upload.
                    File.Delete(path);
                }

                // Ensure state has cloud ID when upload returns it
                if (!string.IsNullOrEmpty(so.ObjectId))
                {
                    // SetCloudId runs after Add, so the record holds the new object id even if the
                    // Add is applied asynchronously.
                    Watcher.FileStateManager.SetCloudId(path, so.ObjectId);
                }

                // Supersede cleanup (cloud-drive stores only): the upload above replaced the
                // object that lived at this path. Delete the old object unless the re-read
                // record was removed, is being renamed or deleted, or now carries a different Id.
                // Deletes are best-effort (warning on failure).
                if (CloudInfo.StorageType == StorageType.CloudDrive
                    && !string.IsNullOrEmpty(supersededCloudId)
                    && !string.IsNullOrEmpty(so.ObjectId)
                    && !string.Equals(supersededCloudId, so.ObjectId, StringComparison.Ordinal))
                {
                    var latest = Watcher.FileStateManager.Get(path);
                    // Deleting is not in this list, so the supersede delete can still go ahead for
                    // a record that became Deleting after the upload.
                    if (latest == null || latest.State == FileState.RenameDeleting
                        || latest.State == FileState.Deleted || latest.State == FileState.Renaming
                        || !string.Equals(latest.Id, so.ObjectId, StringComparison.Ordinal))
                    {
                        Logger?.LogDebug(
                            "Skipping superseded-object delete of {SupersededId} for {Path}: record changed since upload (state {State}, id {RecordId}).",
                            supersededCloudId, path, latest?.State, latest?.Id);
                    }
                    else
                    {
                        try
                        {
                            await Service.DeleteObjectAsync(CloudInfo.Account, CloudInfo.StorageName, key, cancellationToken, id: supersededCloudId);
                            Logger?.LogInformation(
                                "Deleted superseded cloud object {SupersededId} after re-upload of {Path} (new object {NewId}).",
                                supersededCloudId, path, so.ObjectId);
                        }
                        catch (Exception ex)
                        {
                            Logger?.LogWarning(ex,
                                "Failed to delete superseded cloud object {SupersededId} after re-upload of {Path} (new object {NewId}); a duplicate may remain in the cloud.",
                                supersededCloudId, path, so.ObjectId);
                        }
                    }
                }
            }

            // The shared-drive notice and cache encryption run after the using scope, so the
            // upload stream is closed by then.
            if (CloudInfo.SharedDrive)
            {
                var notif = new SharedDriveNotification()
                {
                    ObjectKey = key,
                    SharedCloudDriveId = new Guid(CloudInfo.SharedDriveId),
                    LocalDriveId = new Guid(CloudInfo.Id),
                    Operation = SharedDriveOperation.Upload,
                    ModifiedDateUtc = so.ModifiedDateUtc,
                };
                SharedDriveNotificationRaised?.Invoke(this, notif);
            }

            if (CloudInfo.StorageType == StorageType.CloudDrive && CloudInfo.LocalCacheEncrypted && CloudInfo.KeepFileAfterUpload)
            {
                // The local cache is encrypted only after the upload has read the plaintext stream
                // and released it.
                await _fileEncryptor.Encrypt(path, uploadCorrelation.TransferId);
            }
        }

        /// <summary>
        /// ASPH-194: creates the cloud folder for a local directory inline and records it.
        /// Shares <see cref="CreateFolderAsync"/> and its per-folder lock with the event-driven
        /// create in <see cref="TransferChangeAsync"/>, so the two paths cannot double-create.
        /// On failure the local record is rolled back and the error propagates.
        /// </summary>
        public async Task CreateCloudFolderAsync(string localPath, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(localPath))
            {
                throw new ArgumentNullException(nameof(localPath));
            }

            var parentDirectoryPath = Path.GetDirectoryName(localPath);
            var folderName = Path.GetFileName(localPath);

            if (string.IsNullOrEmpty(parentDirectoryPath) || string.IsNullOrEmpty(folderName))
            {
                throw new ArgumentException($"Invalid local path for folder creation: '{localPath}'", nameof(localPath));
            }

            string parentId = "";
            if (CloudInfo.IsParentStyle)
            {
                // The drive's local root maps to the storage id; any deeper parent needs its own
                // recorded cloud id.
                if (string.Equals(parentDirectoryPath, CloudInfo.LocalPath, StringComparison.OrdinalIgnoreCase))
                {
                    parentId = CloudInfo.StorageId;
                }
                else
                {
                    parentId = Watcher.FileStateManager.Get(parentDirectoryPath)?.Id ?? "";
                }

                if (string.IsNullOrEmpty(parentId))
                {
                    // This error is thrown before any local record exists, so a caller can retry
                    // once the parent syncs.
                    throw new TorraRix.Error.TorraRixValidationException(
                        $"Parent folder is not yet synced to the cloud for '{localPath}'", "NOT_FOUND");
                }
            }

            // Record the directory's last write time, falling back to now when it is missing.
            var nowUtc = DateTime.UtcNow.ToUniversalTime();
            var lastModifiedUtc = nowUtc;
            try
            {
                if (Directory.Exists(localPath))
                {
                    lastModifiedUtc = new DirectoryInfo(localPath).LastWriteTime.ToUniversalTime();
                }
            }
            catch
            {
                // best-effort; folder may be racing with concurrent ops
            }

            // ASPH-194 / ASPH-180: refuse to re-create a folder that is being deleted (a fresh
            // Deleting record) or that was locally deleted within the refusal window.
            var createTarget = Watcher.FileStateManager.Get(localPath);
            // The two checks cover an in-progress delete (a fresh Deleting record) and a recent
            // local delete (the tombstone mark). Either stops a move-out or delete from being
            // undone by a re-create.
            if (IsFreshDeleteAtPath(createTarget) || Watcher.FileStateManager.WasRecentlyLocallyDeleted(localPath, RecentDeleteCreateRefusalWindow))
            {
                throw new TorraRix.Error.TorraRixValidationException(
                    $"Folder '{localPath}' is being deleted or was deleted moments ago; not re-creating it in the cloud", "NOT_FOUND");
            }

            if (createTarget != null)
            {
                // A stale rename or tombstone record at this path is cleared before the new
                // folder is recorded. Other states proceed to create.
                if (createTarget.State == FileState.Renaming || createTarget.State == FileState.RenameDeleting || createTarget.State == FileState.Deleted)
                {
                    Logger?.LogInformation(
                        "Clearing stale '{State}' record at recycled path '{Path}' before creating a new folder there.",
                        createTarget.State, localPath);
                    Watcher.FileStateManager.Remove(localPath);
                }
            }

            // Track the in-flight operation as an Uploading snapshot before the cloud call.
            Watcher.FileStateManager.Add(new()
            {
                Path = localPath,
                State = FileState.Uploading,
                Size = 0,
                LastModifiedDateUtc = lastModifiedUtc,
                LastReadWriteDateUtc = nowUtc,
                IsDirectory = true,
                ParentId = parentId,
                ObjectName = folderName,
            }, invokeEvent: false);

            try
            {
                // assumeNew skips the lookup for an existing folder, so each call to this method
                // creates a new cloud folder.
                await CreateFolderAsync(localPath, parentDirectoryPath, folderName, parentId, cancellationToken, assumeNew: true);
            }
            catch (Exception ex)
            {
                // Roll back so the method's contract (throws => no local record) holds.
                try
                {
                    Watcher.FileStateManager.Remove(localPath);
                }
                catch (Exception cleanupEx)
                {
                    Logger?.LogWarning(cleanupEx,
                        "Failed to remove in-flight Uploading state for '{Path}' after cloud create failure", localPath);
                }

                // Domain and cancellation exceptions pass through unchanged; anything else is
                // wrapped with the path in its message.
                if (ex is TorraRix.Error.TorraRixException || ex is OperationCanceledException)
                {
                    throw;
                }

                throw new TorraRix.Error.TorraRixException(
                    $"Failed to create cloud folder for '{localPath}': {ex.Message}", ex, Error.TorraRixExceptionLevel.Error);
            }
        }

        // A Deleting record stamped within the refusal window.
        private static bool IsFreshDeleteAtPath(FileStateModel? record)
        {
            if (record == null || record.State != FileState.Deleting)
            {
                return false;
            }

            var stampedAtUtc = FileTimestamps.NormalizeToUtc(record.StateChangedUtc ?? record.LastReadWriteDateUtc);
            // For a record stamped 20 s ago this returns true; for one stamped 31 s ago it returns
            // false.
            return DateTime.UtcNow - stampedAtUtc < RecentDeleteCreateRefusalWindow;
        }

        /// <summary>
        /// Creates a cloud folder and records it, serialized per folder path. Skips the create
        /// when the folder is already recorded Normal with a cloud Id, and adopts an existing
        /// cloud folder when one is found (by parent listing for parent-style clouds, by
        /// metadata lookup otherwise).
        /// </summary>
        private async Task CreateFolderAsync(string directoryPath, string parentDirectoryPath, string folderName, string parentId, CancellationToken cancellationToken, bool assumeNew = false)
        {
            var key = CloudInfo.PathToKey(parentDirectoryPath);
            // Ensure key ends with '/' for path-based subfolder creation (e.g. /Shared/)
            if (!string.IsNullOrEmpty(key))
            {
                // For parent "Shared" the key becomes "Shared/" and the folder key "Shared/Docs/".
                // An empty key for the root stays empty, so the folder key is just "Docs/".
                key = key.TrimEnd('/') + "/";
            }
            var folderKey = key + folderName.TrimEnd('/') + "/";

            // ASPH-207 TOCTOU close: serialize the check + create + record span per folder
            // path so concurrent 'Created' events for the same folder cannot both pass the
            // early-return.
            var folderCreateKey = FileStateManager.NormalizePath(directoryPath);
            // Lock entries are never removed, so the map grows by one semaphore for each distinct
            // folder path created.
            var createGate = _folderCreateLocks.GetOrAdd(folderCreateKey, _ => new SemaphoreSlim(initialCount: 1, maxCount: 1));
            await createGate.WaitAsync(cancellationToken);
            try
            {

            // Inexpensive in-process check: a previous event may have already created and
            // recorded this folder.
            var existingRow = Watcher.FileStateManager.Get(directoryPath);
            // Only a Normal directory record with an id skips the create. An Uploading record
            // still goes on to create.
            if (existingRow != null && existingRow.IsDirectory
                && existingRow.State == FileState.Normal
                && !string.IsNullOrEmpty(existingRow.Id))
            {
                Logger?.LogDebug("Folder '{Path}' already recorded Normal with cloud Id '{Id}' — skipping create.", directoryPath, existingRow.Id);
                return;
            }

            if (CloudInfo.IsParentStyle)
            {
                // ASPH-167: for parent-style clouds, look for an existing folder with this name
                // under the parent id and adopt it instead of creating a duplicate.
                if (!assumeNew)
                {
                    var existingFolderId = await TryFindExistingFolderIdAsync(key, folderName, parentId, cancellationToken);
                    if (!string.IsNullOrEmpty(existingFolderId))
                    {
                        Logger?.LogInformation("Folder '{Path}' already exists on cloud (id '{Id}') — adopting instead of creating a duplicate.", directoryPath, existingFolderId);
                        Watcher.FileStateManager.Add(new()
                        {
                            Id = existingFolderId,
                            Path = directoryPath,
                            State = FileState.Normal,
                            IsDirectory = true,
                            ObjectName = folderName,
                            ParentId = parentId,
                            Size = 0,
                            LastModifiedDateUtc = DateTime.UtcNow.ToUniversalTime(),
                            LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime()
                        }, invokeEvent: false);
                        // Re-key children against the adopted id.
                        if (CloudInfo.IsParentStyle)
                        {
                            Watcher.FileStateManager.UpdateParentIdForChildren(directoryPath, existingFolderId);
                        }
                        return;
                    }
                }
            }
            else
            {
                // Symmetric-path provider (ASPH-175 Part B): a previous attempt may have created
                // the folder even though its response was lost. Adopt it when its metadata
                // resolves.
                try
                {
                    // Any failure, including a lookup error that is not "not found", falls through
                    // to create. If the object really exists, a duplicate may then be made.
                    var existingMetadata = await Service.GetObjectMetadata(CloudInfo.Account, CloudInfo.StorageName, folderKey, cancellationToken);
                    Watcher.FileStateManager.Add(new()
                    {
                        Id = existingMetadata.ObjectId,
                        Path = directoryPath,
                        State = FileState.Normal,
                        IsDirectory = true,
                        ObjectName = folderName,
                        ParentId = parentId,
                        Size = 0,
                        LastModifiedDateUtc = existingMetadata.ModifiedDateUtc,
                        LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime()
                    }, invokeEvent: false);
                    return;
                }
                catch (Exception ex)
                {
                    // No pre-existing cloud metadata — fall through to create.
                    Logger?.LogDebug(ex, "No existing cloud folder found for '{Key}' — creating it", folderKey);
                }
            }

            var meta = await Service.CreateFolderAsync(CloudInfo.Account, CloudInfo.StorageName, key, folderName, cancellationToken, parentId);

            // ASPH-207 / ASPH-167: re-check state and disk after the create. If the local
            // folder vanished or its record is no longer a pending directory create, delete the
            // just-created cloud folder instead of recording it.
            var post = Watcher.FileStateManager.Get(directoryPath);

            // ASPH-207 Mechanism A: a concurrent create/sync already recorded this folder
            // Normal with the same cloud Id — nothing left to do.
            if (Directory.Exists(directoryPath)
                && post != null && post.IsDirectory && post.State == FileState.Normal
                && !string.IsNullOrEmpty(post.Id)
                && !string.IsNullOrEmpty(meta.ObjectId)
                && string.Equals(post.Id, meta.ObjectId, StringComparison.Ordinal))
            {
                Logger?.LogDebug("Folder '{Path}' already recorded Normal with matching Id '{Id}' by a concurrent create/sync — keeping the cloud folder.", directoryPath, post.Id);
                return;
            }

            // The folder is recorded only when it still exists on disk and its record is still a
            // pending directory create; anything else means the create was overtaken.
            bool liveUploadingDirectoryRecord = Directory.Exists(directoryPath)
                && post != null
                && post.IsDirectory
                && post.State == FileState.Uploading;

            if (!liveUploadingDirectoryRecord)
            {
                // Undo the just-finalized create: best-effort delete with the create's id.
                Logger?.LogInformation("Folder '{Path}' changed or vanished during cloud create — deleting orphaned cloud folder '{Key}' (exists={Exists}, state={State}, isDirectory={IsDir})", directoryPath, folderKey, Directory.Exists(directoryPath), post == null ? "<no record>" : post.State.ToString(), post == null ? "<no record>" : post.IsDirectory.ToString());
                try
                {
                    await Service.DeleteObjectAsync(CloudInfo.Account, CloudInfo.StorageName, folderKey, cancellationToken, id: meta.ObjectId);
                }
                catch (Exception delEx)
                {
                    Logger?.LogWarning(delEx, "Failed to delete orphaned cloud folder '{Key}' (path '{Path}')", folderKey, directoryPath);
                }
                return;
            }

            Watcher.FileStateManager.Add(new()
            {
                Id = meta.ObjectId,
                Path = directoryPath,
                State = FileState.Normal,
                IsDirectory = true,
                ObjectName = folderName,
                ParentId = parentId,
                Size = 0,
                LastModifiedDateUtc = meta.ModifiedDateUtc,
                LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime()
            }, invokeEvent: false);

            if (CloudInfo.SharedDrive)
            {
                var notif = new SharedDriveNotification()
                {
                    ObjectKey = key + folderName + "/",
                    SharedCloudDriveId = new Guid(CloudInfo.SharedDriveId),
                    LocalDriveId = new Guid(CloudInfo.Id),
                    Operation = SharedDriveOperation.CreateFolder,
                    ModifiedDateUtc = meta.ModifiedDateUtc,
                };
                SharedDriveNotificationRaised?.Invoke(this, notif);
            }

            // ASPH-167: for parent-style clouds, child records queued before this folder was
            // created carry no parent id; re-key them against the new folder's id now.
            if (CloudInfo.IsParentStyle)
            {
                // Child records queued under this folder get its new id as their parent id, which
                // releases file uploads waiting on it.
                Watcher.FileStateManager.UpdateParentIdForChildren(directoryPath, meta.ObjectId);
            }
            }
            finally
            {
                createGate.Release();
            }
        }


        /// <summary>
        /// ASPH-175 Part A: pre-create check on parent-style clouds. Lists the parent
        /// folder's children page by page and returns the cloud Id of a child folder with a
        /// matching name (case-insensitive), falling back to a trailing-space-tolerant match.
        /// Best-effort: a failed lookup logs a warning and reports "not found" so the create
        /// still proceeds.
        /// </summary>
        private async Task<string?> TryFindExistingFolderIdAsync(string parentKey, string folderName, string parentId, CancellationToken cancellationToken)
        {
            // An empty parent id skips the lookup; the caller then creates the folder.
            if (string.IsNullOrEmpty(parentId))
            {
                return null;
            }

            try
            {
                string? token = null;
                string? trimmedMatchId = null;
                do
                {
                    var collection = await Service.GetStorageObjects(CloudInfo.Account, CloudInfo.StorageName, parentKey, groupKeys: true, continuationToken: token, count: 1000, id: parentId);

                    if (collection?.Data != null)
                    {
                        foreach (var child in collection.Data)
                        {
                            // Only folder entries with an id are candidates; a file with the same
                            // name is never adopted.
                            if (child.Type != Cloud.Storage.CloudStorageObjectType.Folder || string.IsNullOrEmpty(child.Id))
                            {
                                continue;
                            }

                            var childName = child.Path?.TrimEnd('/');
                            // The name is the last path segment, after trailing slashes are
                            // trimmed: "A/B/Docs/" gives "Docs".
                            var lastSlash = childName?.LastIndexOf('/') ?? -1;
                            if (lastSlash >= 0)
                            {
                                childName = childName!.Substring(lastSlash + 1);
                            }

                            if (string.Equals(childName, folderName, StringComparison.OrdinalIgnoreCase))
                            {
                                return child.Id;
                            }

                            // Remember the first trailing-space-tolerant match as a fallback;
                            // exact-name matching stays the primary path.
                            if (trimmedMatchId == null
                                && string.Equals(childName?.TrimEnd(), folderName?.TrimEnd(), StringComparison.OrdinalIgnoreCase))
                            {
                                trimmedMatchId = child.Id;
                            }
                        }
                    }

                    token = collection?.ContinuationToken;
                }
                while (!string.IsNullOrEmpty(token));

                // An exact match returns at once on any page. A trailing-space match is returned
                // only after every page has been scanned.
                return trimmedMatchId;
            }
            catch (Exception ex)
            {
                Logger?.LogWarning(ex, "Folder existence check failed for '{Folder}' under parent '{ParentId}'; proceeding to create.", folderName, parentId);
                return null;
            }
        }

        private async Task DeleteObjectAsync(FileStateChangeEventArgs change, IProgress<ITransferProgress> prog, CancellationToken cancellationToken)
        {
            // Snapshot of strict descendants only; the separator suffix keeps a sibling such as
            // "dir2" out when deleting "dir". The snapshot is taken before any delete, so the
            // cascade branch can still emit records the cloud removed.
            var cachedTargets = Watcher.FileStateManager.GetAll(t => t.Path.StartsWith(change.Path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && t.Path.Equals(change.Path) == false);

            // The delegate runs synchronously, blocking on async calls, because it is used from
            // PLINQ ForAll. It returns true only when the cloud delete call completed. Every
            // exception is logged and swallowed, so one failed descendant never stops the others.
            Func<FileStateModel?, bool> DeleteFile = (file) =>
            {
                if (file == null)
                {
                  return false;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                // Descendants that are mid-rename are left to their move, which owns teardown.
                if (file.State == FileState.RenameDeleting || file.State == FileState.Renaming)
                {
                    Logger?.LogDebug("Skipping delete of in-flight descendant '{Path}' (state {State}); its migration owns teardown.", file.Path, file.State);
                    return false;
                }

                bool delete = false;
                bool deleted = false;

                try
                {
                    // Ensure folder deletes include trailing slash (e.g. /Shared/)
                    var key = file.IsDirectory ? CloudInfo.PathToKey(file.Path) + "/" : CloudInfo.PathToKey(file.Path);

                    var initialId = file.Id;

                    // ASPH-175: parent-style clouds delete by id. When the record carries no
                    // cloud id, resolve it from the parent's listing first.
                    string? currentId = initialId;
                    if (CloudInfo.IsParentStyle && string.IsNullOrEmpty(currentId))
                    {
                        // Resolving the id costs listing calls on each level up to a parent with a
                        // known id. A record that cannot be resolved is kept, so a later Deleting
                        // event can retry.
                        currentId = ResolveCloudIdByListing(file, cancellationToken);
                        if (string.IsNullOrEmpty(currentId))
                        {
                            Logger?.LogWarning("Skipping cloud delete for '{Path}': cloud Id could not be resolved; leaving local record for retry.", file.Path);
                            return false;
                        }
                        Watcher.FileStateManager.SetCloudId(file.Path, currentId);
                    }

                    var deleteName = !string.IsNullOrEmpty(file.ObjectName)
                        ? file.ObjectName!
                        : Path.GetFileName(file.Path.TrimEnd(Path.DirectorySeparatorChar, '/'));

                    // Probe the stored id's metadata before deleting. Parent-style folder deletes
                    // are accepted on the probe (also when the probe fails) and then checked
                    // against the live parent listing below; other objects must match by name.
                    bool isParentFolderDelete = file.IsDirectory && CloudInfo.IsParentStyle;
                    string targetDeleteId = currentId;
                    Cloud.Transfer.ObjectMetadata currentMetadata = default;
                    bool metadataProbeMatched = false;
                    bool nameMismatchObserved = false;

                    try
                    {
                        var probeMeta = Service.GetObjectMetadata(
                            CloudInfo.Account, CloudInfo.StorageName, key, cancellationToken, id: targetDeleteId
                        ).GetAwaiter().GetResult();

                        // A parent-style folder may have been renamed on the cloud side, so its
                        // name is not compared here. The ASPH-146 listing check below guards that
                        // case instead. A file must match by name, so a reused id never deletes an
                        // unrelated object.
                        if (isParentFolderDelete || probeMeta.NameMatchesExpected(deleteName))
                        {
                            currentMetadata = probeMeta;
                            metadataProbeMatched = true;
                        }
                        else
                        {
                            nameMismatchObserved = true;
                        }
                    }
                    catch (Exception metaProbeErr)
                    {
                        Logger?.LogDebug(metaProbeErr, "Metadata probe failed for '{Path}' with stored Id '{Id}'.", file.Path, targetDeleteId);
                        if (isParentFolderDelete)
                        {
                            // A failed probe is accepted only for parent-style folders. The
                            // listing check that follows is still the one that can block the
                            // delete.
                            metadataProbeMatched = true;
                        }
                    }

                    // ASPH-146: a parent-style folder whose stored id is now listed at another
                    // path was adopted by a rename; the local record is stale and the live cloud
                    // folder must not be deleted.
                    if (isParentFolderDelete && metadataProbeMatched)
                    {
                        var livePath = TryGetListedLocalPathById(file, targetDeleteId, cancellationToken);
                        var recordPath = file.Path.TrimEnd(Path.DirectorySeparatorChar, '/');
                        // Both paths have trailing separators trimmed, and case is ignored, so
                        // "A\B\" and "a\b" count as the same path and do not block the delete.
                        if (!string.IsNullOrEmpty(livePath) && !string.Equals(livePath, recordPath, StringComparison.OrdinalIgnoreCase))
                        {
                            Logger?.LogWarning("[ASPH-146] Blocking cloud delete for directory '{Path}': stored Id '{Id}' now lives at '{LivePath}' (adopted/reused by a rename); treating the local record as stale instead of deleting the live cloud folder.", file.Path, targetDeleteId, livePath);
                            nameMismatchObserved = true;
                            metadataProbeMatched = false;
                        }
                    }

                    // Unconfirmed id on a parent-style cloud: re-resolve it from the parent's
                    // listing and probe once more.
                    if (!metadataProbeMatched && CloudInfo.IsParentStyle)
                    {
                        var recoveredId = ResolveCloudIdByListing(file, cancellationToken);
                        // This re-probe runs only when the listing gives a different id; probing
                        // the same id again could not change the result.
                        if (!string.IsNullOrEmpty(recoveredId) && !string.Equals(recoveredId, targetDeleteId, StringComparison.Ordinal))
                        {
                            try
                            {
                                var probeMeta = Service.GetObjectMetadata(
                                    CloudInfo.Account, CloudInfo.StorageName, key, cancellationToken, id: recoveredId
                                ).GetAwaiter().GetResult();

                                if (isParentFolderDelete || probeMeta.NameMatchesExpected(deleteName))
                                {
                                    Logger?.LogInformation("Recovered stale cloud Id for '{Path}': '{OldId}' -> '{NewId}'.", file.Path, targetDeleteId, recoveredId);
                                    targetDeleteId = recoveredId;
                                    Watcher.FileStateManager.SetCloudId(file.Path, targetDeleteId);
                                    currentMetadata = probeMeta;
                                    metadataProbeMatched = true;
                                    nameMismatchObserved = false;
                                }
                            }
                            catch (Exception reResolveErr)
                            {
                                Logger?.LogDebug(reResolveErr,
                                    "Re-resolved metadata probe failed for '{Path}' with Id '{Id}'.", file.Path, recoveredId);
                            }
                        }
                    }

                    if (!metadataProbeMatched)
                    {
                        // The cloud object behind the stored Id can't be confirmed: never delete
                        // it. A stale record (name mismatch) is dropped locally; otherwise the
                        // record stays for a retry.
                        if (nameMismatchObserved)
                        {
                            Logger?.LogWarning(
                                "Skipping cloud delete for '{Path}': stored Id '{Id}' is reused by a rename and no live object matches; dropping stale local record.",
                                file.Path, currentId);
                            // Setting delete makes the finally emit Deleted and drop this stale
                            // record, while false is still returned because nothing was deleted in
                            // the cloud.
                            delete = true;

                            // ASPH-180: for a stale directory record, drop its descendants'
                            // records too, except those that are mid-rename.
                            if (file.IsDirectory)
                            {
                                // The prefix lookup also returns the directory itself, which is
                                // skipped below because the finally block removes it.
                                var childRows = Watcher.FileStateManager.GetByPathPrefix(file.Path);
                                int dropped = 0;

                                foreach (var childRecord in childRows)
                                {
                                    if (string.Equals(childRecord.Path, file.Path, StringComparison.Ordinal))
                                    {
                                        continue;
                                    }

                                    if (childRecord.State == FileState.RenameDeleting || childRecord.State == FileState.Renaming)
                                    {
                                        continue;
                                    }

                                    EmitDeletedAndRemoveRecord(childRecord);
                                    dropped++;
                                }

                                if (dropped > 0)
                                {
                                    Logger?.LogWarning("[ASPH-146] Dropped {Count} stale descendant record(s) under ghost directory '{Path}'.", dropped, file.Path);
                                }
                            }
                        }
                        else
                        {
                            Logger?.LogWarning(
                                "Skipping cloud delete for '{Path}': no live cloud object resolved for stored Id '{Id}'; leaving local record for retry.",
                                file.Path, currentId);
                        }
                        return false;
                    }

                    // Reaching this point means an id was confirmed by a probe or by the
                    // re-resolve. Any failure falls into the catch, which keeps the record for a
                    // retry.
                    Service.DeleteObjectAsync(
                        CloudInfo.Account, CloudInfo.StorageName, key, cancellationToken, prog, id: targetDeleteId
                    ).GetAwaiter().GetResult();

                    delete = true;
                    deleted = true;

                    // Share deletion events with other local clients
                    if (CloudInfo.SharedDrive && change.State == FileState.Deleting)
                    {
                        var notif = new SharedDriveNotification()
                        {
                            ObjectKey = key,
                            SharedCloudDriveId = new Guid(CloudInfo.SharedDriveId),
                            LocalDriveId = new Guid(CloudInfo.Id),
                            Operation = SharedDriveOperation.Delete,
                            ModifiedDateUtc = currentMetadata.ModifiedDateUtc,
                        };
                        SharedDriveNotificationRaised?.Invoke(this, notif);
                    }

                    return deleted;
                }
                catch (Exception ex)
                {
                    Logger?.LogWarning(ex, "Cloud delete failed for '{Path}'; leaving local record for retry.", file.Path);
                    return deleted;
                }
                finally
                {
                    if (delete)
                    {
                        EmitDeletedAndRemoveRecord(file);
                    }
                }
            };

            var target = Watcher.FileStateManager.Get(change.Path);

            // On a cascade-capable cloud, one delete of the directory removes its descendants in
            // the cloud, so the cached descendant records are only emitted as Deleted and dropped
            // locally. This happens only when the directory delete itself returned true.
            if (CloudInfo.SupportsFolderCascadeDelete && target?.IsDirectory == true)
            {
                if (DeleteFile(target))
                {
                    foreach (var file in cachedTargets)
                    {
                        // Children that are mid-rename are owned by their move; skip the
                        // Deleted emission for those.
                        if (file.State == FileState.RenameDeleting || file.State == FileState.Renaming)
                        {
                            continue;
                        }
                        EmitDeletedAndRemoveRecord(file);
                    }
                }
            }
            else
            {
                // Delete the descendants first, then the target itself.
                System.Linq.ParallelEnumerable.ForAll(System.Linq.ParallelEnumerable.WithDegreeOfParallelism(cachedTargets.AsParallel(), (int)TransferOptions.ConcurrentFiles), file => {
                    DeleteFile(file);
                }
                );

                cancellationToken.ThrowIfCancellationRequested();

                // re-evaluate target for delete; this time syncronously
                DeleteFile(target);
            }

            // The method does all its cloud work synchronously; this await only satisfies the
            // async signature.
            await Task.CompletedTask;
        }

        /// <summary>
        /// ASPH-190/ASPH-180: emits a Deleted state-change and drops the local record.
        /// Skips both when the path has been re-occupied by a live record.
        /// </summary>
        private void EmitDeletedAndRemoveRecord(FileStateModel record)
        {
            // ASPH-190: re-occupied (the path is no longer a tombstone) -> skip the Deleted
            // emission, but do NOT remove: the record there is a live one we must keep, not delete.
            var live = Watcher.FileStateManager.Get(record.Path);
            // A Deleting or Deleted record at the path is treated as the same tombstone. A live
            // record counts as re-occupied only when its state or modified time differs from the
            // snapshot; an identical record is still torn down.
            if (live != null
                && live.State != FileState.Deleting
                && live.State != FileState.Deleted
                && (live.State != record.State || live.LastModifiedDateUtc != record.LastModifiedDateUtc))
            {
                Logger?.LogInformation("[ASPH-207] Skipping Deleted emission for '{Path}': path re-occupied by a live record (state {State}, snapshot state {SnapshotState}); leaving it untouched.", record.Path, live.State, record.State);
                return;
            }

            // ASPH-207: mark the path as locally deleted before publishing the Deleted state-change.
            Watcher.FileStateManager.MarkLocalDelete(record.Path);
            Logger?.LogInformation("[ASPH-207] Emitting Deleted state-change for locally-deleted '{Path}' (isDirectory={IsDirectory}) and removing its record.", record.Path, record.IsDirectory);
            // The Deleted record is added and awaited before the removal, so subscribers observe
            // the Deleted state before the record disappears.
            Watcher.FileStateManager.Add(new FileStateModel()
            {
                Path = record.Path,
                State = FileState.Deleted,
                IsDirectory = record.IsDirectory,
                Size = record.Size,
                LastModifiedDateUtc = DateTime.UtcNow.ToUniversalTime(),
                LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime(),
            }, invokeEvent: true);
            Watcher.FileStateManager.Remove(record.Path);
        }

        /// <summary>
        /// ASPH-175: resolves the cloud id of an existing cloud object from its parent
        /// folder's listing. The parent's id comes from the record, or from a walk down from
        /// the local root when the record carries none.
        /// </summary>
        /// <param name="file">The FSM record for the target path.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Cloud id of the target, or null when resolution fails (caller skips cloud-side delete).</returns>
        private string? ResolveCloudIdByListing(FileStateModel file, CancellationToken cancellationToken)
        {
            try
            {
                var localTargetPath = file.Path.TrimEnd(Path.DirectorySeparatorChar, '/');
                var localParentPath = Path.GetDirectoryName(localTargetPath);
                if (string.IsNullOrEmpty(localParentPath))
                {
                    return null;
                }

                var parentId = file.ParentId;
                if (string.IsNullOrEmpty(parentId))
                {
                    parentId = ResolveParentIdFromRoot(localParentPath, cancellationToken);
                }

                if (string.IsNullOrEmpty(parentId))
                {
                    return null;
                }

                return ResolveIdInParentListing(localParentPath, parentId, localTargetPath, cancellationToken);
            }
            catch (Exception ex)
            {
                Logger?.LogWarning(ex, "Failed to resolve cloud Id for '{Path}' by listing parent.", file.Path);
                return null;
            }
        }

        /// <summary>
        /// Walks from the local root down the chain of ancestors of the given folder, resolving
        /// each level's cloud id from its parent's listing. Returns CloudInfo.StorageId when the
        /// folder is the root itself, or null if the path is not under the local root or any
        /// lookup fails along the chain.
        /// </summary>
        private string? ResolveParentIdFromRoot(string folderLocalPath, CancellationToken cancellationToken)
        {
            var localRoot = CloudInfo.LocalPath.TrimEnd(Path.DirectorySeparatorChar, '/');
            var localFolder = folderLocalPath.TrimEnd(Path.DirectorySeparatorChar, '/');

            if (string.Equals(localFolder, localRoot, StringComparison.OrdinalIgnoreCase))
            {
                return CloudInfo.StorageId;
            }

            var chain = new List<string>();
            var cur = localFolder;
            string? next;
            // The chain collects the folder and each ancestor below the local root, innermost
            // first. For root C:\R and folder C:\R\a\b it holds C:\R\a\b and C:\R\a, and is
            // reversed to resolve a first.
            while (!string.IsNullOrEmpty(cur) && !string.Equals(cur, localRoot, StringComparison.OrdinalIgnoreCase))
            {
                chain.Add(cur);
                next = Path.GetDirectoryName(cur);
                // GetDirectoryName returns cur unchanged at the path-system root;
                // bail out when we hit it before reaching local-root (unrelated-path guard).
                if (string.Equals(next, cur, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
                cur = next;
            }

            // The loop also stops on an empty path or at the file-system root. In both cases the
            // folder is not under the local root, so no id is returned.
            if (!string.Equals(cur, localRoot, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            chain.Reverse();

            // Each level's id becomes the parent id for listing the next level down. A missing id
            // at any level aborts the whole walk.
            var parentId = CloudInfo.StorageId;
            var parentLocal = localRoot;
            foreach (var childLocal in chain)
            {
                if (cancellationToken.IsCancellationRequested) return null;

                var childId = ResolveIdInParentListing(parentLocal, parentId, childLocal, cancellationToken);
                if (string.IsNullOrEmpty(childId)) return null;

                parentId = childId;
                parentLocal = childLocal;
            }

            return parentId;
        }

        /// <summary>
        /// One-level resolver: lists the parent's children page by page and returns the cloud
        /// id of the entry whose local path matches targetLocalPath.
        /// </summary>
        private string? ResolveIdInParentListing(string parentLocalPath, string parentId, string targetLocalPath, CancellationToken cancellationToken)
        {
            var parentKeyForListing = CloudInfo.PathToKey(parentLocalPath);
            string? token = null;
            do
            {
                if (cancellationToken.IsCancellationRequested) return null;
                var collection = Service.GetStorageObjects(
                    CloudInfo.Account, CloudInfo.StorageName,
                    string.IsNullOrEmpty(parentKeyForListing) ? string.Empty : parentKeyForListing.TrimEnd('/') + "/",
                    groupKeys: true, continuationToken: token, count: 1000, id: parentId
                ).GetAwaiter().GetResult();

                // Unlike TryFindExistingFolderIdAsync, this has no null guard on the collection or
                // its data, so a failure throws. Both callers catch it.
                foreach (var child in collection.Data)
                {
                    var childLocalPath = CloudInfo.KeyToPath(child.Path);
                    // The comparison is on the full local path mapped back from the key, ignoring
                    // case and trailing separators. Name-only matching is not used here.
                    if (string.Equals(childLocalPath.TrimEnd(Path.DirectorySeparatorChar, '/'), targetLocalPath, StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrEmpty(child.Id))
                    {
                        return child.Id;
                    }
                }

                token = collection.ContinuationToken;
            }
            while (!string.IsNullOrEmpty(token));

            return null;
        }

        /// <summary>
        /// ASPH-146: returns the local path at which the object with <paramref name="cloudId"/>
        /// is listed under the record's parent folder, or null when it is not listed or the
        /// listing fails.
        /// </summary>
        private string? TryGetListedLocalPathById(FileStateModel file, string cloudId, CancellationToken cancellationToken)
        {
            try
            {
                var localParent = Path.GetDirectoryName(file.Path.TrimEnd(Path.DirectorySeparatorChar, '/'));
                if (string.IsNullOrEmpty(localParent))
                {
                    return null;
                }

                var parentId = file.ParentId;
                if (string.IsNullOrEmpty(parentId))
                {
                    parentId = ResolveParentIdFromRoot(localParent, cancellationToken);
                }

                if (string.IsNullOrEmpty(parentId))
                {
                    return null;
                }

                var parentKeyForListing = CloudInfo.PathToKey(localParent);
                string? token = null;
                do
                {
                    if (cancellationToken.IsCancellationRequested) return null;
                    var collection = Service.GetStorageObjects(
                        CloudInfo.Account, CloudInfo.StorageName,
                        string.IsNullOrEmpty(parentKeyForListing) ? string.Empty : parentKeyForListing.TrimEnd('/') + "/",
                        groupKeys: true, continuationToken: token, count: 1000, id: parentId
                    ).GetAwaiter().GetResult();

                    foreach (var child in collection.Data)
                    {
                        // Ids are compared ordinally. The listed path is mapped back to a local
                        // path so the caller can compare it with the record's path.
                        if (string.Equals(child.Id, cloudId, StringComparison.Ordinal))
                        {
                            return CloudInfo.KeyToPath(child.Path).TrimEnd(Path.DirectorySeparatorChar, '/');
                        }
                    }

                    token = collection.ContinuationToken;
                }
                while (!string.IsNullOrEmpty(token));

                return null;
            }
            catch (Exception ex)
            {
                // Verification failure => no identity proof; the caller keeps its conservative
                // behavior.
                Logger?.LogDebug(ex, "[ASPH-146] Could not verify the listed path for id '{Id}' (parent listing failed); keeping conservative delete behavior for '{Path}'.", cloudId, file.Path);
                return null;
            }
        }

        private async Task MoveObjectAsync(FileStateChangeEventArgs change, IProgress<ITransferProgress> prog, CancellationToken cancellationToken)
        {
            var oldPath = change.Path;
            // The names are reversed: oldPath holds change.Path, the source, and newPath holds
            // change.OldPath, the destination of the rename.
            var newPath = change.OldPath!;

            var file = Watcher.FileStateManager.Get(oldPath);
            if (file == null)
            {
                Logger?.LogWarning($"Cannot move object: old file state not found for path '{oldPath}'");
                
                return;
            }

            // The move is keyed by id, so a source with no cloud id has nothing to move in the
            // cloud.
            if (CloudInfo.IsParentStyle && string.IsNullOrEmpty(file.Id))
            {
                // ASPH-145 / ASPH-196: parent-style apply is identity-based. A record without
                // a cloud id cannot be moved in the cloud; drop it and, when the destination is
                // an untracked directory, re-key the pending create to the destination.
                Watcher.FileStateManager.Remove(oldPath);
                // A pending create is re-keyed only when the destination is a directory that
                // exists and has no record. Otherwise the normal pipeline picks up the
                // destination.
                if (Directory.Exists(newPath) && Watcher.FileStateManager.Get(newPath) == null)
                {
                    var destName = Path.GetFileName(newPath);
                    var newParentLocal = Path.GetDirectoryName(newPath);
                    string destParentId = "";
                    if (string.Equals(newParentLocal, CloudInfo.LocalPath, StringComparison.OrdinalIgnoreCase))
                    {
                        destParentId = CloudInfo.StorageId;
                    }
                    else
                    {
                        destParentId = Watcher.FileStateManager.Get(newParentLocal!)?.Id ?? "";
                    }

                    Logger?.LogInformation("Move of '{OldPath}' -> '{NewPath}': source not yet in cloud; re-keying the pending create to the destination so the folder is created under its final name.", oldPath, newPath);
                    Watcher.FileStateManager.Add(new()
                    {
                        Path = newPath,
                        State = FileState.Uploading,
                        Size = 0,
                        LastModifiedDateUtc = DateTime.UtcNow.ToUniversalTime(),
                        LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime(),
                        IsDirectory = true,
                        ParentId = destParentId,
                        ObjectName = destName,
                    }, invokeEvent: true);

                    foreach (var child in Watcher.FileStateManager.GetAll(t => t.Path.StartsWith(oldPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                    {
                        // The relative part keeps its leading separator: C:\R\a\x.txt moved from
                        // C:\R\a to C:\R\b gives C:\R\b\x.txt.
                        var relative = child.Path.Substring(oldPath.Length);
                        var destChildPath = newPath + relative;
                        Watcher.FileStateManager.Remove(child.Path);
                        Watcher.FileStateManager.Add(new()
                        {
                            Id = child.Id,
                            Path = destChildPath,
                            State = child.State,
                            Size = child.Size,
                            LastModifiedDateUtc = child.LastModifiedDateUtc,
                            LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime(),
                            IsDirectory = child.IsDirectory,
                            ParentId = child.ParentId,
                            ObjectName = child.ObjectName,
                        }, invokeEvent: false);
                    }
                }
                else
                {
                    Logger?.LogInformation("Move of '{OldPath}' -> '{NewPath}' skipped: source not yet in cloud; destination already tracked or not a directory (normal pipeline owns the create).", oldPath, newPath);
                }
                return;
            }

            bool isDirectory = Directory.Exists(newPath);

            var moveOldKey = isDirectory ? CloudInfo.PathToKey(oldPath) + "/" : CloudInfo.PathToKey(oldPath);
            var moveNewKey = isDirectory ? CloudInfo.PathToKey(newPath) + "/" : CloudInfo.PathToKey(newPath);

            Logger?.LogDebug($"Moving object in cloud: '{moveOldKey}' -> '{moveNewKey}'");

            Progress?.Report(new()
            {
                Bytes = 0,
                Size = 0,
                Status = TransferProgressStatus.Pending,
                CloudInfo = CloudInfo,
                Path = newPath,
                StorageType = CloudInfo.StorageType,
                TransferMode = FileTransferMode.Upload
            });


            // Same local parent (compared ignoring case) means a rename in place; different
            // parents need a move with the new key.
            bool renameOnly = string.Equals(Path.GetDirectoryName(oldPath), Path.GetDirectoryName(newPath), StringComparison.OrdinalIgnoreCase);

            // Same parent: rename in place; otherwise move to the new parent.
            try
            {
                if (renameOnly)
                {
                    await Service.RenameObjectAsync(
                        CloudInfo.Account,
                        CloudInfo.StorageName,
                        sourceKey: moveOldKey,
                        newName: Path.GetFileName(newPath),
                        options: TransferOptions,
                        cancellationToken: cancellationToken,
                        progress: prog,
                        id: file.Id!);
                }
                else
                {
                    await Service.MoveObjectAsync(
                        CloudInfo.Account,
                        CloudInfo.StorageName,
                        sourceKey: moveOldKey,
                        CloudInfo.StorageName,
                        destKey: moveNewKey,
                        TransferOptions,
                        cancellationToken,
                        prog,
                        id: file.Id!,
                        name: isDirectory ? null : Path.GetFileName(newPath));
                }

            }
            catch (Exception ex) 
            {
                Logger?
                    .LogError(ex, $"Error moving object in cloud: '{moveOldKey}' -> '{moveNewKey}'");

                Progress?.Report(new()
                {
                    Bytes = 0,
                    Size = 0,
                    Status = TransferProgressStatus.Failed,
                    CloudInfo = CloudInfo,
                    Path = newPath,
                    StorageType = CloudInfo.StorageType,
                    TransferMode = FileTransferMode.Upload,
                    Exception = ex
                });

                // The error is rethrown after the Failed report, so the main loop also records it
                // with the breaker and marks the record as Error.
                throw;
            }

            Watcher.FileStateManager.Remove(oldPath);
            
            if (isDirectory)
            {
                // Sub-paths need to be updated with new path as well.
                var subEntries = Watcher.FileStateManager.GetAll(
                    t => t.Path.StartsWith(change.Path + Path.DirectorySeparatorChar,
                                            StringComparison.OrdinalIgnoreCase));

                foreach (var entry in subEntries)
                {
                    var newSubPath = newPath + entry.Path.Substring(oldPath.Length);

                    Watcher.FileStateManager.Remove(entry.Path);
                    Watcher.FileStateManager.Add(new()
                    {
                        Id = entry.Id,
                        Path = newSubPath,
                        State = entry.State,
                        Size = entry.Size,
                        LastModifiedDateUtc = entry.LastModifiedDateUtc,
                        LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime(),
                        IsDirectory = entry.IsDirectory,
                        ParentId = entry.ParentId,
                        ObjectName = entry.ObjectName,
                    }, invokeEvent: false);

                    Logger?.LogDebug($"Updated child path in state manager: '{entry.Path}' -> '{newSubPath}'");
                }
            }

            // Add updated entry into state manager
            {
                // A destination without a record yet takes the source record's details, so the
                // moved object is recorded at its new path either way.
                var target = Watcher.FileStateManager.Get(newPath) ?? file;
                if (target != null)
                {
                    Watcher.FileStateManager.Add(new()
                    {
                        Id = file.Id,
                        Path = newPath,
                        State = CloudInfo.KeepFileAfterUpload ? FileState.Normal : FileState.Temporary,
                        Size = file.Size,
                        LastModifiedDateUtc = target!.LastModifiedDateUtc,
                        LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime(),
                        IsDirectory = isDirectory,
                        ParentId = target!.ParentId,
                        ObjectName = target!.ObjectName,
                    }, invokeEvent: true);

                    if (!string.IsNullOrEmpty(file.Id))
                    {
                        Watcher.FileStateManager.SetCloudId(newPath, file.Id);
                    }
                }

                // Mark transfer as complete - move operations go through regular transfer tracking
                Progress?.Report(new()
                {
                    Bytes = 0,
                    Size = 0,
                    Status = TransferProgressStatus.Completed,
                    CloudInfo = CloudInfo,
                    Path = newPath,
                    StorageType = CloudInfo.StorageType,
                    TransferMode = FileTransferMode.Upload
                });

                // Shared-drive peers see a move as a delete at the old key followed by a create at
                // the new one.
                if (CloudInfo.SharedDrive)
                {
                    var notifDelete = new SharedDriveNotification()
                    {
                        ObjectKey = moveOldKey,
                        SharedCloudDriveId = new Guid(CloudInfo.SharedDriveId),
                        LocalDriveId = new Guid(CloudInfo.Id),
                        Operation = SharedDriveOperation.Delete,
                        ModifiedDateUtc = DateTime.UtcNow
                    };
                    SharedDriveNotificationRaised?.Invoke(this, notifDelete);

                    var notifCreate = new SharedDriveNotification()
                    {
                        ObjectKey = moveNewKey,
                        SharedCloudDriveId = new Guid(CloudInfo.SharedDriveId),
                        LocalDriveId = new Guid(CloudInfo.Id),
                        Operation = isDirectory ? SharedDriveOperation.CreateFolder : SharedDriveOperation.Upload,
                        ModifiedDateUtc = DateTime.UtcNow
                    };
                    SharedDriveNotificationRaised?.Invoke(this, notifCreate);
                }


                Logger?.LogInformation($"Successfully moved object in cloud: '{moveOldKey}' -> '{moveNewKey}'");
            }

        }
        
        private async Task<FileStream> OpenFileStream(string path, UploadCorrelationContext uploadCorrelation, CancellationToken cancellationToken)
        {
            // Brief delay before opening to let writers finish
            await Task.Delay(50, cancellationToken);

            // Each retry opens the file again. A stream that fails the correlation capture is
            // disposed before the exception reaches the retry policy, so no handle leaks.
            return await _retryPolicy.ExecuteAsync<FileStream>(ct =>
            {
                var fileInfoObj = new System.IO.FileInfo(path);

                var stream = fileInfoObj.Open(
                      FileMode.Open
                    , FileAccess.Read
                    , FileShare.Read | FileShare.Delete);

                try
                {
                    if (!uploadCorrelation.Capture(path, stream, Logger))
                    {
                        throw new IOException("Upload source identity changed while correlation metadata was being captured.");
                    }

                    return Task.FromResult<FileStream>(stream);
                }
                catch
                {
                    stream.Dispose();
                    throw;
                }
            }, _circuitBreaker, Logger, cancellationToken);

        }
    }
}
