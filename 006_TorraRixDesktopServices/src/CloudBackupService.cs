using TorraRix.Cloud.Providers;
using TorraRix.Cloud.Transfer;
using TorraRix.Desktop.Services.Core;
using TorraRix.Desktop.Services.Models;
using TorraRix.Error;
using TorraRix.Log;
using TorraRix.Servives;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;
using System.Timers;
using Timer = System.Timers.Timer;

namespace TorraRix.Desktop.Services;

/// <summary>
/// Main service class that manages cloud backup operations and synchronization
/// between local folder and cloud
/// </summary>
public class CloudBackupService : ICloudBackupService
{
    /// <summary>
    /// Creates a new backup service
    /// </summary>
    /// <param name="model">Cloud backup configuration model containing connection and sync settings</param>
    /// <param name="uploader">The uploader responsible for moving dirty files to the cloud</param>
    /// <param name="service">The service used for cloud operations like checking file states, getting metadata and obtaining directory listings</param>
    /// <param name="fileStateManager">Service for managing the state of synced files</param>
    /// <param name="circuitBreaker">Circuit breaker to prevent overwhelming failing I/O operations</param>
    /// <param name="uploaderFactory">Factory to create uploader when path becomes available (for dormant mode)</param>
    /// <param name="loggerFactory">Factory for creating loggers</param>
    public CloudBackupService(
        ICloudBackupModel model,
        IFileUploader? uploader,
        ICloudProviderTransferService service,
        IFileStateManager fileStateManager,
        FileSystemCircuitBreaker circuitBreaker,
        Func<IFileUploader>? uploaderFactory,
        ILoggerFactory loggerFactory)
    {
        CloudInfo = model ?? throw new ArgumentNullException(nameof(model));
        _uploader = uploader;
        Service = service
            ?? throw new ArgumentNullException(nameof(service));
        Logger = loggerFactory.CreateLogger<CloudBackupService>();
        // A service built without an uploader starts in dormant mode. TryActivate later creates
        // the uploader through the factory once the local folder exists.
        PathAvailable = uploader != null;
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _circuitBreaker = circuitBreaker ?? throw new ArgumentNullException(nameof(circuitBreaker));
        _uploaderFactory = uploaderFactory;
        // The interval is configured in seconds but System.Timers.Timer takes milliseconds, so 300
        // becomes 300000. Timer requires the result to be greater than zero. The timer keeps
        // firing at this interval until it is stopped.
        _syncTimer = new Timer(model.SyncIntervalSeconds * 1000);

        // Periodic timer for recurring sync
        _syncTimer.Elapsed += async (sender, e) =>
        {
            // Try to activate if not yet active (path may have become available)
            if (!PathAvailable)
            {
                TryActivate();
            }

            // Skip sync if still in dormant mode
            if (!PathAvailable)
            {
                Logger.LogDebug("Path still unavailable for backup {Name}, skipping sync", CloudInfo.Name);
                return;
            }

            // Prevent overlapping sync cycles
            if (!_syncLock.Wait(0))
            {
                Logger.LogDebug("Skipping sync timer — previous sync still running for {Name}", CloudInfo.Name);
                return;
            }

            try
            {
                var ct = _syncCts?.Token ?? CancellationToken.None;
                await SynchronizeObjectsInternal("/", null, ct);
            }
            catch (OperationCanceledException)
            {
                // Expected during shutdown
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error syncing backup {Name}", CloudInfo.Name);
            }
            finally
            {
                // Release is reached only after Wait(0) succeeded. Otherwise the method returned
                // before entering the try.
                _syncLock.Release();
            }
        };

        _stateManager = fileStateManager ?? throw new ArgumentNullException(nameof(fileStateManager));
    }

    /// <summary>Gets the logger instance for this service</summary>
    public ILogger Logger { get; }

    /// <summary>Gets the file uploader responsible for moving dirty files to the cloud</summary>
    public IFileUploader? Uploader => _uploader;

    /// <summary>Gets the service used for cloud storage operations</summary>
    public ICloudProviderTransferService Service { get; }

    /// <summary>Gets the cloud backup configuration model</summary>
    public ICloudBackupModel CloudInfo { get; }

    /// <summary>
    /// Gets the file state manager used by this service
    /// </summary>
    public IFileStateManager FileStateManager => _stateManager;

    /// <summary>
    /// Gets the progress reporter for monitoring file transfer operations
    /// </summary>
    public IProgress<FileTransferProgress>? Progress => _uploader?.Progress;

    /// <summary>
    /// Gets a value indicating whether the local path is currently available.
    /// When false, the service is in dormant mode and will retry when the path becomes accessible.
    /// </summary>
    public bool PathAvailable { get; private set; }

    /// <summary>
    /// Gets the current service status.
    /// A service can be Running while PathAvailable is false (dormant mode for mounted local paths).
    /// </summary>
    public RunnableServiceStatus Status { get; private set; }
    #region Private members

    private readonly Timer _syncTimer;
    private readonly IFileStateManager _stateManager;
    private readonly ICloudProviderTransferService _service;
    private readonly FileSystemCircuitBreaker _circuitBreaker;
    private readonly Func<IFileUploader>? _uploaderFactory;
    private CancellationTokenSource? _syncCts;
    private IFileUploader? _uploader;
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    #endregion Private members

    /// <summary>
    /// Starts the backup service, initializing the file system watcher and beginning synchronization
    /// </summary>
    /// <exception cref="ObjectDisposedException">Thrown when the service has been disposed</exception>
    public async Task StartAsync()
    {
        // If already running, do nothing
        if (Status == RunnableServiceStatus.Running)
        {
            return;
        }
        else if (Status == RunnableServiceStatus.Disposed)
        {
            throw new ObjectDisposedException(nameof(CloudBackupService));
        }

        // The status is captured before it becomes Running. A resume from Paused therefore skips
        // the immediate sync and leaves the next cycle to the timer.
        var previousStatus = Status;

        // Check if path is now available (for dormant mode activation or resume)
        if (!PathAvailable)
        {
            TryActivate();
        }

        // Start uploader if available
        if (_uploader != null)
        {
            await _uploader.StartAsync();
        }

        // Reset cancellation token on new start
        _syncCts?.Dispose();
        // A cancelled CancellationTokenSource cannot be reset, and StopAsync cancels it. Each
        // start needs a fresh source so that new cycles are not cancelled at once.
        _syncCts = new CancellationTokenSource();

        Status = RunnableServiceStatus.Running;

        // Start backup timer (always, even in dormant mode — to detect path availability)
        _syncTimer.Start();

        // Run initial synchronization in the background so StartAsync returns quickly
        if (previousStatus != RunnableServiceStatus.Paused && PathAvailable)
        {
            // The token is captured now, so a later restart that replaces _syncCts does not change
            // the token this background task observes.
            var startupCt = _syncCts.Token;
            _ = Task.Run(async () =>
            {
                await Task.Delay(500, startupCt);
                // If a timer tick already holds the lock, the initial sync is dropped rather than
                // queued.
                if (!_syncLock.Wait(0))
                {
                    return;
                }
                try
                {
                    await SynchronizeObjectsInternal("/", null, startupCt);
                }
                catch (OperationCanceledException)
                {
                    // Expected during shutdown
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Error in initial backup sync for {Name}", CloudInfo.Name);
                }
                finally
                {
                    _syncLock.Release();
                }
            }, startupCt);
        }

        if (!PathAvailable)
        {
            Logger.LogWarning(
                "Backup {Name} started in dormant mode — local path '{Path}' is unavailable. " +
                "Will activate automatically when path becomes accessible.",
                CloudInfo.Name,
                CloudInfo.LocalPath);
        }
    }

    /// <summary>
    /// Stops the backup service, disabling the file system watcher
    /// </summary>
    public async Task StopAsync()
    {
        // The token source is cancelled but not disposed here. StartAsync disposes it before
        // creating the next one.
        if (Status != RunnableServiceStatus.Disposed)
        {
            _syncTimer.Stop();
            try
            {
                _syncCts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Already disposed
            }

            if (_uploader != null)
            {
                await _uploader.StopAsync();
            }

            Status = RunnableServiceStatus.Stopped;
        }
    }

    /// <summary>
    /// Asynchronously disposes of all resources used by this service instance
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Status != RunnableServiceStatus.Disposed)
        {
            // Stop the sync timer
            _syncTimer.Stop();

            // Stop any running sync operations
            try
            {
                // Cancel comes before Dispose so that running cycles observe cancellation before
                // the source goes away.
                _syncCts?.Cancel();
                _syncCts?.Dispose();
            }
            catch (ObjectDisposedException)
            {
                // Already disposed
            }

            // Dispose uploader (stops and cleans up)
            if (_uploader != null)
            {
                await _uploader.DisposeAsync();
            }

            _syncTimer.Dispose();
            // A running cycle releases the lock once it observes cancellation; waiting for it
            // keeps that release from reaching a disposed semaphore.
            await _syncLock.WaitAsync();
            _syncLock.Dispose();
            Status = RunnableServiceStatus.Disposed;
        }
    }

    /// <summary>
    /// Pauses the backup service by stopping synchronization while retaining state
    /// </summary>
    public async Task PauseAsync()
    {
        if (Status != RunnableServiceStatus.Disposed)
        {
            // Pausing does not cancel the token. An in-flight cycle stops at its next Status check
            // because Status is no longer Running.
            _syncTimer.Stop();

            if (_uploader != null)
            {
                await _uploader.PauseAsync();
            }
            Status = RunnableServiceStatus.Paused;
        }
    }

    /// <summary>Attempts to initialize the uploader when the path becomes available (dormant mode activation)</summary>
    private void TryActivate()
    {
        if (PathAvailable)
        {
            return;
        }

        if (!Directory.Exists(CloudInfo.LocalPath))
        {
            return;
        }

        if (_uploaderFactory == null)
        {
            Logger.LogWarning("Cannot activate backup {Name} — no uploader factory available", CloudInfo.Name);
            return;
        }

        try
        {
            // The uploader is assigned before PathAvailable becomes true. Any code that sees
            // PathAvailable set therefore finds _uploader present.
            _uploader = _uploaderFactory();
            PathAvailable = true;

            Logger.LogInformation(
                "Path became available, activated backup: {Name} at '{Path}'",
                CloudInfo.Name,
                CloudInfo.LocalPath);

            // Start the new uploader if service is running
            if (Status == RunnableServiceStatus.Running)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _uploader.StartAsync();

                        // Trigger a sync so queued files get processed now that the uploader is ready
                        if (_syncLock.Wait(0))
                        {
                            try
                            {
                                var ct = _syncCts?.Token ?? CancellationToken.None;
                                await SynchronizeObjectsInternal("/", null, ct);
                            }
                            finally
                            {
                                _syncLock.Release();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "Error starting uploader after activation for backup {Name}", CloudInfo.Name);
                    }
                });
            }
        }
        catch (Exception ex)
        {
            // Activation failures are logged at Debug level because the timer retries on every
            // tick while the path stays unavailable.
            Logger.LogDebug(ex,
                "Failed to activate backup {Name} — path may still be initializing",
                CloudInfo.Name);
        }
    }

    #region ICloudInfoProvider Implementation

    /// <summary>
    /// Explicit interface implementation for ICloudInfoProvider
    /// </summary>
    ICloudInfo ICloudInfoProvider.CloudInfo => CloudInfo;

    #endregion ICloudInfoProvider Implementation

    /// <summary>
    /// Performs the actual file synchronization operation
    /// </summary>
    /// <param name="path">Path to synchronize, relative to the backup root</param>
    /// <param name="id">Id of the underlying object (for instance bucket). NULL implies the object was not yet resolved</param>

    public Task SynchronizeObjects(string path = "/", string? id = null)
    {
        // The current start's token is used so that StopAsync cancels manual syncs too. Before the
        // first start the token is CancellationToken.None.
        return SynchronizeObjectsInternal(path, id, _syncCts?.Token ?? CancellationToken.None);
    }

    #region Private methods

    private async Task SynchronizeObjectsInternal(string path, string? id, CancellationToken cancellationToken)
    {
        // Skip sync if path is unavailable (dormant mode)
        if (!PathAvailable)
        {
            Logger.LogDebug("Skipping sync for backup {Name} — path unavailable", CloudInfo.Name);
            return;
        }

        Logger.LogDebug("Synchronizing backup: {Name} path: {Path}", CloudInfo.Name, path);

        // The root path maps to the storage itself
        if (path == "/")
        {
            // For the root path any id passed by the caller is replaced by the storage id.
            id = CloudInfo.StorageId;
        }

        // Capture sync start time to avoid deleting files that were just created metadata for (race with watcher)
        var syncStartTimeUtc = DateTime.UtcNow;

        // Enumerate local files
        var filesOnDisk = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var consecutiveEnumErrors = 0;
        var batchCount = 0;
        string? lastEnumError = null;

        try
        {
            using var enumerator = CloudInfo.EnumerateFiles(path, SearchOption.AllDirectories).GetEnumerator();
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (Status != RunnableServiceStatus.Running)
                {
                    return;
                }

                // Wait if circuit breaker is open
                if (!_circuitBreaker.AllowRequest())
                {
                    Logger.LogWarning(
                        "Circuit breaker open during file enumeration for backup {Name}, pausing",
                        CloudInfo.Name);
                    // After the recovery timeout the loop asks the breaker again. Cancellation
                    // during the wait ends the cycle quietly.
                    try { await Task.Delay(_circuitBreaker.RecoveryTimeout, cancellationToken); } catch (OperationCanceledException) { return; }
                    continue;
                }

                bool hasNext = false;
                bool hasError = false;

                try
                {
                    // After a failure the same enumerator is asked again. A success resets both
                    // the breaker and the consecutive count, so only an unbroken run of failures
                    // aborts the cycle.
                    hasNext = enumerator.MoveNext();
                    _circuitBreaker.RecordSuccess();
                    consecutiveEnumErrors = 0;
                }
                catch (IOException ex)
                {
                    _circuitBreaker.RecordFailure();
                    consecutiveEnumErrors++;
                    lastEnumError = ex.Message;
                    Logger.LogWarning(ex,
                        "IO error enumerating files for backup {Name} (consecutive: {Count})",
                        CloudInfo.Name,
                        consecutiveEnumErrors);
                    hasError = true;
                }
                catch (UnauthorizedAccessException ex)
                {
                    _circuitBreaker.RecordFailure();
                    consecutiveEnumErrors++;
                    lastEnumError = ex.Message;
                    Logger.LogWarning(ex,
                        "Access denied during enumeration for backup {Name} (consecutive: {Count})",
                        CloudInfo.Name,
                        consecutiveEnumErrors);
                    hasError = true;
                }

                if (hasError)
                {
                    // Every early return before the removal phase matters, here and at the status
                    // and cancellation exits. A partial filesOnDisk set would make tracked files
                    // look deleted, and their entries would be removed.
                    if (consecutiveEnumErrors >= 5)
                    {
                        Logger.LogError(
                            "Too many consecutive enumeration errors for backup {Name}, aborting sync cycle. Last error: {LastError}",
                            CloudInfo.Name,
                            lastEnumError);
                        return;
                    }

                    // The pause grows by 2 seconds per consecutive error: 2, 4, 6 and 8 seconds
                    // for errors 1 to 4. The 30 second cap would only apply at 15 errors. The
                    // fifth error aborts the cycle before it delays.
                    var errorDelay = TimeSpan.FromSeconds(Math.Min(consecutiveEnumErrors * 2, 30));
                    await Task.Delay(errorDelay, cancellationToken);
                    continue;
                }

                if (!hasNext)
                {
                    break;
                }

                filesOnDisk.Add(enumerator.Current);

                // Yield control every 500 files to allow cancellation and other work
                if (++batchCount % 500 == 0)
                {
                    await Task.Delay(10, cancellationToken);
                }
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Add directories to state manager
        if (!CloudInfo.IsParentStyle)
        {
            try
            {
                foreach (var dir in CloudInfo.EnumerateDirectories(path, SearchOption.AllDirectories))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    filesOnDisk.Add(dir);
                    var state = _stateManager.Get(dir);
                    if (state == null)
                    {
                        var info = new DirectoryInfo(dir);
                        _stateManager.Add(new FileStateModel
                        {
                            Path = dir,
                            State = FileState.Normal,
                            Size = 0,
                            LastModifiedDateUtc = info.LastWriteTimeUtc,
                            LastReadWriteDateUtc = DateTime.UtcNow,
                            IsDirectory = true
                        });
                    }
                }
            }
            catch (IOException ex)
            {
                Logger.LogWarning(ex, "Error enumerating directories for backup {Name}", CloudInfo.Name);
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.LogWarning(ex, "Error enumerating directories for backup {Name}", CloudInfo.Name);
            }
        }

        // Reset any files stuck at "Uploading" from prior failed cycles. If a file has been
        // marked Uploading for longer than the staleness threshold, mark it Error for retry.
        var existingStates = _stateManager.GetAll(_ => true);
        var now = DateTime.UtcNow;
        // An upload counts as stale after 30 minutes without activity. Marking it Error brings it
        // back through errorFilesOnDisk below.
        var staleThreshold = now.AddMinutes(-30);
        var staleUploads = existingStates
            .Where(t => t.State == FileState.Uploading && t.LastReadWriteDateUtc < staleThreshold)
            .ToArray();
        foreach (var stale in staleUploads)
        {
            Logger.LogWarning(
                "Resetting stale upload to Error for retry: {Path} (last activity: {Date})",
                stale.Path,
                stale.LastReadWriteDateUtc);
            _stateManager.Update(stale.Path, FileState.Error);
        }
        if (staleUploads.Length > 0)
        {
            // The states are reloaded so the sets built below see the Error state just written.
            existingStates = _stateManager.GetAll(_ => true);
        }

        // Load all known states once and work with path sets instead of per-file queries.
        var entriesByPath = existingStates.Select(t => t.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only entries in the Normal state are excluded from evaluation. Every other tracked state
        // on disk is evaluated again.
        var cloudOnlyPaths = existingStates
            .Where(t => t.State == FileState.Normal)
            .Select(t => t.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var errorPathsInCloud = existingStates
            .Where(t => t.State == FileState.Error)
            .Select(t => t.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Only new files need evaluation.
        var newFilesNotInCloud = filesOnDisk.Except(cloudOnlyPaths);

        // Error files that still exist on disk.
        var errorFilesOnDisk = errorPathsInCloud.Intersect(filesOnDisk);

        // Cloud files no longer on disk = removed locally. Only a root sync sees the whole tree,
        // so only it removes entries.
        var filesToRemove = path == "/" ? entriesByPath.Except(filesOnDisk) : Enumerable.Empty<string>();

        // Build addition pipeline with bounded parallelization.
        await Parallel.ForEachAsync(
            newFilesNotInCloud.Concat(errorFilesOnDisk).Distinct(),
            new ParallelOptions { MaxDegreeOfParallelism = 5, CancellationToken = cancellationToken },
            async (file, ct) =>
            {
                if (Status != RunnableServiceStatus.Running)
                {
                    return;
                }

                // Skip if circuit breaker is open
                if (!_circuitBreaker.AllowRequest())
                {
                    Logger.LogDebug(
                        "Circuit breaker open, skipping file during sync: {Path}",
                        file);
                    return;
                }

                // The file may have been deleted since enumeration. A missing file is skipped
                // without touching its state.
                if (File.Exists(file))
                {
                    try
                    {
                        var info = new FileInfo(file);
                        var state = _stateManager.Get(file);

                        // Files that are already tracked and not in error keep their state
                        if (state != null && state.State != FileState.Error)
                        {
                            // If already uploading, just update the timestamp
                            if (state.State == FileState.Uploading)
                            {
                                _stateManager.Update(file, FileState.Uploading, info.LastWriteTime.ToUniversalTime());
                                return;
                            }
                            else
                            {
                                // Keep normal files normal, everything else is local only
                                _stateManager.Add(new FileStateModel
                                {
                                    Path = file,
                                    Size = info.Length,
                                    State = state.State == FileState.Normal
                                        ? FileState.Normal
                                        : FileState.LocalOnly,
                                    LastModifiedDateUtc = info.LastWriteTime.ToUniversalTime(),
                                    LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime()
                                }, true);
                                return;
                            }
                        }

                        // Check if upload is needed
                        bool needUpload;
                        try
                        {
                            needUpload = await NeedToUpload(file, info, ct);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            // Metadata was unavailable; the state is left as is so the file is evaluated again next cycle
                            return;
                        }
                        if (needUpload)
                        {
                            // Mark as dirty for upload
                            if (state != null)
                            {
                                _stateManager.Update(file, FileState.Uploading, info.LastWriteTime.ToUniversalTime());
                            }
                            else
                            {
                                _stateManager.Add(new FileStateModel
                                {
                                    Path = file,
                                    Size = info.Length,
                                    State = FileState.Uploading,
                                    LastModifiedDateUtc = info.LastWriteTime.ToUniversalTime(),
                                    LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime()
                                }, true);
                            }
                        }
                        else
                        {
                            // No upload needed - mark as normal
                            _stateManager.Add(new FileStateModel
                            {
                                Path = file,
                                Size = info.Length,
                                State = FileState.Normal,
                                LastModifiedDateUtc = info.LastWriteTime.ToUniversalTime(),
                                LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime()
                            }, true);
                        }
                    }
                    catch (IOException ex)
                    {
                        _circuitBreaker.RecordFailure();
                        Logger.LogWarning(ex,
                            "IO error accessing file during sync: {Path}",
                            file);
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        _circuitBreaker.RecordFailure();
                        Logger.LogWarning(ex,
                            "Access denied during sync: {Path}",
                            file);
                    }
                }
            });

        // Remove entries for files no longer on disk that were not touched during this cycle.
        await Parallel.ForEachAsync(
            filesToRemove,
            new ParallelOptions { MaxDegreeOfParallelism = 5, CancellationToken = cancellationToken },
            (file, ct) =>
            {
                var state = _stateManager.Get(file);
                // Only entries untouched since syncStartTimeUtc are removed, so entries added or
                // refreshed during the cycle survive.
                if (state != null && state.LastReadWriteDateUtc < syncStartTimeUtc)
                {
                    Logger.LogDebug("Remove object '{File}' from backup: {Name}", file, CloudInfo.Name);
                    _stateManager.Remove(file);
                }
                return ValueTask.CompletedTask;
            });
    }

    /// <summary>
    /// Checks if a local file needs to be uploaded to the cloud
    /// </summary>
    private async Task<bool> NeedToUpload(
        string path,
        FileInfo fileInfo,
        CancellationToken cancellationToken = default)
    {
        // The cloud object key is derived from the local path by the model.
        var id = CloudInfo.PathToKey(path);

        // Check if metadata exists in cloud
        try
        {
            var metaData = await _service.GetObjectMetadata(
                CloudInfo.Account,
                CloudInfo.StorageName,
                id,
                cancellationToken);
            _circuitBreaker.RecordSuccess();

            // File exists in cloud - check if local is newer
            var localModifiedTime = fileInfo.LastWriteTime.ToUniversalTime();
            var cloudModifiedTime = metaData.ModifiedDateUtc;

            // Only a strictly newer local time triggers an upload, so equal timestamps leave the
            // file alone.
            return localModifiedTime > cloudModifiedTime;
        }
        catch (TorraRixValidationException cex) when (cex.ErrorCode == "NOT_FOUND")
        {
            // Cloud probing returned NOT_FOUND — upload needed.
            _circuitBreaker.RecordSuccess();
            return true;
        }
        catch (OperationCanceledException)
        {
            // Propagate cancellation signals immediately; never swallow them.
            throw;
        }
        catch (Exception ex)
        {
            // Anything else here (transient network error, SDK transport error, etc.)
            // must not cause a free re-upload every sync cycle. Record failure on the
            // circuit breaker and skip this file this cycle.
            _circuitBreaker.RecordFailure();
            Logger.LogWarning(ex,
                "Error getting metadata for file '{Path}' in backup {Name}, skipping upload this cycle",
                path,
                CloudInfo.Name);
            throw;
        }
    }

    #endregion Private methods
}
