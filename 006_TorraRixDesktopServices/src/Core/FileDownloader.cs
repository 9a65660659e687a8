namespace TorraRix.Desktop.Services.Core
{
    using TorraRix.Cloud.Transfer;
    using TorraRix.Desktop.Services.Models;
    using TorraRix.Entities;
    using TorraRix.Servives;
    using Microsoft.Extensions.Logging;
    using System.IO;
    using System.Threading.Tasks.Dataflow;

    /// <summary>
    /// Represents a service responsible for downloading files and directories from a cloud storage provider
    /// to the local file system with support for concurrent downloads, progress reporting, and state management.
    /// Created per CloudInfo.
    /// </summary>
    /// <remarks>FileDownloader processes download requests asynchronously and enforces concurrency limits set
    /// by the provided budget. State updates and cache management are handled to support advanced scenarios such as
    /// background downloads and rotational caching. This class is not thread-safe for concurrent downloads of the same
    /// file; ensure that only one download operation per file is running at a time. Releases resources and stops
    /// background processing through DisposeAsync. All download operations are safe to call from
    /// asynchronous contexts.</remarks>
    public class FileDownloader : FileTransferBase, IFileDownloader
    {
        /// <summary>
        /// The buffer block used to queue requested items for download operations.
        /// </summary>
        /// <remarks>This buffer block enables asynchronous, unbounded buffering of download tasks, allowing
        /// the caller to enqueue work independently of processing. Adding or removing items is thread-safe and can occur
        /// concurrently with download operations. Use this block to manage the flow of download requests in
        /// producer-consumer scenarios or to decouple item submission from processing logic.</remarks>
        private readonly BufferBlock<ItemDownload> _downloads = new();

        private readonly ICloudInfo _cloudInfo;
        private readonly IFileEncryptor _fileEncryptor;

        public FileDownloader(IFileStateManager fileStateManager, ICloudProviderTransferService service, ICloudInfo cloudInfo,
            IFileEncryptor fileEncryptor, TransferOptions transferOptions, IFileOperationBudget budget,
            FileDownloaderOptions downloadOptions, ILoggerFactory loggerFactory) :
            base(service, cloudInfo, transferOptions, budget, downloadOptions.Progress, loggerFactory.CreateLogger<FileDownloader>())
        {
            _cloudInfo = cloudInfo;
            _fileEncryptor = fileEncryptor;
            DownloadOptions = downloadOptions;
            FileStateManager = fileStateManager;
            FileStateManager.StateChanged += FileStateManager_StateChanged;
        }

        /// <summary>
        /// Handles changes to the state of a file and manages the queuing of downloads when the file transitions to
        /// downloading or reading states.
        /// </summary>
        /// <remarks>If a new download or read state is initiated for a file, queues the corresponding
        /// download to ensure it is processed. If a previous download or read for the same file is still queued, it is
        /// replaced to prevent duplicate operations.</remarks>
        /// <param name="sender">The source of the event. This parameter is typically the object that triggered the state change.</param>
        /// <param name="e">An object containing information about the file path and its new state. Use this information to determine
        /// whether to initiate downloads for the specified file.</param>
        private void FileStateManager_StateChanged(object? sender, FileStateChangeEventArgs e)
        {
            if (e.State == FileState.Downloading || e.State == FileState.Reading)
            {
                // Every queued request for the same path is dropped first, compared without regard
                // to case, so a file that changes state twice before a worker picks it up is
                // fetched once with the newest state. TryReceive looks only at the head of the
                // queue, so the queue is taken whole and the other requests are posted back in order.
                lock (_downloads)
                {
                    if (_downloads.TryReceiveAll(out var queued))
                    {
                        foreach (var other in queued.Where(t => !t.Path.Equals(e.Path, StringComparison.OrdinalIgnoreCase)))
                        {
                            _downloads.Post(other);
                        }
                    }
                    var item = new ItemDownload() { Path = e.Path, State = e.State };
                    _downloads.Post(item);
                }
            }
        }

        /// <summary>
        /// Gets the file state manager used to track and manage the state of files within the current context.
        /// </summary>
        /// <remarks>The file state manager provides methods for querying, updating, and monitoring the
        /// state of files. Use this property to coordinate file operations and ensure consistency of file metadata and
        /// status tracking.</remarks>
        public IFileStateManager FileStateManager { get; }

        /// <summary>
        /// Gets the configuration options used to control the behavior of the file downloader.
        /// </summary>
        public FileDownloaderOptions DownloadOptions { get; }

        protected override async ValueTask StartProcess(int processId, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var item = new ItemDownload();
                try
                {
                    // The new item is assigned here, before any delay or budget wait, so the
                    // catch-all log below can name the path that failed.
                    item = await _downloads.ReceiveAsync(cancellationToken);

                    while (Status == RunnableServiceStatus.Paused)
                    {
                        await Task.Delay(1000);
                    }

                    await Task.Delay(100);

                    // The budget caps how many workers download at the same time across every
                    // process slot. It is released in the finally block even when the download
                    // throws, so a failed file never keeps its slot.
                    await Budget.WaitAsync(cancellationToken);

                    try
                    {
                        await DownloadAsync(item, cancellationToken);
                    }
                    finally
                    {
                        Budget.Release();
                    }
                }
                catch (TorraRix.Error.TorraRixSecurityException ex) when (ex.ErrorCode == "ACCESS" || ex.ErrorCode == "NOT_FOUND")
                {
                    // Access and not-found security errors are rethrown and end this worker's
                    // loop. Every other failure is logged, settled and reported below, so the
                    // loop keeps serving the queue.
                    throw;
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Logger?.LogError(ex, "Download failed and was dropped from the queue: {Path}", item.Path);
                    // A failed file goes back to Temporary, as an over-limit file does, unless its
                    // state has moved on meanwhile, and the failure is reported.
                    if (FileStateManager.Get(item.Path)?.State is FileState.Downloading or FileState.Reading)
                    {
                        FileStateManager.Update(item.Path, FileState.Temporary);
                    }
                    Progress?.Report(new FileTransferProgress()
                    {
                        Bytes = 0,
                        Size = 0,
                        Status = TransferProgressStatus.Failed,
                        CloudInfo = CloudInfo,
                        Path = item.Path,
                        StorageType = CloudInfo.StorageType,
                        TransferMode = FileTransferMode.Download,
                        Exception = ex
                    });
                }
                finally
                {
                    item = new ItemDownload();
                }
            }
        }

        public override async ValueTask DisposeAsync()
        {
            FileStateManager?.Dispose();
            await base.DisposeAsync();
        }

        /// <summary>
        /// Downloads a file from the cloud storage service to the local file system.
        /// </summary>
        /// <remarks>If cache size limits are exceeded and the drive type supports rotational cache, older
        /// files may be evicted to make space. Progress is reported at regular intervals if a progress reporter is
        /// configured.</remarks>
        /// <param name="item"><see cref="ItemDownload"/> containing the local path and <see cref="FileState"/>.</param>
        /// <param name="cancellationToken">A cancellation token that can be used to cancel the download operation.</param>
        /// <returns>Full local path if the operation completes successfully.</returns>
        /// <exception cref="TorraRix.Error.TorraRixTransferException">Thrown when the transfer operation fails.</exception>
        private async Task<string> DownloadAsync(ItemDownload item, CancellationToken cancellationToken)
        {
            var state = FileStateManager.Get(item.Path);

            if (state.IsDirectory)
            {
                // The folder is settled after its contents are queued, as its subfolders are; an
                // Update to Downloading here would raise the event that queued it and loop.
                await DownloadDirectoryAsync(item, cancellationToken);
                FileStateManager.Update(state.Path, item.State == FileState.Reading ? FileState.Temporary : FileState.Normal);
                return item.Path;
            }

            var progress = Progress == null ? null : new Progress<ITransferProgress>(p => Progress.Report(new FileTransferProgress()
            {
                Bytes = p.Bytes,
                Size = p.Size,
                Status = p.Status,
                CloudInfo = CloudInfo,
                Path = item.Path,
                StorageType = CloudInfo.StorageType,
                TransferMode = FileTransferMode.Download,
                Speed = p.Speed,
                Exception = p.Exception,
                Duration = p.Duration,
                ProgressTimeUtc = p.ProgressTimeUtc,
                StartTimeUtc = p.StartTimeUtc,
                TransferId = p.TransferId
            }));
            var key = CloudInfo.PathToKey(item.Path);
            var state1 = FileStateManager.Get(item.Path);

            ObjectMetadata metadata = new();

            try
            {
                metadata = await Service.GetObjectMetadata(CloudInfo.Account, CloudInfo.StorageName, key, cancellationToken, state1.Id);

            }
            catch (TorraRix.Error.TorraRixNotFoundException)
            {
                // Provider or CloudInfo.GetAll added the file to FileStateManager, but we can't retrieve it from the provider now.
                // Remove it from state and skip the download.

                FileStateManager.Remove(item.Path);
                // Progress is optional in the options and may be null, so every report goes
                // through ?. like the wrapper built above. Metadata is still the empty default
                // here, so the reported size comes from that default.
                Progress?.Report(new FileTransferProgress()
                {
                    Bytes = metadata.Size,
                    Size = metadata.Size,
                    Status = TransferProgressStatus.NotFound,
                    CloudInfo = CloudInfo,
                    Path = item.Path,
                    StorageType = CloudInfo.StorageType,
                    TransferMode = FileTransferMode.Download
                });

                return item.Path;
            }

            // With a fixed-size cache, a file that would push the cached total past the limit is
            // not fetched. It is reported as waiting and then failed, and its state is rewritten
            // as Temporary with the size from the metadata. For example, 900 MB cached plus a 200
            // MB file against a 1 GB limit takes this path.
            if (FileStateManager.CacheSize + metadata.Size > _cloudInfo.MaximumCacheSize && !CloudInfo.RotationalCache)
            {
                Progress?.Report(new FileTransferProgress()
                {
                    Bytes = 0,
                    Size = metadata.Size,
                    Status = TransferProgressStatus.WaitingForTransfer,
                    CloudInfo = CloudInfo,
                    Path = item.Path,
                    StorageType = CloudInfo.StorageType,
                    TransferMode = FileTransferMode.Download
                });

                Progress?.Report(new FileTransferProgress()
                {
                    Bytes = 0,
                    Size = metadata.Size,
                    Status = TransferProgressStatus.Failed,
                    CloudInfo = CloudInfo,
                    Path = item.Path,
                    StorageType = CloudInfo.StorageType,
                    TransferMode = FileTransferMode.Download,
                    Exception = new Exception("Cache size limit exceeded")
                });

                FileStateManager.Remove(item.Path);
                FileStateManager.Add(new FileStateModel()
                {
                    Path = item.Path,
                    State = FileState.Temporary,
                    Id = state1.Id,
                    ParentId = state1.ParentId,
                    ObjectName = state1.ObjectName,
                    LastModifiedDateUtc = metadata.ModifiedDateUtc,
                    LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime(),
                    Size = metadata.Size
                }, true);

                return item.Path;
            }

            // With a rotational cache the same overflow evicts older cached files instead. The
            // amount requested is the incoming file's size, not the overflow, so a 200 MB file
            // asks for 200 MB even if only 100 MB is over.
            if (FileStateManager.CacheSize + metadata.Size > _cloudInfo.MaximumCacheSize && CloudInfo.RotationalCache)
            {
                await CleanCache(metadata.Size);
            }

            var directory = Path.GetDirectoryName(item.Path);

            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            using FileStream fileStream = new(item.Path, FileMode.Create, FileAccess.ReadWrite);

            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                metadata = await Service.DownloadObjectAsync(CloudInfo.Account, CloudInfo.StorageName, key, fileStream, TransferOptions, cancellationToken, progress, state1.Id, state1.ObjectName);
            }
            catch (TorraRix.Error.TorraRixNotFoundException)
            {
                // Provider or CloudInfo.GetAll added the file to FileStateManager, but we can't retrieve it from the provider now.
                // Remove it from state and skip the download.

                FileStateManager.Remove(item.Path);
                Progress?.Report(new FileTransferProgress()
                {
                    Bytes = metadata.Size,
                    Size = metadata.Size,
                    Status = TransferProgressStatus.NotFound,
                    CloudInfo = CloudInfo,
                    Path = item.Path,
                    StorageType = CloudInfo.StorageType,
                    TransferMode = FileTransferMode.Download
                });

                // The stream is flushed and disposed before the delete, because File.Delete would
                // fail while this process still holds the file open for writing.
                fileStream.FlushAsync().Wait(cancellationToken);
                fileStream.Dispose();

                if (File.Exists(item.Path))
                {
                    File.Delete(item.Path);
                }

                return item.Path;
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // A failed transfer leaves no truncated file behind; the worker's catch settles
                // the state and reports the failure.
                await fileStream.DisposeAsync();
                File.Delete(item.Path);
                throw;
            }

            await fileStream.FlushAsync(CancellationToken.None);
            // Closed here, not at the end of the method, so the encryptor below can open the file.
            await fileStream.DisposeAsync();

            FileTimestamps.SetLastWriteTimeFromUtc(item.Path, metadata.ModifiedDateUtc);

            await Task.Delay(100);

            // The state is removed and added again instead of updated, so the final entry carries
            // the freshly downloaded size and timestamps. A plain download becomes Normal, while a
            // read-only fetch becomes Temporary, with a different flag passed to Add.
            FileStateManager.Remove(item.Path);

            if (item.State == FileState.Downloading)
            {
                FileStateManager.Add(new FileStateModel()
                {
                    Path = item.Path,
                    State = FileState.Normal,
                    Id = state1.Id,
                    ParentId = state1.ParentId,
                    ObjectName = state1.ObjectName,
                    LastModifiedDateUtc = metadata.ModifiedDateUtc,
                    LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime(),
                    Size = metadata.Size,
                }, true);
            }
            else
            {
                FileStateManager.Add(new FileStateModel()
                {
                    Path = item.Path,
                    State = FileState.Temporary,
                    Id = state1.Id,
                    ParentId = state1.ParentId,
                    ObjectName = state1.ObjectName,
                    LastModifiedDateUtc = metadata.ModifiedDateUtc,
                    LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime(),
                    Size = metadata.Size,
                }, false);
            }

            await Task.Delay(2000);

            Progress?.Report(new FileTransferProgress()
            {
                Bytes = metadata.Size,
                Size = metadata.Size,
                Status = TransferProgressStatus.Completed,
                CloudInfo = CloudInfo,
                Path = item.Path,
                StorageType = CloudInfo.StorageType,
                TransferMode = FileTransferMode.Download
            });

            // The cache total grows only after a successful download. The not-found and over-limit
            // paths return earlier and never add to it.
            FileStateManager.CacheSize += metadata.Size;

            // Only cloud-drive storage with encryption turned on is encrypted, and only for
            // Downloading items. Temporary copies fetched for reading stay unencrypted.
            if (_cloudInfo.StorageType == StorageType.CloudDrive && _cloudInfo.LocalCacheEncrypted && item.State == FileState.Downloading)
            {
                await _fileEncryptor.Encrypt(item.Path);
            }

            return item.Path;
        }

        /// <summary>
        /// Downloads all files and subdirectories from the specified remote directory to the corresponding local
        /// directory.
        /// </summary>
        /// <remarks>If the download operation is canceled or fails partway through, any files already
        /// downloaded in the root directory will remain in their previous state. This method updates the file state of
        /// each downloaded file and subdirectory after downloads complete. Cancelling the operation via the provided
        /// cancellation token will stop the download and may result in incomplete directory synchronization.</remarks>
        /// <param name="item"><see cref="ItemDownload"/> containing the local path and <see cref="FileState"/>.</param>
        /// <param name="cancellationToken">A cancellation token that can be used to cancel the download operation.</param>
        /// <exception cref="TorraRix.Error.TorraRixTransferException">Thrown when the transfer operation fails.</exception>
        private async Task DownloadDirectoryAsync(ItemDownload item, CancellationToken cancellationToken)
        {
            // This list holds direct children only, so the recursion below is what reaches deeper
            // levels. A subdirectory's own state is set after its contents have been queued.
            var objectList = GetAllObjectsInfo(item.Path);

            foreach (var entry in objectList)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (entry.IsDirectory)
                {
                    ItemDownload dirItem = new() { Path = entry.Path, State = item.State };
                    await DownloadDirectoryAsync(dirItem, cancellationToken);
                    if (item.State == FileState.Reading)
                    {
                        FileStateManager.Update(entry.Path, FileState.Temporary);
                    }
                    else
                    {
                        FileStateManager.Update(entry.Path, FileState.Normal);
                    }
                }
                else if (entry.State != FileState.Reading && entry.State != FileState.Downloading)
                {
                    FileStateManager.Update(entry.Path, item.State);
                }
            }
        }

        /// <summary>
        /// Retrieves information about all objects located directly within the specified directory path.
        /// </summary>
        /// <remarks>The returned array includes only files and directories that are immediate children of
        /// the specified path. Subdirectories and their contents are not included unless they are direct children.
        /// Useful for shallow directory queries where recursive enumeration is not required.</remarks>
        /// <param name="path">The path of the directory to inspect. Can be either a relative or absolute path.</param>
        /// <returns>An array of <see cref="ObjectInfoModel"/> objects representing the files and directories directly
        /// contained in the specified path. The array is empty if the directory does not exist or has no direct
        /// children.</returns>
        public ObjectInfoModel[] GetAllObjectsInfo(string path)
        {
            var rootPath = path;

            // The separator is trimmed and then appended once, so "a" and "a\" both match children
            // under "a\" but never a sibling such as "ab". The prefix check here is
            // case-sensitive, while duplicate removal in the queue ignores case.
            var rootPathTrimmed = $"{rootPath.TrimEnd(Path.DirectorySeparatorChar)}{Path.DirectorySeparatorChar}";

            return FileStateManager.GetAll(t => t.Path.StartsWith(rootPathTrimmed))
                .Select(t => new
                {
                    Object = t,
                    IsDirectChild = !t.Path[rootPathTrimmed.Length..].Contains(Path.DirectorySeparatorChar)
                })
                .Where(t => t.IsDirectChild)
                .Select(t => new ObjectInfoModel
                {
                    BucketName = CloudInfo.StorageName,
                    DriveName = "",
                    LastModifiedDate = t.Object.LastModifiedDateUtc,
                    Path = t.Object.Path,
                    Size = t.Object.Size,
                    State = t.Object.State,
                    IsDirectory = t.Object.IsDirectory,
                    Id = t.Object.Id,
                    Found = true,
                })
                .ToArray();
        }

        /// <summary>
        /// Frees up disk space by deleting oldest temporary objects from the cache until the requested amount of space
        /// is available.
        /// </summary>
        /// <remarks>This method asynchronously removes objects from the cache until the specified amount
        /// of space is freed. The deletion process pauses briefly to avoid UI freezes. The operation succeeds if at
        /// least the specified space is freed, but may free more space if objects are larger than the requested
        /// amount.</remarks>
        /// <param name="size">The amount of disk space, in bytes, that needs to be freed.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        private async Task CleanCache(long size)
        {
            // GetObjectsToClean has already set the entries to Ignore; the files on disk are
            // deleted here and their sizes leave the cache total.
            var oldestObjectsToClean = FileStateManager.GetObjectsToClean(size);
            foreach (var ob in oldestObjectsToClean)
            {
                FileStateManager.CacheSize -= ob.Size;
                if (File.Exists(ob.Path))
                {
                    File.Delete(ob.Path);
                }
            }
            // Keep this short otherwise the windows and controls start acting weird
            await Task.Delay(100);
        }
    }
}
