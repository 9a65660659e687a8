using TorraRix.Cloud.Transfer;
using TorraRix.Desktop.Services.Core;
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Servives;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Timers;
using Timer = System.Timers.Timer;

namespace TorraRix.Desktop.Services;

public partial class CloudDriveService : ICloudDriveService
{
    #region Private 

    // Window in which a path vacated by a same-id cloud rename is still treated as stale,
    // and in which a vanished record whose id is still listed has its reap deferred.
    private static readonly TimeSpan CloudRenameLocalGracePeriod = TimeSpan.FromMinutes(5);

    // Minimum age a delete-grace stamp must have before the disk-vs-database reconciliation
    // will resurrect the path from disk — this is what gives a locally completed delete
    // time to be pushed to the cloud instead of being undone by the disk scan.
    private static readonly TimeSpan DiskRecoveryDeleteGracePeriod = TimeSpan.FromMinutes(5);

    // Minimum age an errored (or id-less uploading) directory record must have before
    // the retry pass treats it as an interrupted create and retries it.
    private static readonly TimeSpan StalledDirectoryCreateThreshold = TimeSpan.FromMinutes(10);

    // Minimum age an Uploading file record must have before the retry pass resets it
    // to Error. Measured from LastReadWriteDateUtc; the record must also predate this
    // session, so only transfers orphaned by a previous run are reset.
    private static readonly TimeSpan StalledUploadingFileThreshold = TimeSpan.FromMinutes(30);

    // A file written more recently than this is still being written and is not retried yet.
    private static readonly TimeSpan ErroredUploadQuietWindow = TimeSpan.FromSeconds(30);

    // Base backoff for failed cloud renames, multiplied by the number of attempts so far.
    private static readonly TimeSpan FailedRenameRetryBaseDelay = TimeSpan.FromSeconds(60);

    /// <summary>
    /// A rename retry whose recorded attempts reach this count is dropped instead of fired.
    /// </summary>
    private const int FailedRenameMaxAttempts = 5;
    /// <summary>
    /// Caps provider rename calls per pass so a backlog of failed renames cannot stall the sync
    /// timer tick.
    /// </summary>
    private const int FailedRenameMaxFiresPerTick = 2;

    private readonly Timer _syncTimer;
    private readonly ICloudProviderTransferService _service;
    private readonly IFileStateManager _stateManager;
    private readonly SharedCloudDriveNotification _sharedCloudDriveNotification;
    private readonly IServiceBusService<SharedDriveNotification> _serviceBusService;
    // Shows the user a notification for changes made by other members of a shared drive.
    private readonly Func<UserNotification, Task>? _userNotificationHandler;

    // Only one sync pass may run at a time. A request that finds the lock taken is
    // skipped (timer) or deferred until the running pass finishes.
    private readonly SemaphoreSlim _syncLock = new(1, 1);

    // A sync request that arrives while another sync is running is deferred rather than dropped.
    private readonly object _pendingSyncRequestLock = new();

    // Session anchor for the stalled-upload retry — an Uploading record whose stamp is
    // older than this was orphaned by a previous run.
    private readonly DateTime _sessionStartedUtc = DateTime.UtcNow;

    // Number of directories whose listing was incomplete in the current pass. A root pass
    // only counts as completed when this stays zero.
    private int _incompleteDirectoriesThisPass;

    // Last time a root sync pass ended with complete listings, surfaced via
    // LastSyncCompletedUtc. Stored as UTC ticks; 0 = never.
    private long _lastSyncCompletedTicks;

    // Paths vacated by a same-id cloud rename, keyed by cloud id and normalized path, with
    // the vacate time (UTC). Used to skip a backward re-key coming from a stale listing;
    // entries expire after CloudRenameLocalGracePeriod.
    private readonly ConcurrentDictionary<string, DateTime> _recentCloudRenameVacatedPaths =
        new(StringComparer.OrdinalIgnoreCase);

    // First time (UTC) a vanished record's cloud id was still present in a complete
    // listing, keyed by "id\0path". While the id is still listed the object was renamed,
    // not deleted, so the reap is deferred until CloudRenameLocalGracePeriod has passed.
    private static readonly TimeSpan VanishedReapDeferRetention =
        TimeSpan.FromMinutes(15);
    /// <summary>
    /// Keyed by cloud id plus the upper-cased normalized path, so the same record defers under one
    /// stamp regardless of path case.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _vanishedReapDeferStamps =
        new(StringComparer.Ordinal);

    // Rate limiter for the vanished-reap "not reaped" trace: one information line per
    // path per interval, debug lines in between. Keyed by local path, value = last emit time.
    private static readonly TimeSpan VanishedSkipLogInterval = TimeSpan.FromHours(1);
    private readonly ConcurrentDictionary<string, DateTime>
        _vanishedSkipLogStamps = new(StringComparer.OrdinalIgnoreCase);

    // Consecutive complete listings that no longer contain the cloud id of a vanished
    // Uploading/Error record, keyed "id\0path" like the defer stamps. After
    // VanishedEscalationMinMisses misses with no local bytes the record is reaped.
    private const int VanishedEscalationMinMisses = 3;
    /// <summary>
    /// A miss streak whose last miss is older than this restarts at one, so sparse misses hours
    /// apart never add up to an escalation reap.
    /// </summary>
    private static readonly TimeSpan VanishedEscalationMissRetention = TimeSpan.FromHours(1);
    private readonly record struct VanishedEscalationMiss(
        string CloudId, int MissCount, DateTime FirstSeenUtc, DateTime LastSeenUtc);
    private readonly ConcurrentDictionary<string, VanishedEscalationMiss>
        _vanishedEscalationMisses = new(StringComparer.Ordinal);

    // A vanished folder whose descendants are not settled is not reaped until
    // VanishedFolderReapDeferTtl has passed since the first deferral.
    private static readonly TimeSpan VanishedFolderReapDeferTtl =
        TimeSpan.FromMinutes(15);
    /// <summary>
    /// Stamps are purged after this, longer than the defer window, so an entry outlives the window
    /// it measures and a folder that settles and unsettles later starts a fresh window.
    /// </summary>
    private static readonly TimeSpan VanishedFolderReapDeferRetention =
        TimeSpan.FromMinutes(45);
    private readonly ConcurrentDictionary<string, DateTime>
        _vanishedFolderReapDeferStamps = new(StringComparer.Ordinal);

    // Cloud Files "recall on data access" attribute, set on placeholders whose bytes are not local.
    private const FileAttributes RecallOnDataAccessAttribute = (FileAttributes)0x400000;

    /// <summary>
    /// The three pending-request fields are read and written only under _pendingSyncRequestLock,
    /// and always together.
    /// </summary>
    private bool _hasPendingSyncRequest;
    private string? _pendingSyncRequestPath;
    private string? _pendingSyncRequestId;

    #endregion

    #region Construction

    public CloudDriveService(ICloudDriveOsService osService, ICloudDriveModel model, IFileUploader uploader, IFileDownloader downloader, TorraRix.Cloud.Transfer.ICloudProviderTransferService service, IFileStateManager fileStateManager, IFileEncryptor encryptor, ILoggerFactory loggerFactory, SharedCloudDriveNotification sharedCloudDriveNotification, IServiceBusService<SharedDriveNotification> serviceBusService,
        Func<UserNotification, Task>? userNotificationHandler)
    {
        CloudInfo = model ?? throw new ArgumentNullException(nameof(model));

        Uploader = uploader ?? throw new ArgumentNullException(nameof(uploader));
        Downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        OsService = osService ?? throw new ArgumentNullException(nameof(osService));
        Encryptor = encryptor ?? throw new ArgumentNullException(nameof(encryptor));

        Status = RunnableServiceStatus.NotStarted;

        Logger = loggerFactory.CreateLogger<CloudDriveService>();

        _service = service ?? throw new ArgumentNullException(nameof(service));

        _stateManager = fileStateManager ?? throw new ArgumentNullException(nameof(fileStateManager));
        _sharedCloudDriveNotification = sharedCloudDriveNotification;
        _serviceBusService = serviceBusService;
        _userNotificationHandler = userNotificationHandler;

        // AutoReset is off so a slow pass cannot overlap the next tick; the timer is restarted
        // explicitly after each pass.
        _syncTimer = new Timer();
        _syncTimer.Interval = CloudInfo.SyncIntervalSeconds > 0 ? CloudInfo.SyncIntervalSeconds * 1000 : 60000;
        _syncTimer.AutoReset = false;

        // The timer syncs the drive root: "/" with the storage id, or the prefix with a trailing
        // slash and its prefix id, e.g. prefix "team/a//" becomes "team/a/".
        string path = "/";
        string pathId = CloudInfo.StorageId;
        if (!string.IsNullOrEmpty(CloudInfo.Prefix))
        {
            path = CloudInfo.Prefix.TrimEnd('/') + "/";
            pathId = CloudInfo.PrefixId;
        }

        _syncTimer.Elapsed += async (sender, e) =>
        {
            try
            {
                await HandleSyncTimer(path, pathId);
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, $"Unhandled error in sync timer for drive {CloudInfo.Name}: {ex}");
            }
        };


        // Checked after the timer is wired but before the service is usable; the uploader and
        // downloader must serve the same drive.
        if (uploader.CloudInfo.Id != downloader.CloudInfo.Id)
        {
            throw new ArgumentException("CloudInfo.Id must be the same for uploader and downloader");
        }
    }

    #endregion

    #region Properties

    public ILogger Logger { get; }
    public IFileUploader Uploader { get; }
    public IFileDownloader Downloader { get; }

    public ICloudDriveModel CloudInfo { get; }

    public IFileStateManager FileStateManager => _stateManager;

    public string? DatabaseGeneration => _stateManager.Generation;

    public bool AdoptedExistingRecords => _stateManager.AdoptedExistingRecords;

    public DateTime? InitialSyncCompletedUtc => _stateManager.InitialSyncCompletedUtc;

    public bool InitialSyncCompleted => _stateManager.InitialSyncCompletedUtc.HasValue;
    public DateTime? LastSyncCompletedUtc
    {
        get
        {
            // Interlocked read because the value is written from sync passes on other threads;
            // 64-bit reads are not atomic everywhere.
            var ticks = Interlocked.Read(ref _lastSyncCompletedTicks);
            return ticks == 0 ? null : new DateTime(ticks, DateTimeKind.Utc);
        }
    }
    public ICloudDriveOsService OsService { get; }

    public IFileEncryptor Encryptor { get; }

    public IProgress<FileTransferProgress>? Progress => Uploader.Progress;

    ICloudInfo ICloudInfoProvider.CloudInfo => CloudInfo;

    public RunnableServiceStatus Status { get; private set; }
    #endregion

    private string DriveRootPath()
    {
        if (string.IsNullOrEmpty(CloudInfo.Prefix))
            return "/";

        return CloudInfo.Prefix.TrimEnd('/') + "/";
    }

    private bool IsDriveRootPath(string path)
        => string.Equals(path, DriveRootPath(), StringComparison.Ordinal);

    #region IRunnableService

    public async Task StartAsync()
    {
        string path = "/";
        string pathId = CloudInfo.StorageId;
        if (!string.IsNullOrEmpty(CloudInfo.Prefix))
        {
            path = DriveRootPath();
            pathId = CloudInfo.PrefixId;
        }

        if (Status == RunnableServiceStatus.Running)
        {
            await Task.CompletedTask;
            return;
        }

        if (Status == RunnableServiceStatus.Disposed)
        {
            throw new ObjectDisposedException(nameof(CloudDriveService));
        }

        // The timer starts before the shared-drive subscription and sub-services, so its first
        // tick may come before they are started; AutoReset off limits it to one pending tick.
        _syncTimer.Start();

        if (CloudInfo.SharedDrive)
        {
            // The listener runs detached and only when the subscription was created; its failures
            // are logged, never rethrown into StartAsync.
            if (await _serviceBusService.CreateSubscriptionAsync(CloudInfo.Id, CloudInfo.SharedDriveId))
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _serviceBusService.StartListening(CloudInfo.Id, HandleSharedDriveMessage);
                    }
                    catch (Exception ex)
                    {
                        Logger?.LogError(ex, $"Error in Service Bus listener for drive {CloudInfo.Name}");
                    }
                });
            else
                // Without the subscription no listener is started — shared-drive file
                // updates from other senders will not arrive until the next start succeeds.
                Logger?.LogWarning(
                    "Skipping Service Bus listener for drive {DriveName} — subscription creation failed: {Reason}",
                    CloudInfo.Name, _serviceBusService.LastError ?? "no reason reported");
        }

        await Encryptor.StartAsync();


        await Uploader.StartAsync();
        await Downloader.StartAsync();
        await OsService.StartAsync();

        // Set to Running before the initial sync so the pass's Status checks let it proceed; the
        // status is captured first, so a resume from Paused skips the initial sync.
        var previousStatus = Status;
        Status = RunnableServiceStatus.Running;

        if (previousStatus != RunnableServiceStatus.Paused)
        { 
            // Run the initial sync on a background task so a slow or failing sync
            // never blocks the caller.
            _ = Task.Run(async () =>
            {
                try
                {
                    await SynchronizeObjects(path, pathId);
                }
                catch (Exception ex)
                {
                    Logger?.LogError(ex, $"Error in initial sync for drive {CloudInfo.Name}");
                }
            });
        }
    }

    public async Task StopAsync()
    {
        if (Status != RunnableServiceStatus.Disposed)
        {
            // The timer stops first so no new pass starts while sub-services are stopping.
            _syncTimer.Stop();

            await OsService.StopAsync();

            await Uploader.StopAsync();
            await Downloader.StopAsync();
            await Encryptor.StopAsync();

            Status = RunnableServiceStatus.Stopped;

            if (CloudInfo.SharedDrive)
            {
                // The subscription is deleted on stop so a later StartAsync creates it afresh.
                _serviceBusService.StopListening();
                await _serviceBusService.DeleteSubscriptionAsync(CloudInfo.Id);
            }
        }
    }

    public async Task PauseAsync()
    {
        if (Status != RunnableServiceStatus.Disposed)
        {
            await Uploader.PauseAsync();
            await Downloader.PauseAsync();
            await OsService.PauseAsync();
            await Encryptor.PauseAsync();

            Status = RunnableServiceStatus.Paused;
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Status != RunnableServiceStatus.Disposed)
        {
            // Status becomes Disposed before the drain so running passes see it and abandon their
            // remaining work early.
            _syncTimer.Stop();
            _syncTimer.Dispose();
            Status = RunnableServiceStatus.Disposed;

            // Drain any in-flight sync pass before disposing the sub-services it may still be using.
            // The sync lock can be disposed concurrently, so the drain must tolerate the handle
            // going away.
            bool syncLockAcquired = false;
            try
            {
                // Waits at most 30 seconds; on timeout teardown proceeds with a pass possibly
                // still running.
                syncLockAcquired = await _syncLock.WaitAsync(TimeSpan.FromSeconds(30));
            }
            catch (ObjectDisposedException)
            {
                // Already disposed by a concurrent owner; teardown proceeds without the drain.
            }

            // Sub-services are disposed while the lock is held, so a pass that was waiting for the
            // lock cannot begin using them.
            await OsService.DisposeAsync();
            await Uploader.DisposeAsync();
            await Downloader.DisposeAsync();
            await Encryptor.DisposeAsync();
            _stateManager.Dispose();

            // Released only if acquired, since releasing an unheld SemaphoreSlim would raise its
            // count above one.
            if (syncLockAcquired)
                _syncLock.Release();
            _syncLock.Dispose();

            if (CloudInfo.SharedDrive)
            {
                _serviceBusService.StopListening();
                await _serviceBusService.DeleteSubscriptionAsync(CloudInfo.Id);
                _serviceBusService.Dispose();
            }
        }
    }

    #endregion

    #region OS interaction

    public FileState GetObjectState(string path)
        => _stateManager.Get(path)?.State ?? FileState.Normal;

    public IReadOnlyList<(string Path, FileState State)> GetAllObjectStates()
        => _stateManager.GetAll(t => true).Select(t => (t.Path, t.State)).ToList();

    public void SetObjectState(string path, FileState state)
        => _stateManager.Update(path, state);

    public void SetDirectoryObjectsState(string prefixPath, FileState state)
        => _stateManager.UpdateMany(prefixPath, state);

    public async Task DeletecEncryptedObjectFromCache(string path)
        => await Encryptor.DeleteEncryptedObjects(path);

    public async Task CreateCloudFolderAsync(string localPath, CancellationToken cancellationToken)
        => await Uploader.CreateCloudFolderAsync(localPath, cancellationToken);

    public bool CancelInFlightUpload(string path)
        => Uploader.CancelInFlightUpload(path);

    public async Task ReadObject(string path)
    {
        var fileState = _stateManager.Get(path);
        if (CloudInfo.LocalCacheEncrypted)
        {
            try
            {
                await Encryptor.Decrypt(path, fileState);
            }
            catch (Exception e)
            {
                Logger?.LogError(e, $"Cannot decrypt file '{path}'");
                _stateManager.Update(path, FileState.Reading);
            }
        }
        else
        {
            await Encryptor.ReadUnEncryptedObjects(path);
        }

        _stateManager.UpdateLastReadWriteDate(path);
    }

    public ObjectInfoModel GetObjectInfo(string path)
    {
        var fileState = _stateManager.Get(path);

        var objectInfo = new ObjectInfoModel
        {
            BucketName = CloudInfo.StorageName,
            DriveName = CloudInfo.DriveName,
            LastModifiedDate = fileState?.LastModifiedDateUtc ?? DateTime.UnixEpoch,
            Path = path,
            Size = fileState?.Size ?? 0,
            State = fileState?.State ?? FileState.Normal,
            IsDirectory = fileState?.IsDirectory ?? false,
            Id = fileState?.Id,
            Found = fileState != null
        };

        return objectInfo;
    }

    public FileStateModel? GetObjectInfoModel(string path)
    => _stateManager.Get(path);

    public ObjectInfoModel[] GetObjectsInfo(string path)
    {
        // A trailing separator is forced so that "C:\a" does not match records under "C:\ab".
        var rootPathTrimmed = $"{path.TrimEnd(Path.DirectorySeparatorChar)}{Path.DirectorySeparatorChar}";
        // Records that are being deleted, renamed or ignored are not shown.
        var objectInfos = _stateManager
            .GetAll(t => t.Path.StartsWith(rootPathTrimmed)
                         && t.State != FileState.Deleted
                         && t.State != FileState.Deleting
                         && t.State != FileState.RenameDeleting
                         && t.State != FileState.Renaming
                         && t.State != FileState.Ignore)
        .Select(t =>
        {
            // A direct child has no further separator after the parent prefix, e.g. "C:\a\b" under
            // "C:\a\" but not "C:\a\b\c".
            var isDirectChild = !t.Path[rootPathTrimmed.Length..].Contains(Path.DirectorySeparatorChar);
            return new { Object = t, IsDirectChild = isDirectChild };

        })
        .Where(t => t.IsDirectChild)
        .Select(t => new ObjectInfoModel
        {
            BucketName = CloudInfo.StorageName,
            DriveName = CloudInfo.DriveName,
            LastModifiedDate = t.Object.LastModifiedDateUtc,
            Path = t.Object.Path,
            Size = t.Object.Size,
            State = t.Object.State,
            IsDirectory = t.Object.IsDirectory,
            Id = t.Object.Id,
            Found = true
        });

        return [.. objectInfos];
    }

    public ObjectInfoModel[] GetAllObjectsInfo(string path)
    {
        var rootPathTrimmed = $"{path.TrimEnd(Path.DirectorySeparatorChar)}{Path.DirectorySeparatorChar}";
        var objectInfos = _stateManager
            .GetAll(t => t.Path.StartsWith(rootPathTrimmed))
        .Select(t =>
        {
            var isDirectChild = !t.Path[rootPathTrimmed.Length..].Contains(Path.DirectorySeparatorChar);
            return new { Object = t, IsDirectChild = isDirectChild };
        })
        .Where(t => t.IsDirectChild)
        .Select(t => new ObjectInfoModel
        {
            BucketName = CloudInfo.StorageName,
            DriveName = CloudInfo.DriveName,
            LastModifiedDate = t.Object.LastModifiedDateUtc,
            Path = t.Object.Path,
            Size = t.Object.Size,
            State = t.Object.State,
            IsDirectory = t.Object.IsDirectory,
            Id = t.Object.Id,
            Found = true
        });

        return [.. objectInfos];
    }

    public ObjectInfoModel[] GetAllNestedObjectsInfo(string path)
    {
        var rootPathTrimmed = $"{path.TrimEnd(Path.DirectorySeparatorChar)}{Path.DirectorySeparatorChar}";

        var objectInfos = _stateManager
            .GetAll(t => t.Path.StartsWith(rootPathTrimmed))
        .Select(t => new ObjectInfoModel
            {
                BucketName = CloudInfo.StorageName,
                DriveName = CloudInfo.DriveName,
                LastModifiedDate = t.LastModifiedDateUtc,
                Path = t.Path,
                Size = t.Size,
                State = t.State,
                IsDirectory = t.IsDirectory,
                Id = t.Id,
                Found = true
            });

        return [.. objectInfos];
    }

    #endregion

    #region Private

    private async Task HandleSyncTimer(string path, string pathId)
    {
        // No new pass once the service is stopping or disposed.
        if (Status == RunnableServiceStatus.Stopped || Status == RunnableServiceStatus.Disposed)
            return;

        // Wait(0) never blocks: the timer thread must not queue up behind a long pass.
        if (!_syncLock.Wait(0))
        {
            // Another sync pass is already running — skip this request rather than running a
            // second overlapping pass over the same drive.
            Logger?.LogDebug($"Skipping sync for drive {CloudInfo.Name} - previous sync still in progress");
            // The timer is restarted here because AutoReset is off; otherwise a skipped tick would
            // stop periodic syncs for good.
            if (Status == RunnableServiceStatus.Running && !_syncTimer.Enabled)
                _syncTimer.Start();
            return;
        }

        try
        {
            // The retry steps run only after listing, each gated on Running, so a stop mid-pass
            // skips the rest.
            await SynchronizeObjectsInternal(path, pathId);
            if (Status == RunnableServiceStatus.Running)
                RetryErroredUploads();
            if (Status == RunnableServiceStatus.Running)
                RetryStalledDirectoryCreates();
            if (Status == RunnableServiceStatus.Running)
                await RetryFailedRenames();
            if (Status == RunnableServiceStatus.Running)
                ReconcileDiskWithDatabase();
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, $"Error syncing drive {CloudInfo.Name}: {ex}");
        }
        finally
        {
            try
            {
                _syncLock.Release();
            }
            catch (ObjectDisposedException)
            {
                // The drive was disposed while the pass was running; don't crash the timer callback.
            }

            // Restarted in finally so an exception in any step still leaves the timer running.
            if (Status == RunnableServiceStatus.Running && !_syncTimer.Enabled)
                _syncTimer.Start();
        }

        try
        {
            // Runs after the lock is released, since it takes the lock itself.
            await RunDeferredSyncRequestAsync();
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Error running the deferred sync request for drive {Drive}", CloudInfo.Name);
        }
    }

    /// <summary>
    /// First resets uploads orphaned by a previous run to Error, then retries errored
    /// file uploads once the file has settled: it must not have been written within the
    /// quiet window, must not be empty or still growing, and must not be locked by its writer.
    /// Errored records of ignored upload paths are demoted or dropped instead.
    /// </summary>
    private void RetryErroredUploads()
    {
        // Uploading is the normal in-flight state, but a transfer dies with its process,
        // so a stale Uploading record from before this session is orphaned.
        var uploadingStaleThresholdUtc = DateTime.UtcNow - StalledUploadingFileThreshold;
        // ToArray materializes the query before records are updated inside the loop.
        foreach (var fileState in _stateManager.GetAll(t => t.State == FileState.Uploading)
                     .ToArray()
                     .Where(t => !t.IsDirectory
                                 && t.LastReadWriteDateUtc.ToUniversalTime() < uploadingStaleThresholdUtc
                                 && t.LastReadWriteDateUtc.ToUniversalTime() < _sessionStartedUtc
                                 && File.Exists(t.Path)
                                 && !_stateManager.WasRecentlyLocallyDeleted(t.Path, DiskRecoveryDeleteGracePeriod)))
        {
            if (Status != RunnableServiceStatus.Running) return;
            Logger?.LogInformation(
                "Resetting stalled uploading file to Error for retry: {Path} (last activity {LastActivity:u})",
                fileState.Path, fileState.LastReadWriteDateUtc.ToUniversalTime());
            // The stamp is refreshed so the Error record is not treated as recently written by
            // anything keyed on it.
            _stateManager.UpdateLastReadWriteDate(fileState.Path);
            _stateManager.Update(fileState.Path, FileState.Error);
        }

        // Records just reset above are seen here too, so they are retried in the same pass if
        // their file has settled.
        foreach (var fileState in _stateManager.GetAll(t => t.State == FileState.Error))
        {
            if (Status != RunnableServiceStatus.Running) return;
            try
            {
                // Directories are retried by RetryStalledDirectoryCreates.
                if (fileState.IsDirectory) continue;

                if (UploadIgnoreRules.IsIgnoredUploadPath(fileState.Path))
                {
                    // An existing cloud copy keeps the record as a Temporary placeholder; without
                    // an id nothing in the cloud refers to it.
                    if (!string.IsNullOrEmpty(fileState.Id))
                    {
                        Logger?.LogInformation(
                            "Ignored upload path with an existing cloud copy — flipping Error record to Temporary: {Path}",
                            fileState.Path);
                        _stateManager.Update(fileState.Path, FileState.Temporary);
                    }
                    else
                    {
                        Logger?.LogInformation(
                            "Ignored upload path that never reached the cloud — removing its Error record (local file stays on disk untracked): {Path}",
                            fileState.Path);
                        _stateManager.Remove(fileState.Path);
                    }
                    continue;
                }

                if (!File.Exists(fileState.Path))
                    continue;

                var sinceWrite = DateTime.UtcNow - File.GetLastWriteTimeUtc(fileState.Path);
                // A negative age (write time in the future, e.g. clock skew) does not block the
                // retry.
                if (sinceWrite >= TimeSpan.Zero && sinceWrite < ErroredUploadQuietWindow)
                {
                    Logger?.LogDebug(
                        "Skipping errored upload, last written {Seconds:F1}s ago (< {Window}s quiet window): {Path}",
                        sinceWrite.TotalSeconds, ErroredUploadQuietWindow.TotalSeconds, fileState.Path);
                    continue;
                }
                var sizeBefore = new FileInfo(fileState.Path).Length;
                // Empty files are left in Error; a zero-length file is commonly a writer that has
                // created but not yet filled it.
                if (sizeBefore == 0)
                {
                    Logger?.LogDebug("Skipping errored upload, file is empty (0 bytes): {Path}", fileState.Path);
                    continue;
                }
                // Blocks the timer thread for 250 ms per candidate file; the size is sampled twice
                // to detect a writer still appending.
                Thread.Sleep(250);
                var sizeAfter = new FileInfo(fileState.Path).Length;
                if (sizeBefore != sizeAfter)
                {
                    Logger?.LogDebug("Skipping errored upload, still growing: {Path}", fileState.Path);
                    continue;
                }
                try
                {
                    // An exclusive open fails while any other handle is open, which is taken as
                    // the writer still holding the file.
                    using var _ = new FileInfo(fileState.Path).Open(
                        FileMode.Open, FileAccess.Read, FileShare.None);
                }
                catch (IOException)
                {
                    Logger?.LogDebug("Skipping errored upload, still being written (locked): {Path}", fileState.Path);
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    Logger?.LogDebug("Skipping errored upload, access denied (locked): {Path}", fileState.Path);
                    continue;
                }

                Logger?.LogInformation("Retrying errored upload after settle: {Path}", fileState.Path);
                // Refresh the write stamp so the record is not immediately picked up again.
                _stateManager.UpdateLastReadWriteDate(fileState.Path);
                _stateManager.Update(fileState.Path, FileState.Uploading);
            }
            catch (Exception ex)
            {
                Logger?.LogWarning(ex, "Error while retrying errored upload: {Path}", fileState.Path);
            }
        }
    }

    /// <summary>
    /// Retries directory creates that never reached the cloud: errored directory records,
    /// and id-less uploading ones, older than StalledDirectoryCreateThreshold whose folder
    /// still exists on disk. On parent-style drives the parent id is resolved first.
    /// </summary>
    private void RetryStalledDirectoryCreates()
    {
        var staleThresholdUtc = DateTime.UtcNow - StalledDirectoryCreateThreshold;
        // Snapshot of Error and Uploading records; only directories are handled here.
        foreach (var fileState in _stateManager.GetAll(t => t.State == FileState.Error)
                     .Concat(_stateManager.GetAll(t => t.State == FileState.Uploading))
                     .Where(t => t.IsDirectory)
                     .ToArray())
        {
            if (Status != RunnableServiceStatus.Running) return;
            try
            {
                // An id-bearing Uploading directory already exists in the cloud.
                if (fileState.State == FileState.Uploading && !string.IsNullOrEmpty(fileState.Id))
                    continue;

                // A record touched within the threshold may still be in its first create attempt.
                if (fileState.LastReadWriteDateUtc.ToUniversalTime() >= staleThresholdUtc)
                    continue;

                if (!Directory.Exists(fileState.Path))
                    continue;

                if (_stateManager.WasRecentlyLocallyDeleted(fileState.Path, DiskRecoveryDeleteGracePeriod))
                    continue;

                // Resolve a parent-style parent id when it never resolved before retrying.
                if (CloudInfo.IsParentStyle && string.IsNullOrEmpty(fileState.ParentId))
                {
                    // On parent-style drives a folder cannot be created without its parent's cloud
                    // id, so the retry waits for the parent.
                    var parentId = ResolveParentIdForDisk(fileState.Path);
                    if (string.IsNullOrEmpty(parentId))
                    {
                        Logger?.LogDebug(
                            "Deferring stalled directory create (parent not cloud-ready): {Path}",
                            fileState.Path);
                        continue;
                    }

                    _stateManager.UpdateParentId(fileState.Path, parentId);
                }

                Logger?.LogInformation(
                    "Retrying stalled directory create: {Path} (state {State})", fileState.Path, fileState.State);
                // Refresh the write stamp so the record is not immediately picked up again.
                _stateManager.UpdateLastReadWriteDate(fileState.Path);
                _stateManager.Update(fileState.Path, FileState.Uploading);
            }
            catch (Exception ex)
            {
                Logger?.LogWarning(ex,
                    "Error while retrying stalled directory create: {Path}", fileState.Path);
            }
        }
    }

    /// <summary>
    /// Retries cloud renames that failed earlier. Backoff grows with the number of
    /// attempts (base delay times attempts, at most FailedRenameMaxAttempts), a rename is
    /// given up after FailedRenameMaxAttempts, and at most FailedRenameMaxFiresPerTick
    /// provider calls are made per pass. The destination record is re-read before firing
    /// and must still carry the cloud id captured when the retry was queued.
    /// </summary>
    private async Task RetryFailedRenames()
    {
        try
        {
            var providerCallsThisPass = 0;
            foreach (var retry in _stateManager.TryGetPendingRenameRetries())
            {
                if (Status != RunnableServiceStatus.Running) return;

                // The record is re-read because the retry entry was captured earlier and the
                // record may have been re-keyed or removed since.
                var record = _stateManager.Get(retry.DestPath);
                if (record == null || !string.Equals(record.Id, retry.CloudId, StringComparison.Ordinal))
                {
                    Logger?.LogDebug(
                        "Dropping pending rename retry for '{Path}' — dest record gone or cloud id changed",
                        retry.DestPath);
                    _stateManager.ClearPendingRenameRetry(retry.DestPath);
                    continue;
                }

                if (retry.Attempts >= FailedRenameMaxAttempts)
                {
                    // Give up and let the sync reconcile revert the local name to the cloud's.
                    Logger?.LogWarning(
                        "Giving up on cloud rename '{Old}' -> '{New}' after {Attempts} retries " +
                        "(first failed at {FirstFailedUtc:O}); the sync reconcile will revert the " +
                        "local name to the cloud's",
                        retry.OldPath, retry.DestPath, retry.Attempts, retry.FirstFailedUtc);
                    _stateManager.ClearPendingRenameRetry(retry.DestPath);
                    continue;
                }

                // Backoff is base times attempts, clamped to 1..max: attempts 0 or 1 wait 60 s, 3
                // waits 180 s, 5 or more waits 300 s.
                var backoff = TimeSpan.FromTicks(FailedRenameRetryBaseDelay.Ticks *
                    Math.Min(Math.Max(retry.Attempts, 1), FailedRenameMaxAttempts));
                if (DateTime.UtcNow - retry.LastAttemptUtc < backoff)
                    continue;

                // The entry may have been cleared by another path since the list was read.
                if (!_stateManager.HasPendingRenameRetryExact(retry.DestPath))
                    continue;

                // Pre-fire re-check: the record may have changed since the first read.
                var preFireRecord = _stateManager.Get(retry.DestPath);
                if (preFireRecord == null
                    || !string.Equals(preFireRecord.Id, retry.CloudId, StringComparison.Ordinal))
                {
                    Logger?.LogDebug(
                        "Dropping pending rename retry for '{Path}' at pre-fire — dest record gone or cloud id changed",
                        retry.DestPath);
                    _stateManager.ClearPendingRenameRetry(retry.DestPath);
                    continue;
                }
                // A rename already in flight owns the record; the retry waits for a later tick.
                if (preFireRecord.State == FileState.Renaming
                    || preFireRecord.State == FileState.RenameDeleting)
                {
                    continue;
                }

                // The cap is checked only after all drop and skip checks, so skipped entries do
                // not use up the per-tick budget.
                if (providerCallsThisPass >= FailedRenameMaxFiresPerTick)
                {
                    Logger?.LogDebug(
                        "Failed-rename retry pass hit the per-tick cap of {Cap} provider calls; " +
                        "remaining entries will be retried next tick",
                        FailedRenameMaxFiresPerTick);
                    break;
                }
                providerCallsThisPass++;

                try
                {
                    await _service.RenameObjectAsync(
                        CloudInfo.Account, CloudInfo.StorageName,
                        retry.SourceKey, retry.NewName,
                        CloudInfo.TransferOptions, CancellationToken.None, null,
                        retry.CloudId);

                    // Stamp every id-bearing record under the renamed path with its old path
                    // so the cloud echo of this rename is recognized.
                    var normalizedDestPath = Core.FileStateManager.NormalizePath(retry.DestPath);
                    var normalizedRetryOldPath = Core.FileStateManager.NormalizePath(retry.OldPath);
                    // Each descendant's old path is its suffix under the new path grafted onto the
                    // old one, e.g. dest "C:\n", old "C:\o", descendant "C:\n\x" gives "C:\o\x".
                    foreach (var descendant in _stateManager.GetByPathPrefix(retry.DestPath))
                    {
                        if (string.IsNullOrEmpty(descendant.Id)) continue;
                        string? oldPrefix;
                        if (string.IsNullOrEmpty(normalizedRetryOldPath))
                            oldPrefix = null;
                        else if (descendant.Path.Length == normalizedDestPath.Length)
                            oldPrefix = normalizedRetryOldPath;
                        else
                            oldPrefix = normalizedRetryOldPath + descendant.Path[normalizedDestPath.Length..];
                        _stateManager.MarkLocalRename(descendant.Id, oldPrefix);
                    }

                    _stateManager.ClearPendingRenameRetry(retry.DestPath);

                    Logger?.LogInformation(
                        "Cloud rename retry succeeded: '{Old}' -> '{New}' (attempt {Attempt})",
                        retry.OldPath, retry.DestPath, retry.Attempts + 1);
                }
                catch (Exception ex)
                {
                    // A failure records one more attempt with a fresh timestamp, so the backoff
                    // grows and the cap is eventually reached.
                    _stateManager.RecordPendingRenameRetry(retry with
                    {
                        Attempts = retry.Attempts + 1,
                        LastAttemptUtc = DateTime.UtcNow
                    });
                    Logger?.LogWarning(ex,
                        "Cloud rename retry failed: '{Old}' -> '{New}' (attempt {Attempt} of {Max})",
                        retry.OldPath, retry.DestPath,
                        retry.Attempts + 1, FailedRenameMaxAttempts);
                }
            }
        }
        catch (Exception ex)
        {
            Logger?.LogWarning(ex, "Failed-rename retry pass aborted for drive {Drive}", CloudInfo.Name);
        }
    }

    /// <summary>
    /// Disk-vs-database reconciliation: walks the cache tree on disk and records every
    /// directory and file the database does not track yet, so it gets uploaded.
    /// </summary>
    private void ReconcileDiskWithDatabase()
    {
        // Read-only drives have no upload path.
        if (CloudInfo.PermissionType == ResourcePermissionType.ReadOnlyPermissionType)
            return;
        try
        {
            // Directories before files, so a recovered folder is recorded before its children.
            foreach (var directoryPath in CloudInfo.EnumerateDirectories("/", SearchOption.AllDirectories))
            {
                if (Status != RunnableServiceStatus.Running) return;

                if (_stateManager.Get(directoryPath) is not null)
                    continue;

                ReenqueueMissingDirectory(directoryPath);
            }

            foreach (var filePath in CloudInfo.EnumerateFiles("/", SearchOption.AllDirectories))
            {
                if (Status != RunnableServiceStatus.Running) return;

                if (_stateManager.Get(filePath) is not null)
                    continue;

                ReenqueueMissingFile(filePath);
            }
        }
        catch (Exception ex)
        {
            Logger?.LogWarning(ex, "Disk-vs-database reconciliation pass aborted for drive {Name}", CloudInfo.Name);
        }
    }

    private void ReenqueueMissingDirectory(string path)
    {
        try
        {
            var directoryInfo = new DirectoryInfo(path);
            if (!directoryInfo.Exists)
                return;

            // A just-deleted path is never re-enqueued within the grace, whether or not its
            // residue could be removed.
            if (_stateManager.WasRecentlyLocallyDeleted(path, DiskRecoveryDeleteGracePeriod))
            {
                // An empty folder left behind by a local delete is removed from disk instead
                // of being uploaded again as a new cloud folder.
                if (TryRemoveLocallyDeletedResidue(path))
                    return;

                Logger?.LogDebug("Disk-vs-database recovery: skipping just-deleted directory {Path}", path);
                return;
            }

            // A folder vacated by a same-id cloud rename is not a new folder: its content moved.
            if (_stateManager.WasCloudRenameVacatedRecordPath(path, DiskRecoveryDeleteGracePeriod))
            {
                if (TryRemoveCloudRenameVacatedResidue(path))
                    return;

                Logger?.LogDebug(
                    "[ASPH-241] Skipping re-enqueue of cloud-rename-vacated directory {Path} (not empty residue).",
                    path);
                return;
            }

            // Edge-whitespace canonicalization: trailing whitespace is trimmed from the
            // directory name before the record is written; a move onto an existing path is refused.
            {
                // Only trailing whitespace is trimmed; a name that is all whitespace trims to
                // empty and is left as is.
                var dirTrimmedName = directoryInfo.Name.TrimEnd();
                if (dirTrimmedName.Length > 0 && !string.Equals(dirTrimmedName, directoryInfo.Name, StringComparison.Ordinal))
                {
                    var canonDirPath = Path.Combine(Path.GetDirectoryName(path)!, dirTrimmedName);
                    if (Directory.Exists(canonDirPath) || File.Exists(canonDirPath))
                    {
                        Logger?.LogWarning(
                            "Cannot canonicalize edge-whitespace directory '{Path}': '{Canonical}' already exists; skipping.",
                            path, canonDirPath);
                        return;
                    }
                    // The folder moves on disk before records change; records under the old name
                    // are dropped since their paths no longer exist.
                    Directory.Move(path, canonDirPath);
                    Logger?.LogInformation(
                        "Canonicalized edge-whitespace directory '{Path}' -> '{Canonical}'", path, canonDirPath);
                    foreach (var descendant in _stateManager.GetByPathPrefix(path + Path.DirectorySeparatorChar))
                        _stateManager.Remove(descendant.Path);
                    // An id-less uploading directory record at the canonical path is replaced;
                    // any other record there is left alone.
                    var canonDirStale = _stateManager.Get(canonDirPath);
                    if (canonDirStale is not null)
                    {
                        if (canonDirStale.IsDirectory
                            && canonDirStale.State == FileState.Uploading
                            && string.IsNullOrEmpty(canonDirStale.Id))
                        {
                            _stateManager.Remove(canonDirPath);
                        }
                        else
                        {
                            // Any other record at the canonical path is authoritative, so nothing
                            // new is added for it.
                            return;
                        }
                    }
                    path = canonDirPath;
                    directoryInfo = new DirectoryInfo(path);
                }
            }

            // May be empty on parent-style drives when the parent has no cloud id yet;
            // RetryStalledDirectoryCreates resolves it later.
            var directoryParentId = ResolveParentIdForDisk(path);

            Logger?.LogInformation(
                "Disk-vs-database recovery: re-enqueuing untracked directory {Path}", path);

            // The record is Uploading with no id, which is what RetryStalledDirectoryCreates picks
            // up if the create stalls.
            _stateManager.Add(new FileStateModel
            {
                Path = path,
                State = FileState.Uploading,
                Size = 0,
                LastModifiedDateUtc = directoryInfo.LastWriteTime.ToUniversalTime(),
                LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime(),
                IsDirectory = true,
                ParentId = directoryParentId,
                ObjectName = directoryInfo.Name,
            }, true);
        }
        catch (Exception ex)
        {
            Logger?.LogWarning(ex, "Error re-enqueuing untracked directory {Path}", path);
        }
    }

    /// <summary>
    /// Records an untracked file on disk as Uploading so it gets pushed to the cloud.
    /// Placeholders, files still growing or locked by their writer, and files deleted
    /// locally within the grace window are skipped.
    /// </summary>
    private void ReenqueueMissingFile(string path)
    {
        try
        {
            if (UploadIgnoreRules.IsIgnoredUploadPath(path))
                return;

            if (!File.Exists(path))
                return;

            var attrs = File.GetAttributes(path);
            // Cloud placeholders have no local bytes; reading one would trigger a recall rather
            // than yield data to upload.
            if ((attrs & (FileAttributes.ReparsePoint | FileAttributes.Offline)) != 0
                || (attrs & RecallOnDataAccessAttribute) != 0)
            {
                Logger?.LogDebug(
                    "Skipping untracked file recovery, placeholder-like attributes {Attributes}: {Path}",
                    attrs, path);
                return;
            }

            var sizeBefore = new FileInfo(path).Length;
            Thread.Sleep(250);
            var sizeAfter = new FileInfo(path).Length;
            if (sizeBefore != sizeAfter)
            {
                Logger?.LogDebug("Skipping untracked file recovery, still growing: {Path}", path);
                return;
            }
            try
            {
                using var _ = new FileInfo(path).Open(
                    FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException)
            {
                Logger?.LogDebug("Skipping untracked file recovery, still being written (locked): {Path}", path);
                return;
            }
            catch (UnauthorizedAccessException)
            {
                Logger?.LogDebug("Skipping untracked file recovery, access denied (locked): {Path}", path);
                return;
            }

            // Re-checked after the 250 ms wait, since another component may have recorded the file
            // meanwhile.
            if (_stateManager.Get(path) is not null)
                return;

            if (_stateManager.WasRecentlyLocallyDeleted(path, DiskRecoveryDeleteGracePeriod))
            {
                Logger?.LogDebug("Disk-vs-database recovery: skipping just-deleted file {Path}", path);
                return;
            }

            var fileInfo = new FileInfo(path);

            // Edge-whitespace canonicalization, file arm: trailing whitespace is trimmed from
            // the file name before the record is written; a move onto an existing path is refused.
            var trimmedName = fileInfo.Name.TrimEnd();
            if (trimmedName.Length > 0 && !string.Equals(trimmedName, fileInfo.Name, StringComparison.Ordinal))
            {
                var canonPath = Path.Combine(Path.GetDirectoryName(path)!, trimmedName);
                if (Directory.Exists(canonPath) || File.Exists(canonPath))
                {
                    Logger?.LogWarning(
                        "Cannot canonicalize edge-whitespace file '{Path}': '{Canonical}' already exists; skipping.",
                        path, canonPath);
                    return;
                }
                // The file is renamed on disk before the record is written, so the uploader sees
                // only the canonical name.
                File.Move(path, canonPath);
                Logger?.LogInformation(
                    "Canonicalized edge-whitespace file '{Path}' -> '{Canonical}'", path, canonPath);
                // An id-less uploading record at the canonical path is replaced; any other
                // record there is left alone.
                var canonStale = _stateManager.Get(canonPath);
                if (canonStale is not null)
                {
                    if (canonStale.State == FileState.Uploading
                        && string.IsNullOrEmpty(canonStale.Id))
                    {
                        _stateManager.Remove(canonPath);
                    }
                    else
                    {
                        return;
                    }
                }
                path = canonPath;
                fileInfo = new FileInfo(path);
            }

            var parentId = ResolveParentIdForDisk(path);

            Logger?.LogInformation(
                "Disk-vs-database recovery: re-enqueuing untracked file {Path}", path);

            _stateManager.Add(new FileStateModel
            {
                Path = path,
                State = FileState.Uploading,
                Size = fileInfo.Length,
                LastModifiedDateUtc = fileInfo.LastWriteTime.ToUniversalTime(),
                LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime(),
                IsDirectory = false,
                ParentId = parentId,
                ObjectName = fileInfo.Name,
            }, true);
        }
        catch (Exception ex)
        {
            Logger?.LogWarning(ex, "Error re-enqueuing untracked file {Path}", path);
        }
    }

    private async Task HandleSharedDriveMessage(SharedDriveNotification value)
    {
        // Only notices from another local drive of the same account are applied, which skips
        // echoes of this drive's own changes.
        if (value.Operation == SharedDriveOperation.Upload
            && value.LocalDriveId.ToString() != CloudInfo.Id
            && value.AccountId == CloudInfo.UserModel.AccountId
           )
        {
            var fullName = CloudInfo.KeyToPath(value.ObjectKey);
            // Parent folders get records first so the new file is not under an untracked
            // directory.
            EnsureKnownDirectoryStates(Path.GetDirectoryName(fullName));
            // add file to filemanager with state downloading. the service is monitoring this folder
            _stateManager.Add(new FileStateModel
            {
                Path = fullName,
                State = FileState.Downloading,
                Size = 0,
                IsDirectory = false,
                LastModifiedDateUtc = value.ModifiedDateUtc,
                LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime()
            }, true);
            var userNotification = new UserNotification
            {
                Key = value.ObjectKey,
                Operation = SharedDriveOperation.Upload,
                SharedDriveName = CloudInfo.Name,
                User = value.User
            };
            await (_userNotificationHandler?.Invoke(userNotification) ?? Task.CompletedTask);
        }
        else if (value.Operation == SharedDriveOperation.CreateFolder
            && value.LocalDriveId.ToString() != CloudInfo.Id
            && value.AccountId == CloudInfo.UserModel.AccountId)
        {
            var fullName = CloudInfo.KeyToPath(value.ObjectKey);
            EnsureKnownDirectoryStates(fullName);
            // disk write → add.
            if (!Directory.Exists(fullName))
                Directory.CreateDirectory(fullName);
            _stateManager.Add(new FileStateModel
            {
                Path = fullName,
                State = FileState.Normal,
                IsDirectory = true,
                Size = 0,
                LastModifiedDateUtc = value.ModifiedDateUtc,
                LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime()
            }, true);
            var userNotification = new UserNotification
            {
                Key = value.ObjectKey,
                Operation = SharedDriveOperation.Upload,
                SharedDriveName = CloudInfo.Name,
                User = value.User
            };
            await (_userNotificationHandler?.Invoke(userNotification) ?? Task.CompletedTask);
        }
        else if (value.Operation == SharedDriveOperation.Delete
            && value.LocalDriveId.ToString() != CloudInfo.Id
            && value.AccountId == CloudInfo.UserModel.AccountId
           )
        {
            var fullName = CloudInfo.KeyToPath(value.ObjectKey);
            var existing = _stateManager.Get(fullName);
            // A Deleted record is written and then removed, so the delete is observable as a state
            // change before the record disappears.
            _stateManager.Add(new FileStateModel
            {
                Path = fullName,
                State = FileState.Deleted,
                IsDirectory = existing?.IsDirectory ?? false,
                Size = existing?.Size ?? 0,
                LastModifiedDateUtc = value.ModifiedDateUtc,
                LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime()
            }, true);
            _stateManager.Remove(fullName);

            // Only a file is deleted from disk here; a directory path is left on disk.
            if (File.Exists(fullName))
                File.Delete(fullName);

            var userNotification = new UserNotification
            {
                Key = value.ObjectKey,
                Operation = SharedDriveOperation.Delete,
                SharedDriveName = CloudInfo.Name,
                User = value.User
            };
            await (_userNotificationHandler?.Invoke(userNotification) ?? Task.CompletedTask);
        }
    }

    private void RemoveFile(string path)
    {
        try
        {
            if (CloudInfo.LocalCacheEncrypted)
            {
                // With an encrypted cache the encrypted chunks lie in a folder under
                // PermanentLocalPath at the same relative path without the final extension, e.g.
                // "a\b.txt" maps to the folder "a\b".
                var relative = Path.GetRelativePath(CloudInfo.LocalPath, path);
                var dir = Path.Combine(CloudInfo.PermanentLocalPath, Path.GetDirectoryName(relative)!);
                var name = Path.GetFileNameWithoutExtension(relative);
                var decPath = Path.Combine(dir, name);

                // The encrypted copy is a folder at that path, and it is deleted recursively.
                if (Directory.Exists(decPath))
                    Directory.Delete(decPath, true);
            }

            // The plaintext copy at the drive path goes too, as in RemoveDirectory.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, $"Cannot remove file '{path}'");
        }
    }

    private void RemoveDirectory(string path)
    {
        try
        {
            if (CloudInfo.LocalCacheEncrypted)
            {
                var relative = Path.GetRelativePath(CloudInfo.LocalPath, path);
                var dir = Path.Combine(CloudInfo.PermanentLocalPath, relative);
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }

            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, $"Cannot remove directory '{path}'");
        }
    }

    private string ResolveParentIdForDisk(string path)
    {
        // Only parent-style drives need a write-time parent id; hierarchical storage
        // identifies objects by prefix, so ParentId stays empty there.
        if (!CloudInfo.IsParentStyle)
            return string.Empty;

        var parentDirectory = Path.GetDirectoryName(path)!;
        // A direct child of the drive root uses the storage id as its parent id.
        if (parentDirectory == CloudInfo.LocalPath)
            return CloudInfo.StorageId;

        var parentState = _stateManager.Get(parentDirectory);
        return parentState?.Id ?? string.Empty;
    }

    #endregion
}
