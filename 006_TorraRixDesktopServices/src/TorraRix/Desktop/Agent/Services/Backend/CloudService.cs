/*
 * Connects the desktop agent to cloud storage along two paths. Account records and authorization
 * steps go to the backend over HTTP through the base class's SendAsync. Listing, object streams,
 * signed URLs, folder creation, deletion and file transfers go to provider objects built fresh on
 * each call from the two factories, each handed UpdateCloudAccount as the callback for writing
 * account changes back. Single-file and folder-tree uploads and downloads turn provider progress
 * into reports on the shared Progress reporter, whose handler sends each one as a web-socket
 * notification. Accounts of the local HTTP or Fastr server types also get transfer options from
 * per-account Fastr settings, which are fetched only once UserToken is set and are then cached.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using TorraRix.Cloud;
using TorraRix.Cloud.Providers.LocalHttp;
using TorraRix.Cloud.Storage;
using TorraRix.Cloud.Transfer;
using TorraRix.Desktop.Services.Core;
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Servives;
using TorraRix.Web;
using Microsoft.Extensions.Logging;
namespace TorraRix.Desktop.Agent.Services.Backend
{
    /// <summary>
    /// Shared mutable state is limited to UserToken and the Fastr settings cache, both of which
    /// concurrent transfers read; each transfer builds its own provider, options and progress
    /// adapter.
    /// </summary>
    public class CloudService : HttpClientServiceBase, ICloudService
    {
        private readonly ICloudProviderFactory _cloudProviderFactory;
        private readonly ICloudProviderTransferFactory _cloudProviderTransferFactory;
        private readonly IWebSocketGroup<Notification> _notificationWebSocketGroup;
        private readonly ILoggerFactory _loggerFactory;
        /// <summary>
        /// Optional dependency; when it is null, GetFastrSettingsAsync returns null straight away,
        /// so no transfer gets Fastr-specific provider options.
        /// </summary>
        private readonly TorraRix.Desktop.Services.Backend.IDesktopFastrSettingsService? _fastrSettingsService;
        /// <summary>
        /// Null when the logger factory passed in is null; every use goes through the
        /// null-conditional operator, so logging is then silently skipped.
        /// </summary>
        private readonly ILogger? _logger;

        /// <summary>
        /// Created once in the constructor and shared by every transfer. Progress&lt;T&gt; posts
        /// each Report to the synchronization context captured at construction, or to the thread
        /// pool if there was none, so the handler runs later than the report call.
        /// </summary>
        public IProgress<FileTransferProgress>? Progress { get; }
        /// <summary>
        /// Read by GetFastrSettingsAsync on a cache miss. While it is null or empty, nothing is
        /// fetched and nothing is cached, so setting it later lets the next call for an account
        /// fetch normally.
        /// </summary>
        public string? UserToken { get; set; }

        // In-memory cache of the Fastr settings per cloud account, so the transfers
        // do not issue a backend round trip for the account's Fastr settings every time.
        private readonly ConcurrentDictionary<Guid, FastrSettings> _fastrSettingsCache = new();

        /// <summary>
        /// The logger factory is forwarded to every provider factory call as well as used for this
        /// class's own logger.
        /// </summary>
        public CloudService(
                            System.Net.Http.HttpClient client,
                            ICloudProviderFactory cloudProviderFactory,
                            ICloudProviderTransferFactory cloudProviderTransferFactory,
                            IWebSocketGroup<Notification> notificationWebSocketGroup,
                            ILoggerFactory loggerFactory,
                            TorraRix.Desktop.Services.Backend.IDesktopFastrSettingsService? fastrSettingsService = null)
            : base(client)
        {
            _cloudProviderFactory = cloudProviderFactory;
            _cloudProviderTransferFactory = cloudProviderTransferFactory;
            _notificationWebSocketGroup = notificationWebSocketGroup;
            _loggerFactory = loggerFactory;
            _logger = loggerFactory?.CreateLogger<CloudService>();
            _fastrSettingsService = fastrSettingsService;
            // Progress<T> takes an Action, so this async lambda is not awaited: Report returns
            // before the notification is sent, and sends for rapid reports can overlap.
            Progress = new Progress<FileTransferProgress>(async t =>
            {
                await DispatchProgressNotificationAsync(t);
            });
        }

        /// <summary>
        /// Matches a backend list response whose items sit under Data; GetCloudAccounts reads only
        /// that list and copies it to an array.
        /// </summary>
        private struct DTOResObject<T>
        {
            public List<T> Data { get; set; }
        }

        /// <summary>
        /// Returns the per-account Fastr settings for the signed-in user, cached once
        /// they have been read. Returns <c>null</c> when the account is not authenticated
        /// (no user token), when no
        /// <see cref="TorraRix.Desktop.Services.Backend.IDesktopFastrSettingsService"/> is wired up, or when
        /// fetching the Fastr settings failed for any reason — Fastr settings are best-effort:
        /// when they cannot be reached the transfer proceeds without them rather than failing.
        /// </summary>
        public async Task<FastrSettings?> GetFastrSettingsAsync(Guid cloudAccountId)
        {
            // A cache hit is returned before the token and service checks, so a cached entry keeps
            // being served even with no UserToken until ClearFastrSettingsCache removes it.
            if (_fastrSettingsCache.TryGetValue(cloudAccountId, out var cached))
            {
                return cached;
            }

            if (_fastrSettingsService is null || string.IsNullOrEmpty(UserToken))
            {
                return null;
            }

            try
            {
                var settings = await _fastrSettingsService.GetByCloudAccountId(cloudAccountId, UserToken);
                // A null result is not cached, so the next call for the same account asks the
                // service again.
                if (settings is not null)
                {
                    // The indexer overwrites rather than adds, so two callers that miss at the
                    // same moment both fetch and the last write stays in the cache.
                    _fastrSettingsCache[cloudAccountId] = settings;
                }
                return settings;
            }
            catch (Exception ex)
            {
                // Failures are not cached either; every later transfer for this account retries
                // the fetch and logs again if it fails.
                _logger?.LogWarning(ex, "Failed to read Fastr settings for cloud account '{CloudAccountId}'; treating them as not configured", cloudAccountId);
                return null;
            }
        }

        /// <summary>
        /// Forgets a cached Fastr settings entry (or, with no argument, all of them).
        /// </summary>
        public void ClearFastrSettingsCache(Guid? cloudAccountId = null)
        {
            // With an id, only that entry goes; without one, the whole cache is emptied, and each
            // account's next transfer refetches its settings.
            if (cloudAccountId.HasValue)
            {
                _fastrSettingsCache.TryRemove(cloudAccountId.Value, out _);
            }
            else
            {
                _fastrSettingsCache.Clear();
            }
        }

        /// <summary>
        /// Builds the Fastr (<see cref="CloudType.LocalHttp"/> /
        /// <see cref="CloudType.LocalHttps"/>) provider service options for
        /// <paramref name="cloudAccount"/> from its account-level Fastr settings
        /// (<c>VerifyChecksum</c>, <c>FileExistsAction</c>,
        /// <c>MaxUploadBytesPerSecond</c>).
        /// Returns <see langword="null"/> for every other provider type (and when no
        /// Fastr settings are available), so the downstream provider options stay null
        /// and the factory's defaults apply.
        /// </summary>
        /// <param name="cloudAccount">The cloud account the transfer will use.</param>
        private async Task<LocalHttpProviderServiceOptions?> BuildFastrOptionsAsync(CloudAccount cloudAccount)
        {
            // Only these two account types get options. Every other type gets null, which
            // CreateProvider then receives as its custom options argument.
            if (cloudAccount.CloudType != CloudProvider.LocalHttp && cloudAccount.CloudType != CloudProvider.FastrServer)
            {
                return null;
            }

            var fastr = await GetFastrSettingsAsync(cloudAccount.Id);
            if (fastr is null)
            {
                return null;
            }

            // FileExistsAction is converted by numeric value, so the two enum types must keep
            // matching numbers. An upload limit of zero or less becomes null, for example 0 gives
            // null and 1048576 stays 1048576. DownloadSingleFile later replaces this value with
            // the download limit.
            return new LocalHttpProviderServiceOptions
            {
                VerifyChecksum = fastr.VerifyChecksum,
                FileExistsAction = (FileExistsAction)fastr.FileExistsAction,
                MaxBytesPerSecond = fastr.MaxUploadBytesPerSecond <= 0 ? null : fastr.MaxUploadBytesPerSecond,
            };
        }

        /// <summary>
        /// The backend wraps the accounts in a Data list; only that list is returned, copied into
        /// an array.
        /// </summary>
        public async Task<CloudAccount[]> GetCloudAccounts(string token, CancellationToken cancellationToken = default)
        {
            var result = await SendAsync<DTOResObject<CloudAccount>>(HttpMethod.Get, "/api/desktop/get_all", value: null, token: token, cancellationToken: cancellationToken);
            return result.Data.ToArray();
        }

        /// <summary>
        /// The Guid is written into the query string in its default hyphenated format.
        /// </summary>
        public async Task<CloudAccount> GetCloudAccount(string token, Guid id, CancellationToken cancellationToken = default)
        {
            return await SendAsync<CloudAccount>(HttpMethod.Get, $"/api/desktop/get_cloudaccount?id={id}", value: null, token: token, cancellationToken: cancellationToken);
        }

        public async Task<CloudAccount> InsertCloudAccount(CloudAccount cloudAccount, string token, CancellationToken cancellationToken = default)
        {
            return await SendAsync<CloudAccount>(HttpMethod.Post, "/api/desktop/insert", value: cloudAccount, token: token, cancellationToken: cancellationToken);
        }

        public async Task ManageShareCloudAccount(CloudAccount cloudAccount, string token, CancellationToken cancellationToken = default)
        {
            await SendAsync(HttpMethod.Put, "/api/cloudaccount/manage_share", value: cloudAccount, token: token, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Returns the backend's own boolean answer rather than inferring success from the status.
        /// </summary>
        public async Task<bool> Delete(Guid id, string token, CancellationToken cancellationToken = default)
        {
            return await SendAsync<bool>(HttpMethod.Delete, $"/api/desktop/delete?id={id}", value: null, token: token, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// A new storage provider is created on each call, with UpdateCloudAccount as its
        /// account-update callback; the collection comes straight from GetStorages.
        /// </summary>
        public Task<ICloudStorageCollection> ListBuckets(ICloudAccount cloudAccount, bool includeRegion, CancellationToken cancellationToken = default)
        {
            var provider = _cloudProviderFactory.CreateProvider(cloudAccount.CloudType, UpdateCloudAccount, _loggerFactory);
            return provider.GetStorages(cloudAccount, includeRegion, false, null);
        }

        /// <summary>
        /// Paging goes through ContinuationToken and Count from the request, passed unchanged to
        /// the provider together with the bucket, path and Id.
        /// </summary>
        public Task<ICloudStorageObjectCollection> ListObjects(ICloudAccount cloudAccount, ListObjectsRequestModel request, CancellationToken cancellationToken = default)
        {
            var provider = _cloudProviderFactory.CreateProvider(cloudAccount.CloudType, UpdateCloudAccount, _loggerFactory);
            return provider.GetStorageObjects(
                cloudAccount,
                request.BucketName,
                request.Path,
                true,
                request.ContinuationToken,
                request.Count,
                request.Id
                );
        }

        /// <summary>
        /// The start and end byte offsets pass through unchanged. Nothing here disposes the
        /// returned stream, so the caller must.
        /// </summary>
        public async Task<Stream> GetObjectStreamAsync(ICloudAccount cloudAccount, string storageName, string key, long start, long end, string? id = null, CancellationToken cancellationToken = default)
        {
            var provider = _cloudProviderFactory.CreateProvider(cloudAccount.CloudType, UpdateCloudAccount, _loggerFactory);
            return await provider.GetObjectStreamAsync(cloudAccount, storageName, key, start, end, id, cancellationToken);
        }

        /// <summary>
        /// Signed URLs come from the transfer factory's provider, not the storage factory's, with
        /// the expiry in hours and the force-download flag taken from the request.
        /// </summary>
        public async Task<Uri> GenerateDownloadURL(GenerateDownloadURLRequest request, CancellationToken cancellationToken = default)
        {
            var provider = _cloudProviderTransferFactory.CreateProvider(request.CloudAccount.CloudType, UpdateCloudAccount, _loggerFactory);
            return await provider.GenerateDownloadUri(request.CloudAccount, request.StorageName, request.Key, request.ExpireHours, request.ForceToDownload, default, request.Id);
        }

        public async Task<Uri> GenerateUploadURL(GenerateUploadURLRequest request, CancellationToken cancellationToken = default)
        {
            var provider = _cloudProviderTransferFactory.CreateProvider(request.CloudAccount.CloudType, UpdateCloudAccount, _loggerFactory);
            return await provider.GenerateUploadUri(request.CloudAccount, request.StorageName, request.Key, request.ExpireHours, request.ContentType, default, request.Id);
        }

        /// <summary>
        /// The whole request object is posted as the body, so the backend does the sending.
        /// </summary>
        public async Task SendDownloadURL(SendDownloadURLRequest request, string token, CancellationToken cancellationToken = default)
        {
            await SendAsync(HttpMethod.Post, "/api/desktop/send_download_url", value: request, token: token, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Deletion runs on a transfer provider built for the request's account type, targeting the
        /// request's storage, key and Id.
        /// </summary>
        public async Task DeleteObject(DeleteObjectRequest request, CancellationToken cancellationToken = default)
        {
            var provider = _cloudProviderTransferFactory.CreateProvider(request.CloudAccount.CloudType, UpdateCloudAccount, _loggerFactory);
            await provider.DeleteObjectAsync(request.CloudAccount, request.StorageName, request.Key, default, null, request.Id);
            return;
        }

        /// <summary>
        /// Creates FolderName under Path. UploadDirectory and EnsureDirectoryExists route every
        /// remote folder through here, so each level is a separate provider call.
        /// </summary>
        public async Task CreateFolder(CreateFolderRequest request, CancellationToken cancellationToken = default)
        {
            var provider = _cloudProviderTransferFactory.CreateProvider(request.CloudAccount.CloudType, UpdateCloudAccount, _loggerFactory);
            await provider.CreateFolderAsync(request.CloudAccount, request.StorageName, request.Path, request.FolderName, default, request.Id);
            return;
        }

        /// <summary>
        /// A local path that is a directory goes to UploadDirectory, with deleteFile passed on as
        /// its deleteDirectory flag; any other path is treated as a single file.
        /// </summary>
        public async Task UploadObject(UploadFileRequest request, CancellationToken cancellationToken = default, bool deleteFile = false)
        {
            if (Directory.Exists(request.LocalFilePath))
            {
                await UploadDirectory(request, cancellationToken, deleteFile);
                return;
            }

            // Used only to label this upload's progress reports; the new Guid gives each upload's
            // reports a distinct drive Id.
            var cloudInfo = new CloudDriveModel()
            {
                Id = Guid.NewGuid().ToString(),
                Account = request.CloudAccount,
                Active = true,
                AllowDelete = false,
                DriveName = "",
                DriveType = CloudDriveType.VirtualDrive,
                LocalPath = "",
                MaximumCacheSize = 1024,
                Name = request.StorageName,
                Prefix = "/",
                ObjectsPerFolder = 1000,
                StorageName = request.StorageName
            };

            // Adapts provider progress into FileTransferProgress, adding the local path, the
            // upload mode and the time each report is received.
            var progress = Progress is null ? null : new Progress<ITransferProgress>(p =>
            {
                Progress.Report(new FileTransferProgress
                {
                    Bytes = p.Bytes,
                    Size = p.Size,
                    Status = p.Status,
                    CloudInfo = cloudInfo,
                    Path = request.LocalFilePath,
                    StorageType = StorageType.DirectUpload,
                    TransferMode = FileTransferMode.Upload,
                    Speed = p.Speed,
                    Exception = p.Exception,
                    Duration = p.Duration,
                    ProgressTimeUtc = DateTime.UtcNow,
                    StartTimeUtc = p.StartTimeUtc,
                    TransferId = p.TransferId
                });
            });
            // 10 * 1024 * 1024 is 10485760 bytes per chunk; if the provider splits by ChunkSize, a
            // 25 MiB file goes as chunks of 10, 10 and 5 MiB, with up to five retries.
            var options = new TransferOptions()
            {
                ChunkSize = 10 * 1024 * 1024,
                ConcurrentChunks = 1,
                ConcurrentFiles = 5,
                RetryCount = 5
            };

            var fileName = Path.GetFileName(request.LocalFilePath);
            // With UploadPath "docs/" and a file "a.txt" the key becomes "docs/a.txt"; with an
            // empty UploadPath it is just "a.txt". Only trailing slashes are trimmed, so a leading
            // slash stays in the key.
            var objectKey = string.IsNullOrEmpty(request.UploadPath) ? fileName : $"{request.UploadPath.TrimEnd('/')}/{fileName}";
            var storageName = request.StorageName;

            // Opened through OpenFileStream, which waits for an exclusive handle; the using
            // declaration disposes it when the method ends.
            using var fileStream = await OpenFileStream(request.LocalFilePath);

            // Options are built first because the factory takes them as an argument when creating
            // the provider.
            var customOptions = await this.BuildFastrOptionsAsync(request.CloudAccount);
            var provider = _cloudProviderTransferFactory.CreateProvider(request.CloudAccount.CloudType, UpdateCloudAccount, _loggerFactory, customOptions);

            await provider.UploadObjectAsync(request.CloudAccount, storageName, objectKey, fileStream, options, cancellationToken, progress, request.Id, request.Name);
            // Deletion happens only after UploadObjectAsync returns without throwing. The handle
            // was opened with FileShare.None, so it is disposed before File.Delete; the later
            // using disposal of an already disposed stream does nothing.
            if (deleteFile)
            {
                fileStream.Dispose();
                File.Delete(request.LocalFilePath);
            }
        }

        /// <summary>
        /// Recreates a local folder tree under UploadPath. It creates the root folder, then uploads
        /// every file found recursively with at most five in flight, creating the needed remote
        /// folders per file, and finishes with one Completed report counted in files.
        /// </summary>
        private async Task UploadDirectory(UploadFileRequest request, CancellationToken cancellationToken = default, bool deleteDirectory = false)
        {
            var cloudInfo = new CloudDriveModel()
            {
                Id = Guid.NewGuid().ToString(),
                Account = request.CloudAccount,
                Active = true,
                AllowDelete = false,
                DriveName = "",
                DriveType = CloudDriveType.VirtualDrive,
                LocalPath = "",
                MaximumCacheSize = 1024,
                Name = request.StorageName,
                Prefix = "/",
                ObjectsPerFolder = 1000,
                StorageName = request.StorageName
            };

            // One provider, with Fastr options resolved once, is shared by every file task of this
            // folder.
            var customOptions = await this.BuildFastrOptionsAsync(request.CloudAccount);
            var provider = _cloudProviderTransferFactory.CreateProvider(request.CloudAccount.CloudType, UpdateCloudAccount, _loggerFactory, customOptions);

            // Trimming the separator keeps a path such as "C:\data\photos\" on Windows from giving
            // an empty name. With LocalFilePath "C:\data\photos" and UploadPath "backup/",
            // folderName is "photos", uploadPath "backup" and fullFolderPath "backup/photos".
            var folderName = Path.GetFileName(request.LocalFilePath.TrimEnd(Path.DirectorySeparatorChar));
            var uploadPath = string.IsNullOrEmpty(request.UploadPath) ? string.Empty : request.UploadPath.TrimEnd('/');
            var fullFolderPath = string.IsNullOrEmpty(uploadPath) ? folderName : $"{uploadPath}/{folderName}";

            var createFolderRequest = new CreateFolderRequest
            {
                CloudAccount = request.CloudAccount,
                StorageName = request.StorageName,
                Path = uploadPath,
                FolderName = folderName,
                Id = request.Id
            };
            // The root folder is created before any file task starts, which is why it is marked as
            // created just below.
            await CreateFolder(createFolderRequest, cancellationToken);

            // Only files are listed, eagerly and before any upload, so local subfolders with no
            // files anywhere beneath them get no remote folder.
            var files = System.IO.Directory.GetFiles(request.LocalFilePath, "*", SearchOption.AllDirectories);
            int totalFiles = files.Length;
            int uploadedFiles = 0;
            // Case-insensitive set of remote folder paths already claimed for creation. It is
            // seeded with the root so EnsureDirectoryExists skips it.
            var createdFolders = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            createdFolders.TryAdd(fullFolderPath, true);

            // Limit concurrent file streams to 5 at a time
            using var semaphore = new SemaphoreSlim(5, 5);
            var uploadedFilesLock = new object();
            // Select is lazy; Task.WhenAll enumerates it and starts every lambda at once, and the
            // semaphore then lets only five past WaitAsync.
            var uploadTasks = files.Select(async filePath =>
            {
                // If cancellation fires during the wait, WaitAsync throws before the try block, so
                // no slot is released that was never taken.
                await semaphore.WaitAsync(cancellationToken);
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // For root "C:\data\photos" and file "C:\data\photos\trip\a.jpg", relativePath
                    // is "trip\a.jpg", remoteFilePath "backup/photos/trip/a.jpg" and
                    // remoteDirectory "backup/photos/trip".
                    var relativePath = filePath[request.LocalFilePath.Length..].TrimStart(Path.DirectorySeparatorChar);
                    // Path.Combine inserts the platform separator, so backslashes are turned into
                    // '/' for the remote key.
                    var remoteFilePath = Path.Combine(fullFolderPath, relativePath).Replace('\\', '/');
                    var remoteDirectory = Path.GetDirectoryName(remoteFilePath)!.Replace('\\', '/');

                    // Runs inside the semaphore slot, so folder creation counts toward the five
                    // concurrent operations.
                    await EnsureDirectoryExists(remoteDirectory, fullFolderPath, createdFolders, request, cancellationToken);

                    // Of this request, only CloudAccount, StorageName, Id and Name are read by the
                    // upload call below.
                    var uploadFileRequest = new UploadFileRequest
                    {
                        CloudAccount = request.CloudAccount,
                        StorageName = request.StorageName,
                        LocalFilePath = filePath,
                        UploadPath = remoteDirectory,
                        Id = request.Id,
                        Name = Path.GetFileName(filePath) // Set the name to the original file name
                    };
                    var progress = Progress is null ? null : new Progress<ITransferProgress>(p =>
                    {
                        Progress.Report(new FileTransferProgress
                        {
                            Bytes = p.Bytes,
                            Size = p.Size,
                            Status = p.Status,
                            CloudInfo = cloudInfo,
                            Path = filePath,
                            StorageType = StorageType.DirectUpload,
                            TransferMode = FileTransferMode.Upload,
                            Speed = p.Speed,
                            Exception = p.Exception,
                            Duration = p.Duration,
                            ProgressTimeUtc = DateTime.UtcNow,
                            StartTimeUtc = p.StartTimeUtc,
                            TransferId = p.TransferId
                        });
                    });
                    // ConcurrentFiles is 1 because concurrency across files comes from the
                    // semaphore, not from the provider.
                    var options = new TransferOptions
                    {
                        ChunkSize = 10 * 1024 * 1024,
                        ConcurrentChunks = 1,
                        ConcurrentFiles = 1,
                        RetryCount = 5
                    };

                    // Each file gets its own exclusive handle, released when this task's scope
                    // ends.
                    using var fileStream = await OpenFileStream(filePath);

                    var fileName = Path.GetFileName(filePath);
                    // This yields the same key as remoteFilePath, for example
                    // "backup/photos/trip/a.jpg".
                    var objectKey = string.IsNullOrEmpty(remoteDirectory) ? fileName : $"{remoteDirectory}/{fileName}";
                    await provider.UploadObjectAsync(uploadFileRequest.CloudAccount, uploadFileRequest.StorageName, objectKey, fileStream, options, cancellationToken, progress, uploadFileRequest.Id, uploadFileRequest.Name);

                    // Up to five tasks can finish at once, so the counter is changed under a lock.
                    lock (uploadedFilesLock)
                    {
                        uploadedFiles++;
                    }

                    // Each local file is deleted right after its own upload succeeds; disposing
                    // first releases the FileShare.None handle that would otherwise block
                    // File.Delete.
                    if (deleteDirectory)
                    {
                        fileStream.Dispose();
                        File.Delete(filePath);
                    }
                }
                finally
                {
                    // Releasing in finally frees the slot even when the upload or folder creation
                    // throws.
                    semaphore.Release();
                }
            });

            // Waits for every task. If any failed, the first exception is rethrown after all have
            // finished, and the summary report and directory deletion below are skipped.
            await Task.WhenAll(uploadTasks);

            // Bytes and Size hold file counts here, not bytes; a folder of 12 files reports 12 of
            // 12 as Completed.
            Progress.Report(new FileTransferProgress
            {
                Bytes = totalFiles,
                Size = totalFiles,
                Status = TransferProgressStatus.Completed,
                CloudInfo = cloudInfo,
                Path = request.LocalFilePath,
                StorageType = StorageType.DirectUpload,
                TransferMode = FileTransferMode.Upload,
            });

            if (deleteDirectory)
            {
                // Recursive deletion also removes empty subfolders, and is reached only when every
                // file task succeeded.
                Directory.Delete(request.LocalFilePath, true);
            }
        }

        /// <summary>
        /// Walks a remote path from the top level down. For "backup/photos/trip" it visits
        /// "backup", "backup/photos" and "backup/photos/trip", and calls CreateFolder for each one
        /// not yet in createdFolders, with Path set to the parent and FolderName to the last part.
        /// </summary>
        private async Task EnsureDirectoryExists(string directoryPath, string fullFolderPath, ConcurrentDictionary<string, bool> createdFolders, UploadFileRequest request, CancellationToken cancellationToken)
        {
            // Files directly in the root, or in a folder an earlier file already handled, skip the
            // walk entirely.
            if (createdFolders.ContainsKey(directoryPath) || directoryPath == fullFolderPath)
            {
                return;
            }

            // Create each directory level if it doesn't exist
            var pathParts = directoryPath.Split('/');
            var currentPath = "";

            for (int i = 0; i < pathParts.Length; i++)
            {
                currentPath = i == 0 ? pathParts[i] : $"{currentPath}/{pathParts[i]}";

                // TryAdd both checks and claims the path atomically, so each path gets at most one
                // CreateFolder call during one folder upload.
                if (createdFolders.TryAdd(currentPath, true))
                {
                    // The parent is everything before the last '/': "backup/photos" gives
                    // "backup", and the first level gets an empty parent path.
                    var pathPart = i > 0 ? currentPath.Substring(0, currentPath.LastIndexOf('/')) : "";
                    var folderName = pathParts[i];

                    var createFolderRequest = new CreateFolderRequest
                    {
                        CloudAccount = request.CloudAccount,
                        StorageName = request.StorageName,
                        Path = pathPart,
                        FolderName = folderName,
                        Id = request.Id
                    };
                    await CreateFolder(createFolderRequest, cancellationToken);
                }
            }
        }

        /// <summary>
        /// The request's ObjectType decides between a recursive folder download and a single-file
        /// download.
        /// </summary>
        public async Task DownloadObject(DownloadFileRequest request, CancellationToken cancellationToken = default)
        {
            var provider = _cloudProviderTransferFactory.CreateProvider(request.CloudAccount.CloudType, UpdateCloudAccount, _loggerFactory);
            if (request.ObjectType == CloudStorageObjectType.Folder)
            {
                await DownloadDirectory(request, cancellationToken);
                return;
            }
            await DownloadSingleFile(request, cancellationToken);
        }

        /// <summary>
        /// Recreates a remote folder under DownloadPath. It creates the local folders first, then
        /// downloads files with at most five in flight, skipping any entry whose path would fall
        /// outside the root local folder.
        /// </summary>
        private async Task DownloadDirectory(DownloadFileRequest request, CancellationToken cancellationToken)
        {
            var provider = _cloudProviderTransferFactory.CreateProvider(request.CloudAccount.CloudType, UpdateCloudAccount, _loggerFactory);

            // ObjectKey "reports/q1/" gives folderName "q1" once the trailing slash is trimmed, so
            // the root becomes DownloadPath joined with "q1".
            var folderName = Path.GetFileName(request.ObjectKey.TrimEnd('/'));
            var rootLocalFolder = Path.Combine(request.DownloadPath, folderName);

            // Create root directory
            Directory.CreateDirectory(rootLocalFolder);

            // List all objects in the directory and its subdirectories
            var allObjectsCollection = await provider.GetStorageObjects(
                request.CloudAccount,
                request.StorageName,
                request.ObjectKey,
                true,
                null,
                int.MaxValue,
                request.Id
            );
            // The listing asks for int.MaxValue entries with no continuation token in a single
            // call, so only what that one call returns gets downloaded; the requested folder's own
            // entry is excluded.
            var allObjects = allObjectsCollection.Data.Where(obj => obj.Path != request.ObjectKey && obj.Type == CloudStorageObjectType.File).ToList();

            // First create all folders
            var folders = allObjectsCollection.Data.Where(obj => obj.Path != request.ObjectKey && obj.Type == CloudStorageObjectType.Folder).ToList();
            // Shorter paths come first, so parents precede children, although
            // Directory.CreateDirectory also creates any missing parents itself.
            foreach (var folder in folders.OrderBy(f => f.Path.Length))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Get the relative path from the root folder
                var relativePath = folder.Path[request.ObjectKey.Length..].TrimStart('/');
                // For ObjectKey "reports/q1/" and folder "reports/q1/jan/", relativePath is "jan/"
                // and the local path becomes the root plus "jan". If ObjectKey has no trailing
                // slash, TrimStart removes the leading separator instead.
                var localFolderPath = Path.Combine(rootLocalFolder, relativePath.Replace('/', Path.DirectorySeparatorChar));
                // A relative part with ".." segments, for example "../x", resolves outside the
                // root, so the folder is logged and skipped rather than created.
                if (!IsInsideFolder(rootLocalFolder, localFolderPath))
                {
                    _logger?.LogWarning("Skipping folder '{Path}' because it resolves outside the download folder", folder.Path);
                    continue;
                }
                Directory.CreateDirectory(localFolderPath);
            }

            // With no files to fetch, no semaphore or tasks are created; the folders made above
            // remain.
            if (allObjects.Any())
            {
                // Use SemaphoreSlim to limit concurrent downloads to 5 at a time
                using var semaphore = new SemaphoreSlim(5, 5);
                int downloadedFiles = 0;
                var downloadedFilesLock = new object();
                // Same gating pattern as UploadDirectory: all lambdas start together and the
                // semaphore admits five at a time.
                var downloadTasks = allObjects.Select(async fileObj =>
                {
                    await semaphore.WaitAsync(cancellationToken);
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Get the relative path from the root folder
                        var relativePath = fileObj.Path[request.ObjectKey.Length..].TrimStart('/');
                        var localFilePath = Path.Combine(rootLocalFolder, relativePath.Replace('/', Path.DirectorySeparatorChar));
                        // The same outside-the-root check applies to each file; returning inside
                        // the try still releases the slot through finally.
                        if (!IsInsideFolder(rootLocalFolder, localFilePath))
                        {
                            _logger?.LogWarning("Skipping object '{Path}' because it resolves outside the download folder", fileObj.Path);
                            return;
                        }

                        // Ensure the directory exists before downloading the file
                        var localDirectory = Path.GetDirectoryName(localFilePath);
                        // Also covers intermediate folders that were not listed as folder entries,
                        // which the loop above never created.
                        if (!Directory.Exists(localDirectory))
                        {
                            Directory.CreateDirectory(localDirectory);
                        }

                        // Create file request with the correct local path
                        var fileRequest = new DownloadFileRequest
                        {
                            CloudAccount = request.CloudAccount,
                            StorageName = request.StorageName,
                            ObjectKey = fileObj.Path,
                            DownloadPath = localDirectory,
                            Id = request.Id,
                            Name = Path.GetFileName(localFilePath), // Preserve original case
                            ObjectType = CloudStorageObjectType.File
                        };

                        // Download file
                        await DownloadSingleFile(fileRequest, cancellationToken);

                        // Up to five downloads can finish at once, so the counter is changed under
                        // a lock.
                        lock (downloadedFilesLock)
                        {
                            downloadedFiles++;
                        }
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                });

                // The first failure is rethrown only after every task has finished, and files
                // already written stay on disk.
                await Task.WhenAll(downloadTasks);
            }
        }

        /// <summary>
        /// Compares full paths. Base "C:\dl\q1" with "C:\dl\q1\..\x" gives relative "..\x", so the
        /// result is false; the base itself gives "." and true. A path on another drive comes back
        /// rooted and is rejected.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            var relative = Path.GetRelativePath(Path.GetFullPath(baseFolder), Path.GetFullPath(path));
            return relative != ".."
                && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                && !Path.IsPathRooted(relative);
        }

        /// <summary>
        /// True only for an entry one level below the parent, compared case-insensitively: parent
        /// "a" with "a/b" is true and with "a/b/c" false. A trailing slash counts as a level, so
        /// "a/b/" is false, while "a/" itself leaves an empty remainder and is true.
        /// </summary>
        private bool IsDirectChild(string parentPath, string childPath)
        {
            // Ensure both paths end with '/'
            parentPath = parentPath.TrimEnd('/') + "/";

            if (!childPath.StartsWith(parentPath, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Check if there are any additional directory separators after the parent path
            var remainingPath = childPath.Substring(parentPath.Length);
            return !remainingPath.Contains('/');
        }

        /// <summary>
        /// Downloads one object into DownloadPath under Name. It swaps in the account's download
        /// rate limit, reports progress in download mode, and on a not-found error reports Error
        /// and removes the partly created local file.
        /// </summary>
        private async Task DownloadSingleFile(DownloadFileRequest request, CancellationToken cancellationToken)
        {
            var customOptions = await this.BuildFastrOptionsAsync(request.CloudAccount);
            if (customOptions is not null)
            {
                // BuildFastrOptionsAsync has just cached these settings whenever it returned
                // options, so this is a cache hit. The download limit replaces the upload limit; 0
                // or less again becomes null.
                var fastr = await GetFastrSettingsAsync(request.CloudAccount.Id);
                if (fastr is not null)
                {
                    customOptions.MaxBytesPerSecond = fastr.MaxDownloadBytesPerSecond <= 0 ? null : fastr.MaxDownloadBytesPerSecond;
                }
            }
            // The provider is created only after the options are final, since the factory takes
            // them at creation.
            var provider = _cloudProviderTransferFactory.CreateProvider(request.CloudAccount.CloudType, UpdateCloudAccount, _loggerFactory, customOptions);

            var cloudInfo = new CloudDriveModel()
            {
                Id = Guid.NewGuid().ToString(),
                Account = request.CloudAccount,
                Active = true,
                AllowDelete = false,
                DriveName = "",
                DriveType = CloudDriveType.VirtualDrive,
                LocalPath = "",
                MaximumCacheSize = 1024,
                Name = request.StorageName,
                Prefix = "/",
                ObjectsPerFolder = 1000,
                StorageName = request.StorageName
            };

            // The name falls back to the key's last segment, so "reports/q1/jan.csv" gives
            // "jan.csv"; the caller's request object is changed in place.
            if (System.CLRExtensions.IsNullOrEmpty(request.Name))
            {
                request.Name = Path.GetFileName(request.ObjectKey);
            }

            // Ensure the directory exists
            if (!Directory.Exists(request.DownloadPath))
            {
                // Needed for a single-file download; in a folder download the folder loop has
                // usually created it already.
                Directory.CreateDirectory(request.DownloadPath);
            }

            // The local target is always DownloadPath joined with Name, whatever folder structure
            // the object key has.
            var fileLocalPath = Path.Combine(request.DownloadPath, request.Name);
            var progress = Progress is null ? null : new Progress<ITransferProgress>(p =>
            {
                Progress.Report(new FileTransferProgress
                {
                    Bytes = p.Bytes,
                    Size = p.Size,
                    Status = p.Status,
                    CloudInfo = cloudInfo,
                    Path = fileLocalPath,
                    StorageType = StorageType.DirectUpload,
                    TransferMode = FileTransferMode.Download,
                    Speed = p.Speed,
                    Exception = p.Exception,
                    Duration = p.Duration,
                    ProgressTimeUtc = DateTime.UtcNow,
                    StartTimeUtc = p.StartTimeUtc,
                    TransferId = p.TransferId
                });
            });
            // Downloads run five 10 MiB chunks at once, compared with one for uploads, so up to 50
            // MiB of chunk work can be in flight per file if the provider follows these options.
            var options = new TransferOptions
            {
                ChunkSize = 10 * 1024 * 1024,
                ConcurrentChunks = 5,
                ConcurrentFiles = 1,
                RetryCount = 5
            };

            // Open the file stream
            try
            {
                // FileMode.Create truncates any existing local file with the same name before the
                // download starts. Read access lets a provider hash the written file to verify it.
                using var fileStream = new FileStream(fileLocalPath, FileMode.Create, FileAccess.ReadWrite);

                // Download the object using the provider
                cancellationToken.ThrowIfCancellationRequested();
                // The provider writes the object into fileStream; the stream is closed when the
                // try block ends, before any catch runs.
                await provider.DownloadObjectAsync(
                    cloudInfo.Account,
                    cloudInfo.StorageName,
                    request.ObjectKey,
                    fileStream,
                    options,
                    cancellationToken,
                    progress, request.Id, name: request.Name);
            }
            catch (TorraRix.Error.TorraRixNotFoundException)
            {
                // A missing object ends with an Error report of zero bytes and is not rethrown, so
                // the other files in a folder download keep going. Other exceptions propagate to
                // the caller without the deletion below.
                Progress.Report(new FileTransferProgress
                {
                    Bytes = 0,
                    Size = 0,
                    Status = TransferProgressStatus.Error,
                    CloudInfo = cloudInfo,
                    Path = fileLocalPath,
                    StorageType = StorageType.DirectUpload,
                    TransferMode = FileTransferMode.Download,
                });
                // The using scope has already closed the stream by the time this handler runs, so
                // the truncated file can be deleted.
                if (File.Exists(fileLocalPath))
                {
                    File.Delete(fileLocalPath);
                }
            }
        }

        /// <summary>
        /// The file is opened with FileShare.None, and the method retries every second for as long
        /// as an IOException other than file or directory not found is thrown; a missing file
        /// throws at once. It takes no cancellation token, so a file that stays locked
        /// keeps this loop running. The first 50 ms delay runs before any attempt.
        /// </summary>
        private async Task<FileStream> OpenFileStream(string path)
        {
            await Task.Delay(50);
            while (true)
            {
                try
                {
                    var fileInfo = new FileInfo(path);
                    // FileShare.None fails with an IOException while any other handle is open,
                    // which is the retried case. UnauthorizedAccessException is not an IOException
                    // and escapes the loop at once.
                    return fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.None);
                }
                catch (IOException ex) when (ex is not FileNotFoundException && ex is not DirectoryNotFoundException)
                {
                    // The file is still in use; wait and try again
                    await Task.Delay(1000);
                }
            }
        }

        /// <summary>
        /// Turns one progress report into a web-socket notification. Any exception here is
        /// swallowed, so a failed send never fails the transfer that reported.
        /// </summary>
        protected virtual async Task DispatchProgressNotificationAsync(FileTransferProgress progress)
        {
            try
            {
                // Ensure speed is calculated for completed transfers
                var speed = progress.Speed;
                // When a completed report has no speed, one is derived. 50,000,000 bytes over a
                // Duration of 10 s gives 5,000,000 bytes/s, sent as 40,000,000 bits/s. Without a
                // Duration, elapsed time since the start is floored at 1 s, so 1,000 bytes after
                // 0.2 s gives 1,000, not 5,000.
                if (speed == 0 && progress.Bytes > 0 && progress.Status == TransferProgressStatus.Completed)
                {
                    if (progress.Duration.TotalSeconds > 0)
                    {
                        speed = progress.Bytes / progress.Duration.TotalSeconds;
                    }
                    else if (progress.StartTimeUtc > DateTime.MinValue)
                    {
                        var elapsed = DateTime.UtcNow - progress.StartTimeUtc;
                        var elapsedSeconds = Math.Max(1.0, elapsed.TotalSeconds);
                        speed = progress.Bytes / elapsedSeconds;
                    }
                }

                // StartTimeUtc falls back to ProgressTimeUtc when the report left it at
                // DateTime.MinValue, so the client never receives the minimum date.
                var notification = new ProgressNotication
                {
                    TransferMode = progress.TransferMode,
                    Status = progress.Status,
                    StorageType = progress.StorageType,
                    Path = progress.Path,
                    Bytes = progress.Bytes,
                    Size = progress.Size,
                    Error = progress.Exception?.Message,
                    Name = progress.CloudInfo.Name,
                    StorageName = progress.CloudInfo.StorageName,
                    Speed = (speed * 8), // Convert bytes to bits
                    Duration = progress.Duration,
                    TransferId = progress.TransferId,
                    StartTimeUtc = progress.StartTimeUtc > DateTime.MinValue ? progress.StartTimeUtc : progress.ProgressTimeUtc,
                    ProgressTimeUtc = progress.ProgressTimeUtc
                };
                // Goes to the notification group with type Progress; any failure here is caught by
                // the handler below.
                await _notificationWebSocketGroup.SendAsync(new Notification()
                {
                    Type = NotificationType.Progress,
                    Data = notification
                });
            }
            catch (Exception)
            {
            }
        }
        #region Dropbox
        /// <summary>
        /// The backend builds the authorization URL; the callback method below posts the returned
        /// authorization data, and the backend answers with the resulting cloud account.
        /// </summary>
        public async Task<string> GenerateDropboxAuthorizationUrl(DropboxGenerateURLRequest request, string token, CancellationToken cancellationToken = default)
        {
            return await SendAsync<string>(HttpMethod.Post, "/api/desktop/generate_dropbox_authorization_url", value: request, token: token, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// The returned account comes from the backend response; nothing is stored or cached
        /// locally.
        /// </summary>
        public async Task<CloudAccount> DropboxAuthorizationCallback(DropboxAuthorizationCallbackRequest request, string token, CancellationToken cancellationToken = default)
        {
            return await SendAsync<CloudAccount>(HttpMethod.Post, "/api/desktop/dropbox_authorization_callback", value: request, token: token, cancellationToken: cancellationToken);
        }
        #endregion

        #region Box
        public async Task<string> GenerateBoxAuthorizationUrl(BoxGenerateURLRequest request, string token, CancellationToken cancellationToken = default)
        {
            return await SendAsync<string>(HttpMethod.Post, "/api/desktop/generate_box_authorization_url", value: request, token: token, cancellationToken: cancellationToken);
        }

        public async Task<CloudAccount> BoxAuthorizationCallback(BoxAuthorizationCallbackRequest request, string token, CancellationToken cancellationToken = default)
        {
            return await SendAsync<CloudAccount>(HttpMethod.Post, "/api/desktop/box_authorization_callback", value: request, token: token, cancellationToken: cancellationToken);
        }
        #endregion

        #region OneDrive
        public async Task<string> GenerateOneDriveAuthorizationUrl(OneDriveGenerateURLRequest request, string token, CancellationToken cancellationToken = default)
        {
            return await SendAsync<string>(HttpMethod.Post, "/api/desktop/generate_onedrive_authorization_url", value: request, token: token, cancellationToken: cancellationToken);
        }

        public async Task<CloudAccount> OneDriveAuthorizationCallback(OneDriveAuthorizationCallbackRequest request, string token, CancellationToken cancellationToken = default)
        {
            return await SendAsync<CloudAccount>(HttpMethod.Post, "/api/desktop/onedrive_authorization_callback", value: request, token: token, cancellationToken: cancellationToken);
        }
        #endregion

        #region GoogleDrive
        public async Task<string> GenerateGoogleDriveAuthorizationUrl(GoogleDriveGenerateURLRequest request, string token, CancellationToken cancellationToken = default)
        {
            return await SendAsync<string>(HttpMethod.Post, "/api/desktop/generate_googledrive_authorization_url", value: request, token: token, cancellationToken: cancellationToken);
        }

        public async Task<CloudAccount> GoogleDriveAuthorizationCallback(GoogleDriveAuthorizationCallbackRequest request, string token, CancellationToken cancellationToken = default)
        {
            return await SendAsync<CloudAccount>(HttpMethod.Post, "/api/desktop/googledrive_authorization_callback", value: request, token: token, cancellationToken: cancellationToken);
        }
        #endregion

        /// <summary>
        /// Handed to every provider as its account-update callback. It passes no token, unlike the
        /// other backend calls in this class.
        /// </summary>
        public async Task UpdateCloudAccount(CloudAccount cloudAccount)
        {
            await SendAsync(HttpMethod.Post, "/api/cloudaccount/update", value: cloudAccount);
        }
    }
}
