/*
 * Implements the shared cloud provider operations on Dropbox: download, upload, listing, folder
 * creation, deletion, move, copy, shared and temporary links, metadata and ranged reads. Each
 * operation that uses the Dropbox API creates its own DropboxClient from the account's secret key
 * and the app key and secret in Options, and disposes it before returning. Keys receive a leading
 * slash before any API call. Dropbox errors become TorraRixException with the Dropbox message, and
 * most other failures are wrapped with an operation-specific message. Listing picks a personal or
 * team-space strategy from the account type. Move and copy check the source, then retry with
 * exponential backoff while reporting through the nested tracker.
 */
using TorraRix.Cloud.Storage;
using TorraRix.Security;
using System.Text.Json;
using TorraRix.Cloud.Transfer;
using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Log;
using Dropbox.Api;
using Dropbox.Api.Common;
using Dropbox.Api.Files;
using Dropbox.Api.Sharing;
using Microsoft.Extensions.Logging;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;

namespace TorraRix.Cloud.Providers.Dropbox
{
    /// <summary>
    /// Provides Dropbox cloud storage operations following the standardized Cloud Provider Service hierarchy pattern.
    /// This service inherits from CloudProviderService and implements all Dropbox-specific operations.
    /// </summary>
    public class DropboxCloudProviderService : CloudProviderService, IDropboxCloudProviderService
    {
        /// <summary>
        /// Number of retries after the first attempt in the move and copy loops, so an operation is
        /// tried at most four times in all.
        /// </summary>
        private const int MaxRetries = 3;
        /// <summary>
        /// Base delay for the backoff in the move and copy loops. Retry n waits RetryDelayMs times
        /// 2 to the power n minus 1, capped at 10000 ms, so the three retries wait 1000, 2000 and
        /// 4000 ms.
        /// </summary>
        private const int RetryDelayMs = 1000;

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the DropboxCloudProviderService with default options.
        /// </summary>
        /// <param name="loggerFactory">The logger factory for creating loggers.</param>
        public DropboxCloudProviderService(ILoggerFactory loggerFactory) : this(new DropboxCloudProviderServiceOptions
        {
            // The app registration comes from the environment (DROPBOX_APP_KEY, DROPBOX_APP_SECRET).
            AppKey = Environment.GetEnvironmentVariable("DROPBOX_APP_KEY"),
            AppSecret = Environment.GetEnvironmentVariable("DROPBOX_APP_SECRET")
        }, loggerFactory) { }

        /// <summary>
        /// Initializes a new instance of the DropboxCloudProviderService with custom options.
        /// </summary>
        /// <param name="options">The options to configure the provider.</param>
        /// <param name="loggerFactory">The logger factory for creating loggers.</param>
        public DropboxCloudProviderService(DropboxCloudProviderServiceOptions options, ILoggerFactory loggerFactory) 
            : this(options, null, loggerFactory) { }

        /// <summary>
        /// Initializes a new instance of the DropboxCloudProviderService with full configuration.
        /// </summary>
        /// <param name="options">The options to configure the provider.</param>
        /// <param name="user">The user provider for authentication context.</param>
        /// <param name="loggerFactory">The logger factory for creating loggers.</param>
        public DropboxCloudProviderService(DropboxCloudProviderServiceOptions options, IUserProvider user, ILoggerFactory loggerFactory) 
            : base(user, loggerFactory)
        {
            // A null options argument is replaced by a default options object, so Options is never
            // null and CreateClient can read AppKey and AppSecret without a check. When the
            // parameterless-options constructor runs and the environment variables are unset,
            // those two values are null. The user provider may also be null, because the
            // options-only constructor passes null.
            Options = options ?? new DropboxCloudProviderServiceOptions();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Configuration options for the Dropbox provider.
        /// </summary>
        public virtual DropboxCloudProviderServiceOptions Options { get; }

        #endregion

        #region Public API Methods

        /// <summary>
        /// Downloads an object from Dropbox, reading it in chunks and reporting progress.
        /// </summary>
        [return: NotLoggable]
        public async Task<ObjectMetadata> DownloadObjectAsync(
            ICloudAccount account, 
            string storageName, 
            string key, 
            Stream stream, 
            TransferOptions options,
            CancellationToken cancellationToken = default, 
            IProgress<ITransferProgress> progress = null, 
            string id = null, 
            string name = null)
        {
            try
            {
                // Keys are made absolute by prepending a slash when it is missing, so 'docs/a.txt'
                // becomes '/docs/a.txt', while a key that already starts with '/' is used
                // unchanged. Every key-based method here applies the same rule.
                if (!key.StartsWith("/")) key = "/" + key;

                // The client is disposed when this block ends, after the response stream has been
                // fully copied, so the whole download has to finish inside the block.
                using (DropboxClient client = CreateClient(account, Options))
                {
                    // Metadata is read first to learn the total size used in every progress
                    // report. AsFile is the file view of that metadata, and its unsigned size is
                    // cast to long.
                    FileMetadata fileMetadata = (await client.Files.GetMetadataAsync(key)).AsFile;
                    long fileSize = (long)fileMetadata.Size;

                    // Every report in this method carries zero speed and zero duration; only the
                    // status, the byte count and the size change from one report to the next.
                    progress?.Report(new TransferProgress
                    {
                        Status = TransferProgressStatus.Starting,
                        Size = fileSize,
                        Speed = 0,
                        Duration = TimeSpan.Zero
                    });

                    // A second request fetches the content itself. The Size in reports comes from
                    // the earlier metadata call, while the Bytes value below counts what is
                    // actually read.
                    var downloadResponse = await client.Files.DownloadAsync(key);
                    long totalBytesRead = 0;
                    // The buffer length sets the maximum read size, so TransferOptions.ChunkSize
                    // controls how often a Transfering report is raised. With a chunk size of
                    // 1048576 and a 10485760-byte file, at least ten reads and ten reports occur,
                    // and more if the network returns shorter reads.
                    byte[] buffer = new byte[options.ChunkSize];

                    using (var responseStream = await downloadResponse.GetContentAsStreamAsync())
                    {
                        // Reads until the response stream returns zero bytes, which marks its end.
                        // A single read may return fewer bytes than the buffer holds, so only
                        // bytesRead bytes are written on each pass.
                        while (true)
                        {
                            // Cancellation is checked before each read and is also passed to the
                            // read and the write, so a cancelled token stops the copy between
                            // chunks. The resulting exception goes to the general catch below.
                            cancellationToken.ThrowIfCancellationRequested();
                            int bytesRead = await responseStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                            if (bytesRead == 0)
                                break;

                            await stream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                            totalBytesRead += bytesRead;

                            // Reports the running total after each chunk. Bytes only grows, and on
                            // the last pass it equals the metadata size when the stream delivered
                            // every byte.
                            progress?.Report(new TransferProgress
                            {
                                Status = TransferProgressStatus.Transfering,
                                Bytes = totalBytesRead,
                                Size = fileSize,
                                Speed = 0,
                                Duration = TimeSpan.Zero
                            });
                        }
                    }
                    
                    // The completed report uses the counted bytes rather than the metadata size,
                    // so a short stream shows Bytes below Size.
                    progress?.Report(new TransferProgress
                    {
                        Status = TransferProgressStatus.Completed,
                        Bytes = totalBytesRead,
                        Size = fileSize,
                        Speed = 0,
                        Duration = TimeSpan.Zero
                    });
                    
                    // ClientModified is the modification time stored in the file's metadata. The
                    // caller's stream is not disposed here and remains the caller's to close.
                    return new ObjectMetadata
                    {
                        Size = fileSize,
                        ModifiedDateUtc = fileMetadata.ClientModified
                    };
                }
            }
            catch (DropboxException ex)
            {
                // The failure report carries the exception itself but no byte count or size.
                progress?.Report(new TransferProgress
                {
                    Status = TransferProgressStatus.Failed,
                    Exception = ex,
                    Speed = 0,
                    Duration = TimeSpan.Zero
                });
                // DropboxException is caught before the general handler, so the Dropbox message
                // text is kept through CreateException instead of the generic download message.
                throw CreateException(ex);
            }
            catch (Exception ex)
            {
                progress?.Report(new TransferProgress
                {
                    Status = TransferProgressStatus.Failed,
                    Exception = ex,
                    Speed = 0,
                    Duration = TimeSpan.Zero
                });
                // Any non-Dropbox failure, including cancellation, is wrapped in
                // TorraRixException. Callers that catch OperationCanceledException directly will
                // not see it.
                throw new TorraRixException("Error downloading object.", ex);
            }
        }

        /// <summary>
        /// Uploads an object to Dropbox.
        /// </summary>
        [return: NotLoggable]
        public override async Task<ObjectMetadata> UploadObjectAsync(
            ICloudAccount account, 
            string storageName, 
            string key, 
            Stream stream, 
            TransferOptions options,
            CancellationToken cancellationToken = default, 
            IProgress<ITransferProgress> progress = null, 
            string id = null, 
            string name = null)
        {
            try
            {
                // ValidateProperties runs before the key is adjusted and before any client exists.
                // Anything it throws is therefore wrapped by the general catch below without a
                // network call having been made.
                options.ValidateProperties();
                
                if (!key.StartsWith("/")) key = "/" + key;

                // Upload to Dropbox
                long size = stream.Length;
                // Reading stream.Length needs a stream that can report its length, such as a
                // seekable one. A stream that cannot report it throws NotSupportedException here,
                // which becomes a TorraRixException. The size feeds the tracker's starting and
                // completed reports.
                var progressTracker = new UploadProgressTracker(size, progress);
                using (var client = CreateClient(account, Options))
                {
                    progressTracker.ReportStarting();
                    // The whole stream is sent in one UploadAsync request in overwrite mode, so an
                    // existing file at the key is replaced rather than renamed or rejected. No
                    // progress is reported between the starting and completed events.
                    var response = await client.Files.UploadAsync(key, WriteMode.Overwrite.Instance, body: stream);
                    // Completion is reported with the local stream length, while the returned
                    // metadata uses the size and modification time Dropbox sends back.
                    progressTracker.ReportCompleted(size);
                    
                    return new ObjectMetadata
                    {
                        Size = (long)response.Size,
                        ModifiedDateUtc = response.ClientModified
                    };
                }
            }
            catch (DropboxException ex)
            {
                progress?.Report(new TransferProgress
                {
                    Status = TransferProgressStatus.Failed,
                    Exception = ex,
                    Speed = 0,
                    Duration = TimeSpan.Zero
                });
                throw CreateException(ex);
            }
            catch (Exception ex)
            {
                progress?.Report(new TransferProgress
                {
                    Status = TransferProgressStatus.Failed,
                    Exception = ex,
                    Speed = 0,
                    Duration = TimeSpan.Zero
                });
                // Non-Dropbox failures, including validation, stream-length and cast errors, are
                // wrapped with a fixed upload message, and the inner exception keeps the cause.
                throw new TorraRixException("Error uploading object.", ex);
            }
        }


        /// <summary>
        /// Gets storage objects from the specified folder.
        /// </summary>
        [return: NotLoggable]
        protected override async Task<ICloudStorageObjectCollection> GetStorageObjects(
            ICloudAccount cloudAccount, 
            string storageName, 
            string path, 
            bool groupKeys = true, 
            string continuationToken = null, 
            int count = 1000, 
            string id = null)
        {
            // Requests are capped at 2000 entries per page; a count of 5000, for example, asks for
            // 2000, and further entries come back through the continuation cursor. NormalizePath
            // maps null, blank, '/' and '\\' to the root value.
            try
            {
                // Validate and limit count
                if (count > 2000) count = 2000;

                // Handle empty path - Dropbox root is represented as empty string
                var normalizedPath = NormalizePath(path);
                     
                // One client serves the account-type check and the listing or continuation, and it
                // is disposed before the collection is returned. The entries are materialized by
                // ToList inside this block.
                using (DropboxClient client = CreateClient(cloudAccount, Options))
                {
                    // The account type is fetched on every page request, continuations included,
                    // and it steers the first-page strategy and the root debug logging.
                    bool isBusinessAccount = await IsBusinessAccountAsync(client);
                    ListFolderResult result;
                    IEnumerable<ICloudStorageObject> items;
                    string next;
                    // A missing continuation token means a first page, and the path then decides
                    // the strategy. A present token resumes a previous listing and the path plays
                    // no part in that request, though normalizedPath is still stored in the
                    // returned collection.
                    if (string.IsNullOrEmpty(continuationToken))
                    {
                        // First request - convert path for Dropbox API
                        var dropboxPath = string.IsNullOrEmpty(normalizedPath) || normalizedPath == "/" ? "" : normalizedPath;
                        
                        Logger.LogDebug($"Listing folder: '{dropboxPath}' for account: {cloudAccount.AccountId} (Business: {isBusinessAccount})");
                        
                        // For Dropbox Business accounts at root level, use Team Space top-level behavior
                        // to match the console app's IncludeMountedFolders=true behavior for Team Space view
                        if (isBusinessAccount && string.IsNullOrEmpty(dropboxPath))
                        {
                            Logger.LogDebug("Using console-matching behavior for business account - Team Space view");
                            // At the root of a non-basic account, GetBusinessFoldersAsync tries
                            // team-space listings in turn and falls back to plainer root listings.
                            // This call only throws if its last fallback fails.
                            result = await GetBusinessFoldersAsync(client, count, cloudAccount);
                        }
                        else if (isBusinessAccount && !string.IsNullOrEmpty(dropboxPath))
                        {
                            // For business account subfolders, use Team Space PathRoot client
                            Logger.LogDebug("Using Team Space PathRoot client for business account folder navigation: '" + dropboxPath + "'");
                            // Subfolders of a non-basic account are listed through a client rooted
                            // at the account's root namespace, so the path is resolved against
                            // that namespace rather than the member's home folder.
                            result = await GetTeamSpaceFolderAsync(client, cloudAccount, dropboxPath, count);
                        }
                        else
                        {
                            // Standard API behavior for personal accounts
                            Logger.LogDebug("Using standard API behavior");
                            // Personal accounts list the path directly on the default client, with
                            // mounted folders included and count cast to the API's unsigned page
                            // limit.
                            result = await client.Files.ListFolderAsync(
                                dropboxPath, 
                                recursive: false, 
                                includeMediaInfo: false, 
                                includeDeleted: false, 
                                includeHasExplicitSharedMembers: false, 
                                includeMountedFolders: true, // Critical for Dropbox Business - matches console app
                                limit: (uint)count);
                        }
                    }
                    else
                    {
                        // Continuations always use the default client and pass only the cursor.
                        result = await client.Files.ListFolderContinueAsync(continuationToken);
                    }

                    // Convert entries to storage objects using explicit interface casting
                    items = result.Entries
                        .Where(entry => !entry.IsDeleted)
                        .Select(entry => {
                            // Entries marked deleted are skipped before this projection. Any entry
                            // that is not a folder is typed as a file.
                            var type = entry.IsFolder ? CloudStorageObjectType.Directory : CloudStorageObjectType.File;
                            var path = entry.PathDisplay ?? entry.PathLower;
                            // Starts at the current UTC time, so folders are stamped with the
                            // moment of listing; only files take ClientModified.
                            var modifiedDate = DateTime.UtcNow;
                            
                            if (entry.IsFile && entry.AsFile != null)
                                modifiedDate = entry.AsFile.ClientModified;
                            else if (entry.IsFolder && entry.AsFolder != null)
                                modifiedDate = DateTime.UtcNow;
                            
                            // Size is the file size for files, 0 when the file view is null, and 0
                            // for folders.
                            var size = entry.IsFile ? (long)(entry.AsFile?.Size ?? 0UL) : 0L;
                            
                            // The query is deferred: each enumeration below re-runs this
                            // projection over the same entries, creating new objects and, for
                            // folders, new timestamps.
                            return (CloudStorageObject)new CloudStorageObject(path, size, modifiedDate, type);
                        });

                    // Handle pagination
                    next = result.HasMore ? result.Cursor : null;
                    
                    // items.Count() enumerates the deferred query once just for this log message.
                    Logger.LogDebug($"Retrieved {items.Count()} objects from path '{normalizedPath}', hasMore: {result.HasMore}");
                    
                    // Debug logging for business account root folder listing
                    if (isBusinessAccount && string.IsNullOrEmpty(normalizedPath))
                    {
                        // Runs only for a non-basic account whose path normalized to the root.
                        // Because the check uses the stored path and not the token, it also runs
                        // for continuation pages of that root listing.
                        var folders = items.Where(o => o.Type == CloudStorageObjectType.Directory).ToList();
                        var files = items.Where(o => o.Type == CloudStorageObjectType.File).ToList();
                        Logger.LogDebug($"Root listing for business account - Folders: {folders.Count}, Files: {files.Count}");
                        Logger.LogDebug($"Folder names: [{string.Join(", ", folders.Select(f => Path.GetFileName(f.Path)))}]");
                    }

                    // ToList fixes the entries into a list. next holds the cursor only when
                    // Dropbox reported more entries, and is otherwise null, which tells the caller
                    // the listing is complete.
                    return new CloudStorageObjectCollection(
                        items.ToList(),
                        next,
                        storageName,
                        normalizedPath);
                }
            }
            catch (DropboxException ex)
            {
                throw CreateException(ex);
            }
            catch (Exception ex)
            {
                // Failures of the account-type lookup are absorbed inside IsBusinessAccountAsync,
                // so errors reaching here come from the listing, the continuation or the
                // projection.
                throw new TorraRixException("Error getting storage objects.", ex);
            }
        }

        /// <summary>
        /// Gets available storages for the cloud account.
        /// </summary>
        [return: NotLoggable]
        protected override async Task<ICloudStorageCollection> GetStorages(
            ICloudAccount cloudAccount, 
            bool includeRegion = true, 
            bool includeSize = true, 
            string prefix = null)
        {
            // Dropbox doesn't have a concept of storage regions/buckets in the same way as S3
            // Return a default storage entry representing the user's Dropbox
            var storages = new List<ICloudStorage>
            {
                new CloudStorage
                {
                    // A single fixed storage entry stands for the whole Dropbox account. Size is
                    // reported as 0 and Region as empty, CreationDate is the local time of the
                    // call, and none of the parameters change the result.
                    Name = "Dropbox",
                    Size = 0, // We would need to call API to get actual usage
                    Region = "",
                    CreationDate = DateTime.Now
                }
            };

            // Awaiting a completed task keeps the method asynchronous without any I/O. The result
            // is always a collection of exactly one storage.
            await Task.CompletedTask;
            return new CloudStorageCollection(storages);
        }

        #endregion

        #region Private Helper Methods

        /// <summary>
        /// This uses the Dropbox message as the TorraRixException text, falling back to an empty
        /// string when the message is null, and keeps the original exception as the inner
        /// exception.
        /// </summary>
        private static Exception CreateException(DropboxException ex)
        {
            // Simple exception wrapping for Dropbox errors
            return new TorraRixException(ex.Message ?? "", ex);
        }

        /// <summary>
        /// Builds a new client on each call, passing the account's SecretKey as the token together
        /// with the app key and secret. The account must implement IAccessKeySecretKeyProvider;
        /// otherwise the cast throws InvalidCastException, which each caller's general catch wraps.
        /// </summary>
        private static DropboxClient CreateClient(ICloudAccount cloudAccount, DropboxCloudProviderServiceOptions options)
        {
            var config = new DropboxClientConfig("Belnenia");
            return new DropboxClient(((IAccessKeySecretKeyProvider)cloudAccount).SecretKey, options.AppKey, options.AppSecret, config);
        }

        /// <summary>
        /// Creates a Dropbox client with PathRoot configuration for Team Space access
        /// </summary>
        private static DropboxClient CreateClientWithPathRoot(ICloudAccount cloudAccount, DropboxCloudProviderServiceOptions options, string rootNamespaceId)
        {
            // Builds the same kind of client as CreateClient, then WithPathRoot derives a client
            // whose paths resolve against the namespace rootNamespaceId. It is used for team-space
            // listings.
            var config = new DropboxClientConfig("Belnenia");
            var client = new DropboxClient(((IAccessKeySecretKeyProvider)cloudAccount).SecretKey, options.AppKey, options.AppSecret, config);
            
            // Configure PathRoot to access Team Space
            return client.WithPathRoot(new PathRoot.Root(rootNamespaceId));
        }

        #region Move and Copy Operation Methods

        /// <summary>
        /// Moves a Dropbox object with the standard base class signature.
        /// </summary>
        public override async Task MoveObjectAsync(
            ICloudAccount account,
            string sourceBucket,
            string sourceKey,
            string destBucket,
            string destKey,
            TransferOptions options,
            CancellationToken cancellationToken = default,
            IProgress<ITransferProgress> progress = null,
            string id = null,
            string name = null,
            string destId = null)
        {
            // No client is created here. MoveWithRetryAsync owns the client, the source check, the
            // progress reports and the retries, while this method only adjusts keys and translates
            // the exceptions that escape. sourceBucket and destBucket play no part in the move.
            try
            {
                // Validate inputs using existing infrastructure
                options.ValidateProperties();
                
                // Both keys get the leading slash independently; 'a.txt' and '/b/a.txt' become
                // '/a.txt' and '/b/a.txt'.
                if (!sourceKey.StartsWith("/")) sourceKey = "/" + sourceKey;
                if (!destKey.StartsWith("/")) destKey = "/" + destKey;
                
                // Execute move operation with retry logic (reusing existing patterns)
                await MoveWithRetryAsync(account, sourceKey, destKey, options, cancellationToken, progress, id);
            }
            catch (TorraRixException)
            {
                // A TorraRixException thrown inside the helper, such as the one raised after the
                // retry loop ends, reaches the caller unwrapped.
                throw; // Re-throw TorraRix exceptions as-is (reusing existing error handling)
            }
            catch (DropboxException ex) when (IsPermissionError(ex))
            {
                // Permission is checked before rate limiting, so a message matching both sets of
                // words takes this branch and keeps the Dropbox message.
                throw CreateException(ex); // Use existing exception factory
            }
            catch (DropboxException ex) when (IsRateLimitError(ex))
            {
                // A rate-limit error only gets here after the retry loop gave up, either because
                // all three retries were used or because the message also matched a conflict word.
                throw new TorraRixException($"Rate limit exceeded during move operation: {sourceKey} to {destKey}", ex);
            }
            catch (Exception ex)
            {
                // Everything else lands here and is wrapped with both keys in the message. That
                // includes a DropboxException with a not-found or conflict message raised by the
                // move itself, and a cancellation during a backoff delay.
                throw new TorraRixException($"Error moving object from {sourceKey} to {destKey}", ex);
            }
        }

        /// <summary>
        /// Copies a Dropbox object with the standard base class signature.
        /// </summary>
        public override async Task<ObjectMetadata> CopyObjectAsync(
            ICloudAccount account,
            string sourceBucket,
            string sourceKey,
            string destBucket,
            string destKey,
            TransferOptions options,
            CancellationToken cancellationToken = default,
            IProgress<ITransferProgress> progress = null,
            string id = null,
            string name = null,
            string destId = null)
        {
            // Mirrors MoveObjectAsync step for step and delegates to CopyWithRetryAsync. On
            // success the returned metadata is null, so callers must not rely on it.
            try
            {
                // Validate inputs using existing infrastructure
                options.ValidateProperties();
                
                if (!sourceKey.StartsWith("/")) sourceKey = "/" + sourceKey;
                if (!destKey.StartsWith("/")) destKey = "/" + destKey;
                
                // Execute copy operation with retry logic (reusing existing patterns)
                await CopyWithRetryAsync(account, sourceKey, destKey, options, cancellationToken, progress, id);

                // Dropbox copy API doesn't return metadata
                return default;
            }
            catch (TorraRixException)
            {
                throw; // Re-throw TorraRix exceptions as-is (reusing existing error handling)
            }
            catch (DropboxException ex) when (IsPermissionError(ex))
            {
                throw CreateException(ex); // Use existing exception factory
            }
            catch (DropboxException ex) when (IsRateLimitError(ex))
            {
                // As with move, this branch is reached only once retries are used up or ruled out
                // by a conflict match.
                throw new TorraRixException($"Rate limit exceeded during copy operation: {sourceKey} to {destKey}", ex);
            }
            catch (Exception ex)
            {
                throw new TorraRixException($"Error copying object from {sourceKey} to {destKey}", ex);
            }
        }

        /// <summary>
        /// Executes move operation with retry logic following existing Dropbox retry patterns.
        /// </summary>
        private async Task MoveWithRetryAsync(
            ICloudAccount account, 
            string sourceKey, 
            string destKey, 
            TransferOptions options,
            CancellationToken cancellationToken, 
            IProgress<ITransferProgress> progress, 
            string id)
        {
            // retryCount counts retries, not attempts. Attempts run while it is at most MaxRetries
            // and the token is not cancelled. Because retryCount never exceeds MaxRetries, the
            // loop ends without returning or throwing only when cancellation is requested. In that
            // case the exception after the loop is thrown, with lastException as its inner
            // exception, which is null when no attempt had failed.
            int retryCount = 0;
            
            Exception lastException = null;
            
            // One client serves the metadata check and every move attempt, and the using block
            // disposes it on every exit path.
            using (var client = CreateClient(account, Options))
            {
                // Verify source exists (reusing existing metadata pattern)
                Metadata sourceMetadata;
                try
                {
                    // The source metadata is fetched once before the loop. A missing source
                    // becomes TorraRixNotFoundException, and other metadata errors pass through
                    // unretried.
                    sourceMetadata = await client.Files.GetMetadataAsync(sourceKey);
                }
                catch (DropboxException ex) when (IsNotFoundError(ex))
                {
                    throw new TorraRixNotFoundException($"Source file or folder not found: {sourceKey}", ex, "NOT_FOUND");
                }
                
                // Get source object size for progress tracking
                long totalSize = 0;
                // Only files contribute a size. For a folder or any other metadata kind the total
                // stays 0, so the starting and completed reports show 0 and a speed of 0.
                if (sourceMetadata.IsFile)
                {
                    totalSize = (long)(sourceMetadata.AsFile?.Size ?? 0);
                }
                else if (sourceMetadata.IsFolder)
                {
                    // For folders, we don't have size info readily available
                    totalSize = 0;
                }
                
                // Report progress (reusing existing progress tracking pattern)
                var progressTracker = new TransferProgressTracker(totalSize, progress);
                // The starting report is sent once, before the first attempt, and not again before
                // each retry.
                progressTracker.ReportStarting();
                
                // Execute move with retry logic (following existing retry patterns)
                while (retryCount <= MaxRetries && !cancellationToken.IsCancellationRequested)
                {
                    // Each pass makes one move attempt and returns at once on success. With
                    // autorename false, a clash at the destination is reported as an error rather
                    // than resolved by renaming.
                    try
                    {
                        // Use Dropbox Files.MoveV2Async API (reusing existing API patterns)
                        await client.Files.MoveV2Async(
                            fromPath: sourceKey,
                            toPath: destKey,
                            autorename: false);
                        
                        // Report completion (reusing existing progress reporting pattern)
                        progressTracker.ReportCompleted(totalSize);
                        
                        Logger.LogDebug($"Successfully moved {sourceKey} to {destKey}" + 
                            (retryCount > 0 ? $" (retry {retryCount})" : ""));
                        
                        return; // Success
                    }
                    catch (DropboxException ex)
                    {
                        // lastException is kept for the exception thrown after the loop when
                        // cancellation stops it.
                        lastException = ex;
                        
                        // Check if error is retryable (don't retry permission, conflict, or not found errors)
                        if (IsRetryableError(ex) && !IsPermissionError(ex) && !IsConflictError(ex) && retryCount < MaxRetries)
                        {
                            // retryCount is raised before the delay is computed, so the first
                            // retry uses exponent 0. Retry 1 waits 1000 ms, retry 2 waits 2000 ms
                            // and retry 3 waits 4000 ms; the 10000 ms cap would first apply at
                            // retry 5.
                            retryCount++;
                            int delayMs = (int)Math.Min(RetryDelayMs * Math.Pow(2, retryCount - 1), 10000);
                            Logger.LogWarning($"Retry {retryCount}/{MaxRetries} for move of {sourceKey} after {delayMs}ms delay. Error: {ex.Message}");
                            // The delay observes the token. A cancellation here throws from within
                            // the catch block, so it escapes the loop and is wrapped by the
                            // general handler in MoveObjectAsync.
                            await Task.Delay(delayMs, cancellationToken);
                        }
                        else
                        {
                            // Non-retryable error or max retries reached
                            Logger.LogError($"Failed to move {sourceKey} during move after {MaxRetries} retries: {ex.Message}");
                            // A bare throw rethrows the same DropboxException with its stack
                            // trace, letting MoveObjectAsync classify it by message.
                            throw; // Error handling will be done by caller
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only non-Dropbox exceptions reach here, because any DropboxException is
                        // handled or rethrown by the clause above.
                        lastException = ex;
                        // Retryability is judged from the exception's type name and message.
                        // HttpRequestException, SocketException and TimeoutException match by
                        // name, and any message mentioning timeout or network matches regardless
                        // of type. Other errors, such as an ArgumentException with an unrelated
                        // message, are rethrown at once.
                        string typeName = ex.GetType().Name;
                        
                        // Network-related errors can be retried
                        if ((typeName.Contains("Http") || typeName.Contains("Network") || typeName.Contains("Socket") ||
                             typeName.Contains("Timeout") || ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
                             ex.Message.Contains("network", StringComparison.OrdinalIgnoreCase)) && retryCount < MaxRetries)
                        {
                            retryCount++;
                            int delayMs = (int)Math.Min(RetryDelayMs * Math.Pow(2, retryCount - 1), 10000);
                            Logger.LogWarning($"Retry {retryCount}/{MaxRetries} for move of {sourceKey} after {delayMs}ms delay. Error: {ex.Message}");
                            await Task.Delay(delayMs, cancellationToken);
                        }
                        else
                        {
                            Logger.LogError($"Failed to move {sourceKey} after {MaxRetries} retries: {ex.Message}");
                            throw; // Error handling will be done by caller
                        }
                    }
                }
                
                // If we get here, we've exhausted all retries
                throw new TorraRixException($"Failed to move {sourceKey} after {MaxRetries} retries", lastException!);
            }
        }

        /// <summary>
        /// Executes copy operation with retry logic following existing Dropbox retry patterns.
        /// </summary>
        private async Task CopyWithRetryAsync(
            ICloudAccount account, 
            string sourceKey, 
            string destKey, 
            TransferOptions options,
            CancellationToken cancellationToken, 
            IProgress<ITransferProgress> progress, 
            string id)
        {
            // Same retry structure as MoveWithRetryAsync. Attempts continue while retryCount is at
            // most MaxRetries and the token is not cancelled, and the loop ends without an outcome
            // only on cancellation, which leads to the exception after the loop.
            int retryCount = 0;
            Exception lastException = null;
            
            using (var client = CreateClient(account, Options))
            {
                // Verify source exists (reusing existing metadata pattern)
                Metadata sourceMetadata;
                try
                {
                    // The source metadata is read once, before the loop. A not-found message
                    // becomes TorraRixNotFoundException, while other metadata errors propagate
                    // unretried to CopyObjectAsync.
                    sourceMetadata = await client.Files.GetMetadataAsync(sourceKey);
                }
                catch (DropboxException ex) when (IsNotFoundError(ex))
                {
                    throw new TorraRixNotFoundException($"Source file or folder not found: {sourceKey}", ex, "NOT_FOUND");
                }
                
                // Get source object size for progress tracking
                long totalSize = 0;
                // Files contribute their size; folders and other kinds report 0 throughout.
                if (sourceMetadata.IsFile)
                {
                    totalSize = (long)(sourceMetadata.AsFile?.Size ?? 0);
                }
                else if (sourceMetadata.IsFolder)
                {
                    // For folders, we don't have size info readily available
                    totalSize = 0;
                }
                
                // Report progress (reusing existing progress tracking pattern)
                var progressTracker = new TransferProgressTracker(totalSize, progress);
                progressTracker.ReportStarting();
                
                // Execute copy with retry logic (following existing retry patterns)
                while (retryCount <= MaxRetries && !cancellationToken.IsCancellationRequested)
                {
                    // CopyV2Async runs with autorename false. The RelocationResult it returns is
                    // not passed back, and CopyObjectAsync returns null.
                    try
                    {
                        // Use Dropbox Files.CopyV2Async API (reusing existing API patterns)
                        RelocationResult copyResult = await client.Files.CopyV2Async(
                            fromPath: sourceKey,
                            toPath: destKey,
                            autorename: false);
                        
                        // Report completion (reusing existing progress reporting pattern)
                        progressTracker.ReportCompleted(totalSize);
                        
                        Logger.LogDebug($"Successfully copied {sourceKey} to {destKey}" + 
                            (retryCount > 0 ? $" (retry {retryCount})" : ""));
                        
                        return; // Success
                    }
                    catch (DropboxException ex)
                    {
                        lastException = ex;
                        
                        // Check if error is retryable (don't retry permission, conflict, or not found errors)
                        if (IsRetryableError(ex) && !IsPermissionError(ex) && !IsConflictError(ex) && retryCount < MaxRetries)
                        {
                            // Backoff matches the move loop: 1000, 2000, then 4000 ms before
                            // retries one to three.
                            retryCount++;
                            int delayMs = (int)Math.Min(RetryDelayMs * Math.Pow(2, retryCount - 1), 10000);
                            Logger.LogWarning($"Retry {retryCount}/{MaxRetries} for copy of {sourceKey} after {delayMs}ms delay. Error: {ex.Message}");
                            await Task.Delay(delayMs, cancellationToken);
                        }
                        else
                        {
                            // Non-retryable error or max retries reached
                            Logger.LogError($"Failed to copy {sourceKey} during copy after {MaxRetries} retries: {ex.Message}");
                            throw; // Error handling will be done by caller
                        }
                    }
                    catch (Exception ex)
                    {
                        // Non-Dropbox failures are retried only when the type name or message
                        // looks network-related, by the same rule as the move loop.
                        lastException = ex;
                        string typeName = ex.GetType().Name;
                        
                        // Network-related errors can be retried
                        if ((typeName.Contains("Http") || typeName.Contains("Network") || typeName.Contains("Socket") ||
                             typeName.Contains("Timeout") || ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
                             ex.Message.Contains("network", StringComparison.OrdinalIgnoreCase)) && retryCount < MaxRetries)
                        {
                            retryCount++;
                            int delayMs = (int)Math.Min(RetryDelayMs * Math.Pow(2, retryCount - 1), 10000);
                            Logger.LogWarning($"Retry {retryCount}/{MaxRetries} for copy of {sourceKey} after {delayMs}ms delay. Error: {ex.Message}");
                            await Task.Delay(delayMs, cancellationToken);
                        }
                        else
                        {
                            Logger.LogError($"Failed to copy {sourceKey} after {MaxRetries} retries: {ex.Message}");
                            throw; // Error handling will be done by caller
                        }
                    }
                }
                
                // If we get here, we've exhausted all retries
                throw new TorraRixException($"Failed to copy {sourceKey} after {MaxRetries} retries", lastException);
            }
        }

        /// <summary>
        /// Determines if an error is a permission error (based on error message).
        /// </summary>
        private static bool IsPermissionError(DropboxException ex)
        {
            // Matches case-insensitive substrings of the exception message rather than typed error
            // fields, so any message containing insufficient_permissions, access_denied,
            // unauthorized or forbidden counts, and 'Forbidden' matches too. The result decides
            // both the retry skip and the exception branch in move and copy.
            if (ex.Message.Contains("insufficient_permissions", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("access_denied", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("unauthorized", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("forbidden", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Determines if an error is a rate limit error (based on error message).
        /// </summary>
        private static bool IsRateLimitError(DropboxException ex)
        {
            // Substring match on rate_limit, too_many_requests or throttled, ignoring case.
            // IsRetryableError also calls it, so a rate-limited move is retried with backoff
            // before this test chooses the final exception message.
            if (ex.Message.Contains("rate_limit", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("too_many_requests", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("throttled", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Determines if an error is retryable (temporary issues).
        /// </summary>
        private static bool IsRetryableError(DropboxException ex)
        {
            // Network-related errors from Dropbox API
            if (ex.Message.Contains("internal_error", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("service_unavailable", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("server_error", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("network", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Rate limit errors can be retried with backoff
            if (IsRateLimitError(ex))
            {
                // A message such as 'too_many_requests' fails the first test and is accepted here,
                // so rate limits are retried on the same schedule as server errors.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines if an error indicates a path was not found (based on error message).
        /// </summary>
        private static bool IsNotFoundError(DropboxException ex)
        {
            // Any message containing not_found counts, and that includes path_not_found. Only the
            // source metadata lookups in move and copy use it.
            if (ex.Message.Contains("not_found", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("path_not_found", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Determines if an error is a conflict error (based on error message).
        /// </summary>
        private static bool IsConflictError(DropboxException ex)
        {
            // Path conflicts (file exists when not expected) 
            if (ex.Message.Contains("conflict", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("already_exists", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("cant_move_folder_into_itself", StringComparison.OrdinalIgnoreCase))
            {
                // A message containing conflict, already_exists or cant_move_folder_into_itself
                // marks a conflict. The retry loops never retry a conflict, even when the message
                // also contains a retryable word.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks if the Dropbox account is a business account.
        /// </summary>
        private async Task<bool> IsBusinessAccountAsync(DropboxClient client)
        {
            // Returns true for any account whose type is known and is not basic. A null account
            // type yields false, because null compared with false is false.
            try
            {
                var account = await client.Users.GetCurrentAccountAsync();
                return account.AccountType?.IsBasic == false;
            }
            catch
            {
                // Any failure of the lookup, including authentication or network errors, yields
                // false, so listing takes the plain path instead of failing here.
                return false;
            }
        }

        /// <summary>
        /// Gets folders for Dropbox Business accounts using Team Space.
        /// </summary>
        private async Task<ListFolderResult> GetBusinessFoldersAsync(DropboxClient client, int count, ICloudAccount account)
        {
            // Tries listing strategies for the root of a non-basic account in a fixed order and
            // returns the first that succeeds. Each early attempt swallows its own errors, and
            // only the listing in the outer catch can throw to the caller.
            try
            {
                Logger.LogDebug("Getting Team Space top-level view to match console");
                
                // Get account info to determine namespace IDs
                var currentAccount = await client.Users.GetCurrentAccountAsync();
                
                // RootInfo tells whether the account's root is a user root or a team root, and
                // each branch reads the namespace ids from its own view.
                if (currentAccount.RootInfo != null && currentAccount.RootInfo.IsUser)
                {
                    var userRoot = currentAccount.RootInfo.AsUser;
                    Logger.LogDebug($"User account - Home namespace: {userRoot.HomeNamespaceId}, Root namespace: {userRoot.RootNamespaceId}");
                    
                    // Access Team Space using PathRoot.Root with the account's root namespace
                    try
                    {
                        Logger.LogDebug($"Attempting Team Space access using PathRoot.Root with namespace: {userRoot.RootNamespaceId}");
                        // First attempt: a client rooted at the root namespace lists its top level
                        // with mounted folders included. This client is created here and is
                        // separate from the caller's client.
                        var teamClient = CreateClientWithPathRoot(account, Options, userRoot.RootNamespaceId);
                        var pathRootResult = await teamClient.Files.ListFolderAsync(
                            path: "",
                            recursive: false,
                            includeMediaInfo: false,
                            includeDeleted: false,
                            includeHasExplicitSharedMembers: false,
                            includeMountedFolders: true,
                            limit: (uint)count);
                        
                        Logger.LogDebug($"Team Space PathRoot result: {pathRootResult.Entries.Count} folders (should match console exactly)");
                        return pathRootResult;
                    }
                    catch (Exception ex)
                    {
                        // A failure here only logs and moves on to the next attempt; the exception
                        // is not kept.
                        Logger.LogDebug($"Team Space PathRoot access failed: {ex.Message}, falling back to synthetic approach");
                    }
                    
                    // ALTERNATIVE: Try accessing mounted folders directly with root path
                    try
                    {
                        Logger.LogDebug("Attempting direct listing with mounted folders included");
                        // Second attempt: the caller's default client lists its own root with
                        // mounted folders included.
                        var directResult = await client.Files.ListFolderAsync(
                            path: "",
                            recursive: false,
                            includeMediaInfo: false,
                            includeDeleted: false,
                            includeHasExplicitSharedMembers: false,
                            includeMountedFolders: true, // Keep this true!
                            limit: (uint)count);
                        
                        Logger.LogDebug($"Direct mounted folders result: {directResult.Entries.Count} folders");
                        return directResult;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug($"Direct mounted folders access failed: {ex.Message}");
                    }
                    
                    // ALTERNATIVE: Try accessing Team Space via the root namespace
                    try
                    {
                        Logger.LogDebug("Attempting Team Space root namespace listing");
                        // Third attempt: ListWithRootNamespace returns null instead of throwing on
                        // failure, so the null check decides whether to fall through.
                        var rootResult = await ListWithRootNamespace(client, userRoot.RootNamespaceId, count);
                        if (rootResult != null)
                        {
                            Logger.LogDebug($"Team Space root namespace result: {rootResult.Entries.Count} folders (this should match console)");
                            return rootResult;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug($"Team Space root namespace access failed: {ex.Message}, falling back to home namespace");
                    }

                    // Fallback: list the home namespace without mounted folders
                    Logger.LogDebug($"Using home namespace with Team Space filtering");
                    // The last attempt in this branch runs outside any inner try. If it throws,
                    // the outer catch makes one more root listing without mounted folders.
                    var homeResult = await client.Files.ListFolderAsync(
                        path: "",
                        recursive: false,
                        includeMediaInfo: false,
                        includeDeleted: false,
                        includeHasExplicitSharedMembers: false,
                        includeMountedFolders: false, // Keep this false for normal folders
                        limit: (uint)count);
                    
                    Logger.LogDebug($"Home namespace result: {homeResult.Entries.Count} entries (fallback mode)");
                    
                    return homeResult;
                }
                else if (currentAccount.RootInfo != null && currentAccount.RootInfo.IsTeam)
                {
                    // Team-root accounts list the root on the default client with mounted folders
                    // and explicit shared-member flags included. Errors go to the outer catch.
                    var teamRoot = currentAccount.RootInfo.AsTeam;
                    Logger.LogDebug($"Team account - Home namespace: {teamRoot.HomeNamespaceId}, Root namespace: {teamRoot.RootNamespaceId}");
                    
                    // For team accounts, list with team root
                    var teamResult = await client.Files.ListFolderAsync(
                        path: "",
                        recursive: false,
                        includeMediaInfo: false,
                        includeDeleted: false,
                        includeHasExplicitSharedMembers: true,
                        includeMountedFolders: true,
                        limit: (uint)count);
                    
                    Logger.LogDebug($"Team root result: {teamResult.Entries.Count} entries");
                    return teamResult;
                }
                else
                {
                    // Reached when RootInfo is null or is neither a user nor a team root. Control
                    // then falls to the conservative listing below.
                    Logger.LogDebug("Unknown root info structure, using conservative approach");
                }
                
                // Final fallback - use conservative API call without problematic parameters
                return await client.Files.ListFolderAsync(
                    path: "",
                    recursive: false,
                    includeMediaInfo: false,
                    includeDeleted: false,
                    includeHasExplicitSharedMembers: false,
                    includeMountedFolders: false, // Conservative - avoid business-specific errors
                    limit: (uint)count);
            }
            catch (Exception ex)
            {
                // The last listing is not guarded, so a failure here propagates to
                // GetStorageObjects and is wrapped there.
                Logger.LogError(ex, $"Error getting Team Space console-matching folders");
                
                // Final fallback - try basic root listing
                return await client.Files.ListFolderAsync(
                    path: "",
                    recursive: false,
                    includeMediaInfo: false,
                    includeDeleted: false,
                    includeHasExplicitSharedMembers: false,
                    includeMountedFolders: false,
                    limit: (uint)count);
            }
        }

        /// <summary>
        /// Attempts to list folders using root namespace access.
        /// </summary>
        private async Task<ListFolderResult> ListWithRootNamespace(DropboxClient client, string rootNamespaceId, int count)
        {
            // Lists the root of the given client with mounted folders included. Any exception is
            // logged and turned into null, which GetBusinessFoldersAsync treats as a failed
            // attempt.
            try
            {
                Logger.LogDebug($"Attempting to list with root namespace: {rootNamespaceId}");
                
                // Use the standard ListFolderAsync with mounted folders included
                return await client.Files.ListFolderAsync(
                    path: "",
                    recursive: false,
                    includeMediaInfo: false,
                    includeDeleted: false,
                    includeHasExplicitSharedMembers: false,
                    includeMountedFolders: true,
                    limit: (uint)count);
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"Root namespace listing failed: {ex.Message}");
                return null;
            }
        }


        /// <summary>
        /// Gets folder contents for Dropbox Business accounts using Team Space client.
        /// This ensures browsing into Team Space subfolders works properly.
        /// </summary>
        private async Task<ListFolderResult> GetTeamSpaceFolderAsync(DropboxClient client, ICloudAccount account, string path, int count)
        {
            // Lists a subfolder for a non-basic account. With a user root, the path is resolved
            // through a client rooted at the root namespace; otherwise, or after any error, the
            // default client lists the same path. That fallback call is not guarded, so its
            // failure reaches GetStorageObjects.
            try
            {
                Logger.LogDebug($"Getting Team Space folder contents for path: '{path}'");
                
                // Get account info to determine the correct Team Space client configuration
                var accountInfo = await client.Users.GetCurrentAccountAsync();
                
                // A team root or missing root info takes the else branch and uses the default
                // client.
                if (accountInfo.RootInfo != null && accountInfo.RootInfo.IsUser)
                {
                    var userRoot = accountInfo.RootInfo.AsUser;
                    Logger.LogDebug($"Using Team Space PathRoot for folder navigation - Root namespace: {userRoot.RootNamespaceId}");
                    
                    // Create a client with Team Space PathRoot configuration
                    var teamClient = CreateClientWithPathRoot(account, Options, userRoot.RootNamespaceId);
                    
                    // List the folder using Team Space client
                    var result = await teamClient.Files.ListFolderAsync(
                        path: path,
                        recursive: false,
                        includeMediaInfo: false,
                        includeDeleted: false,
                        includeHasExplicitSharedMembers: false,
                        includeMountedFolders: true,
                        limit: (uint)count);
                    
                    Logger.LogDebug($"Team Space folder result: {result.Entries.Count} entries for path '{path}'");
                    return result;
                }
                else
                {
                    Logger.LogDebug("Root info not available, falling back to standard folder listing");
                    return await client.Files.ListFolderAsync(
                        path: path,
                        recursive: false,
                        includeMediaInfo: false,
                        includeDeleted: false,
                        includeHasExplicitSharedMembers: false,
                        includeMountedFolders: true,
                        limit: (uint)count);
                }
            }
            catch (Exception ex)
            {
                // The error is logged with its exception before the listing is retried on the
                // default client, so one path can produce an error log followed by a successful
                // result.
                Logger.LogError(ex, $"Error getting Team Space folder contents for path: '{path}'");
                
                // Fallback to standard folder listing
                Logger.LogDebug($"Falling back to standard folder listing due to error");
                return await client.Files.ListFolderAsync(
                    path: path,
                    recursive: false,
                    includeMediaInfo: false,
                    includeDeleted: false,
                    includeHasExplicitSharedMembers: false,
                    includeMountedFolders: true,
                    limit: (uint)count);
            }
        }


        /// <summary>
        /// Normalizes Dropbox paths following cloud provider patterns.
        /// </summary>
        private static string NormalizePath(string path)
        {
            // Null, empty or whitespace-only input stands for the root and yields the empty
            // string.
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;
            
            // Surrounding whitespace is removed before root detection, so ' / ' is also treated as
            // the root.
            path = path.Trim();
            
            // Handle root path
            if (path == "/" || path == "\\")
                return string.Empty;
            
            // Ensure path starts with / for Dropbox API
            if (!path.StartsWith("/"))
                path = "/" + path;
            
            // Dropbox API doesn't like trailing slashes for files
            if (path.Length > 1 && path.EndsWith("/"))
                path = path.TrimEnd('/');
            
            // Replace backslashes with forward slashes
            path = path.Replace('\\', '/');
            
            // Handle multiple consecutive slashes
            while (path.Contains("//"))
                path = path.Replace("//", "/");
                
            // The steps run in this order: trim, root check, leading slash, trailing slash,
            // backslash replacement, slash collapsing. 'folder//sub/' becomes '/folder//sub/',
            // then '/folder//sub', then '/folder/sub'. '//' becomes empty at the trailing-slash
            // step and so also means the root.
            return path;
        }


        /// <summary>
        /// Progress tracker for Dropbox transfer operations.
        /// </summary>
        internal class TransferProgressTracker
        {
            /// <summary>
            /// Size announced in the starting and chunk reports; completion reports use the size
            /// passed to ReportCompleted instead.
            /// </summary>
            private readonly long _totalSize;
            private readonly IProgress<ITransferProgress> _progress;
            /// <summary>
            /// Guards _completedBytes and _lastProgressTime in ReportChunkCompleted, so concurrent
            /// chunk reports add up correctly; the other report methods do not take the lock.
            /// </summary>
            private readonly object _lock = new object();
            private long _completedBytes;
            /// <summary>
            /// Set once at construction, so every reported speed is an average since construction
            /// and not since the previous report.
            /// </summary>
            private readonly DateTime _startTime;
            private DateTime _lastProgressTime;
            
            public long TotalSize => _totalSize;
            
            /// <summary>
            /// Construction only records the size, the sink and the start time; nothing is reported
            /// until ReportStarting is called.
            /// </summary>
            public TransferProgressTracker(long totalSize, IProgress<ITransferProgress> progress)
            {
                _totalSize = totalSize;
                _progress = progress;
                _completedBytes = 0;
                _startTime = DateTime.UtcNow;
                _lastProgressTime = _startTime;
            }
            
            /// <summary>
            /// Reports the total size with zero speed and duration. A null progress sink turns
            /// every report in this class into a no-op.
            /// </summary>
            public void ReportStarting()
            {
                _progress?.Report(new TransferProgress
                {
                    Status = TransferProgressStatus.Starting,
                    Size = _totalSize,
                    Speed = 0,
                    Duration = TimeSpan.Zero
                });
            }
            
            /// <summary>
            /// Adds chunkSize to the running total and reports the average speed since
            /// construction. After 5000000 bytes over 2 seconds, Speed is 2500000 bytes per second
            /// and Duration is 2 seconds.
            /// </summary>
            public void ReportChunkCompleted(int chunkSize)
            {
                lock (_lock)
                {
                    _completedBytes += chunkSize;
                    
                    // Calculate speed
                    var now = DateTime.UtcNow;
                    double speed = 0;
                    var elapsedTime = now - _startTime;
                    
                    // Avoids dividing by zero when no time has elapsed or nothing has been
                    // counted; the speed then stays 0.
                    if (elapsedTime.TotalSeconds > 0 && _completedBytes > 0)
                    {
                        speed = _completedBytes / elapsedTime.TotalSeconds;
                    }
                    
                    // Report progress
                    _progress?.Report(new TransferProgress
                    {
                        Status = TransferProgressStatus.Transfering,
                        Bytes = _completedBytes,
                        Size = _totalSize,
                        Speed = speed,
                        Duration = elapsedTime
                    });
                    
                    _lastProgressTime = now;
                }
            }
            
            /// <summary>
            /// Reports Bytes and Size both as finalSize, so a listener sees the transfer as exactly
            /// complete. Speed is finalSize over the time since construction, and 0 for an empty or
            /// instantaneous transfer.
            /// </summary>
            public void ReportCompleted(long finalSize)
            {
                var endTime = DateTime.UtcNow;
                var elapsedTime = endTime - _startTime;
                double speed = 0;
                
                if (elapsedTime.TotalSeconds > 0 && finalSize > 0)
                {
                    speed = finalSize / elapsedTime.TotalSeconds;
                }
                
                _progress?.Report(new TransferProgress
                {
                    Status = TransferProgressStatus.Completed,
                    Bytes = finalSize,
                    Size = finalSize,
                    Speed = speed,
                    Duration = elapsedTime
                });
            }
        }

        #endregion

        /// <summary>
        /// Creates a folder named folderName under path. The joined path is normalized: path '/a/'
        /// with folderName 'b' gives '/a//b' and then '/a/b', while an empty path with 'New' gives
        /// '/New'. The returned metadata has an empty ObjectId, size 0 and the UTC time of the
        /// call, not values sent back by Dropbox.
        /// </summary>
        protected override async Task<ObjectMetadata> CreateFolderAsync(ICloudAccount cloudAccount, string storageName, string path,
            string folderName, CancellationToken cancellationToken = default, string id = null)
        {
            try
            {
                using (DropboxClient client = CreateClient(cloudAccount, Options))
                {
                    await client.Files.CreateFolderV2Async(NormalizePath(path + "/" + folderName));
                    return new ObjectMetadata
                    {
                        ObjectId = "",
                        Size = 0,
                        ModifiedDateUtc = DateTime.UtcNow
                    };
                }
            }
            catch (DropboxException ex)
            {
                throw CreateException(ex);
            }
            catch (Exception ex)
            {
                throw new TorraRixException("Error creating folder.", ex);
            }
        }

        /// <summary>
        /// Deletes the item at key through DeleteV2Async; the progress argument receives no
        /// reports. Dropbox errors, such as a missing path, surface as TorraRixException carrying
        /// the Dropbox message.
        /// </summary>
        protected override async Task DeleteObjectAsync(ICloudAccount cloudAccount, string storageName, string key,
            CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null)
        {
            try
            {
                if (!key.StartsWith("/")) key = "/" + key;

                using (DropboxClient client = CreateClient(cloudAccount, Options))
                {
                    await client.Files.DeleteV2Async(key);
                }
            }
            catch (DropboxException ex)
            {
                throw CreateException(ex);
            }
            catch (Exception ex)
            {
                throw new TorraRixException("Error deleting object.", ex);
            }
        }

        /// <summary>
        /// Returns a shared link for key, either creating one with default settings or reusing an
        /// existing one, and rewrites it into its direct-download form.
        /// </summary>
        protected override async Task<Uri> GenerateDownloadUri(ICloudAccount cloudAccount, string storageName, string key,
            int expireHours = 24, bool forceToDownload = false, CancellationToken cancellationToken = default, string id = null)
        {
            try
            {
                if (!key.StartsWith("/")) key = "/" + key;

                using (DropboxClient client = CreateClient(cloudAccount, Options))
                {
                    SharedLinkMetadata sharedLinkResult;
                    
                    // Creation is tried first. Only a DropboxException whose message contains
                    // shared_link_already_exists, matched case-sensitively, turns into a lookup;
                    // any other error goes to the outer handlers.
                    try
                    {
                        // First try to create a new shared link
                        sharedLinkResult = await client.Sharing.CreateSharedLinkWithSettingsAsync(key, new SharedLinkSettings());
                    }
                    catch (DropboxException ex) when (ex.Message.Contains("shared_link_already_exists"))
                    {
                        // If link already exists, list existing links and get the first one
                        var existingLinks = await client.Sharing.ListSharedLinksAsync(new ListSharedLinksArg(path: key));
                        // The first listed link for the path is taken; when the list is empty, the
                        // code below throws.
                        sharedLinkResult = existingLinks.Links.FirstOrDefault();
                        
                        if (sharedLinkResult == null)
                        {
                            // This TorraRixException is thrown from within the catch clause, so it
                            // reaches the outer general catch and is wrapped again under the
                            // generic download-URI message.
                            throw new TorraRixException($"Shared link exists but could not be retrieved for {key}");
                        }
                    }
                    
                    string url = sharedLinkResult.Url;
                    
                    // Convert to direct download link if needed
                    if (url.Contains("dl=0"))
                    {
                        // Every occurrence of dl=0 is replaced, so a link ending '?dl=0' ends with
                        // '?dl=1'. A link without dl=0 is returned as it is.
                        url = url.Replace("dl=0", "dl=1");
                    }
                    
                    return new Uri(url);
                }
            }
            catch (DropboxException ex)
            {
                throw CreateException(ex);
            }
            catch (Exception ex)
            {
                throw new TorraRixException("Error generating download URI.", ex);
            }
        }

        /// <summary>
        /// Requests a temporary upload link that overwrites any file at key when it is used. The
        /// lifetime is expireHours converted to seconds, so the default of 24 hours becomes 86400
        /// seconds.
        /// </summary>
        protected override async Task<Uri> GenerateUploadUri(ICloudAccount cloudAccount, string storageName, string key,
            int expireHours = 24, string contentType = null, CancellationToken cancellationToken = default, string id = null)
        {
            try
            {
                if (!key.StartsWith("/")) key = "/" + key;

                using (DropboxClient client = CreateClient(cloudAccount, Options))
                {
                    // Dropbox doesn't have direct presigned upload URLs like S3
                    // Instead, we create a temporary upload link
                    
                    var commitInfo = new CommitInfo(key, mode: WriteMode.Overwrite.Instance);
                    
                    // Create a temporary upload link
                    double durationSeconds = expireHours * 3600.0;
                    var tempLinkResult = await client.Files.GetTemporaryUploadLinkAsync(commitInfo, durationSeconds);
                    
                    // An empty link counts as a failure. The exception thrown here is wrapped
                    // again by the outer general catch.
                    if (string.IsNullOrEmpty(tempLinkResult.Link) == true)
                    {
                        throw new TorraRixException("Failed to get temporary upload link from Dropbox.");
                    }
                    
                    return new Uri(tempLinkResult.Link);
                }
            }
            catch (DropboxException ex)
            {
                throw CreateException(ex);
            }
            catch (Exception ex)
            {
                throw new TorraRixException("Error generating upload URI.", ex);
            }
        }

        /// <summary>
        /// Returns the size and ClientModified of a file. Any other metadata kind, such as a
        /// folder, gets size 0 and the current UTC time. The as cast yields null for non-file
        /// metadata, so fileMetadata is read only in the IsFile branch.
        /// </summary>
        protected override async Task<ObjectMetadata> GetObjectMetadata(ICloudAccount cloudAccount, string storageName, string key,
            CancellationToken cancellationToken = default, string id = null)
        {
            try
            {
                using (DropboxClient client = CreateClient(cloudAccount, Options))
                {
                    if (!key.StartsWith("/")) key = "/" + key;

                    var metadata = await client.Files.GetMetadataAsync(key);
                    var fileMetadata = metadata as FileMetadata;
                    
                    if (metadata.IsFile)
                    {
                        return new ObjectMetadata
                        {
                            Size = (long)fileMetadata.Size,
                            ModifiedDateUtc = fileMetadata.ClientModified
                        };
                    }
                    else
                    {
                        // For folders, return minimal metadata
                        return new ObjectMetadata
                        {
                            Size = 0,
                            ModifiedDateUtc = DateTime.UtcNow
                        };
                    }
                }
            }
            catch (DropboxException ex)
            {
                throw CreateException(ex);
            }
            catch (Exception ex)
            {
                throw new TorraRixException("Error getting object metadata.", ex);
            }
        }

        /// <summary>
        /// Returns a stream over bytes start to end of the file, both inclusive as in HTTP byte
        /// ranges, so 0 and 1023 ask for the first 1024 bytes. The Dropbox client only fetches a
        /// temporary link, and the range is then read over plain HTTP. The returned stream
        /// therefore does not depend on the client disposed at the end of the using block, and the
        /// caller owns it and must dispose it.
        /// </summary>
        protected override async Task<Stream> GetObjectStreamAsync(ICloudAccount cloudAccount, string storageName, string key, long start, long end,
            string id = null, CancellationToken cancellationToken = default)
        {
            try
            {
                if (!key.StartsWith("/")) key = "/" + key;

                using (DropboxClient client = CreateClient(cloudAccount, Options))
                {
                    // Get temporary download link
                    var tempLink = await client.Files.GetTemporaryLinkAsync(key);

                    // Create HTTP client for range request
                    var httpClient = new HttpClient();
                    var request = new HttpRequestMessage(HttpMethod.Get, tempLink.Link);
                    
                    request.Headers.Range = new RangeHeaderValue(start, end);

                    // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                    // streamed rather than buffered. EnsureSuccessStatusCode turns a non-success
                    // status into HttpRequestException, which the general catch wraps.
                    var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                    response.EnsureSuccessStatusCode();

                    // Return a wrapper stream that will dispose the HTTP response
                    var contentStream = await response.Content.ReadAsStreamAsync();
                    return new ResponseStreamWrapper(contentStream, response);
                }
            }
            catch (DropboxException ex)
            {
                throw CreateException(ex);
            }
            catch (Exception ex)
            {
                Logger.LogError("Error in GetObjectStreamAsync method.{0}", ex);
                throw new TorraRixException("Error getting object stream.", ex);
            }
        }

        /// <summary>
        /// Always completes with an empty region, without contacting Dropbox.
        /// </summary>
        protected override Task<string> GetRegion(ICloudAccount account, string storageName)
        {
            // Dropbox doesn't have regions in the same way as AWS S3
            return Task.FromResult(string.Empty);
        }

        /// <summary>
        /// Nothing to release here, because every method creates and disposes its own client.
        /// </summary>
        protected override void DisposeProvider() { }

        #endregion
    }
}
