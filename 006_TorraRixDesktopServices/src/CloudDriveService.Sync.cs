/*
 * Runs the cloud-to-local sync: a breadth-first walk of cloud directory listings that merges each
 * listed object into the state database, re-keys same-id renames and reaps local records the cloud
 * no longer lists. SynchronizeObjects and RequestSynchronizeObjects share a one-slot SemaphoreSlim
 * with the timer handler; a request that cannot take it is parked in a single pending slot and
 * replayed after the running pass releases the lock. SynchronizeObjectsInternal drains a queue of
 * (path, id) pairs through ProcessDirectory, which pages through GetStorageObjects, writes or
 * updates records, queues subdirectories and walks bundles through ProcessBundle. Only a complete
 * listing reaches SynchronizeLocalFilesWithCloud, where ReconcileVanishedItem defers, escalates or
 * performs each reap using the time-stamped concurrent dictionaries held by the service. Status is
 * rechecked as directories are dequeued and inside the listing loops, so a stop or dispose
 * abandons the remaining work.
 */
using TorraRix.Cloud.Storage;
using TorraRix.Desktop.Services.Core;
using TorraRix.Desktop.Services.Models;
using TorraRix.Servives;
using Microsoft.Extensions.Logging;
using System.Text;

namespace TorraRix.Desktop.Services;

public partial class CloudDriveService
{
    #region IFileSynchronizer

    /// <summary>
    /// Runs a sync pass and waits for it to finish. When another pass is already running
    /// the request is deferred and replayed after that pass.
    /// </summary>
    public async Task SynchronizeObjects(string path = "/", string? id = null)
    {
        // Wait(0) does not block: it returns false at once when a pass holds the lock or the lock
        // has been disposed.
        if (!TryEnterSync())
        {
            // Another pass is running (or the service is tearing down) — park the
            // request for the in-flight pass to replay afterwards.
            if (Status != RunnableServiceStatus.Stopped && Status != RunnableServiceStatus.Disposed)
                RememberPendingSyncRequest(path, id);
            // The caller's await completes here without waiting; the parked request runs later, on
            // whichever pass next calls RunDeferredSyncRequestAsync.
            return;
        }

        // The lock is already held here; RunSyncPassAsync releases it and then replays any parked
        // request.
        await RunSyncPassAsync(path, id);
    }

    /// <summary>
    /// Non-blocking request: starts the pass on a background task and returns
    /// immediately, or defers the request when another pass is running.
    /// </summary>
    public SyncRequestOutcome RequestSynchronizeObjects(string path = "/", string? id = null)
    {
        // Unlike SynchronizeObjects, this checks Status before trying the lock, so a stopped or
        // disposed drive never parks a request.
        if (Status == RunnableServiceStatus.Stopped || Status == RunnableServiceStatus.Disposed)
            return SyncRequestOutcome.Ignored;

        if (!TryEnterSync())
        {
            RememberPendingSyncRequest(path, id);
            return SyncRequestOutcome.Deferred;
        }

        // The pass runs unawaited; RunDetachedSyncPassAsync catches and logs its exceptions, so
        // none are left unobserved on the discarded task.
        _ = RunDetachedSyncPassAsync(path, id);
        return SyncRequestOutcome.Started;
    }

    /// <summary>
    /// The caller must already hold the sync lock. If the pass throws, the finally still releases
    /// the lock, but the exception skips the replay below, so the parked request waits for a later
    /// pass.
    /// </summary>
    private async Task RunSyncPassAsync(string path, string? id)
    {
        try
        {
            await SynchronizeObjectsInternal(path, id);
        }
        finally
        {
            ExitSync();
        }

        // The replay starts only after ExitSync, so it can take the lock again itself.
        await RunDeferredSyncRequestAsync();
    }

    private async Task RunDetachedSyncPassAsync(string path, string? id)
    {
        try
        {
            await RunSyncPassAsync(path, id);
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Error syncing drive {Drive}", CloudInfo.Name);
        }
    }

    /// <summary>
    /// Replays at most one parked request and calls SynchronizeObjectsInternal directly. A request
    /// parked during the replay therefore waits for the next pass instead of chaining.
    /// </summary>
    private async Task RunDeferredSyncRequestAsync()
    {
        if (!HasPendingSyncRequest())
            return;

        // During teardown the parked request is discarded, not run.
        if (Status == RunnableServiceStatus.Stopped || Status == RunnableServiceStatus.Disposed)
        {
            TryTakePendingSyncRequest(out _, out _);
            return;
        }

        // If another pass took the lock first, the request stays parked for that pass to replay
        // when it finishes.
        if (!TryEnterSync())
            return;

        try
        {
            // The earlier HasPendingSyncRequest check ran outside the lock, so the take must
            // confirm that no other pass consumed the request in between.
            if (!TryTakePendingSyncRequest(out var pendingPath, out var pendingId))
                return;

            Logger?.LogDebug($"Running deferred sync request for drive {CloudInfo.Name} path: {pendingPath}");
            // Both shown callers park a non-null path, which is why the stored path is used with
            // the null-forgiving operator.
            await SynchronizeObjectsInternal(pendingPath!, pendingId);
        }
        finally
        {
            ExitSync();
        }
    }

    /// <summary>
    /// Returns false both when the lock is busy and when it has been disposed, so callers treat
    /// teardown like a running pass.
    /// </summary>
    private bool TryEnterSync()
    {
        try
        {
            // The drive may be torn down (and its sync lock disposed) concurrently;
            // treat the lock's absence as "nothing to do".
            return _syncLock.Wait(0);
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only ObjectDisposedException is swallowed, because DisposeAsync may dispose the semaphore
    /// while a pass is still releasing.
    /// </summary>
    private void ExitSync()
    {
        try
        {
            _syncLock.Release();
        }
        catch (ObjectDisposedException)
        {
            // Same race as TryEnterSync — the lock disposer owns the drain.
        }
    }

    /// <summary>
    /// The flag is read under the same lock the writers use.
    /// </summary>
    private bool HasPendingSyncRequest()
    {
        lock (_pendingSyncRequestLock)
        {
            return _hasPendingSyncRequest;
        }
    }

    /// <summary>
    /// Records a request whose pass couldn't start; it is replayed after the running
    /// pass exits. Repeated requests collapse to the most recent (path, id) pair.
    /// </summary>
    private void RememberPendingSyncRequest(string? path, string? id)
    {
        // The last writer wins: requests for "/a/" and then "/b/" that both arrive during one pass
        // replay only "/b/".
        lock (_pendingSyncRequestLock)
        {
            _hasPendingSyncRequest = true;
            _pendingSyncRequestPath = path;
            _pendingSyncRequestId = id;
        }

        Logger?.LogDebug($"Sync already in progress for drive {CloudInfo.Name}, deferring this request until it finishes");
    }

    /// <summary>
    /// Reads and clears all three fields under one lock, so a request is handed to exactly one
    /// caller. The outputs are null when nothing was pending.
    /// </summary>
    private bool TryTakePendingSyncRequest(out string? path, out string? id)
    {
        lock (_pendingSyncRequestLock)
        {
            var pending = _hasPendingSyncRequest;
            path = _pendingSyncRequestPath;
            id = _pendingSyncRequestId;
            _hasPendingSyncRequest = false;
            _pendingSyncRequestPath = null;
            _pendingSyncRequestId = null;
            return pending;
        }
    }

    private async Task SynchronizeObjectsInternal(string path, string? id)
    {
        Logger?.LogDebug($"Synchronizing drive: {CloudInfo.Name} path: {path}");

        // ProcessDirectory and ProcessBundle increment this counter for each partial listing; the
        // end of the pass reads it to decide whether a root pass counts as completed.
        _incompleteDirectoriesThisPass = 0;

        // A request for "/" always lists from the storage root id, whatever id was passed.
        // Prefixed drives pass their prefix path instead and keep their prefix id.
        if (path == "/")
            id = CloudInfo.StorageId;

        var directoriesToProcess = new Queue<(string Path, string? Id)>();
        var rootDirectory = (path, id);
        directoriesToProcess.Enqueue(rootDirectory);
        // Cloud folder ids seen per local path this sweep; paths that several cloud
        // folders map to are excluded from vanished-reconciliation.
        var sweepDirCloudIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var sweepDuplicateDirPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int processedDirectories = 0;
        bool rootSkipped = false;
        bool abandonedDuringTeardown = false;
        // Keys compare paths case-insensitively and ids ordinally, with null-safe hashing. For
        // example, ("/A/", "x") and ("/a/", "x") are the same key.
        var directoryKeyComparer = EqualityComparer<(string Path, string? Id)>.Create(
            (left, right) => string.Equals(left.Path, right.Path, StringComparison.OrdinalIgnoreCase)
                             && string.Equals(left.Id, right.Id, StringComparison.Ordinal),
            key => HashCode.Combine(
                key.Path is null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(key.Path),
                key.Id is null ? 0 : StringComparer.Ordinal.GetHashCode(key.Id)));
        // These sets hold, in order, the keys that failed once, the keys that finished in this
        // pass and the keys that failed twice and were given up.
        var retriedDirectories = new HashSet<(string Path, string? Id)>(directoryKeyComparer);
        var completedDirectories = new HashSet<(string Path, string? Id)>(directoryKeyComparer);
        var skippedDirectories = new HashSet<(string Path, string? Id)>(directoryKeyComparer);

        while (directoriesToProcess.Count > 0)
        {
            // Abandon the pass's remaining work once the service is tearing down.
            if (Status == RunnableServiceStatus.Stopped || Status == RunnableServiceStatus.Disposed)
            {
                abandonedDuringTeardown = true;
                break;
            }

            var (currentPath, currentId) = directoriesToProcess.Dequeue();
            var currentDirectoryKey = (currentPath, currentId);

            // A key already completed in this pass is not listed again, even if it was queued more
            // than once.
            if (completedDirectories.Contains(currentDirectoryKey))
                continue;

            try
            {
                // ProcessDirectory enqueues subdirectories onto this same queue, so the walk
                // proceeds level by level.
                await ProcessDirectory(currentPath, currentId, directoriesToProcess, sweepDirCloudIds, sweepDuplicateDirPaths);
                completedDirectories.Add(currentDirectoryKey);
                processedDirectories++;
            }
            catch (Exception ex)
            {
                // A directory whose listing fails is retried once in this pass; a second
                // failure skips it.
                var firstAttempt = retriedDirectories.Add(currentDirectoryKey);
                Logger?.LogError(ex,
                    "[delete-diag] Failed to list/process directory '{Path}' (id '{Id}') for drive {Drive}; {Disposition}. Detail: {Detail}",
                    currentPath, currentId, CloudInfo.Name,
                    firstAttempt
                        ? "re-queueing it for one more attempt in this pass"
                        : "skipping it and continuing the sync",
                    ex.ToString());

                // The first failure goes to the back of the queue, so the retry happens after the
                // other queued directories rather than immediately.
                if (firstAttempt)
                {
                    directoriesToProcess.Enqueue(currentDirectoryKey);
                    continue;
                }

                // A second failure gives up on the key; its subtree is neither walked nor
                // reconciled in this pass.
                skippedDirectories.Add(currentDirectoryKey);
                // rootSkipped is only used in the incomplete-sync warning.
                rootSkipped |= directoryKeyComparer.Equals(currentDirectoryKey, rootDirectory);
            }
        }

        // The outcome is logged in priority order: teardown first, then skipped directories, then
        // a full completion.
        if (abandonedDuringTeardown)
        {
            Logger?.LogDebug(
                "Sync abandoned for drive {Drive} during teardown: {Processed} directories processed, {Queued} still queued",
                CloudInfo.Name, processedDirectories, directoriesToProcess.Count);
        }
        else if (skippedDirectories.Count > 0)
        {
            Logger?.LogWarning(
                "Sync INCOMPLETE for drive {Drive}: {Processed} directories processed, {Skipped} skipped after their listing failed twice (root skipped: {RootSkipped}, retried: {Retried}). The skipped subtrees were not reconciled and are re-walked on the next sync.",
                CloudInfo.Name, processedDirectories, skippedDirectories.Count, rootSkipped, retriedDirectories.Count);
        }
        else
        {
            Logger?.LogDebug(
                "Sync completed for drive: {Drive} ({Processed} directories processed, 0 skipped, {Retried} retried)",
                CloudInfo.Name, processedDirectories, retriedDirectories.Count);

            // Only a root pass whose listings were all complete counts as a completed sync.
            if (IsDriveRootPath(path))
            {
                // Zero means every directory and bundle in the pass was listed fully; only then is
                // the completion time recorded.
                if (_incompleteDirectoriesThisPass == 0)
                {
                    // An Interlocked write pairs with the Interlocked.Read in
                    // LastSyncCompletedUtc, so the 64-bit tick value is never read half-written.
                    Interlocked.Exchange(ref _lastSyncCompletedTicks, DateTime.UtcNow.Ticks);
                    // The initial-sync mark is set once, on the first fully complete root pass;
                    // later passes only refresh the tick value.
                    if (!_stateManager.InitialSyncCompletedUtc.HasValue)
                    {
                        _stateManager.MarkInitialSyncCompleted();
                        Logger?.LogInformation(
                            "Initial sync completed for drive {Drive}; database generation {Generation}",
                            CloudInfo.Name, _stateManager.Generation);
                    }
                }
                else if (!_stateManager.InitialSyncCompletedUtc.HasValue)
                {
                    Logger?.LogInformation(
                        "Initial sync not yet complete for drive {Drive}: {Incomplete} directories were listed only partially in this pass",
                        CloudInfo.Name, _incompleteDirectoriesThisPass);
                }
            }
        }
    }

    /// <summary>
    /// Lists one cloud directory page by page and merges it into the state database:
    /// new objects get records, changed files are marked for download, subdirectories
    /// are queued and bundles (.postlabteam/.fcpbundle) are walked whole. Local records
    /// that the complete listing no longer contains are handed to the vanished-item
    /// reconciliation, and same-id objects at a new path are re-keyed as cloud renames.
    /// </summary>
    private async Task ProcessDirectory(
        string path,
        string? id,
        Queue<(string Path, string? Id)> directoriesToProcess,
        IDictionary<string, string> sweepDirCloudIds,
        ISet<string> sweepDuplicateDirPaths)
    {
        var hasMorePages = true;

        // The cloud path is mapped to the local subtree, e.g. "/a/b/" under LocalPath gives
        // LocalPath\a\b; the drive's prefix is dropped first, as for the listed items.
        var diskSubTree = CloudInfo.KeyToPath(path);
        // GetAllObjectsInfo reads the direct-child records under that local path from the state
        // database, not from the disk.
        var onDiskObjects = GetAllObjectsInfo(diskSubTree);

        // Local records of this directory; whatever the listing does not match is vanished.
        var foundFiles = onDiskObjects
            .Select(t => new TMPFileInfo
            {
                IsDirectory = t.IsDirectory,
                Path = t.Path,
                Id = t.Id
            })
            .ToHashSet();

        // Counts each listed object once against the per-folder limit.
        var totalObjectsProcessed = 0;
        // A null token asks for the first page.
        string? continuationToken = null;
        // The listing becomes incomplete on teardown or when the object limit is hit, unless the
        // full-pagination scan below succeeds.
        var listingComplete = true;
        var overLimit = false;
        // Id-bearing cloud objects with no local record at their path, by cloud id.
        var pendingRenames = new Dictionary<string, PendingRename>(StringComparer.Ordinal);
        // seenCloudPaths starts as the paths of id-bearing listed objects that had no record at
        // their path. The rename pass uses it to skip a holder whose own path is still listed.
        var seenCloudPaths = new HashSet<string>(StringComparer.Ordinal);
        // Every listed path is kept only for the diagnostic trace of vanished records.
        var listedCloudPaths = new HashSet<string>(StringComparer.Ordinal);
        // All listed ids go to the vanished-item reconciliation and escalation counters.
        var cloudSeenIds = new HashSet<string>(StringComparer.Ordinal);

        while (hasMorePages)
        {
            // A one-second pause comes before every page request, including the first, so a pass
            // over ten single-page directories waits at least ten seconds.
            await Task.Delay(1000);

            if (Status == RunnableServiceStatus.Stopped || Status == RunnableServiceStatus.Disposed)
            {
                listingComplete = false;
                break;
            }

            // The page size is at least 1000, or ObjectsPerFolder when larger: 0 gives 1000 and
            // 5000 gives 5000. The key gets exactly one trailing slash, so "/a/b" and "/a/b/" both
            // list "/a/b/".
            var storageObjects = await _service.GetStorageObjects(
                CloudInfo.Account,
                CloudInfo.StorageName,
                $"{path.TrimEnd('/')}/",
                true,
                continuationToken,
                Math.Max(1000, CloudInfo.ObjectsPerFolder),
                id);
            continuationToken = storageObjects.ContinuationToken;
            // The &= means a null token ends paging, and an earlier forced stop is never undone by
            // a later token.
            hasMorePages &= continuationToken != null;

            foreach (var item in storageObjects.Data)
            {
                if (Status == RunnableServiceStatus.Stopped || Status == RunnableServiceStatus.Disposed)
                {
                    listingComplete = false;
                    break;
                }

                var file = CloudInfo.KeyToPath(item.Path);
                // The path and id are recorded before the uploading and limit checks, so even the
                // item that trips the limit is included.
                listedCloudPaths.Add(file);
                if (!string.IsNullOrEmpty(item.Id))
                    cloudSeenIds.Add(item.Id);

                // An object still uploading keeps its local record out of the vanished set, but
                // nothing is written for it.
                if (item.IsUploading)
                {
                    foundFiles.Remove(new TMPFileInfo { Path = file });
                    continue;
                }

                // Over the per-folder object limit the rest of the directory is not
                // recorded; the vanished check then needs a full-pagination path scan.
                if (CloudInfo.ObjectsPerFolder != 0 && totalObjectsProcessed >= CloudInfo.ObjectsPerFolder)
                {
                    // With ObjectsPerFolder 500, items 1 to 500 are processed and the 501st stops
                    // the listing. A limit of 0 never stops it, and uploading items are not
                    // counted.
                    listingComplete = false;
                    overLimit = true;
                    hasMorePages = false;
                    break;
                }

                totalObjectsProcessed++;

                if (item.Type == CloudStorageObjectType.Directory)
                {
                    // Keys are compared with their trailing slash removed, so "x.fcpbundle/"
                    // matches.
                    if (item.Path.TrimEnd('/').EndsWith(".postlabteam", StringComparison.OrdinalIgnoreCase)
                        || item.Path.TrimEnd('/').EndsWith(".fcpbundle", StringComparison.OrdinalIgnoreCase))
                    {
                        NoteSweepDirectory(file, item.Id, sweepDirCloudIds, sweepDuplicateDirPaths);
                        // A bundle is walked whole by ProcessBundle instead of being queued, after
                        // being noted for duplicate-folder detection.
                        await ProcessBundle(item.Path, item.Id, sweepDuplicateDirPaths);
                        continue;
                    }

                    // A folder already recorded here has its cloud id, parent id and name
                    // backfilled.
                    if (foundFiles.Contains(new TMPFileInfo { Path = file }))
                    {
                        foundFiles.Remove(new TMPFileInfo { Path = file });
                        _stateManager.BackfillDirectoryMetadata(file, item.Id, id, item.Name);
                    }
                    else if (!string.IsNullOrEmpty(item.Id))
                    {
                        // An id-bearing folder with no record at this path becomes a rename
                        // candidate; folders use the current time as their modification time.
                        seenCloudPaths.Add(file);
                        pendingRenames[item.Id] = new PendingRename(
                            file, id, item.Name, item.Size, true, DateTime.UtcNow.ToUniversalTime());

                        // A path deleted locally within the grace period is not re-added. The
                        // continue also skips queueing it, so its subtree is not walked this pass,
                        // although its rename candidate stays.
                        if (_stateManager.WasRecentlyLocallyDeleted(file, DiskRecoveryDeleteGracePeriod))
                        {
                            Logger?.LogDebug(
                                "[ASPH-207] Skipping listing re-add of recently-locally-deleted '{Path}' (listing lag).",
                                file);
                            continue;
                        }

                        // A settled record holding the same id elsewhere is re-keyed by the
                        // rename pass below instead of getting a second record here.
                        var existingById = _stateManager.GetByCloudId(item.Id);
                        // A record is added unless a settled record elsewhere already holds this
                        // id. For example, a Normal record at "\old" with id X and a listing of X
                        // at "\new" add nothing, and the rename pass re-keys "\old". An Uploading
                        // holder does not prevent the add.
                        if (!(existingById != null
                              && !string.Equals(existingById.Path, file, StringComparison.Ordinal)
                              && IsSettled(existingById.State)))
                        {
                            // New folders are Temporary on Stream drives and Normal otherwise.
                            _stateManager.Add(new FileStateModel
                            {
                                Path = file,
                                State = CloudInfo.SyncType == CloudDriveSyncType.Stream ? FileState.Temporary : FileState.Normal,
                                Size = item.Size,
                                LastModifiedDateUtc = DateTime.UtcNow.ToUniversalTime(),
                                LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime(),
                                IsDirectory = true,
                                ObjectName = item.Name,
                                ParentId = id,
                                Id = item.Id
                            }, true);
                        }
                    }
                    else
                    {
                        // Id-less folders cannot be matched by id, so they are always recorded.
                        _stateManager.Add(new FileStateModel
                        {
                            Path = file,
                            State = CloudInfo.SyncType == CloudDriveSyncType.Stream ? FileState.Temporary : FileState.Normal,
                            Size = item.Size,
                            LastModifiedDateUtc = DateTime.UtcNow.ToUniversalTime(),
                            LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime(),
                            IsDirectory = true,
                            ObjectName = item.Name,
                            ParentId = id,
                            Id = item.Id
                        }, true);
                    }

                    // Every non-bundle folder, known or new, is noted for duplicates and queued
                    // with its cloud key and id.
                    NoteSweepDirectory(file, item.Id, sweepDirCloudIds, sweepDuplicateDirPaths);
                    directoriesToProcess.Enqueue((item.Path, item.Id));
                    continue;
                }

                var existing = _stateManager.Get(file);
                if (foundFiles.Contains(new TMPFileInfo { Path = file }))
                {
                    // A record counts as stale only when the cloud time is more than one second
                    // newer. A cloud time of 10:00:00.9 against a stored 10:00:00 leaves the
                    // record alone, while 10:00:01.5 marks it stale. With no record, the lifted
                    // comparison is false.
                    var existingState = existing?.State;
                    foundFiles.Remove(new TMPFileInfo { Path = file });
                    // A download already in progress keeps its state and only takes the cloud
                    // time.
                    if (existingState == FileState.Downloading)
                    {
                        _stateManager.Update(file, FileState.Downloading, item.LastModifiedUtc);
                    }
                    else if (item.LastModifiedUtc > existing?.LastModifiedDateUtc.AddSeconds(1).ToUniversalTime())
                    {
                        // Newer in the cloud: a cached copy is downloaded again, anything else
                        // becomes a placeholder.
                        if (existingState == FileState.Normal)
                            _stateManager.Update(file, FileState.Downloading, item.LastModifiedUtc);
                        else
                            _stateManager.Update(file, FileState.Temporary, item.LastModifiedUtc);
                    }

                    // An id is backfilled only when the record has none; an existing different id
                    // is not overwritten.
                    if (!string.IsNullOrEmpty(item.Id) && string.IsNullOrEmpty(existing?.Id))
                        _stateManager.SetCloudId(file, item.Id);

                    // The cloud size is taken only when the record still has size 0.
                    if (!string.IsNullOrEmpty(item.Id) && item.Size > 0 && existing?.Size == 0)
                        _stateManager.RefreshCloudSize(file, item.Size);
                }
                else if (!string.IsNullOrEmpty(item.Id))
                {
                    // Files go through the same candidate handling as folders, but keep the
                    // cloud's modification time.
                    seenCloudPaths.Add(file);
                    pendingRenames[item.Id] = new PendingRename(
                        file, id, item.Name, item.Size, false, item.LastModifiedUtc);

                    if (_stateManager.WasRecentlyLocallyDeleted(file, DiskRecoveryDeleteGracePeriod))
                    {
                        Logger?.LogDebug(
                            "[ASPH-207] Skipping listing re-add of recently-locally-deleted '{Path}' (listing lag).",
                            file);
                    }
                    else
                    {
                        var existingById = _stateManager.GetByCloudId(item.Id);
                        if (!(existingById != null
                              && !string.Equals(existingById.Path, file, StringComparison.Ordinal)
                              && IsSettled(existingById.State)))
                        {
                            // A record already at this path that tracks a different cloud id is
                            // kept as it is.
                            if (existing != null
                                && !existing.IsDirectory
                                && !string.IsNullOrEmpty(existing.Id)
                                && !string.Equals(existing.Id, item.Id, StringComparison.Ordinal))
                            {
                                Logger?.LogDebug(
                                    "Listing shows superseded object {OldId} at {Path}; local record already tracks {NewId} — skipping placeholder Add.",
                                    item.Id, file, existing.Id);
                            }
                            else
                            {
                                // New files are Downloading, or Temporary on Stream drives.
                                _stateManager.Add(new FileStateModel
                                {
                                    Path = file,
                                    State = CloudInfo.SyncType == CloudDriveSyncType.Stream ? FileState.Temporary : FileState.Downloading,
                                    Size = item.Size,
                                    LastModifiedDateUtc = item.LastModifiedUtc,
                                    LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime(),
                                    IsDirectory = false,
                                    ObjectName = item.Name,
                                    ParentId = id,
                                    Id = item.Id
                                }, true);
                            }
                        }
                    }
                }
                else
                {
                    _stateManager.Add(new FileStateModel
                    {
                        Path = file,
                        State = CloudInfo.SyncType == CloudDriveSyncType.Stream ? FileState.Temporary : FileState.Downloading,
                        Size = item.Size,
                        LastModifiedDateUtc = item.LastModifiedUtc,
                        LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime(),
                        IsDirectory = false,
                        ObjectName = item.Name,
                        ParentId = id,
                        Id = item.Id
                    }, true);
                }
            }
        }

        // The full scan runs only after the limit was hit. On success the directory counts as
        // complete, so renames and reaping can still run for it.
        if (overLimit && await CollectAllCloudPaths(path, id, foundFiles, seenCloudPaths, cloudSeenIds))
            listingComplete = true;

        // Same-id cloud renames: a settled local record whose id now lists at another path is re-keyed.
        if (listingComplete && pendingRenames.Count > 0)
        {
            // Re-keying only runs on a complete listing, so a partial page never moves a record.
            foreach (var (cloudId, pendingRename) in pendingRenames)
            {
                // The current holder is looked up again because an earlier iteration may have
                // re-keyed it.
                var currentRecord = _stateManager.GetByCloudId(cloudId);
                if (currentRecord == null)
                    continue;

                // Nothing moves when the holder already sits at the listed path, or when its own
                // path is also listed, in which case both paths exist in the cloud.
                if (string.Equals(currentRecord.Path, pendingRename.NewLocalPath, StringComparison.Ordinal)
                    || seenCloudPaths.Contains(currentRecord.Path))
                    continue;

                if (!IsSettled(currentRecord.State))
                    continue;

                // This guards against a lagging listing. After a rename from A to B, a listing
                // that still shows the id at A finds (id, A) vacated and leaves the record at B.
                if (WasCloudRenamePathVacatedRecently(cloudId, pendingRename.NewLocalPath))
                {
                    Logger?.LogDebug(
                        "[ASPH-146] Skipping backward re-key of id '{Id}' ('{CurrentPath}' -> '{TargetPath}'): the target path was vacated by a cloud rename within the grace window (stale listing).",
                        cloudId, currentRecord.Path, pendingRename.NewLocalPath);
                    continue;
                }

                // A listing that echoes a recent local rename of this id is not re-applied.
                if (_stateManager.IsRecentLocalRenameEcho(cloudId, pendingRename.NewLocalPath, CloudRenameLocalGracePeriod))
                    continue;

                // Only logged: the re-key still proceeds when the target path is not a locally
                // vacated one.
                if (_stateManager.WasRecentlyLocallyRenamed(cloudId, CloudRenameLocalGracePeriod))
                {
                    Logger?.LogInformation(
                        "[ASPH-206] Same-id re-key of id '{Id}' ('{CurrentPath}' -> '{NewPath}') proceeds despite the local-rename grace: the listed path matches no locally-vacated old path, so this is a genuine cloud rename, not a stale echo.",
                        cloudId, currentRecord.Path, pendingRename.NewLocalPath);
                }

                // A record whose path still has a queued failed cloud rename is left for
                // RetryFailedRenames.
                if (!_stateManager.HasPendingRenameRetry(currentRecord.Path))
                    ApplyDeferredCloudRename(cloudId, pendingRename, currentRecord);
            }
        }

        Logger?.LogDebug(
            "[delete-diag] dir '{Path}' (id '{Id}') listingComplete={Complete} vanishedLocalRecords={Count}: [{Names}]",
            path, id, listingComplete, foundFiles.Count,
            string.Join(", ", foundFiles.Select(f => (f.IsDirectory ? "D:" : "F:") + Path.GetFileName(f.Path))));

        // Diagnostic trace: how each vanished record differs from what the cloud listed.
        try
        {
            // The trace runs only for complete listings, and classifies at most 50 records because
            // each classification scans every listed path; with 51 vanished records all are
            // "not-classified".
            if (foundFiles.Count > 0 && listingComplete)
            {
                var classify = foundFiles.Count <= 50;
                foreach (var vanished in foundFiles)
                {
                    // An id that is still listed somewhere suggests a move rather than a deletion.
                    var idStillInCloud = !string.IsNullOrEmpty(vanished.Id) && cloudSeenIds.Contains(vanished.Id);
                    var pathDelta = "not-classified";
                    var cloudPathSameName = "";
                    if (classify)
                    {
                        // The path was listed exactly, yet its record was still left in the
                        // vanished set.
                        if (listedCloudPaths.Contains(vanished.Path))
                        {
                            pathDelta = "exact-yet-unmatched";
                            cloudPathSameName = vanished.Path;
                        }
                        else
                        {
                            pathDelta = "genuinely-absent";
                            var trimmedPath = vanished.Path?.Trim();
                            var normalizedPath = vanished.Path?.Normalize(NormalizationForm.FormC);
                            // The checks run in order (case, edge whitespace, then Unicode NFC
                            // form), and the first listed path that matches wins.
                            foreach (var listedPath in listedCloudPaths)
                            {
                                if (string.Equals(listedPath, vanished.Path, StringComparison.OrdinalIgnoreCase))
                                {
                                    pathDelta = "case-only";
                                    cloudPathSameName = listedPath;
                                    break;
                                }

                                if (trimmedPath != null && string.Equals(listedPath.Trim(), trimmedPath, StringComparison.Ordinal))
                                {
                                    pathDelta = "whitespace";
                                    cloudPathSameName = listedPath;
                                    break;
                                }

                                if (normalizedPath != null
                                    && string.Equals(listedPath.Normalize(NormalizationForm.FormC), normalizedPath, StringComparison.Ordinal))
                                {
                                    pathDelta = "unicode-normalization";
                                    cloudPathSameName = listedPath;
                                    break;
                                }
                            }

                            if (pathDelta == "genuinely-absent")
                            {
                                // As a last resort, any listed path with the same file name is
                                // reported, for example the same file in a sibling folder.
                                var vanishedName = Path.GetFileName(vanished.Path);
                                cloudPathSameName = listedCloudPaths.FirstOrDefault(s =>
                                    string.Equals(Path.GetFileName(s), vanishedName, StringComparison.Ordinal)) ?? "";
                            }
                        }
                    }

                    Logger?.LogDebug(
                        "[ASPH-197] reaping-candidate path='{Path}' len={Len} id='{Id}' isDir={IsDir} idStillInCloud={IdInCloud} pathDeltaVsCloud={Delta} cloudPathSameName='{CloudPath}'",
                        vanished.Path, vanished.Path?.Length, vanished.Id, vanished.IsDirectory,
                        idStillInCloud, pathDelta, cloudPathSameName);
                }
            }
        }
        catch (Exception ex)
        {
            // A failure of the trace is logged and does not affect the sync.
            Logger?.LogDebug("[ASPH-197] trace failed (non-fatal): {Detail}", ex.Message);
        }

        // Each partial listing blocks the root pass from counting as completed.
        if (!listingComplete)
            _incompleteDirectoriesThisPass++;

        // A path that several cloud folders map to is not reconciled, because records matched by
        // one folder would look vanished from the other. The set only holds duplicates noted so
        // far in this sweep.
        if (sweepDuplicateDirPaths.Contains(CloudInfo.KeyToPath(path)))
        {
            Logger?.LogDebug(
                "[delete-diag] Skipping vanished-reconciliation for '{Path}': duplicate cloud folders map to this local path this sweep.",
                path);
        }
        else
        {
            SynchronizeLocalFilesWithCloud(foundFiles, listingComplete, cloudSeenIds);
        }

        // Update cache size
        var cacheSize = _stateManager
            .GetAll(t => t.State == FileState.Normal)
            .Sum(t => t.Size);
        // The cache size is recomputed over all Normal records in the database after each
        // directory, not just this one.
        _stateManager.CacheSize = cacheSize;
    }

    /// <summary>
    /// The first cloud id seen for a local path is remembered; a different id for the same path
    /// marks it as a duplicate. For example, "\Docs" listed with A and then B is a duplicate, and A
    /// seen again changes nothing. Empty paths or ids are ignored.
    /// </summary>
    private void NoteSweepDirectory(
        string localPath,
        string? cloudId,
        IDictionary<string, string> sweepDirCloudIds,
        ISet<string> sweepDuplicateDirPaths)
    {
        if (string.IsNullOrEmpty(localPath) || string.IsNullOrEmpty(cloudId))
            return;

        if (!sweepDirCloudIds.TryGetValue(localPath, out var knownCloudId))
        {
            sweepDirCloudIds[localPath] = cloudId;
            return;
        }

        if (string.Equals(knownCloudId, cloudId, StringComparison.Ordinal))
            return;

        // Set.Add returns false for a path already marked, so the warning is logged once per path
        // per sweep.
        if (sweepDuplicateDirPaths.Add(localPath))
        {
            Logger?.LogWarning(
                "[delete-diag] duplicate cloud folders map to '{Path}' (ids {A}, {B}); suppressing vanished-reconciliation for this path this sweep",
                localPath, knownCloudId, cloudId);
        }
    }

    /// <summary>
    /// Pages through the whole cloud directory without recording anything, removing every
    /// listed path from the vanished set. Returns false when the scan did not finish.
    /// </summary>
    private async Task<bool> CollectAllCloudPaths(
        string path,
        string? id,
        ISet<TMPFileInfo> filesOnDisk,
        ISet<string> allSeenCloudPaths,
        ISet<string> cloudSeenIds)
    {
        // The scan relists the directory from its first page, removing every listed path from the
        // vanished set and recording nothing. Teardown or any exception returns false, leaving the
        // listing incomplete.
        string? continuationToken = null;
        var working = true;
        try
        {
            while (working)
            {
                if (Status == RunnableServiceStatus.Stopped || Status == RunnableServiceStatus.Disposed)
                    return false;

                var storageObjects = await _service.GetStorageObjects(
                    CloudInfo.Account,
                    CloudInfo.StorageName,
                    path.TrimEnd('/') + "/",
                    true,
                    continuationToken,
                    Math.Max(1000, CloudInfo.ObjectsPerFolder),
                    id);
                continuationToken = storageObjects.ContinuationToken;
                working &= continuationToken != null;

                foreach (var item in storageObjects.Data)
                {
                    if (Status == RunnableServiceStatus.Stopped || Status == RunnableServiceStatus.Disposed)
                        return false;

                    var file = CloudInfo.KeyToPath(item.Path);
                    filesOnDisk.Remove(new TMPFileInfo { Path = file });
                    // This adds every listed path, including those with records, so afterwards the
                    // rename pass also skips holders whose path appears anywhere in the full
                    // listing.
                    allSeenCloudPaths.Add(file);
                    if (!string.IsNullOrEmpty(item.Id))
                        cloudSeenIds.Add(item.Id);
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            Logger?.LogWarning(ex, "Full-pagination delete-reconciliation pass aborted for '{Path}'", path);
            return false;
        }
    }

    /// <summary>
    /// Walks a bundle (.postlabteam/.fcpbundle) and all of its subfolders, recording
    /// every object, then reconciles the bundle's vanished local records.
    /// </summary>
    private async Task ProcessBundle(string path, string? id, ISet<string> sweepDuplicateDirPaths)
    {
        // A stack makes the bundle walk depth-first over its subfolders.
        var stack = new Stack<(string Path, string? Id)>();
        stack.Push((path, id));

        long bundleSize = 0;
        var foundFiles = new HashSet<TMPFileInfo>();
        var cloudSeenIds = new HashSet<string>(StringComparer.Ordinal);
        var walkCompleted = true;

        while (stack.Count > 0)
        {
            // Abandon the walk once the service is tearing down.
            if (Status == RunnableServiceStatus.Stopped || Status == RunnableServiceStatus.Disposed)
            {
                walkCompleted = false;
                break;
            }

            var (currentPath, currentId) = stack.Pop();

            var hasMorePages = true;
            string? continuationToken = null;

            var diskSubTree = CloudInfo.KeyToPath(currentPath);
            // The direct-child records of each visited folder are added as the walk reaches it, so
            // the vanished set grows to cover the whole bundle tree. The entries carry no cloud
            // ids.
            foreach (var diskObject in GetAllObjectsInfo(diskSubTree))
                foundFiles.Add(new TMPFileInfo { IsDirectory = diskObject.IsDirectory, Path = diskObject.Path });

            while (hasMorePages)
            {
                // This inner page loop has no delay and no Status check. A listing failure
                // propagates to SynchronizeObjectsInternal, which retries the parent directory.
                var storageObjects = await _service.GetStorageObjects(
                    CloudInfo.Account,
                    CloudInfo.StorageName,
                    $"{currentPath.TrimEnd('/')}/",
                    true,
                    continuationToken,
                    Math.Max(1000, CloudInfo.ObjectsPerFolder),
                    currentId);
                continuationToken = storageObjects.ContinuationToken;
                hasMorePages &= continuationToken != null;

                foreach (var item in storageObjects.Data)
                {
                    var file = CloudInfo.KeyToPath(item.Path);
                    if (!string.IsNullOrEmpty(item.Id))
                        cloudSeenIds.Add(item.Id);

                    // An uploading object only keeps its record out of the vanished set.
                    if (item.IsUploading)
                    {
                        foundFiles.Remove(new TMPFileInfo { Path = file });
                    }
                    else if (item.Type == CloudStorageObjectType.Directory)
                    {
                        if (foundFiles.Contains(new TMPFileInfo { Path = file }))
                        {
                            foundFiles.Remove(new TMPFileInfo { Path = file });
                            _stateManager.BackfillDirectoryMetadata(file, item.Id, currentId, item.Name);
                        }
                        else
                        {
                            // The delete grace applies only to id-bearing folders; the continue
                            // also skips pushing the folder, so its contents are not walked.
                            if (!string.IsNullOrEmpty(item.Id)
                                && _stateManager.WasRecentlyLocallyDeleted(file, DiskRecoveryDeleteGracePeriod))
                            {
                                Logger?.LogDebug(
                                    "[ASPH-207] Skipping listing re-add of recently-locally-deleted '{Path}' (listing lag).",
                                    file);
                                continue;
                            }

                            _stateManager.Add(new FileStateModel
                            {
                                Path = file,
                                State = CloudInfo.SyncType == CloudDriveSyncType.Stream ? FileState.Temporary : FileState.Normal,
                                Size = item.Size,
                                LastModifiedDateUtc = DateTime.UtcNow.ToUniversalTime(),
                                LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime(),
                                IsDirectory = true,
                                ObjectName = item.Name,
                                ParentId = currentId,
                                Id = item.Id
                            }, true);
                        }

                        // Known and new subfolders alike are pushed for walking.
                        stack.Push((item.Path, item.Id));
                    }
                    else
                    {
                        // The size sums every non-uploading file across all bundle subfolders.
                        bundleSize += item.Size;
                        var existing = _stateManager.Get(file);
                        // Files are handled as in ProcessDirectory, except that ids are not
                        // backfilled and no rename candidates are collected.
                        if (foundFiles.Contains(new TMPFileInfo { Path = file }))
                        {
                            var existingState = existing?.State;
                            foundFiles.Remove(new TMPFileInfo { Path = file });
                            if (existingState == FileState.Downloading)
                            {
                                _stateManager.Update(file, FileState.Downloading, item.LastModifiedUtc);
                            }
                            else if (item.LastModifiedUtc > existing?.LastModifiedDateUtc.AddSeconds(1).ToUniversalTime())
                            {
                                if (existingState == FileState.Normal)
                                    _stateManager.Update(file, FileState.Downloading, item.LastModifiedUtc);
                                else
                                    _stateManager.Update(file, FileState.Temporary, item.LastModifiedUtc);
                            }

                            if (!string.IsNullOrEmpty(item.Id) && item.Size > 0 && existing?.Size == 0)
                                _stateManager.RefreshCloudSize(file, item.Size);
                        }
                        else if (!string.IsNullOrEmpty(item.Id)
                                 && _stateManager.WasRecentlyLocallyDeleted(file, DiskRecoveryDeleteGracePeriod))
                        {
                            Logger?.LogDebug(
                                "[ASPH-207] Skipping listing re-add of recently-locally-deleted '{Path}' (listing lag).",
                                file);
                        }
                        else
                        {
                            _stateManager.Add(new FileStateModel
                            {
                                Path = file,
                                State = CloudInfo.SyncType == CloudDriveSyncType.Stream ? FileState.Temporary : FileState.Downloading,
                                Size = item.Size,
                                LastModifiedDateUtc = item.LastModifiedUtc,
                                LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime(),
                                IsDirectory = false,
                                ObjectName = item.Name,
                                ParentId = currentId,
                                Id = item.Id
                            }, true);
                        }
                    }
                }
            }
        }

        // A walk cut short counts as an incomplete listing and blocks root-pass completion.
        if (!walkCompleted)
            _incompleteDirectoriesThisPass++;

        var bundleLocalPath = CloudInfo.KeyToPath(path);
        // Reconciliation runs only when the bundle's own path was among the collected records.
        // Otherwise a Normal bundle record is written with the summed size.
        if (foundFiles.Contains(new TMPFileInfo { Path = bundleLocalPath }))
        {
            foundFiles.Remove(new TMPFileInfo { Path = bundleLocalPath });
            if (sweepDuplicateDirPaths.Contains(bundleLocalPath))
            {
                Logger?.LogDebug(
                    "[delete-diag] Skipping vanished-reconciliation for bundle '{Path}': duplicate cloud folders map to this local path this sweep.",
                    path);
            }
            else
            {
                // When the walk stopped early, SynchronizeLocalFilesWithCloud returns at once
                // because it receives false, so this branch only adds a log line.
                if (!walkCompleted)
                {
                    Logger?.LogDebug(
                        "[delete-diag] Bundle '{Path}' was not fully enumerated (walk stopped early); skipping vanished-reconciliation for it this sweep.",
                        path);
                }

                SynchronizeLocalFilesWithCloud(foundFiles, walkCompleted, cloudSeenIds);
            }
        }
        else
        {
            _stateManager.Add(new FileStateModel
            {
                Path = bundleLocalPath,
                State = FileState.Normal,
                Size = bundleSize,
                LastModifiedDateUtc = DateTime.UtcNow.ToUniversalTime(),
                LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime(),
                IsDirectory = true,
                ObjectName = Path.GetFileName(path),
                ParentId = id,
                Id = id
            }, true);
        }

        // Update cache size
        var cacheSize = _stateManager
            .GetAll(t => t.State == FileState.Normal)
            .Sum(t => t.Size);
        // As in ProcessDirectory, the cache size covers all Normal records.
        _stateManager.CacheSize = cacheSize;
    }

    /// <summary>
    /// Reconciles local records that a complete cloud listing no longer contains.
    /// Nothing is done for an incomplete listing.
    /// </summary>
    private void SynchronizeLocalFilesWithCloud(
        ISet<TMPFileInfo> filesOnDisk,
        bool listingComplete,
        ISet<string>? cloudSeenIds)
    {
        // A partial listing cannot prove anything has vanished, so it reaps nothing.
        if (!listingComplete)
            return;

        // Any id seen again restarts its escalation count, which keeps the miss count consecutive.
        ClearEscalationMissesForSeenIds(cloudSeenIds);

        // Vanished items are processed with a degree of parallelism of five; the shared stamp maps
        // they touch are concurrent dictionaries.
        filesOnDisk.AsParallel().WithDegreeOfParallelism(5).ForEach(@file =>
        {
            if (Status == RunnableServiceStatus.Stopped || Status == RunnableServiceStatus.Disposed)
                return; // abandon the rest of the batch during teardown
            ReconcileVanishedItem(@file.Path, cloudSeenIds);
        });
    }

    /// <summary>
    /// Deletes the record (and the cached bytes) of an item that vanished from the cloud,
    /// unless it is still being worked on, was moved, has a pending rename, or its cloud
    /// id is still listed elsewhere within the grace window.
    /// </summary>
    private void ReconcileVanishedItem(string path, ISet<string>? cloudSeenIds)
    {
        // A record already removed, for example by an earlier folder reap in this batch, needs
        // nothing more.
        var record = _stateManager.Get(path);
        if (record == null)
            return;

        // States other than Normal or Temporary are owned by an operation in progress; only
        // Uploading or Error records can be escalated.
        if (record.State is not (FileState.Normal or FileState.Temporary))
        {
            if (TryEscalateVanishedReap(record, cloudSeenIds))
                return;

            LogVanishedSkip(record.Path, "state " + record.State);
            return;
        }

        // On parent-style drives, an id-less record with local bytes never reached the cloud, so
        // it is kept.
        if (CloudInfo.IsParentStyle && string.IsNullOrEmpty(record.Id) && HasLocalBytes(record))
        {
            LogVanishedSkip(record.Path, "no cloud id and local bytes present");
            return;
        }

        // A path with a queued failed rename is left for RetryFailedRenames.
        if (_stateManager.HasPendingRenameRetry(record.Path))
        {
            LogVanishedSkip(record.Path, "pending rename retry");
            return;
        }

        // Another record already holding this id means the object moved rather than vanished.
        if (!string.IsNullOrEmpty(record.Id))
        {
            var byCloudId = _stateManager.GetByCloudId(record.Id);
            if (byCloudId != null && !string.Equals(byCloudId.Path, record.Path, StringComparison.Ordinal))
            {
                Logger?.LogInformation(
                    "Skipping vanished-item delete for '{Path}': same cloud id '{Id}' now lives at '{NewPath}' (moved, not vanished)",
                    record.Path, record.Id, byCloudId.Path);
                return;
            }
        }

        // The deferral applies only when this record is the sole live holder of an id that is
        // still listed. A first deferral at 10:00 defers again at 10:02 and lets the reap proceed
        // at 10:06. The stamp outlives the window until swept after 15 minutes, so later passes
        // reap straight away.
        if (!string.IsNullOrEmpty(record.Id) && cloudSeenIds != null && cloudSeenIds.Contains(record.Id))
        {
            var recordId = record.Id;
            var liveHolders = _stateManager.GetAll(x => x.Id == recordId && x.State != FileState.Deleted);
            // Deleted records are not counted; two or more live holders skip the deferral so
            // duplicate-id records can still converge.
            if (liveHolders.Length == 1)
            {
                var deferKey = VanishedReapDeferKey(record.Id, record.Path);
                var nowUtc = DateTime.UtcNow;
                var firstDeferral = !_vanishedReapDeferStamps.TryGetValue(deferKey, out var firstSeenUtc);
                if (firstDeferral)
                {
                    firstSeenUtc = nowUtc;
                    _vanishedReapDeferStamps[deferKey] = nowUtc;
                    // The sweep runs only when a new deferral is stamped.
                    foreach (var stamp in _vanishedReapDeferStamps)
                    {
                        if (nowUtc - stamp.Value > VanishedReapDeferRetention)
                            _vanishedReapDeferStamps.TryRemove(stamp.Key, out _);
                    }
                }

                if (nowUtc - firstSeenUtc < CloudRenameLocalGracePeriod)
                {
                    const string deferMessage =
                        "[ASPH-206] Deferring vanished-item reap for '{Path}' (id '{Id}'): the id is still present in this pass's complete cloud listing, so the object was renamed/echoed, not deleted; leaving the record for the rename reconcile to converge.";
                    if (firstDeferral)
                        Logger?.LogInformation(deferMessage, record.Path, record.Id);
                    else
                        Logger?.LogDebug(deferMessage, record.Path, record.Id);
                    return;
                }

                Logger?.LogWarning(
                    "[ASPH-206] Vanished-item reap defer window expired for '{Path}' (id '{Id}'): the id has stayed in the cloud listing for over {Window} without the rename reconcile converging; the reap proceeds so the record cannot be held forever.",
                    record.Path, record.Id, CloudRenameLocalGracePeriod);
            }
            else
            {
                Logger?.LogInformation(
                    "[ASPH-206] NOT deferring vanished-item reap for '{Path}' (id '{Id}'): {Count} live records share this cloud id, so this record is not the id's only live holder; falling through to the pre-existing reap so duplicate-id states keep converging.",
                    record.Path, record.Id, liveHolders.Length);
            }
        }

        if (record.IsDirectory)
        {
            // The separator suffix keeps sibling paths such as "C:\d\ab" out of the descendants of
            // "C:\d\a".
            var descendants = _stateManager.GetByPathPrefix(path + Path.DirectorySeparatorChar)
                .Where(r => r.Path != record.Path)
                .ToList();
            // Unsettled means any state other than Normal, Temporary or Deleted.
            var unsettledDescendants = descendants
                .Where(d => d.State is not (FileState.Normal or FileState.Temporary or FileState.Deleted))
                .ToList();
            var folderDeferKey = VanishedReapDeferKey(record.Id, record.Path);
            var firstUnsettled = unsettledDescendants.FirstOrDefault();
            // Unsettled descendants defer the reap for up to 15 minutes from the first deferral.
            // Stamps are swept after 45 minutes.
            if (firstUnsettled != null)
            {
                var nowUtc = DateTime.UtcNow;
                var firstDeferral = !_vanishedFolderReapDeferStamps.TryGetValue(folderDeferKey, out var firstSeenUtc);
                if (firstDeferral)
                {
                    firstSeenUtc = nowUtc;
                    _vanishedFolderReapDeferStamps[folderDeferKey] = nowUtc;
                    foreach (var stamp in _vanishedFolderReapDeferStamps)
                    {
                        if (nowUtc - stamp.Value > VanishedFolderReapDeferRetention)
                            _vanishedFolderReapDeferStamps.TryRemove(stamp.Key, out _);
                    }
                }

                if (nowUtc - firstSeenUtc < VanishedFolderReapDeferTtl)
                {
                    const string deferMessage =
                        "[delete-diag] Deferring vanished-folder reap for '{Path}': descendant '{Child}' is in state {State}.";
                    if (firstDeferral)
                        Logger?.LogInformation(deferMessage, record.Path, firstUnsettled.Path, firstUnsettled.State);
                    else
                        Logger?.LogDebug(deferMessage, record.Path, firstUnsettled.Path, firstUnsettled.State);
                    return;
                }

                // After the window only descendants parked with no local data and no
                // convergence path of their own may be reaped with the folder.
                var blocker = unsettledDescendants.FirstOrDefault(b =>
                    b.State is not (FileState.Uploading or FileState.Deleting or FileState.Ignore or FileState.Error)
                    || HasLocalBytes(b));
                // After the window, a descendant still blocks the reap if it is in any unsettled
                // state other than Uploading, Deleting, Ignore or Error, or if it holds local
                // bytes. A Downloading child keeps the folder; an Error child with no bytes does
                // not.
                if (blocker != null)
                {
                    Logger?.LogWarning(
                        "[delete-diag] Vanished-folder reap for '{Path}' has been deferred for over {Window}: descendant '{Child}' is in state {State} and still holds local data or is owned by an in-flight operation; keeping the folder until it settles.",
                        record.Path, VanishedFolderReapDeferTtl, blocker.Path, blocker.State);
                    return;
                }

                Logger?.LogWarning(
                    "[delete-diag] Vanished-folder reap defer window expired for '{Path}' after {Window}: {Count} descendant record(s) are parked in a non-settled state with no local data and no convergence path of their own, so the reap proceeds and the folder cannot be held in the drive forever.",
                    record.Path, VanishedFolderReapDeferTtl, unsettledDescendants.Count);
            }

            // The deferral stamp is cleared once the reap proceeds, so a future vanish of the same
            // folder starts a new window.
            _vanishedFolderReapDeferStamps.TryRemove(folderDeferKey, out _);
            Logger?.LogInformation(
                "[delete-diag] Reaping vanished folder '{Path}' and {Count} descendant record(s).",
                record.Path, descendants.Count);

            // Deepest records first.
            foreach (var descendant in descendants.OrderByDescending(r => r.Path.Length))
                EmitDeletedAndRemoveRecord(descendant.Path, descendant.IsDirectory, descendant.Size);

            // The folder's own record goes last, after its descendants, and RemoveDirectory then
            // deletes the plaintext tree and, on encrypted drives, the encrypted copy.
            EmitDeletedAndRemoveRecord(record.Path, true, record.Size);
            RemoveDirectory(record.Path);
            return;
        }

        // A file reap removes the record first, then the bytes on disk.
        EmitDeletedAndRemoveRecord(record.Path, false, record.Size);
        RemoveFile(record.Path);
    }

    /// <summary>
    /// Entries whose id appears in this complete listing are dropped, so the next miss starts again
    /// from one.
    /// </summary>
    private void ClearEscalationMissesForSeenIds(ISet<string>? cloudSeenIds)
    {
        if (cloudSeenIds == null || _vanishedEscalationMisses.IsEmpty)
            return;

        foreach (var entry in _vanishedEscalationMisses)
        {
            if (!string.IsNullOrEmpty(entry.Value.CloudId) && cloudSeenIds.Contains(entry.Value.CloudId))
                _vanishedEscalationMisses.TryRemove(entry.Key, out _);
        }
    }

    private void LogVanishedSkip(string path, string reason)
    {
        var nowUtc = DateTime.UtcNow;
        // One information line per path per hour; repeats within the hour go to debug.
        if (_vanishedSkipLogStamps.TryGetValue(path, out var lastLoggedUtc)
            && nowUtc - lastLoggedUtc < VanishedSkipLogInterval)
        {
            Logger?.LogDebug("[delete-diag] vanished '{Path}' not reaped: {Reason}", path, reason);
            return;
        }

        _vanishedSkipLogStamps[path] = nowUtc;
        // Stale log stamps are swept only when an information line is emitted.
        foreach (var stamp in _vanishedSkipLogStamps)
        {
            if (nowUtc - stamp.Value > VanishedSkipLogInterval)
                _vanishedSkipLogStamps.TryRemove(stamp.Key, out _);
        }

        Logger?.LogInformation("[delete-diag] vanished '{Path}' not reaped: {Reason}", path, reason);
    }

    /// <summary>
    /// Reaps an Uploading/Error record whose cloud id has been absent from
    /// VanishedEscalationMinMisses consecutive complete listings and that holds no local
    /// bytes. Returns true when the record was reaped.
    /// </summary>
    private bool TryEscalateVanishedReap(FileStateModel record, ISet<string>? cloudSeenIds)
    {
        // Only id-bearing Uploading or Error records can escalate; anything else returns false to
        // the skip log.
        if (record.State is not (FileState.Uploading or FileState.Error) || string.IsNullOrEmpty(record.Id))
            return false;

        var missKey = VanishedReapDeferKey(record.Id, record.Path);
        var nowUtc = DateTime.UtcNow;

        // A listed id resets its counter and is never reaped here.
        if (cloudSeenIds != null && cloudSeenIds.Contains(record.Id))
        {
            _vanishedEscalationMisses.TryRemove(missKey, out _);
            return false;
        }

        // Each miss adds one, and a gap of over an hour since the last miss restarts the count at
        // one. Misses at 10:00, 10:05 and 10:10 reach the threshold of three; a miss at 11:30
        // after 10:10 counts as one.
        var miss = _vanishedEscalationMisses.AddOrUpdate(
            missKey,
            _ => new VanishedEscalationMiss(record.Id, 1, nowUtc, nowUtc),
            (_, existing) => nowUtc - existing.LastSeenUtc > VanishedEscalationMissRetention
                ? new VanishedEscalationMiss(record.Id, 1, nowUtc, nowUtc)
                : existing with { MissCount = existing.MissCount + 1, LastSeenUtc = nowUtc });

        foreach (var entry in _vanishedEscalationMisses)
        {
            if (nowUtc - entry.Value.LastSeenUtc > VanishedEscalationMissRetention)
                _vanishedEscalationMisses.TryRemove(entry.Key, out _);
        }

        // Local bytes veto the reap at any count, so unsent data is never dropped.
        if (miss.MissCount < VanishedEscalationMinMisses || HasLocalBytes(record))
            return false;

        Logger?.LogInformation(
            "[delete-diag] escalation-reap '{Path}': state {State}, id absent from {Count} consecutive complete listings, no local bytes",
            record.Path, record.State, miss.MissCount);

        // The deletion order matches the normal reap (deepest first, folder last) but without the
        // descendant deferral windows.
        if (record.IsDirectory)
        {
            foreach (var descendant in _stateManager.GetByPathPrefix(record.Path + Path.DirectorySeparatorChar)
                         .Where(r => r.Path != record.Path)
                         .OrderByDescending(r => r.Path.Length))
            {
                EmitDeletedAndRemoveRecord(descendant.Path, descendant.IsDirectory, descendant.Size);
            }

            EmitDeletedAndRemoveRecord(record.Path, true, record.Size);
            RemoveDirectory(record.Path);
        }
        else
        {
            EmitDeletedAndRemoveRecord(record.Path, false, record.Size);
            RemoveFile(record.Path);
        }

        // The counter is cleared once the record is gone.
        _vanishedEscalationMisses.TryRemove(missKey, out _);
        return true;
    }

    /// <summary>
    /// Whether the record still has bytes on disk, in the cache or (for encrypted drives)
    /// in the permanent local path. A failed probe counts as holding data.
    /// </summary>
    private bool HasLocalBytes(FileStateModel record)
    {
        try
        {
            // The plaintext location is checked first.
            if (HasBytesAt(record.Path, record.IsDirectory))
                return true;

            if (!CloudInfo.LocalCacheEncrypted)
                return false;

            // Encrypted bytes sit under PermanentLocalPath at the same relative path; for a file
            // the extension is dropped and the result checked as a folder. With LocalPath "C:\D",
            // record "C:\D\a\b.txt" maps to PermanentLocalPath\a\b.
            var relative = Path.GetRelativePath(CloudInfo.LocalPath, record.Path);
            return HasBytesAt(
                record.IsDirectory
                    ? Path.Combine(CloudInfo.PermanentLocalPath, relative)
                    : Path.Combine(
                        CloudInfo.PermanentLocalPath,
                        Path.GetDirectoryName(relative) ?? string.Empty,
                        Path.GetFileNameWithoutExtension(relative)),
                true);
        }
        catch (Exception ex)
        {
            Logger?.LogWarning(ex,
                "[delete-diag] Local-bytes probe failed for '{Path}'; treating it as holding data so the escalation reap cannot fire.",
                record.Path);
            // A failed probe counts as holding data, which blocks both the escalation reap and the
            // deferred folder reap.
            return true;
        }
    }

    private static bool HasBytesAt(string path, bool isDirectory)
    {
        if (!isDirectory)
            return File.Exists(path);

        // A directory counts only when some file exists anywhere below it; a tree of empty folders
        // returns false.
        return Directory.Exists(path)
               && Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Any();
    }

    private void EmitDeletedAndRemoveRecord(string path, bool isDirectory, long size)
    {
        // The delete-grace stamp keeps the disk-vs-database scan from re-adding the path while its
        // files are being removed.
        _stateManager.MarkLocalDelete(path);
        // The Deleted record is written and then removed straight away, leaving no record at the
        // path.
        _stateManager.Add(new FileStateModel
        {
            Path = path,
            State = FileState.Deleted,
            IsDirectory = isDirectory,
            Size = size,
            LastModifiedDateUtc = DateTime.UtcNow.ToUniversalTime(),
            LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime()
        }, true);
        _stateManager.Remove(path);
    }

    #endregion
}
