using TorraRix.Log;
using System.Linq.Expressions;

namespace TorraRix.Desktop.Services.Core
{
    /// <summary>
    /// Manages and tracks the state metadata of files in the local application cache (<see cref="FileStateModel"/>).
    /// </summary>
    public interface IFileStateManager : ILoggable, IDisposable
    {
        /// <summary>
        /// The cache's current generation token. Immutable for the manager's lifetime.
        /// </summary>
        string Generation { get; }

        /// <summary>
        /// Whether this manager adopted pre-existing records during startup.
        /// </summary>
        bool AdoptedExistingRecords { get; }

        /// <summary>
        /// UTC time when the initial sync completed, or <c>null</c> until it has completed.
        /// </summary>
        DateTime? InitialSyncCompletedUtc { get; }

        /// <summary>
        /// Marks the initial sync complete.
        /// </summary>
        void MarkInitialSyncCompleted();

        /// <summary>
        /// Adds or updates metadata state for a specific cloud resource.
        /// </summary>
        /// <param name="objectMetadata">The file's metadata model tracked by the manager.</param>
        /// <param name="invokeEvent">When <c>false</c>, the new record is added without firing a state-changed event.</param>
        void Add(FileStateModel objectMetadata, bool invokeEvent = true);

        /// <summary>
        /// Retrieves a file state by its current local path.
        /// </summary>
        /// <param name="path">The local path of the object to load.</param>
        FileStateModel? Get(string path);

        /// <summary>
        /// Retrieves a file state by its cloud object id.
        /// </summary>
        /// <param name="id">The cloud object id.</param>
        FileStateModel? GetByCloudId(string id);

        /// <summary>
        /// Marks a cloud rename as locally originated so the cloud-side watcher
        /// can recognise its own echo and skip it.
        /// </summary>
        /// <param name="cloudId">The cloud object id being renamed.</param>
        /// <param name="vacatedOldPath">The path the rename vacated.</param>
        void MarkLocalRename(string cloudId, string vacatedOldPath);

        /// <summary>
        /// Returns true if the given cloud id was renamed locally within the supplied window.
        /// </summary>
        /// <param name="cloudId">The cloud object id to check.</param>
        /// <param name="window">The lookback duration.</param>
        bool WasRecentlyLocallyRenamed(string cloudId, TimeSpan window);

        /// <summary>
        /// Returns true if the cloud object listed at <paramref name="listedPath"/> is the echo
        /// of a local rename within the supplied window.
        /// </summary>
        /// <param name="cloudId">The cloud object id to check.</param>
        /// <param name="listedPath">The path at which the cloud object was listed.</param>
        /// <param name="window">The lookback duration.</param>
        bool IsRecentLocalRenameEcho(string cloudId, string listedPath, TimeSpan window);

        /// <summary>
        /// Marks a cloud-side deletion as locally originated so the cloud-side watcher
        /// can recognise its own echo and skip it.
        /// </summary>
        /// <param name="path">The local path of the deleted object.</param>
        void MarkLocalDelete(string path);

        /// <summary>
        /// Returns true if the given path was deleted locally within the supplied window.
        /// </summary>
        /// <param name="path">The local path to check.</param>
        /// <param name="window">The lookback duration.</param>
        bool WasRecentlyLocallyDeleted(string path, TimeSpan window);

        /// <summary>
        /// Marks a path as recently vacated by a cloud-side rename so the source-side
        /// watcher can recognise and skip the resulting local deletion echo.
        /// </summary>
        /// <param name="path">The original on-disk path that the rename vacated.</param>
        /// <param name="isSubtreeRoot">
        /// <c>true</c> when the cloud-side rename was called on a directory path, so descendants
        /// of <paramref name="path"/> are also vacated. <c>false</c> for a single-file rename.
        /// </param>
        void MarkCloudRenameVacated(string path, bool isSubtreeRoot);

        /// <summary>
        /// Returns true when <paramref name="path"/> is a record-path that was registered
        /// via <see cref="MarkCloudRenameVacated"/>. Does NOT match subtree descendants
        /// of a registered directory — for that, see <see cref="IsInCloudRenameVacatedSubtree"/>.
        /// </summary>
        bool WasCloudRenameVacatedRecordPath(string path, TimeSpan window);

        /// <summary>
        /// Returns true when <paramref name="path"/> is within the subtree of a recent
        /// directory rename — either the old root itself or any descendant.
        /// </summary>
        bool IsInCloudRenameVacatedSubtree(string path, TimeSpan window);

        /// <summary>
        /// Returns the local deletion log entries strictly later than the given sequence
        /// number, in ascending sequence order.
        /// </summary>
        /// <param name="sinceSeq">Exclusive sequence number — entries with seq &lt;= sinceSeq are omitted.</param>
        IReadOnlyList<(string Path, long Seq)> GetDeletionsSince(long sinceSeq);

        /// <summary>
        /// Registers a cloud-side Renamed event that could not be applied because the target
        /// local record was not yet available when the event fired.
        /// </summary>
        void RecordPendingRenameRetry(PendingRenameRetry entry);

        /// <summary>
        /// Returns a snapshot of queued cloud-side Renamed events awaiting local-record arrival.
        /// Empty list when nothing is queued.
        /// </summary>
        IReadOnlyList<PendingRenameRetry> TryGetPendingRenameRetries();

        /// <summary>
        /// <c>true</c> if any queued retry targets <paramref name="path"/>
        /// as either its <see cref="PendingRenameRetry.OldPath"/> or its
        /// <see cref="PendingRenameRetry.NewPath"/> (or sits at/under one at a path-segment
        /// boundary).
        /// </summary>
        bool HasPendingRenameRetry(string path);

        /// <summary>
        /// <c>true</c> if <paramref name="path"/> matches any queued retry's
        /// <see cref="PendingRenameRetry.OldPath"/> or <see cref="PendingRenameRetry.NewPath"/>
        /// exactly.
        /// </summary>
        bool HasPendingRenameRetryExact(string path);

        /// <summary>
        /// Removes a pending cloud-side rename retry entry.
        /// </summary>
        /// <param name="path">The local path of the entry to remove.</param>
        void ClearPendingRenameRetry(string path);

        /// <summary>
        /// Executes a filtered query and retrieves an array of `FileStateModel` instances that match the required criteria.
        /// </summary>
        /// <param name="predicate">The search predicate/filter.</param>
        FileStateModel[] GetAll(Expression<Func<FileStateModel, bool>> predicate);

        /// <summary>
        /// Retrieves a list of `FileStateModel` instances eligible for cleanup.
        /// </summary>
        /// <param name="size">The total size of the objects to return.</param>
        List<FileStateModel> GetObjectsToClean(long size);

        /// <summary>
        /// Updates the file state for a specified local path.
        /// </summary>
        /// <param name="path">The local path of the object to update.</param>
        /// <param name="state">The new state of the file (e.g., Normal, Downloading, Temporary).</param>
        /// <param name="modifiedDateUtc">The object's cloud-reported last-modified timestamp as UTC, or <c>default</c> when none is supplied.</param>
        bool Update(string path, FileState state, DateTime modifiedDateUtc = default);

        /// <summary>
        /// Moves the cache row at <paramref name="oldPath"/> to <paramref name="newPath"/>
        /// and updates its state.
        /// </summary>
        bool UpdateForRename(string oldPath, FileState state, string newPath, DateTime modifiedDateUtc = default);

        /// <summary>
        /// Vacates <paramref name="oldPath"/>'s cache slot and inserts <paramref name="newRecord"/>
        /// at its own path.
        /// </summary>
        /// <param name="oldPath">Key of the stale cache slot to vacate.</param>
        /// <param name="newRecord">The new record to insert.</param>
        /// <returns><c>true</c> when the record was inserted.</returns>
        bool ApplyCloudRename(string oldPath, FileStateModel newRecord);

        /// <summary>
        /// Renames every cache row under <paramref name="oldRootPath"/>
        /// to its corresponding path under <paramref name="newRootPath"/>.
        /// </summary>
        /// <returns>The number of descendants whose paths were rewritten.</returns>
        int ApplyCloudRenameSubtree(string oldRootPath, string newRootPath);

        /// <summary>
        /// Explicitly sets the state of a file or directory without modifying its last-modified timestamp.
        /// </summary>
        /// <param name="path">The local path of the object to update.</param>
        /// <param name="state">The new state.</param>
        bool SetState(string path, FileState state);

        /// <summary>
        /// Upserts a cache record with the given state. If the path already has a record,
        /// updates its state; otherwise creates a new record. Does NOT touch the disk file.
        /// </summary>
        /// <param name="path">The local path of the object.</param>
        /// <param name="state">The target state.</param>
        /// <param name="isDirectory">True if the object is a directory.</param>
        bool SetStateUpsert(string path, FileState state, bool isDirectory);

        /// <summary>
        /// Retrieves all file states whose path starts with the given prefix.
        /// </summary>
        /// <param name="prefix">The path prefix to match.</param>
        IReadOnlyList<FileStateModel> GetByPathPrefix(string prefix);

        /// <summary>
        /// Updates all file states under a given path prefix to a new state in a single query.
        /// </summary>
        /// <param name="pathPrefix">The path prefix to match (e.g. "SomeFolder/" or "SomeFolder/file.txt").</param>
        /// <param name="newState">The new state.</param>
        /// <param name="modifiedDateUtc">See <see cref="Update(string, FileState, DateTime)"/>.</param>
        bool UpdateMany(string pathPrefix, FileState newState, DateTime modifiedDateUtc = default);

        /// <summary>
        /// Updates the ParentId reference for all children under a given parent path.
        /// </summary>
        /// <param name="parentPath">The parent directory path.</param>
        /// <param name="newParentId">The new ParentId value.</param>
        bool UpdateParentIdForChildren(string parentPath, string? newParentId);

        /// <summary>
        /// Updates the ParentId reference for a specific file or directory.
        /// </summary>
        /// <param name="path">The path of the child node.</param>
        /// <param name="parentId">The new ParentId.</param>
        bool UpdateParentId(string path, string? parentId);

        /// <summary>
        /// Upserts the cache row at <paramref name="path"/> with the supplied id, parent id and object name.
        /// </summary>
        /// <param name="path">The local path of the entry to create or update.</param>
        /// <param name="id">The cloud object id.</param>
        /// <param name="parentId">The cloud-side parent id, or null when unknown.</param>
        /// <param name="objectName">The remote-side object leaf name.</param>
        bool BackfillDirectoryMetadata(string path, string id, string? parentId, string objectName);

        /// <summary>
        /// Updates an existing metadata state's Id field entity.
        /// </summary>
        /// <param name="path">The local path of the entry to update.</param>
        /// <param name="id">The new value for the entity's Id property.</param>
        bool SetCloudId(string path, string id);

        /// <summary>
        /// Refreshes a cache record's size from an observed cloud-side listing.
        /// </summary>
        /// <param name="path">The local path of the entry to update.</param>
        /// <param name="size">The authoritative size in bytes (cloud-reported).</param>
        bool RefreshCloudSize(string path, long size);

        /// <summary>
        /// Stamps the last access time on the cache row at <paramref name="path"/>.
        /// </summary>
        /// <param name="path">The local path of the entry to update.</param>
        bool UpdateLastReadWriteDate(string path);

        /// <summary>
        /// Deletes the specified file state.
        /// </summary>
        /// <param name="path">The path of the file state to remove.</param>
        bool Remove(string path);

        /// <summary>
        /// Raised when the local metadata state of a file changes.
        /// </summary>
        event EventHandler<FileStateChangeEventArgs> StateChanged;

        /// <summary>
        /// Represents the total storage size (in bytes) that this object is permitted to use.
        /// </summary>
        long CacheSize { get; set; }
    }
}
