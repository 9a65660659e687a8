using TorraRix.Log;
using LiteDB;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace TorraRix.Desktop.Services.Core
{
    public class FileStateManager : IFileStateManager, ILoggable, IDisposable
    {
        private readonly ILiteDatabase _db;
        private readonly ILiteCollection<FileStateModel> _collection;
        private readonly ILiteCollection<DatabaseMetaModel> _metaCollection;
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
        private DatabaseMetaModel _databaseMeta;

        // ASPH-174: completed local renames, keyed by cloud id plus the vacated old local path.
        // Lets the handlers recognize a cloud listing that still shows the object at the old
        // path as the echo of the local rename rather than as a remote change.
        private static readonly TimeSpan RecentLocalRenameTtl = TimeSpan.FromMinutes(15);
        private readonly ConcurrentDictionary<string, DateTime> _recentLocalRenames =
            new(StringComparer.Ordinal);

        // ASPH-174: completed local deletes by menu path, so a cloud listing that still shows
        // the object does not bring it back.
        private static readonly TimeSpan RecentLocalDeleteTtl = TimeSpan.FromMinutes(15);
        private readonly ConcurrentDictionary<string, DateTime> _recentLocalDeletes =
            new(StringComparer.OrdinalIgnoreCase);

        // ASPH-179: per-process journal of committed deletions, in commit order,
        // as (menuPath, stateSeq, recordedUtc) entries.
        private const int DeletionJournalCapacity = 10000;
        private static readonly TimeSpan DeletionJournalRetention = TimeSpan.FromHours(24);
        private readonly List<(string Path, long StateSeq, DateTime RecordedUtc)> _deletionJournal = new();
        private readonly object _deletionJournalLock = new();
        private static long _stateSeqCounter = 0;

        // ASPH-177: old paths vacated by cloud→local renames, flagged when the path is the
        // root of a renamed subtree.
        private static readonly TimeSpan CloudRenameVacatedTtl = TimeSpan.FromMinutes(15);
        private readonly ConcurrentDictionary<string, CloudRenameVacatedStamp> _cloudRenameVacated =
            new(StringComparer.OrdinalIgnoreCase);

        // ASPH-090: cloud→local renames parked for a later retry, keyed by destination path.
        private static readonly TimeSpan PendingRenameRetryTtl = TimeSpan.FromHours(2);
        private readonly ConcurrentDictionary<string, PendingRenameRetry> _pendingRenameRetries =
            new(StringComparer.OrdinalIgnoreCase);
        
        // Track if Dispose has been called
        private int _disposed = 0;
        private long _cacheSize;

        private static readonly TimeSpan StuckRenamingMinimumAge = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan StuckRenamingRecheckDelay = TimeSpan.FromSeconds(60);
        private const int StuckRenamingPathsToLog = 20;
        private readonly CancellationTokenSource _stuckRenamingRecheckCts = new();

        readonly struct CloudRenameVacatedStamp
        {
            public CloudRenameVacatedStamp(DateTime stampedUtc, bool isSubtreeRoot)
            {
                StampedUtc = stampedUtc;
                IsSubtreeRoot = isSubtreeRoot;
            }

            public DateTime StampedUtc { get; }

            public bool IsSubtreeRoot { get; }
        }

        public FileStateManager(ILiteDatabase db, ILoggerFactory loggerFactory)
        {
            _db = db;
            _collection = _db.GetCollection<FileStateModel>("metadata");
            _collection.EnsureIndex(x => x.Path);
            _collection.EnsureIndex(x => x.Hash);
            _collection.EnsureIndex(x => x.LastReadWriteDateUtc);
            _collection.EnsureIndex(x => x.Id);

            Logger = loggerFactory.CreateLogger<FileStateManager>();

            // Generation marker: a fresh random id per local database lifecycle.
            _metaCollection = _db.GetCollection<DatabaseMetaModel>("meta");
            LoadOrCreateDatabaseMeta();

            ResetStuckRenamingRecords();
            ScheduleStuckRenamingRecheck();
        }

        public ILogger Logger { get; }

        /// <summary>
        /// The random per-database-lifecycle generation id — stable for this local database instance,
        /// distinct for each recreation/restore/promotion.
        /// </summary>
        public string Generation => _databaseMeta.Generation;

        public bool AdoptedExistingRecords => _databaseMeta.AdoptedExistingRecords;

        /// <summary>
        /// The UTC time the first complete cloud enumeration finished; null before that generation's
        /// initial sync has completed.
        /// </summary>
        public DateTime? InitialSyncCompletedUtc => _databaseMeta.InitialSyncCompletedUtc;

        /// <summary>
        /// Marks the current database generation as having completed its initial full cloud
        /// enumeration. Idempotent: the first recorded time wins; later calls are ignored.
        /// </summary>
        public void MarkInitialSyncCompleted()
        {
            _lock.EnterWriteLock();
            try
            {
                // The first completion time wins. The meta record is written before the cached
                // copy is replaced, so a failed write leaves the cache unchanged.
                if (_databaseMeta.InitialSyncCompletedUtc.HasValue)
                {
                    return;
                }

                var updated = _databaseMeta with { InitialSyncCompletedUtc = DateTime.UtcNow };
                _metaCollection.Upsert(updated);
                _databaseMeta = updated;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Reads the persisted generation marker, creating it on the first launch of this database.
        /// </summary>
        void LoadOrCreateDatabaseMeta()
        {
            var existing = _metaCollection.FindById("db");
            if (existing is not null)
            {
                // Stored dates are normalized to UTC on load, so comparisons against
                // DateTime.UtcNow are consistent whatever kind LiteDB returns.
                _databaseMeta = existing with
                {
                    CreatedUtc = FileTimestamps.NormalizeToUtc(existing.CreatedUtc),
                    InitialSyncCompletedUtc = existing.InitialSyncCompletedUtc is { } syncTime
                        ? FileTimestamps.NormalizeToUtc(syncTime)
                        : null
                };
                return;
            }

            // Existing metadata rows without a meta record mean this generation adopted a database
            // created earlier. A fresh, empty database records false.
            var adopted = _collection.Count() > 0;
            var model = new DatabaseMetaModel
            {
                Id = "db",
                Generation = Guid.NewGuid().ToString("N"),
                CreatedUtc = DateTime.UtcNow,
                InitialSyncCompletedUtc = null,
                AdoptedExistingRecords = adopted
            };
            _metaCollection.Insert(model);
            _databaseMeta = model;
            Logger?.LogInformation("Database generation {Generation} created", model.Generation);
        }

        /// <summary>
        /// The counter is static, so sequences are shared by every instance in the process and
        /// start over at 1 on restart.
        /// </summary>
        static long NextStateSeq() => Interlocked.Increment(ref _stateSeqCounter);

        /// <summary>
        /// Current process-wide state-change sequence (ASPH-179).
        /// </summary>
        public static long CurrentStateSeq => Interlocked.Read(ref _stateSeqCounter);

        public long CacheSize
        {
            get => Interlocked.Read(ref _cacheSize);
            set => Interlocked.Exchange(ref _cacheSize, value);
        }

        /// <summary>
        /// Normalizes a path for LiteDB lookup and storage.
        /// Removes trailing directory separators so the same logical path (e.g. "search_media"
        /// vs "search_media/") is always stored and queried under one canonical key.
        /// Leading '/' is preserved so that cloud paths remain absolute in the local database.
        /// </summary>
        public static string NormalizePath(string path)
            => path?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        public void Add(FileStateModel state, bool invokeEvent = true)
        {
            bool raised = false;
            string raisedPath = null;
            FileState raisedState = FileState.Normal;

            // ASPH-1013: normalize so callers passing a trailing slash don't
            // create a duplicate LiteDB entry.
            state = state with { Path = NormalizePath(state.Path) };

            // ASPH-179: a new local ADD claims the path for synced content, so the
            // recent-delete marker for that path no longer applies.
            if (state.State != FileState.Deleted
                && state.State != FileState.Deleting
                && state.State != FileState.RenameDeleting)
            {
                // The marker is cleared before the lock and whether or not the record is then
                // written, so any non-delete Add reopens the path to cloud listings.
                _recentLocalDeletes.TryRemove(state.Path, out _);
            }

            _lock.EnterWriteLock();
            try
            {
                var existing = _collection.FindById(state.Path);
                var computedHash = ComputeHash(state);

                // A write happens when the path is new, when a file's content hash changed outside
                // an upload, or always for Temporary and Deleted. Directories never rewrite on a
                // hash change alone, so an unchanged re-add raises no event and keeps the old
                // StateChangedUtc.
                if (existing is null || (existing.Hash != computedHash && !state.IsDirectory && state.State != FileState.Uploading) || state.State is FileState.Temporary or FileState.Deleted)
                {
                    Logger?.LogDebug("Add state: '{State}' path: '{Path}'", state.State, state.Path);
                    state = state with {
                        Hash = computedHash,
                        StateChangedUtc = DateTime.UtcNow
                    };
                    _collection.Upsert(state);

                    if (invokeEvent)
                    {
                        raised = true;
                        raisedPath = state.Path;
                        raisedState = state.State;
                    }
                }
            }
            finally
            {
                _lock.ExitWriteLock();
            }

            if (raised)
            {
                // The sequence is taken only when an event will be raised, so the journal and the
                // event share one number. A caller can take CurrentStateSeq and later pass it to
                // GetDeletionsSince to catch every deletion committed after that point.
                long seq = NextStateSeq();

                // ASPH-179: journal deletions under their committed menu path.
                if (raisedState == FileState.Deleted)
                    RecordDeletion(raisedPath, seq);

                // Event is raised AFTER the lock is released, so handlers (notifications,
                // cloud calls, dispatches) never run with the metadata lock held and
                // cannot deadlock against actions that take the lock themselves.
                StateChanged?.Invoke(this, new FileStateChangeEventArgs(
                    raisedPath, raisedState, null, seq));
            }
        }

        /// <summary>
        /// ASPH-179: records one committed local deletion of a menu path, pruning entries
        /// older than the retention window. The journal is bounded (pruning by count
        /// `DeletionJournalCapacity`) and process-local.
        /// </summary>
        void RecordDeletion(string path, long sequence)
        {
            if (string.IsNullOrEmpty(path))
                return;

            var nowUtc = DateTime.UtcNow;

            lock (_deletionJournalLock)
            {
                // Drop the expired PREFIX of the journal. The journal is appended in
                // commit order, so entries are naturally ordered by recorded time.
                int firstFresh = _deletionJournal.FindIndex(entry => nowUtc - entry.RecordedUtc <= DeletionJournalRetention);
                if (firstFresh < 0)
                {
                    _deletionJournal.Clear();
                }
                else if (firstFresh > 0)
                {
                    _deletionJournal.RemoveRange(0, firstFresh);
                }

                _deletionJournal.Add((path, sequence, nowUtc));

                // The count cap applies after the append. On the 10001st entry the oldest one is
                // dropped, so a caller whose sequence is older than the head of the journal cannot
                // tell that deletions were lost.
                if (_deletionJournal.Count > DeletionJournalCapacity)
                {
                    _deletionJournal.RemoveRange(0, _deletionJournal.Count - DeletionJournalCapacity);
                }
            }
        }

        /// <summary>
        /// ASPH-179: path and sequence pairs of the journaled deletions whose sequence is
        /// greater than <paramref name="sinceSeq"/>.
        /// Process-local and bounded by `DeletionJournalCapacity`.
        /// </summary>
        public IReadOnlyList<(string Path, long Seq)> GetDeletionsSince(long sinceSeq)
        {
            lock (_deletionJournalLock)
            {
                // The list is copied under the lock, so callers can iterate it while deletions are
                // still being recorded.
                return _deletionJournal
                    .Where(entry => entry.StateSeq > sinceSeq)
                    .Select(entry => (entry.Path, entry.StateSeq))
                    .ToList();
            }
        }

        /// <summary>
        /// Gets a file state by its path.
        /// </summary>
        /// <param name="path">The file or directory path, menu path based (i.e. "myfolder/filename.txt").</param>
        /// <returns>StateModel</returns>
        public FileStateModel Get(string path)
        {
            // ASPH-1013: normalize so callers passing a trailing slash find
            // the same LiteDB entry.
            path = NormalizePath(path);

            _lock.EnterReadLock();
            try
            {
                return _collection.FindById(path);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public FileStateModel[] GetAll(System.Linq.Expressions.Expression<Func<FileStateModel, bool>> predicate)
        {
            _lock.EnterReadLock();
            try
            {
                return _collection.Find(predicate).ToArray();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Gets a non-deleted file state by its stable cloud resource ID.
        /// </summary>
        /// <param name="id">The cloud resource ID.</param>
        /// <returns>The file state, or null if not found or deleted.</returns>
        public FileStateModel GetByCloudId(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            _lock.EnterReadLock();
            try
            {
                return _collection.FindOne(x => x.Id == id && x.State != FileState.Deleted);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Composite key for the rename-echo window: cloud id plus the vacated old local path
        /// (upper-cased). A null/empty path yields the cloud-id-only key.
        /// </summary>
        static string LocalRenameKey(string cloudId, string vacatedOldPath)
        {
            var normalized = NormalizePath(vacatedOldPath);
            // The NUL separator keeps the cloud id and the path apart, so a cloud id that is a
            // prefix of another id cannot collide with it. Upper-casing makes the path part
            // case-insensitive while the id part stays ordinal. Example: ("abc", "Docs/a.txt")
            // becomes "abc\0DOCS/A.TXT", and ("abc", null) becomes "abc\0".
            return cloudId + "\0" + (string.IsNullOrEmpty(normalized) ? string.Empty : normalized.ToUpperInvariant());
        }

        /// <summary>
        /// Records that a LOCAL rename/move just completed, so the next incoming cloud
        /// page that still lists the object at the vacated local path can be recognized
        /// as the echo of this local operation rather than a remote change.
        /// Key is (cloudId, vacated OLD local path); entries older than the TTL are pruned.
        /// </summary>
        public void MarkLocalRename(string cloudId, string vacatedOldPath)
        {
            if (string.IsNullOrEmpty(cloudId))
                return;

            var nowUtc = DateTime.UtcNow;
            _recentLocalRenames[LocalRenameKey(cloudId, vacatedOldPath)] = nowUtc;
            foreach (var stale in _recentLocalRenames)
            {
                if (nowUtc - stale.Value > RecentLocalRenameTtl)
                {
                    _recentLocalRenames.TryRemove(stale.Key, out _);
                }
            }
        }

        /// <summary>
        /// True if a local rename completed for this cloud resource ID within the window.
        /// </summary>
        public bool WasRecentlyLocallyRenamed(string cloudId, TimeSpan window)
        {
            if (string.IsNullOrEmpty(cloudId))
                return false;

            // Every key starts with cloudId plus NUL, so this prefix matches all renames of this
            // id whatever old path they recorded, including the path-less key.
            var prefix = cloudId + "\0";
            var nowUtc = DateTime.UtcNow;
            foreach (var entry in _recentLocalRenames)
            {
                if (entry.Key.StartsWith(prefix, StringComparison.Ordinal)
                    && nowUtc - entry.Value < window)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Narrow suppression (ASPH-174) for an incoming listing: true only if this cloudId completed
        /// a local rename of the EXACT vacated old path it is currently listed at (or, for a token
        /// recorded without a readable old path, the same cloudId within the
        /// window). Unlike WasRecentlyLocallyRenamed (cloudId-wide), this never suppresses a
        /// genuine remote rename that reuses the ID for a different new local
        /// path.
        /// </summary>
        public bool IsRecentLocalRenameEcho(string cloudId, string listedPath, TimeSpan window)
        {
            if (string.IsNullOrEmpty(cloudId))
                return false;

            var nowUtc = DateTime.UtcNow;
            // The listed path goes through the same key builder as the mark, so trailing
            // separators and letter case do not affect the match.
            if (_recentLocalRenames.TryGetValue(LocalRenameKey(cloudId, listedPath), out var stamped)
                && nowUtc - stamped < window)
            {
                return true;
            }

            // Falls back to the key recorded without an old path, so a mark made with a null or
            // empty path still suppresses any listing of this id within the window.
            return _recentLocalRenames.TryGetValue(LocalRenameKey(cloudId, null), out var legacy)
                && nowUtc - legacy < window;
        }

        /// <summary>
        /// Records that a LOCAL delete just COMPLETED end-to-end for this menu path, so the
        /// next cloud listing — whose own delete may not have landed yet — cannot resurrect
        /// the locally deleted object (undeleting it and issuing a duplicate cloud delete).
        /// </summary>
        public void MarkLocalDelete(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;

            var nowUtc = DateTime.UtcNow;
            // The key is the path exactly as given, not normalized, so lookups must pass the same
            // form. The dictionary ignores letter case.
            _recentLocalDeletes[path] = nowUtc;
            foreach (var stale in _recentLocalDeletes)
            {
                if (nowUtc - stale.Value > RecentLocalDeleteTtl)
                {
                    _recentLocalDeletes.TryRemove(stale.Key, out _);
                }
            }
        }

        /// <summary>
        /// True when a local delete completed for this exact menu path within the window.
        /// </summary>
        public bool WasRecentlyLocallyDeleted(string path, TimeSpan window)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            return _recentLocalDeletes.TryGetValue(path, out var stampedUtc)
                && DateTime.UtcNow - stampedUtc < window;
        }

        /// <summary>
        /// ASPH-177: records that a cloud→local rename just vacated this OLD path.
        /// isSubtreeRoot = true for the root of a renamed subtree; per-child renames are false.
        /// Once set, the subtree-root flag is kept on later marks of the same path.
        /// </summary>
        public void MarkCloudRenameVacated(string path, bool isSubtreeRoot)
        {
            if (string.IsNullOrEmpty(path))
                return;

            var normalized = NormalizePath(path);
            var nowUtc = DateTime.UtcNow;
            // When a path is marked again, the timestamp is refreshed and the subtree-root flag is
            // ORed with the new one. A later per-child mark therefore never downgrades a root
            // entry.
            _cloudRenameVacated.AddOrUpdate(
                normalized,
                _ => new CloudRenameVacatedStamp(nowUtc, isSubtreeRoot),
                (_, existing) => new CloudRenameVacatedStamp(nowUtc, existing.IsSubtreeRoot || isSubtreeRoot));

            foreach (var stale in _cloudRenameVacated)
            {
                var nowOuter = nowUtc;
                if (nowOuter - stale.Value.StampedUtc > CloudRenameVacatedTtl)
                {
                    _cloudRenameVacated.TryRemove(stale.Key, out _);
                }
            }
        }

        /// <summary>
        /// ASPH-177: true if this path lies INSIDE (or is equal to) a vacated subtree
        /// root recorded within the window.
        /// Only subtree-root entries count; per-child marks (isSubtreeRoot:false) are ignored here.
        /// </summary>
        public bool IsInCloudRenameVacatedSubtree(string path, TimeSpan window)
        {
            if (string.IsNullOrEmpty(path) || _cloudRenameVacated.IsEmpty)
                return false;

            var candidate = NormalizePath(path);
            var nowUtc = DateTime.UtcNow;
            foreach (var entry in _cloudRenameVacated)
            {
                if (!entry.Value.IsSubtreeRoot)
                    continue;
                if (nowUtc - entry.Value.StampedUtc >= window)
                    continue;

                // candidate == root (the subtree root vacated path itself) counts, as does
                // candidate strictly UNDER the root (a child of the vacated folder).
                if (IsAtOrUnder(candidate, entry.Key))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// ASPH-177 / ASPH-178: true if this exact path is a recently vacated cloud-rename SOURCE — any
        /// vacated-path entry within the window, subtree root OR per-child (isSubtreeRoot:false).
        /// </summary>
        public bool WasCloudRenameVacatedRecordPath(string path, TimeSpan window)
        {
            if (string.IsNullOrEmpty(path) || _cloudRenameVacated.IsEmpty)
                return false;

            if (_cloudRenameVacated.TryGetValue(NormalizePath(path), out var stamped))
            {
                return DateTime.UtcNow - stamped.StampedUtc < window;
            }

            return false;
        }

        static bool IsAtOrUnder(string candidate, string root)
        {
            if (string.Equals(candidate, root, StringComparison.OrdinalIgnoreCase))
                return true;

            // The character right after the root must be a separator. Without that check,
            // "Docs2/x" would count as under "Docs". The length check comes first so that indexing
            // at root.Length stays in range.
            return candidate.Length > root.Length
                && (candidate[root.Length] == Path.DirectorySeparatorChar || candidate[root.Length] == Path.AltDirectorySeparatorChar)
                && candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        public void RecordPendingRenameRetry(PendingRenameRetry entry)
        {
            var path = NormalizePath(entry?.DestPath);
            if (string.IsNullOrEmpty(path))
                return;

            // A later entry for the same destination replaces the earlier one. Expiry is judged by
            // the entry's LastAttemptUtc, not by the time it was recorded here.
            _pendingRenameRetries[path] = entry;
            var nowUtc = DateTime.UtcNow;
            foreach (var stale in _pendingRenameRetries)
            {
                if (nowUtc - stale.Value.LastAttemptUtc > PendingRenameRetryTtl)
                {
                    _pendingRenameRetries.TryRemove(stale.Key, out _);
                }
            }
        }

        /// <summary>
        /// This returns a snapshot copy; entries recorded or cleared later do not affect the list
        /// already returned.
        /// </summary>
        public IReadOnlyList<PendingRenameRetry> TryGetPendingRenameRetries()
            => _pendingRenameRetries.Values.ToList();

        /// <summary>
        /// ASPH-090: true if a cloud→local rename for this destination path (or a
        /// subtree rename whose root is an ancestor of this path) is still parked in the
        /// retry dictionary.
        /// </summary>
        public bool HasPendingRenameRetry(string path)
        {
            path = NormalizePath(path);
            if (string.IsNullOrEmpty(path) || _pendingRenameRetries.IsEmpty)
                return false;

            if (_pendingRenameRetries.ContainsKey(path))
                return true;

            // Subtree root case: any path strictly below a parked retry's destination
            // path counts as pending too.
            foreach (var entry in _pendingRenameRetries)
            {
                // This is the same boundary rule as IsAtOrUnder, but strictly below the
                // destination; the exact match was handled just above. Keys here are normalized,
                // so they never end in a separator.
                if (path.Length > entry.Key.Length
                    && path.StartsWith(entry.Key, StringComparison.OrdinalIgnoreCase)
                    && (path[entry.Key.Length] == Path.DirectorySeparatorChar
                        || path[entry.Key.Length] == Path.AltDirectorySeparatorChar))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// ASPH-090: exact-path match against the parked-rename dictionary. Narrower than
        /// <see cref="HasPendingRenameRetry"/>, which also matches paths below a parked destination.
        /// </summary>
        public bool HasPendingRenameRetryExact(string path)
        {
            path = NormalizePath(path);
            if (string.IsNullOrEmpty(path))
                return false;

            return _pendingRenameRetries.ContainsKey(path);
        }

        public void ClearPendingRenameRetry(string path)
        {
            path = NormalizePath(path);
            if (string.IsNullOrEmpty(path))
                return;
            _pendingRenameRetries.TryRemove(path, out _);
        }

        /// <summary>
        /// Gets a list of file states that are in normal state and have the oldest last change date
        /// that need to be marked for cleaning up. Size in bytes.
        /// </summary>
        public List<FileStateModel> GetObjectsToClean(long size)
        {
            _lock.EnterWriteLock();
            try
            {
                var list = new List<FileStateModel>();
                long fileSize = 0;
                // Each taken record is set to Ignore inside this loop, so the next query no longer
                // returns it. Records are taken ten at a time, oldest LastReadWriteDateUtc first,
                // until the summed size reaches the target. The last record may overshoot: with a
                // target of 100 and sizes 60 and 70, both are returned and the total is 130.
                while (fileSize < size)
                {
                    // Records taken are set to Ignore and drop out of the query, so always read the first page.
                    var recs = _collection.Find(x => x.State == FileState.Normal && x.IsDirectory == false).OrderBy(x => x.LastReadWriteDateUtc).Take(10).ToList();
                    // When no Normal files remain, the loop stops and returns what it has, even if
                    // the total is below the requested size. A size of 0 or less returns an empty
                    // list and changes nothing.
                    if (!recs.Any())
                        break;

                    foreach (var rec in recs)
                    {
                        list.Add(rec);
                        fileSize += rec.Size;

                        _collection.Update(rec with { State = FileState.Ignore });
                        if (fileSize >= size)
                            break;
                    }
                }

                return list;
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Error getting objects to clean");
                // The exception is wrapped and rethrown. Records already set to Ignore before the
                // failure keep that state.
                throw new Exception("Error getting objects to clean", ex);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Updates the state of a file or folder.
        /// </summary>
        /// <param name="path">The path of the file or directory, menu path based</param>
        /// <param name="state">The new state. Renaming not allowed (use UpdateForRename instead)</param>
        /// <param name="modifiedDateUtc">Last modified date in UTC for consistent database storage</param>
        public bool Update(string path, FileState state, DateTime modifiedDateUtc = default)
        {
            bool raised = false;
            string raisedPath = null;

            path = NormalizePath(path);

            _lock.EnterWriteLock();
            try
            {
                var record = _collection.FindById(path);
                if (record is not null)
                {
                    // Downloading, Deleting and Uploading are rewritten and raise an event even
                    // when the state is unchanged, so repeated progress transitions are still
                    // announced. Any other state that is already set is a no-op and returns false.
                    if (record.State != state || state == FileState.Downloading || state == FileState.Deleting || state == FileState.Uploading)
                    {
                        Logger?.LogDebug("Update state: '{State}' path: '{Path}'", state, path);
                        _collection.Update(record with {
                            State = state,
                            StateChangedUtc = DateTime.UtcNow,
                            LastModifiedDateUtc = FileTimestamps.NormalizeToUtc(modifiedDateUtc == default ? record.LastModifiedDateUtc : modifiedDateUtc)
                        });
                        raised = true;
                        raisedPath = record.Path;
                    }
                }
            }
            finally
            {
                _lock.ExitWriteLock();
            }

            // Event is raised AFTER the lock is released so handlers (notifications,
            // cloud calls, dispatches) never run with the metadata lock held and cannot
            // deadlock against actions that take the lock themselves.
            if (raised)
            {
                StateChanged?.Invoke(this, new FileStateChangeEventArgs(raisedPath, state, null, NextStateSeq()));
            }

            return raised;
        }

        /// <summary>
        /// Updates the state of the record at the old path of a rename and raises a change
        /// event carrying both the old and the new path.
        /// </summary>
        /// <param name="oldPath">Current path of the record</param>
        /// <param name="state">The new state of the item</param>
        /// <param name="newPath">The new file/directory path</param>
        /// <param name="modifiedDateUtc">Last modified date in UTC for consistent database storage</param>
        public bool UpdateForRename(string oldPath, FileState state, string newPath, DateTime modifiedDateUtc = default)
        {
            bool raised = false;

            oldPath = NormalizePath(oldPath);
            newPath = NormalizePath(newPath);

            _lock.EnterWriteLock();
            try
            {
                var record = _collection.FindById(oldPath);
                if (record is not null)
                {
                    // Unlike Update, an unchanged Uploading here is a no-op. The record stays at
                    // oldPath; only its state and dates change, and the new path travels only in
                    // the event.
                    if (record.State != state || state == FileState.Downloading || state == FileState.Deleting)
                    {
                        Logger?.LogDebug("Update state for rename: '{State}' oldPath: '{OldPath}' newPath: '{NewPath}'", state, oldPath, newPath);
                        _collection.Update(record with {
                            State = state,
                            StateChangedUtc = DateTime.UtcNow,
                            LastModifiedDateUtc = FileTimestamps.NormalizeToUtc(modifiedDateUtc == default ? record.LastModifiedDateUtc : modifiedDateUtc)
                        });
                        raised = true;
                    }
                }
            }
            finally
            {
                _lock.ExitWriteLock();
            }

            // Raised after the lock is released so handlers never run with the metadata
            // lock held and cannot deadlock against actions that take it themselves.
            if (raised)
            {
                StateChanged?.Invoke(this, new FileStateChangeEventArgs(oldPath, state, newPath, NextStateSeq()));
            }

            return raised;
        }

        /// <summary>
        /// Re-keys the record at <paramref name="oldPath"/> to <paramref name="newRecord"/>.Path and reconciles the
        /// metadata in ONE lock acquisition (ASPH-163).
        ///
        /// A no-op returning false when no record exists at <paramref name="oldPath"/>.
        /// </summary>
        /// <param name="oldPath">Path of the record being re-keyed.</param>
        /// <param name="newRecord">Full replacement record at the new Path. Path is taken from the record itself (normalized).</param>
        public bool ApplyCloudRename(string oldPath, FileStateModel newRecord)
        {
            oldPath = NormalizePath(oldPath);
            var newPath = NormalizePath(newRecord.Path);
            bool raised = false;
            FileStateModel raisedRecord = null;

            _lock.EnterWriteLock();
            try
            {
                // The existence check is inside the write lock, so a concurrent Remove cannot slip
                // in between the check and the re-key.
                if (_collection.FindById(oldPath) is null)
                {
                    return false;
                }

                var rewritten = newRecord with
                {
                    Path = newPath,
                    Hash = ComputeHash(newRecord with { Path = newPath }),
                };

                // The upsert runs before the delete. If the two paths differ only in letter case,
                // the delete is skipped, because under case-insensitive matching it would remove
                // the record just written.
                _collection.Upsert(rewritten);
                // A record that does not change its path is upserted in place and still raises an
                // event, with OldPath equal to the new path.
                if (!string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
                {
                    _collection.Delete(oldPath);
                }

                raised = true;
                raisedRecord = rewritten;
            }
            finally
            {
                _lock.ExitWriteLock();
            }

            // Raised after the lock is released so handlers never run with the metadata
            // lock held and cannot deadlock against actions that take the lock themselves.
            if (raised)
            {
                StateChanged?.Invoke(this, new FileStateChangeEventArgs(raisedRecord.Path, raisedRecord.State, oldPath, NextStateSeq()));
            }

            return raised;
        }

        /// <summary>
        /// Batched re-key for a FOLDER cloud rename (ASPH-166).
        ///
        /// Re-keys every record strictly under oldRootPath to the matching path
        /// under newRootPath and recomputes its hash, in one lock acquisition.
        /// When a record with a different cloud id already sits at the destination
        /// path, that record is kept and the old-path record is dropped.
        /// No change events are raised. Returns the number of re-keyed records.
        /// </summary>
        public int ApplyCloudRenameSubtree(string oldRootPath, string newRootPath)
        {
            oldRootPath = NormalizePath(oldRootPath);
            newRootPath = NormalizePath(newRootPath);
            // An empty root, or identical old and new roots, returns 0 with no database access.
            // Roots that differ only in case still proceed, because this comparison is ordinal.
            if (string.IsNullOrEmpty(oldRootPath) || string.IsNullOrEmpty(newRootPath) ||
                string.Equals(oldRootPath, newRootPath, StringComparison.Ordinal))
            {
                return 0;
            }

            var renamed = 0;
            var deleted = 0;

            _lock.EnterWriteLock();
            try
            {
                // The database query matches on the prefix only. The in-memory filter then keeps
                // only paths with a separator right after the root, so "Docs2/x" is excluded when
                // renaming "Docs", and the root record itself is not touched.
                var children = _collection.Find(x => x.Path.StartsWith(oldRootPath))
                    .Where(x =>
                        x.Path.Length > oldRootPath.Length &&
                        (x.Path[oldRootPath.Length] == Path.DirectorySeparatorChar ||
                         x.Path[oldRootPath.Length] == Path.AltDirectorySeparatorChar))
                    .ToList();

                foreach (var child in children)
                {
                    // The suffix keeps its leading separator. For example, "Docs/a/b.txt" renamed
                    // from "Docs" to "Papers" becomes "Papers/a/b.txt".
                    var newChildPath = newRootPath + child.Path.Substring(oldRootPath.Length);

                    // A record with a DIFFERENT cloud id already sits at the destination
                    // path: keep it and drop the old-path entry.
                    var existingAtNewPath = _collection.FindById(newChildPath);
                    // A destination record with no cloud id, or with the same id, is overwritten
                    // by the upsert below. Only a record that has a different, non-empty id wins.
                    if (existingAtNewPath is not null &&
                        !string.IsNullOrEmpty(existingAtNewPath.Id) &&
                        !string.Equals(existingAtNewPath.Id, child.Id, StringComparison.Ordinal))
                    {
                        _collection.Delete(child.Path);
                        deleted++;
                        continue;
                    }

                    var rewritten = child with { Path = newChildPath };
                    rewritten = rewritten with { Hash = ComputeHash(rewritten) };
                    _collection.Upsert(rewritten);
                    if (!string.Equals(child.Path, newChildPath, StringComparison.OrdinalIgnoreCase))
                    {
                        _collection.Delete(child.Path);
                    }

                    renamed++;
                }
            }
            finally
            {
                _lock.ExitWriteLock();
            }

            // Only re-keyed records are counted in the result; dropped old-path entries are logged.
            if (deleted > 0)
            {
                Logger?.LogDebug("[ASPH-146] Subtree re-key '{OldRoot}' -> '{NewRoot}': kept {Kept} already-materialized destination record(s) carrying a different cloud id and dropped their old-path residue.",
                    oldRootPath, newRootPath, deleted);
            }
            return renamed;
        }

        public bool SetState(string path, FileState state)
        {
            bool raised = false;
            string raisedPath = null;

            path = NormalizePath(path);

            _lock.EnterWriteLock();
            try
            {
                var record = _collection.FindById(path);
                if (record is null)
                {
                    return false;
                }

                // An unchanged state returns false without writing, so StateChangedUtc keeps the
                // time of the last real transition.
                if (record.State == state)
                {
                    return false;
                }

                Logger?.LogDebug("Set state: '{State}' path: '{Path}'", state, path);
                _collection.Upsert(record with
                {
                    State = state,
                    StateChangedUtc = DateTime.UtcNow
                });
                raised = true;
                raisedPath = record.Path;
            }
            finally
            {
                _lock.ExitWriteLock();
            }

            if (raised)
            {
                StateChanged?.Invoke(this, new FileStateChangeEventArgs(raisedPath, state, null, NextStateSeq()));
            }

            return raised;
        }

        public bool SetStateUpsert(string path, FileState state, bool isDirectory)
        {
            path = NormalizePath(path);

            bool inserted = false;
            _lock.EnterWriteLock();
            try
            {
                var record = _collection.FindById(path);
                if (record is null)
                {
                    // ASPH-148: placeholder record created before the cloud object
                    // necessarily exists, with size 0 and all dates set to now.
                    var now = DateTime.UtcNow.ToUniversalTime();

                    _collection.Upsert(new FileStateModel
                    {
                        Path = path,
                        State = state,
                        IsDirectory = isDirectory,
                        ObjectName = Path.GetFileName(path),
                        Size = 0,
                        LastModifiedDateUtc = now,
                        LastReadWriteDateUtc = now,
                        StateChangedUtc = now
                    });

                    inserted = true;
                }
            }
            finally
            {
                _lock.ExitWriteLock();
            }

            // If a record already existed, this falls through to SetState after the lock is
            // released. The state change and its event then follow SetState's rules, including
            // returning false when the state is unchanged.
            if (!inserted)
            {
                return SetState(path, state);
            }

            Logger?.LogDebug("Set state (guard placeholder created): '{State}' path: '{Path}'", state, path);

            StateChanged?.Invoke(this, new FileStateChangeEventArgs(path, state, null, NextStateSeq()));

            return true;
        }

        /// <summary>
        /// Returns all records whose stored path equals prefix or lies below it.
        /// </summary>
        public IReadOnlyList<FileStateModel> GetByPathPrefix(string prefix)
        {
            prefix = NormalizePath(prefix);

            _lock.EnterReadLock();
            try
            {
                return _collection.Find(x => x.Path.StartsWith(prefix))
                    .Where(x => x.Path.Length == prefix.Length ||
                                x.Path[prefix.Length] == Path.DirectorySeparatorChar ||
                                x.Path[prefix.Length] == Path.AltDirectorySeparatorChar)
                    .ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Batched state update by path prefix.
        /// Updates all records whose path starts with "pathPrefix" ("/" means all records)
        /// to the new state and raises a change event for each matched record.
        /// </summary>
        public bool UpdateMany(string pathPrefix, FileState newState, DateTime modifiedDateUtc = default)
        {
            var changedStates = new List<FileStateChangeEventArgs>();
            // "/" means "apply newState to every record"; skip normalization for that
            // sentinel so path remains "/".
            bool applyToAll = pathPrefix == "/";

            if (!applyToAll)
            {
                pathPrefix = NormalizePath(pathPrefix);
            }

            _lock.EnterWriteLock();
            try
            {
                System.Linq.Expressions.Expression<Func<FileStateModel, bool>> predicate = applyToAll
                    ? x => true
                    : x => x.Path.StartsWith(pathPrefix);
                var stateChangedUtc = DateTime.UtcNow;

                // Every stored field is copied explicitly. A property added to the model but left
                // out of this list would be reset to its default on every record this touches.
                System.Linq.Expressions.Expression<Func<FileStateModel, FileStateModel>> transform = x => new FileStateModel
                {
                    Id = x.Id,
                    Path = x.Path,
                    State = newState,
                    StateChangedUtc = stateChangedUtc,
                    LastModifiedDateUtc = x.LastModifiedDateUtc,
                    Size = x.Size,
                    Hash = x.Hash,
                    ParentId = x.ParentId,
                    IsDirectory = x.IsDirectory,
                    LastReadWriteDateUtc = x.LastReadWriteDateUtc,
                    ObjectName = x.ObjectName
                };

                var updatedCount = _collection.UpdateMany(transform, predicate);
                if (updatedCount > 0)
                {
                    if (applyToAll)
                    {
                        Logger?.LogDebug("Updated state to '{State}' for all records", newState);
                    }
                    else
                    {
                        Logger?.LogDebug("Updated state to '{State}' for paths starting with: '{Prefix}'", newState, pathPrefix);
                    }

                    // Each event carries the record's path and the new state.
                    var updatedPaths = _collection.Find(predicate).ToArray();
                    foreach (var upd in updatedPaths)
                    {
                        changedStates.Add(new FileStateChangeEventArgs(upd.Path, newState, null, 0));
                    }
                }
            }
            finally
            {
                _lock.ExitWriteLock();
            }

            // Fire after the lock is released; each event gets its sequence number here.
            foreach (var item in changedStates)
            {
                // Sequence numbers are taken here, after the lock, one per matched record in list
                // order. Events from concurrent writers can therefore interleave, but each event's
                // sequence is still unique and increasing process-wide.
                var preLockComplete = new FileStateChangeEventArgs(item.Path, item.State, item.OldPath, NextStateSeq());
                StateChanged?.Invoke(this, preLockComplete);
            }

            return changedStates.Count > 0;
        }

        public bool UpdateParentIdForChildren(string parentPath, string newParentId)
        {
            parentPath = NormalizePath(parentPath);

            _lock.EnterWriteLock();
            try
            {
                // LIKE selects the paths under the parent. The loop below keeps only direct
                // children, whose suffix after "parent/" has no further '/'.
                var filter = LiteDB.BsonExpression.Create("$.Path LIKE @0", parentPath + "/%");
                var records = _collection.Find(filter).ToList();
                int updated = 0;
                foreach (var record in records)
                {
                    var pathSuffix = record.Path.Substring(parentPath.Length + 1);
                    if (!pathSuffix.Contains("/"))
                    {
                        var updatedRecord = record with { ParentId = newParentId };
                        _collection.Update(updatedRecord);
                        updated++;
                    }
                }
                Logger?.LogDebug("Updated ParentId for {Count} records under parent path: '{Path}' to: '{NewParentId}'", updated, parentPath, newParentId);
                return updated > 0;
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Error updating ParentId for child records");
                throw;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        public bool UpdateParentId(string path, string parentId)
        {
            path = NormalizePath(path);

            _lock.EnterWriteLock();
            try
            {
                var record = _collection.FindById(path);
                if (record is not null)
                {
                    var updatedRecord = record with { ParentId = parentId };
                    _collection.Update(updatedRecord);
                    return true;
                }
                return false;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        public bool BackfillDirectoryMetadata(string path, string id, string parentId, string objectName)
        {
            path = NormalizePath(path);

            _lock.EnterWriteLock();
            try
            {
                var record = _collection.FindById(path);
                if (record is null)
                {
                    return false;
                }

                // Returns false when nothing would change, including the directory flag. A record
                // stored as a file is flipped to a directory even when the ids already match.
                if (record.Id == id &&
                    record.ParentId == parentId &&
                    record.ObjectName == objectName &&
                    record.IsDirectory)
                {
                    return false;
                }

                Logger?.LogDebug("Backfill directory metadata: path: '{Path}' id: '{Id}'", path, id);
                _collection.Update(record with
                {
                    Id = id,
                    ParentId = parentId,
                    ObjectName = objectName,
                    IsDirectory = true
                });
                return true;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        public bool SetCloudId(string path, string id)
        {
            path = NormalizePath(path);

            _lock.EnterWriteLock();
            try
            {
                var record = _collection.FindById(path);
                if (record is null)
                {
                    return false;
                }

                if (string.Equals(record.Id, id, StringComparison.Ordinal))
                {
                    return false;
                }

                Logger?.LogDebug("Set cloud id: '{Id}' path: '{Path}'", id, path);
                // The record is changed in place rather than copied with `with`, so the hash and
                // the dates stay as they were, and no event is raised.
                record.Id = id;
                _collection.Update(record);
                return true;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        public bool RefreshCloudSize(string path, long size)
        {
            bool raised = false;
            string raisedPath = null;
            var raisedState = FileState.Normal;
            path = NormalizePath(path);

            // When a file exists at this path, nothing is refreshed.
            if (File.Exists(path))
            {
                return false;
            }

            _lock.EnterWriteLock();
            try
            {
                var record = _collection.FindById(path);
                // Only a Temporary file record whose stored size is exactly 0 is refreshed, and
                // only to a positive size. A second call after a refresh is a no-op because the
                // size is no longer 0.
                if (record is null || record.IsDirectory || record.State != FileState.Temporary || record.Size != 0 || size <= 0)
                {
                    return false;
                }

                Logger?.LogInformation("[ASPH-181] Refreshing stale zero size for {Path}: 0 -> {Size}",
                    path, size);
                var updated = record with { Size = size };
                // Size is part of the hash, so the hash is recomputed after the size changes.
                updated = updated with { Hash = ComputeHash(updated) };
                _collection.Update(updated);
                raised = true;
                raisedPath = updated.Path;
                raisedState = updated.State;
            }
            finally
            {
                _lock.ExitWriteLock();
            }

            if (raised)
            {
                StateChanged?.Invoke(this, new FileStateChangeEventArgs(raisedPath, raisedState, null, NextStateSeq()));
            }

            return raised;
        }

        public bool UpdateLastReadWriteDate(string path)
        {
            path = NormalizePath(path);

            _lock.EnterWriteLock();
            try
            {
                var record = _collection.FindById(path);
                if (record is not null)
                {
                    var updatedRecord = record with { LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime() };
                    _collection.Update(updatedRecord);
                    return true;
                }
                return false;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        public bool Remove(string path)
        {
            path = NormalizePath(path);

            _lock.EnterWriteLock();
            try
            {
                return _collection.Delete(path);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        private void ResetStuckRenamingRecords()
        {
            try
            {
                // Only Renaming records whose last state change is more than 30 seconds old are
                // reset. Records without StateChangedUtc fall back to LastReadWriteDateUtc.
                var cutoffUtc = DateTime.UtcNow - StuckRenamingMinimumAge;

                List<FileStateModel> stuck;
                // The read lock is released before the states are reset, because SetState takes
                // the write lock and ReaderWriterLockSlim does not allow an upgrade from a read
                // lock.
                _lock.EnterReadLock();
                try
                {
                    stuck = _collection.Find(r => r.State == FileState.Renaming)
                        .Where(r => FileTimestamps.NormalizeToUtc(r.StateChangedUtc ?? r.LastReadWriteDateUtc) < cutoffUtc)
                        .ToList();
                }
                finally
                {
                    _lock.ExitReadLock();
                }

                if (stuck.Count == 0)
                {
                    return;
                }

                var pathsForLog = string.Join("; ", stuck.Take(StuckRenamingPathsToLog).Select(r => r.Path));
                // The log shows at most 20 paths; for example, with 25 stuck records it ends with
                // "and 5 more".
                if (stuck.Count > StuckRenamingPathsToLog)
                {
                    pathsForLog = $"{pathsForLog}; and {stuck.Count - StuckRenamingPathsToLog} more";
                }

                Logger?.LogInformation(
                    "Resetting {Count} stuck Renaming records that no live operation can still own: {Paths}",
                    stuck.Count,
                    pathsForLog);

                // Each record is reset on its own, so one failure does not stop the rest. SetState
                // raises a normal event for every reset record.
                foreach (var record in stuck)
                {
                    try
                    {
                        // Age is the safety signal for stale rows.
                        SetState(record.Path, FileState.Normal);
                    }
                    catch (Exception ex)
                    {
                        Logger?.LogWarning(ex, "Failed to reset Renaming state for '{Path}'", record.Path);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Renaming reset failed");
            }
        }

        /// <summary>
        /// Runs the stuck-Renaming reset once more after a delay, so rows that become
        /// stale after startup are reset too.
        /// </summary>
        private void ScheduleStuckRenamingRecheck()
        {
            var token = _stuckRenamingRecheckCts.Token;
            Task.Run(async () =>
            {
                try
                {
                    // Dispose cancels this token, which ends the delay with
                    // OperationCanceledException before the lock and the database are disposed.
                    await Task.Delay(StuckRenamingRecheckDelay, token).ConfigureAwait(false);
                    if (!token.IsCancellationRequested)
                    {
                        ResetStuckRenamingRecords();
                    }
                }
                catch (OperationCanceledException)
                {
                    // normal during dispose
                }
                catch (ObjectDisposedException)
                {
                    // normal when the host disposes before the timer fires
                }
                catch (Exception ex)
                {
                    Logger?.LogWarning(ex, "Renaming re-check failed");
                }
            });
        }

        public void Dispose()
        {
            // Prevent multiple disposal
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
                return;
                
            try
            {
                _stuckRenamingRecheckCts.Cancel();
                _stuckRenamingRecheckCts.Dispose();

                // The lock is disposed while other threads may still call into this class. Calls
                // made after Dispose throw ObjectDisposedException.
                _lock.Dispose();
                _db.Dispose();
            }
            catch (Exception ex)
            {
               Logger?.LogError(ex, "Error disposing file state manager");
            }
        }

        /// <summary>
        /// Computes a SHA1 hash of the state model, to avoid unnecessary updates to the database.
        /// </summary>
        private static string ComputeHash(FileStateModel model)
        {
            using (var sha1 = SHA1.Create())
            {
                // Normalize the modified date to UTC so the hash doesn't depend on the date's kind.
                var hashInput = $"{model.Path}{model.Size}{FileTimestamps.NormalizeToUtc(model.LastModifiedDateUtc).Ticks}";
                var inputBytes = Encoding.UTF8.GetBytes(hashInput);
                var hashBytes = sha1.ComputeHash(inputBytes);
                // The hash is used only to compare records, and it is stored as Base64.
                return Convert.ToBase64String(hashBytes);
            }
        }

        public event EventHandler<FileStateChangeEventArgs> StateChanged;
    }
}
