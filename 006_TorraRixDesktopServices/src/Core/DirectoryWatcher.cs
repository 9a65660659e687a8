using System.Collections.Concurrent;
using TorraRix.Desktop.Services.Models;
using TorraRix.Servives;
using Microsoft.Extensions.Logging;

namespace TorraRix.Desktop.Services.Core
{
    /// <summary>
    /// Watches a local folder (recursively) and writes what changed into the state store:
    /// created or changed → <see cref="FileState.Uploading"/>, deleted → <see cref="FileState.Deleting"/>,
    /// renamed → <see cref="FileState.RenameDeleting"/> through
    /// <see cref="IFileStateManager.UpdateForRename"/>, whose event carries the new path in
    /// <see cref="FileStateChangeEventArgs.OldPath"/>. The uploader reacts to those states.
    /// </summary>
    public class DirectoryWatcher : IDirectoryWatcher
    {
        // How long a cloud-side rename keeps the vacated local path from being read as a local delete.
        private static readonly TimeSpan CloudRenameEchoWindow = TimeSpan.FromMinutes(5);

        private readonly string _localPath;
        private readonly ICloudInfo _cloudInfo;
        private readonly FileSystemCircuitBreaker _circuitBreaker;
        // Writes arrive as bursts of Created/Changed events; a path is marked for upload once
        // its events have been quiet this long, so one write queues one upload.
        private static readonly TimeSpan WriteSettle = TimeSpan.FromMilliseconds(500);

        private readonly ConcurrentDictionary<string, long> _pendingWrites = new();
        private long _writeStamp;
        private FileSystemWatcher? _watcher;

        public DirectoryWatcher(string localPath, ICloudInfo cloudInfo, IFileStateManager fileStateManager,
            FileSystemCircuitBreaker circuitBreaker, ILoggerFactory loggerFactory)
        {
            _localPath = localPath ?? throw new ArgumentNullException(nameof(localPath));
            _cloudInfo = cloudInfo;
            FileStateManager = fileStateManager ?? throw new ArgumentNullException(nameof(fileStateManager));
            _circuitBreaker = circuitBreaker;
            Logger = loggerFactory.CreateLogger<DirectoryWatcher>();
            Status = RunnableServiceStatus.NotStarted;
        }

        public IFileStateManager FileStateManager { get; }

        public ILogger Logger { get; }

        public RunnableServiceStatus Status { get; private set; }

        public Task StartAsync()
        {
            if (Status == RunnableServiceStatus.Disposed)
                throw new ObjectDisposedException(nameof(DirectoryWatcher));

            if (_watcher == null)
            {
                Directory.CreateDirectory(_localPath);
                _watcher = new FileSystemWatcher(_localPath)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size,
                    InternalBufferSize = 64 * 1024
                };
                _watcher.Created += (_, e) => OnWrite(new FileChange(e.FullPath, WatcherChangeTypes.Created));
                _watcher.Changed += (_, e) => OnWrite(new FileChange(e.FullPath, WatcherChangeTypes.Changed));
                _watcher.Deleted += (_, e) => OnEvent(new FileChange(e.FullPath, WatcherChangeTypes.Deleted));
                _watcher.Renamed += (_, e) => OnEvent(new FileChange(e.FullPath, WatcherChangeTypes.Renamed), e.OldFullPath);
                _watcher.Error += (_, e) =>
                {
                    Logger.LogError(e.GetException(), "Directory watcher error on '{Path}'", _localPath);
                    _circuitBreaker?.RecordFailure();
                };
            }

            _watcher.EnableRaisingEvents = true;
            Status = RunnableServiceStatus.Running;
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            if (_watcher != null)
                _watcher.EnableRaisingEvents = false;
            if (Status != RunnableServiceStatus.Disposed)
                Status = RunnableServiceStatus.Stopped;
            return Task.CompletedTask;
        }

        public Task PauseAsync()
        {
            if (_watcher != null)
                _watcher.EnableRaisingEvents = false;
            if (Status != RunnableServiceStatus.Disposed)
                Status = RunnableServiceStatus.Paused;
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync()
        {
            _watcher?.Dispose();
            _watcher = null;
            Status = RunnableServiceStatus.Disposed;
            return ValueTask.CompletedTask;
        }

        private void OnWrite(FileChange change)
        {
            var stamp = Interlocked.Increment(ref _writeStamp);
            _pendingWrites[change.Path] = stamp;
            _ = Task.Delay(WriteSettle).ContinueWith(_ =>
            {
                // Only the last event of a burst goes on.
                if (_pendingWrites.TryRemove(new KeyValuePair<string, long>(change.Path, stamp)) && Status == RunnableServiceStatus.Running)
                    OnEvent(change);
            }, TaskScheduler.Default);
        }

        private void OnEvent(FileChange change, string? oldPath = null)
        {
            try
            {
                ProcessChange(change, oldPath);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to process {Type} of '{Path}'", change.Type, change.Path);
                _circuitBreaker?.RecordFailure();
            }
        }

        bool IDirectoryWatcher.ProcessChange(FileChange change, string? oldPath) => ProcessChange(change, oldPath);

        private bool ProcessChange(FileChange change, string? oldPath)
        {
            var path = Core.FileStateManager.NormalizePath(change.Path);
            if (string.Equals(path, Core.FileStateManager.NormalizePath(_localPath), StringComparison.Ordinal))
                return false;

            var record = FileStateManager.Get(path);
            switch (change.Type)
            {
                case WatcherChangeTypes.Created:
                case WatcherChangeTypes.Changed:
                    return MarkForUpload(path, record);

                case WatcherChangeTypes.Deleted:
                    // Nothing to delete for an untracked path, one already going away, one a
                    // cloud-side rename just vacated, one the downloader is writing (it removes a
                    // failed download), or a placeholder (Temporary) whose local copy was dropped
                    // from the cache while the cloud object stays.
                    if (record == null || record.State is FileState.Deleted or FileState.Deleting or FileState.RenameDeleting
                        or FileState.Temporary or FileState.Downloading or FileState.Reading)
                        return false;
                    if (FileStateManager.WasCloudRenameVacatedRecordPath(path, CloudRenameEchoWindow)
                        || FileStateManager.IsInCloudRenameVacatedSubtree(path, CloudRenameEchoWindow))
                        return false;
                    return FileStateManager.Update(path, FileState.Deleting);

                case WatcherChangeTypes.Renamed:
                    var source = oldPath == null ? null : Core.FileStateManager.NormalizePath(oldPath);
                    if (source != null && FileStateManager.Get(source) is { } sourceRecord
                        && sourceRecord.State is not (FileState.Deleted or FileState.Deleting or FileState.RenameDeleting))
                    {
                        return FileStateManager.UpdateForRename(source, FileState.RenameDeleting, path);
                    }
                    // An untracked source (for example a temporary file saved under its final
                    // name) is a new file at the destination.
                    return MarkForUpload(path, record);
            }

            return false;
        }

        private bool MarkForUpload(string path, FileStateModel? record)
        {
            var isDirectory = Directory.Exists(path);
            if (!isDirectory && !File.Exists(path))
                return false;

            if (record != null)
            {
                // A folder's own change events only mean its content changed, and files the
                // downloader is writing are not local edits.
                if (isDirectory || record.State is FileState.Downloading or FileState.Reading)
                    return false;

                var info = new FileInfo(path);
                // An unchanged file (same size and time as recorded, e.g. after a download) stays as it is.
                if (record.State is FileState.Normal or FileState.Temporary && record.Size == info.Length
                    && Math.Abs((info.LastWriteTimeUtc - record.LastModifiedDateUtc).TotalSeconds) < 1)
                    return false;

                return FileStateManager.Update(path, FileState.Uploading, info.LastWriteTimeUtc);
            }

            if (isDirectory)
                return FileStateManager.SetStateUpsert(path, FileState.Uploading, isDirectory: true);

            var fileInfo = new FileInfo(path);
            FileStateManager.Add(new FileStateModel
            {
                Path = path,
                State = FileState.Uploading,
                Size = fileInfo.Length,
                ObjectName = fileInfo.Name,
                LastModifiedDateUtc = fileInfo.LastWriteTimeUtc,
                LastReadWriteDateUtc = DateTime.UtcNow,
                IsDirectory = false
            }, true);
            return true;
        }
    }
}
