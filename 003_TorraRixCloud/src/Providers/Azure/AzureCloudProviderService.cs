/*
 * Implements blob storage for the provider base class on Azure. It lists containers and blobs,
 * uploads and downloads with progress reports, serves byte ranges and signed upload and download
 * URLs, reads metadata, deletes blobs or whole prefixes, and creates folder marker blobs. A folder
 * is any key prefix ending in "/". Every operation builds a new container client from the account,
 * so the only instance state is Options and the logger from the base class. Copy and move of
 * folders list every blob under the prefix and run one server-side copy per blob, throttled by a
 * semaphore and retried with backoff. Each outcome goes into a CopyResult, and those records
 * decide between full success, partial success and an exception. A move is a copy followed by
 * deletion of only those sources whose copy succeeded.
 */
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Sas;
using TorraRix.Cloud.Providers;
using TorraRix.Cloud.Storage;
using TorraRix.Cloud.Transfer;
using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Log;
using TorraRix.Security;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TorraRix.Cloud.Providers.Azure
{
    /// <summary>
    /// Azure Cloud Provider Service
    /// </summary>
    public class AzureCloudProviderService : CloudProviderService, IAzureCloudProviderService
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="loggerFactory"></param>
        public AzureCloudProviderService(ILoggerFactory loggerFactory)
            : this(new AzureCloudProviderServiceOptions(), loggerFactory)
        {
        }

        /// <summary>
        /// Azure Cloud Provider Service with options
        /// </summary>
        /// <param name="options"></param>
        /// <param name="loggerFactory"></param>
        public AzureCloudProviderService(AzureCloudProviderServiceOptions options, ILoggerFactory loggerFactory)
            : this(options, null, loggerFactory)
        {
        }

        /// <summary>
        /// Azure Cloud Provider Service with options and user provider
        /// </summary>
        /// <param name="options"></param>
        /// <param name="user"></param>
        /// <param name="loggerFactory"></param>
        public AzureCloudProviderService(AzureCloudProviderServiceOptions options, IUserProvider? user, ILoggerFactory loggerFactory)
            : base(user, loggerFactory)
        {
            // A null options argument is replaced by a default instance, so Options is never null
            // after construction.
            Options = options ?? new AzureCloudProviderServiceOptions();
        }

        /// <summary>
        /// Azure Cloud Provider Options
        /// </summary>
        public virtual AzureCloudProviderServiceOptions Options { get; }

        /// <inheritdoc/>
        protected override void DisposeProvider()
        {

        }

        /// <inheritdoc/>
        [return: NotLoggable]
        protected override async Task<ICloudStorageCollection> GetStorages(ICloudAccount account, bool includeRegion = true, bool includeSize = true, string prefix = "")
        {
            // No client is cached; every call builds its own from the account's credentials, which
            // is why DisposeProvider has nothing to release.
            var blobServiceClient = new BlobServiceClient(CreateConnectionString(account));

            // The prefix filters container names on the service side; the default empty prefix
            // returns every container in the account, pulled fully into memory.
            var wraps = await blobServiceClient.GetBlobContainersAsync(prefix: prefix).ToListAsync();

            // The container's last-modified time fills CreationDate, and Region and Size are fixed
            // at "" and 0 because the listing does not provide them.
            return new CloudStorageCollection(
                wraps.Select(t => new CloudStorage
                {
                    Name = t.Name,
                    CreationDate = t.Properties.LastModified.UtcDateTime,
                    Region = "",
                    Size = 0
                }));
        }

        /// <inheritdoc/>
        [return: NotLoggable]
        protected override async Task<ICloudStorageObjectCollection> GetStorageObjects(ICloudAccount account,
            string storageName, string path, bool groupKeys = true, string continuationToken = null, int count = 1000, string? id = null)
        {
            // storageName is the container name; the client is scoped to it and every blob key
            // below is relative to it.
            var blobContainerClient = CreateClient(account, storageName);
            // With grouping on, "/" acts as a delimiter so nested blobs collapse into prefix
            // entries; with it off, the listing is flat. AsPages caps the page at count items and
            // resumes from continuationToken, and only that one page is read per call.
            var result = (await blobContainerClient.GetBlobsByHierarchyAsync(delimiter: groupKeys ? "/" : null, prefix: path).AsPages(continuationToken, count).FirstOrDefaultAsync())!;

            // Blobs ending in "/.keep" are the markers written by CreateFolderAsync and are
            // hidden. Prefix entries become directories with size 0, and any entry whose path
            // equals the requested path is dropped. Example: path "docs/" with blobs "docs/a.txt"
            // and "docs/img/x.png", grouped, yields file "docs/a.txt" and directory "docs/img/".
            var objects = result.Values.Where(t => t.IsBlob && !t.Blob.Name.EndsWith("/.keep"))
                .Select(t => new CloudStorageObject(t.Blob.Name, t.Blob.Properties.ContentLength ?? 0, t.Blob.Properties.LastModified?.DateTime ?? new DateTime(), CloudStorageObjectType.File))
                .Union(result.Values.Where(t => t.IsPrefix)
                .Select(t => new CloudStorageObject(t.Prefix, 0, new DateTime(), CloudStorageObjectType.Directory)))
                .Where(t => t.Path != path);

            // The service's continuation token is passed on so the caller can request the next
            // page; it comes back null when the listing is exhausted.
            return new CloudStorageObjectCollection(
                    objects.ToList<ICloudStorageObject>(),
                    continuationToken: result.ContinuationToken,
                    storageName,
                    path);
        }

        /// <inheritdoc/>
        [NotLoggable]
        public override async Task<ObjectMetadata> UploadObjectAsync(ICloudAccount account, string storageName, string key, Stream stream, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress>? progress = default, string? id = null, string? name = null)
        {
            // Options are checked before any client or network work, so invalid chunk settings
            // fail without touching storage.
            options.ValidateProperties();

            // stream.Length must be available: a non-seekable stream throws here, before the
            // upload starts, and the tracker needs this total to compute percentages.
            var blobClient = CreateClient(account, storageName).GetBlobClient(key);
            long size = stream.Length;
            var progressTracker = new TransferProgressTracker(size, progress);

            // ConcurrentChunks and ChunkSize map onto the SDK's parallel block upload settings.
            // The handler is only created when a caller asked for progress.
            var uploadOptions = new BlobUploadOptions
            {
                TransferOptions = new StorageTransferOptions
                {
                    MaximumConcurrency = options.ConcurrentChunks,
                    MaximumTransferSize = options.ChunkSize
                },
                ProgressHandler = progress == null ? default : new Progress<long>(t =>
                {
                    // The SDK reports cumulative bytes sent so far, not increments, and the
                    // tracker receives that running total.
                    progressTracker.ReportProgress(t);
                }),
            };

            try
            {
                // Starting is reported before the first byte goes out, so a listener sees
                // Starting, then transfer updates, then Completed or Failed.
                progressTracker.ReportStarting();
                await blobClient.UploadAsync(stream, uploadOptions, cancellationToken);
                // Final progress report with actual total bytes
                progressTracker.ReportCompleted(size);

                // The result is read back from the service rather than built locally, so size and
                // modified time are the stored values; a failure in this read also lands in the
                // catch below.
                return await GetObjectMetadata(account, storageName, key, cancellationToken);
            }
            catch (Exception ex)
            {
                // Failed is sent directly to the listener, not through the tracker, with zero
                // speed and duration, and the original exception is then rethrown unchanged.
                progress?.Report(new TransferProgress { Status = TransferProgressStatus.Failed, Exception = ex, Speed = 0, Duration = TimeSpan.Zero });
                throw;
            }
        }

        /// <inheritdoc/>
        [NotLoggable]
        public async Task<ObjectMetadata> DownloadObjectAsync(ICloudAccount account, string storageName, string key, Stream stream, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress>? progress = default, string? id = null, string? name = null)
        {
            // Same validation as the upload path, done before the metadata lookup.
            options.ValidateProperties();

            var containerClient = CreateClient(account, storageName);
            var blobClient = containerClient.GetBlobClient(key);
            // These settings control how many ranges the SDK downloads in parallel and how large
            // each is.
            var storageOptions = new StorageTransferOptions
            {
                MaximumConcurrency = options.ConcurrentChunks,
                MaximumTransferSize = options.ChunkSize
            };

            try
            {
                // First get the metadata to know the size for progress tracking
                var metadata = await GetObjectMetadata(account, storageName, key, cancellationToken);
                // Reading metadata first also means a missing blob fails through
                // GetObjectMetadata's not-found mapping before anything is written to the caller's
                // stream.
                var progressTracker = new TransferProgressTracker(metadata.Size, progress);
                progressTracker.ReportStarting();

                // Track bytes as they are downloaded if progress is requested
                if (progress != null)
                {
                    // The wrapper counts bytes as the SDK writes them into the destination and
                    // feeds them to the tracker; it is only used when a listener exists.
                    using (var progressStream = new ProgressTrackingStream(stream, progressTracker))
                    {
                        await blobClient.DownloadToAsync(progressStream, null, storageOptions, cancellationToken);
                    }
                }
                else
                {
                    // Without a listener the caller's stream is written directly with no extra
                    // wrapper.
                    await blobClient.DownloadToAsync(stream, null, storageOptions, cancellationToken);
                }

                // Final progress report with actual total bytes
                progressTracker.ReportCompleted(metadata.Size);

                // Metadata is read a second time after the download, so the returned values
                // reflect the blob at completion, not at start.
                return await GetObjectMetadata(account, storageName, key, cancellationToken);
            }
            catch (Exception ex)
            {
                progress?.Report(new TransferProgress { Status = TransferProgressStatus.Failed, Exception = ex, Speed = 0, Duration = TimeSpan.Zero });
                throw;
            }
        }

        /// <inheritdoc/>
        [NotLoggable]
        protected override async Task<Stream> GetObjectStreamAsync(ICloudAccount cloudAccount, string storageName, string key, long start, long end, string? id = null, CancellationToken cancellationToken = default)
        {
            // The client is built before the try, so only failures from the download itself are
            // logged and wrapped below.
            var blobClient = CreateClient(cloudAccount, storageName).GetBlobClient(key);

            try
            {
                // The end index is inclusive, so the length is end - start + 1. Example: start 0,
                // end 99 gives a 100-byte range starting at offset 0.
                var range = new global::Azure.HttpRange(start, end - start + 1);
                var response = await blobClient.DownloadStreamingAsync(new BlobDownloadOptions { Range = range }, cancellationToken);

                // The wrapper keeps the response alongside its content stream, so the caller gets
                // one stream object that carries the HTTP response with it.
                return new ResponseStreamWrapper(response.Value.Content, response.Value);
            }
            catch (Exception ex)
            {
                Logger.LogError("Error in get object stream process. {0}", ex);

                // A TorraRixException passes through as is; any other failure is wrapped once with
                // a fixed message and the original as inner exception.
                throw ex is TorraRixException ? ex : new TorraRixException("Error in get object stream process.", ex);
            }
        }

        /// <inheritdoc/>
        protected override async Task<Uri> GenerateDownloadUri(ICloudAccount cloudAccount, string storageName, string key,
            int expireHours, bool forceToDownload,
            CancellationToken cancellationToken = default,
            string? id = null)
        {
            // The URL is built from this client's blob URI, so the signed link points at the same
            // endpoint the account's connection string resolves to.
            var blobClient = CreateClient(cloudAccount, storageName).GetBlobClient(key);

            try
            {
                // AccessKey acts as the storage account name and SecretKey as the account key, the
                // same pairing CreateConnectionString uses.
                var sharedKeyCredential = new StorageSharedKeyCredential(cloudAccount.AccessKey, cloudAccount.SecretKey);
                // The download file name is the last path segment. Example: key
                // "reports/2024/summary.pdf" gives "summary.pdf"; a key without "/" is used whole.
                var fileName = key.Split('/').Last();
                // The signature is valid from now until now plus expireHours, both in UTC; a zero
                // or negative hour count produces an expiry at or before the start.
                var blobSasBuilder = new BlobSasBuilder
                {
                    BlobContainerName = storageName,
                    BlobName = key,
                    Resource = "b", // b for blob, c for container
                    StartsOn = DateTimeOffset.UtcNow,
                    ExpiresOn = DateTimeOffset.UtcNow.AddHours(expireHours)
                };

                if (forceToDownload)
                {
                    // The disposition is baked into the signature, so the service answers requests
                    // made through this URL with an attachment header and browsers save the file
                    // instead of showing it.
                    blobSasBuilder.ContentDisposition = $"attachment; filename={fileName}";
                }
                // Only read permission is granted, so the URL can fetch this one blob and nothing
                // else.
                blobSasBuilder.SetPermissions(BlobSasPermissions.Read);

                // Signing happens locally with the shared key; no request is sent to the service.
                var sasQueryParameters = blobSasBuilder.ToSasQueryParameters(sharedKeyCredential);
                // The query string is appended to the blob's URI to form a link that needs no
                // further credentials.
                var sasUri = new Uri($"{blobClient.Uri}?{sasQueryParameters}");

                // The method makes no awaited calls; this await only satisfies the async
                // signature.
                await Task.CompletedTask;
                return sasUri;
            }
            catch (Exception ex)
            {
                Logger.LogError("Error in generate download url. {0}", ex);
                throw ex is TorraRixException ? ex : new TorraRixException("Error in generate download url.", ex);
            }
        }

        /// <inheritdoc/>
        protected override async Task<Uri> GenerateUploadUri(ICloudAccount cloudAccount, string storageName, string key,
            int expireHours = 24, string? contentType = null,
            CancellationToken cancellationToken = default,
            string? id = null)
        {
            // Built outside the try, as in GenerateDownloadUri, so only signing failures reach the
            // handler.
            var blobClient = CreateClient(cloudAccount, storageName).GetBlobClient(key);

            try
            {
                // Same credential pairing as the download URL: AccessKey is the account name,
                // SecretKey the account key.
                var sharedKeyCredential = new StorageSharedKeyCredential(cloudAccount.AccessKey, cloudAccount.SecretKey);

                var blobSasBuilder = new BlobSasBuilder
                {
                    BlobContainerName = storageName,
                    BlobName = key,
                    Resource = "b", // b for blob, c for container
                    StartsOn = DateTimeOffset.UtcNow,
                    ExpiresOn = DateTimeOffset.UtcNow.AddHours(expireHours)
                };

                if (!string.IsNullOrEmpty(contentType))
                {
                    // When set, the content type is part of the signed parameters and applies to
                    // requests made with this URL; when empty it is left out entirely.
                    blobSasBuilder.ContentType = contentType;
                }
                // Create plus Write lets the holder create or overwrite this blob but not read,
                // list or delete it.
                blobSasBuilder.SetPermissions(BlobSasPermissions.Create | BlobSasPermissions.Write);

                var sasQueryParameters = blobSasBuilder.ToSasQueryParameters(sharedKeyCredential);
                var sasUri = new Uri($"{blobClient.Uri}?{sasQueryParameters}");

                // No awaited I/O takes place; the await only satisfies the async signature.
                await Task.CompletedTask;
                return sasUri;
            }
            catch (Exception ex)
            {
                Logger.LogError("Error in generate upload url. {0}", ex);

                // Same wrapping rule as the other URL and stream methods: an existing
                // TorraRixException is rethrown unchanged.
                throw ex is TorraRixException ? ex : new TorraRixException("Error in generate upload url.", ex);
            }
        }

        /// <inheritdoc/>
        protected override async Task<ObjectMetadata> GetObjectMetadata(ICloudAccount account, string storageName, string key, CancellationToken cancellationToken = default, string? id = null)
        {
            // Used as the shared lookup by upload, download, copy and move, so its exception
            // mapping shapes their errors too.
            var blobClient = CreateClient(account, storageName).GetBlobClient(key);
            global::Azure.Response<BlobProperties> properties;
            try
            {
                // Only RequestFailedException is translated below; other failures such as
                // cancellation propagate unchanged.
                properties = await blobClient.GetPropertiesAsync(null, cancellationToken);
            }
            catch (global::Azure.RequestFailedException azEx)
            {
                // A missing blob or container is reported as not found, as the other providers do.
                throw CreateException(azEx);
            }

            // Only the modified time and size are filled. LastModified's DateTime drops the
            // offset, giving the clock time as the service reported it.
            return new ObjectMetadata
            {
                ModifiedDateUtc = properties.Value.LastModified.DateTime,
                Size = properties.Value.ContentLength
            };
        }

        /// <inheritdoc/>
        protected override async Task DeleteObjectAsync(ICloudAccount account, string storageName, string key, CancellationToken cancellationToken = default, IProgress<ITransferProgress>? progress = default, string? id = null)
        {
            // Every failure, including cancellation, ends in the catch below and comes out as a
            // TorraRixException, so callers never see the raw Azure exception from this method.
            try
            {
                var client = CreateClient(account, storageName);

                // A trailing "/" selects folder mode, where every blob whose name starts with the
                // key is removed; without it exactly one blob is targeted.
                if (key.EndsWith("/"))
                {
                    // Folder deletion - delete all objects with the folder prefix
                    progress?.Report(new TransferProgress { Status = TransferProgressStatus.Starting, Size = 0 });
                    Logger.LogDebug("Deleting folder: " + key + " in bucket " + storageName);

                    // In this branch progress counts blobs, not bytes: Size carries the total
                    // count and Bytes the number deleted.
                    int totalBlobsCount = 0;
                    int deletedBlobsCount = 0;

                    // Get all blobs with the prefix
                    var blobsPageable = client.GetBlobsAsync(prefix: key, cancellationToken: cancellationToken);

                    // First, collect all blobs to get count for progress reporting
                    var blobsToDelete = new List<BlobClient>();
                    // The whole listing is collected before any deletion, so the total is known up
                    // front and deleting cannot disturb the paging. An empty prefix gives zero
                    // blobs and goes straight to Completed with 0 of 0.
                    await foreach (var blobItem in blobsPageable)
                    {
                        totalBlobsCount++;
                        blobsToDelete.Add(client.GetBlobClient(blobItem.Name));

                        // Report progress for large folders
                        if (totalBlobsCount % 100 == 0)
                        {
                            // During listing, every hundredth blob sends an update whose Size is
                            // the count found so far. Example: 250 blobs give updates at 100 and
                            // 200.
                            progress?.Report(new TransferProgress { Status = TransferProgressStatus.Transfering, Bytes = 0, Size = totalBlobsCount });
                        }
                    }

                    // Delete blobs in parallel for better performance
                    var parallelOptions = new ParallelOptions
                    {
                        MaxDegreeOfParallelism = 10, // Limit concurrent deletions to avoid overwhelming Azure
                        CancellationToken = cancellationToken
                    };

                    // At most ten deletions run at once, and the token cancels both pending and
                    // running iterations.
                    await Parallel.ForEachAsync(blobsToDelete, parallelOptions, async (blobClient, ct) =>
                    {
                        // DeleteIfExists treats a blob that vanished since listing as done rather
                        // than as an error.
                        await blobClient.DeleteIfExistsAsync(cancellationToken: ct);
                        // Interlocked gives each parallel deletion a distinct running count, so
                        // the reporting test below sees each number exactly once.
                        var currentCount = Interlocked.Increment(ref deletedBlobsCount);

                        // Report progress every 20 deletions or at completion
                        if (currentCount % 20 == 0 || currentCount == totalBlobsCount)
                        {
                            // An update goes out every 20 deletions and on the last one. Example:
                            // 45 blobs report at 20, 40 and 45.
                            progress?.Report(new TransferProgress { Status = TransferProgressStatus.Transfering, Bytes = currentCount, Size = totalBlobsCount });
                        }
                    });

                    // deletedBlobsCount is read after all parallel work has finished, so it holds
                    // the final count.
                    progress?.Report(new TransferProgress { Status = TransferProgressStatus.Completed, Bytes = deletedBlobsCount, Size = totalBlobsCount });
                    Logger.LogDebug($"Successfully deleted folder {key} with {deletedBlobsCount} objects");
                }
                else
                {
                    // Single file deletion
                    progress?.Report(new TransferProgress { Status = TransferProgressStatus.Starting, Size = 1 });
                    var blobClient = client.GetBlobClient(key);
                    // A missing blob is not an error here either; Completed still reports 1 of 1.
                    await blobClient.DeleteIfExistsAsync(cancellationToken: cancellationToken);
                    progress?.Report(new TransferProgress { Status = TransferProgressStatus.Completed, Bytes = 1, Size = 1 });
                }
            }
            catch (Exception ex)
            {
                progress?.Report(new TransferProgress { Status = TransferProgressStatus.Failed, Exception = ex });
                // Only the message and inner exception are kept. Callers that inspect the error,
                // such as MoveFileAsync, see this wrapper type rather than the Azure exception.
                throw new TorraRixException(ex.Message, ex);
            }
        }

        /// <inheritdoc/>
        protected override async Task<ObjectMetadata> CreateFolderAsync(ICloudAccount account, string storageName, string path, string folderName, CancellationToken cancellationToken = default, string? id = null)
        {
            try
            {
                // A separator is added only when the path is non-empty and lacks one. Example:
                // path "docs" with folder "img" gives "docs/img/.keep"; an empty path gives
                // "img/.keep".
                if (!string.IsNullOrEmpty(path) && !path.EndsWith("/"))
                {
                    path += "/";
                }
                // Blob storage has no real directories, so an empty marker blob makes the prefix
                // exist; listings hide it through the "/.keep" filter in GetStorageObjects.
                var blobKey = $"{path}{folderName}/{".keep"}";
                var client = CreateClient(account, storageName);
                var blobClient = client.GetBlobClient(blobKey);
                using var ms = new MemoryStream();
                // An empty stream uploads a zero-length blob; if a marker already exists at this
                // key, this overload fails instead of overwriting it.
                await blobClient.UploadAsync(ms, cancellationToken);

                // The result is built locally: no metadata is read back, and the time is the local
                // UTC clock.
                return new ObjectMetadata()
                {
                    ObjectId = string.Empty,
                    Size = 0,
                    ModifiedDateUtc = DateTime.UtcNow
                };
            }
            catch (Exception ex)
            {
                // Any failure, including an existing marker, is rethrown as a TorraRixException
                // with the original message.
                throw new TorraRixException(ex.Message, ex);
            }
        }

        /// <inheritdoc/>
        protected override async Task<string> GetRegion(ICloudAccount account, string storageName)
        {
            // Region is not looked up for this provider; every container reports an empty string.
            return await Task.Run(() => "");
        }

        #region Copy and Move Operations

        /// <inheritdoc/>
        public override async Task<ObjectMetadata> CopyObjectAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress>? progress = default, string? id = null, string? name = null, string? destId = null)
        {
            // Validation sits inside the try, so an invalid options error is also wrapped by the
            // general handler below.
            try
            {
                options.ValidateProperties();

                // Only the source key decides folder mode; CopyFolderAsync then adds a trailing
                // "/" to the destination if it is missing.
                if (sourceKey.EndsWith("/"))
                {
                    // Copy folder - need to list all objects with prefix and copy them
                    await CopyFolderAsync(account, sourceBucket, sourceKey, destBucket, destKey, options, cancellationToken, progress, id);
                    // A folder copy has no single object to describe, so placeholder metadata with
                    // an empty id, zero size and the current time is returned.
                    return new ObjectMetadata()
                    {
                        ObjectId = string.Empty,
                        Size = 0,
                        ModifiedDateUtc = DateTime.UtcNow
                    };
                }
                else
                {
                    // Copy single file
                    await CopyFileAsync(account, sourceBucket, sourceKey, destBucket, destKey, options, cancellationToken, progress, id);
                    // The destination is read back with destId as the lookup id, so the returned
                    // size and time belong to the new copy.
                    return await GetObjectMetadata(account, destBucket, destKey, cancellationToken, destId);
                }
            }
            catch (global::Azure.RequestFailedException azEx)
            {
                // Raw Azure failures map to security, not-found or generic exceptions by status
                // code.
                throw CreateException(azEx);
            }
            catch (Exception ex)
            {
                // This catches everything else, including TorraRixExceptions raised by the folder
                // and file helpers, which end up wrapped a second time with the source and
                // destination in the message.
                throw new TorraRixException($"Error copying object from {sourceBucket}/{sourceKey} to {destBucket}/{destKey}", ex);
            }
        }

        /// <inheritdoc/>
        public override async Task MoveObjectAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress>? progress = default, string? id = null, string? name = null, string? destId = null)
        {
            try
            {
                options.ValidateProperties();

                // A "/" on either key selects folder mode. Example: source "docs" and destination
                // "archive/" are moved as folders, and the source gets its trailing "/" added
                // inside MoveFolderSafeAsync.
                if (sourceKey.EndsWith("/") || destKey.EndsWith("/"))
                {
                    // Move folder with enhanced error handling
                    await MoveFolderSafeAsync(account, sourceBucket, sourceKey, destBucket, destKey, options, cancellationToken, progress, id);
                }
                else
                {
                    // Move single file with improved retry and error handling
                    await MoveFileAsync(account, sourceBucket, sourceKey, destBucket, destKey, options, cancellationToken, progress, id);
                }
            }
            catch (TorraRixException)
            {
                // Exceptions the helpers already translated pass through untouched; without this
                // clause the general handler below would wrap them again.
                throw; // Re-throw our custom exceptions
            }
            catch (global::Azure.RequestFailedException azEx) when (IsUnsupportedOperationError(azEx))
            {
                // Unsupported-operation checks run before permission checks, so a failure matching
                // both is reported as unsupported.
                throw new TorraRixException($"Move operation not supported by provider: {azEx.ErrorCode}", azEx);
            }
            catch (global::Azure.RequestFailedException azEx) when (IsPermissionError(azEx))
            {
                // Not-found codes count as permission errors here, so a 404 comes out as
                // TorraRixNotFoundException through CreateException.
                throw CreateException(azEx);
            }
            catch (Exception ex)
            {
                // Any other failure, including cancellation, is wrapped with the source and
                // destination in the message.
                throw new TorraRixException($"Error moving object from {sourceBucket}/{sourceKey} to {destBucket}/{destKey}", ex);
            }
        }

        /// <summary>
        /// Moves a single file with enhanced error handling and safety measures
        /// </summary>
        private async Task MoveFileAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, TransferOptions options, CancellationToken cancellationToken, IProgress<ITransferProgress>? progress, string? id = null)
        {
            // First get the object size for progress reporting
            var metadata = await GetObjectMetadata(account, sourceBucket, sourceKey, cancellationToken, id);
            // A missing source fails here, before any copy starts, with the not-found or access
            // exception from GetObjectMetadata.
            long objectSize = metadata.Size;

            // This tracker spans the whole move: the copy fills the first half of objectSize and
            // the delete the second.
            var progressTracker = new TransferProgressTracker(objectSize, progress);
            progressTracker.ReportStarting();

            int retryCount = 0;
            Exception? lastException = null;
            // Once set, later retry passes skip the copy and repeat only the delete, so a
            // transient delete failure never copies the blob again.
            bool copySucceeded = false;

            // Up to four passes: the first try plus three retries. A cancelled token ends the loop
            // early and reaches the final throw with the last error seen.
            while (retryCount <= 3 && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Phase 1: Copy the file (0-50% progress) or skip if copy already succeeded
                    if (!copySucceeded)
                    {
                        // Transfer updates from the copy are halved before reaching the shared
                        // tracker. Example: 800 of 1000 bytes copied shows as 400 of the move.
                        var copyProgress = new Progress<ITransferProgress>(p =>
                        {
                            if (p.Status == TransferProgressStatus.Transfering)
                            {
                                // Map copy progress to 0-50% of total move progress
                                long copyBytes = (long)(p.Bytes * 0.5);
                                progressTracker.ReportProgress(copyBytes);
                            }
                        });

                        await CopyFileAsync(account, sourceBucket, sourceKey, destBucket, destKey, options, cancellationToken, copyProgress, id);
                        // The copy step already retries on its own inside CopyFileAsync, so a
                        // retryable copy error can be attempted there and again by this loop.
                        copySucceeded = true;
                        // Integer division. Example: a 1001-byte blob reports 500 at the end of
                        // the copy phase.
                        progressTracker.ReportProgress(objectSize / 2); // Mark copy phase as complete (50%)
                        Logger.LogDebug("Copy phase completed for file move: " + sourceKey + " to " + destKey);
                    }

                    // Phase 2: Delete the source file (50-100% progress)
                    // Use safe deletion that separates copy success from move success
                    var deleteProgress = new Progress<ITransferProgress>(p =>
                    {
                        if (p.Status == TransferProgressStatus.Completed)
                        {
                            // Delete completed, report 100% progress
                            progressTracker.ReportCompleted(objectSize);
                        }
                    });

                    // The source is removed only after the copy phase succeeded on this or an
                    // earlier pass.
                    await DeleteObjectAsync(account, sourceBucket, sourceKey, cancellationToken, deleteProgress, id);

                    // Final progress report
                    progressTracker.ReportCompleted(objectSize);
                    Logger.LogDebug("Successfully moved file " + sourceKey + " to " + destKey + (retryCount > 0 ? $" (retry {retryCount})" : ""));
                    return;
                }
                catch (Exception ex)
                {
                    // Kept so the exception thrown after the loop carries the most recent cause.
                    lastException = ex;

                    // If copy succeeded but delete failed, handle specially
                    if (copySucceeded)
                    {
                        // Don't retry the copy part, only retry the delete part
                        bool shouldRetry = false;
                        // Failures from the delete phase arrive wrapped as TorraRixException by
                        // DeleteObjectAsync, so in practice they are classified by the name and
                        // message test in the other branch.
                        if (ex is global::Azure.RequestFailedException azureEx)
                        {
                            shouldRetry = IsRetryableError(azureEx) && !IsUnsupportedOperationError(azureEx) && !IsPermissionError(azureEx);
                        }
                        else
                        {
                            // Non-Azure exceptions are judged by text alone: a type name
                            // containing Http, Network, Socket or Timeout, or a message mentioning
                            // timeout or network, counts as transient.
                            var exceptionType = ex.GetType().Name;
                            shouldRetry = exceptionType.Contains("Http") ||
                                         exceptionType.Contains("Network") ||
                                         exceptionType.Contains("Socket") ||
                                         exceptionType.Contains("Timeout") ||
                                         ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
                                         ex.Message.Contains("network", StringComparison.OrdinalIgnoreCase);
                        }

                        // Retries stop after the third; the counter is only raised here, so the
                        // loop condition and this test agree on the limit.
                        if (shouldRetry && retryCount < 3)
                        {
                            retryCount++;
                            // Backoff doubles from one second, capped at ten: retries 1, 2 and 3
                            // wait 1000, 2000 and 4000 ms. A cancelled delay throws out of the
                            // method directly.
                            int delayMs = Math.Min(1000 * (int)Math.Pow(2, retryCount - 1), 10000);

                            Logger.LogWarning($"Retry {retryCount}/{3} for delete phase of move {sourceKey} after {delayMs}ms delay. Error: {ex.Message}");
                            await Task.Delay(delayMs, cancellationToken);
                        }
                        else
                        {
                            // Copy succeeded but delete failed - this is a partial success
                            // The file now exists in both locations, which is safer than data loss
                            Logger.LogWarning($"Move operation partially completed: file copied to {destKey} but could not delete source {sourceKey}. Error: {ex.Message}");
                            // The method returns normally with the blob present at both keys; only
                            // the warning log records that the source remains.
                            return; // Return success since copy was successful
                        }
                    }
                    else
                    {
                        // Copy failed - handle as retryable if appropriate
                        bool shouldRetry = false;
                        // Same classification as the delete branch. Here the exception usually
                        // comes from CopyFileAsync after its own retries, or from the metadata
                        // lookup inside it.
                        if (ex is global::Azure.RequestFailedException azureEx)
                        {
                            shouldRetry = IsRetryableError(azureEx) && !IsUnsupportedOperationError(azureEx) && !IsPermissionError(azureEx);
                        }
                        else
                        {
                            var exceptionType = ex.GetType().Name;
                            shouldRetry = exceptionType.Contains("Http") ||
                                         exceptionType.Contains("Network") ||
                                         exceptionType.Contains("Socket") ||
                                         exceptionType.Contains("Timeout") ||
                                         ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
                                         ex.Message.Contains("network", StringComparison.OrdinalIgnoreCase);
                        }

                        // Same limit and backoff as the delete branch: 1000, 2000 and 4000 ms for
                        // retries 1 to 3.
                        if (shouldRetry && retryCount < 3)
                        {
                            retryCount++;
                            int delayMs = Math.Min(1000 * (int)Math.Pow(2, retryCount - 1), 10000);

                            Logger.LogWarning($"Retry {retryCount}/{3} for move of {sourceKey} after {delayMs}ms delay. Error: {ex.Message}");
                            await Task.Delay(delayMs, cancellationToken);
                        }
                        else
                        {
                            Logger.LogError($"Failed to copy file {sourceKey} during move after {3} retries: {ex.Message}");
                            // The original exception is rethrown unchanged, so MoveObjectAsync can
                            // still map Azure status codes or pass TorraRixExceptions through.
                            throw;
                        }
                    }
                }
            }

            // If we get here, all retries failed
            throw new TorraRixException($"Failed to move file {sourceKey} after {3} retries", lastException);
        }

        /// <summary>
        /// Helper method to copy a file without source deletion (for use in move operations)
        /// </summary>
        private async Task CopyFileAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, TransferOptions options, CancellationToken cancellationToken, IProgress<ITransferProgress>? progress, string? id = null)
        {
            // Get source blob metadata for progress tracking
            var metadata = await GetObjectMetadata(account, sourceBucket, sourceKey, cancellationToken, id);
            // A missing source stops the copy here, before any retry loop, with the mapped
            // not-found or access exception.
            long objectSize = metadata.Size;

            // This tracker is owned by this call. When invoked from MoveFileAsync its listener is
            // the halving callback rather than the end user.
            var progressTracker = new TransferProgressTracker(objectSize, progress);
            progressTracker.ReportStarting();

            int retryCount = 0;
            Exception? lastException = null;

            // Four attempts at most; if cancellation ends the loop, the TorraRixException after it
            // carries the last error.
            while (retryCount <= 3 && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Use Azure's native copy operation - server-side copy (most efficient)
                    if (objectSize > 100 * 1024 * 1024) // Files larger than 100MB use block copy
                    {
                        // Sources above 104,857,600 bytes (100 × 1024 × 1024) go this way. Both
                        // branches end in the same server-side StartCopyFromUri call, so size only
                        // changes which helper is entered.
                        await MultipartCopyObjectAsync(account, sourceBucket, sourceKey, destBucket, destKey, objectSize, options, cancellationToken, progressTracker, id);
                    }
                    else
                    {
                        await SingleCopyObjectAsync(account, sourceBucket, sourceKey, destBucket, destKey, objectSize, cancellationToken, progressTracker, id);
                    }

                    // No byte-level progress comes from a server-side copy, so the tracker jumps
                    // from Starting straight to Completed with the full size.
                    progressTracker.ReportCompleted(objectSize);
                    Logger.LogDebug("Successfully copied file " + sourceKey + " to " + destKey + (retryCount > 0 ? $" (retry {retryCount})" : ""));
                    return;
                }
                catch (Exception ex)
                {
                    lastException = ex;

                    // Determine if error is retryable
                    bool shouldRetry = false;
                    // A retry needs the status or code to be transient and also not unsupported
                    // and not a permission or not-found error. Example: 503 retries, while 404
                    // fails at once.
                    if (ex is global::Azure.RequestFailedException azureEx)
                    {
                        shouldRetry = IsRetryableError(azureEx) && !IsUnsupportedOperationError(azureEx) && !IsPermissionError(azureEx);
                    }
                    else
                    {
                        // For non-Azure exceptions, retry if they look like transient errors
                        var exceptionType = ex.GetType().Name;
                        // Non-Azure failures are judged by type name and message text only; a
                        // TimeoutException, for instance, matches on "Timeout".
                        shouldRetry = exceptionType.Contains("Http") || 
                                     exceptionType.Contains("Network") || 
                                     exceptionType.Contains("Socket") ||
                                     exceptionType.Contains("Timeout") ||
                                     ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
                                     ex.Message.Contains("network", StringComparison.OrdinalIgnoreCase);
                    }

                    if (shouldRetry && retryCount < 3)
                    {
                        retryCount++;
                        // Delays for retries 1 to 3 are 1000, 2000 and 4000 ms; a cancelled delay
                        // throws OperationCanceledException out of the method.
                        int delayMs = Math.Min(1000 * (int)Math.Pow(2, retryCount - 1), 10000); // Exponential backoff, max 10s

                        Logger.LogWarning($"Retry {retryCount}/{3} for copy of {sourceKey} after {delayMs}ms delay. Error: {ex.Message}");
                        await Task.Delay(delayMs, cancellationToken);
                    }
                    else
                    {
                        Logger.LogError($"Failed to copy file {sourceKey} after {3} retries: {ex.Message}");
                        // Rethrows the original exception so callers can still read its Azure
                        // status code.
                        throw;
                    }
                }
            }

            // If we get here, all retries failed
            throw new TorraRixException($"Failed to copy file {sourceKey} after {3} retries", lastException);
        }

        /// <summary>
        /// Safe single copy operation that throws exceptions on failure
        /// </summary>
        private async Task SafeSingleCopyObjectAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, CancellationToken cancellationToken)
        {
            // The two clients may point at different containers in the same account; the source is
            // referenced only by its URI.
            var sourceClient = CreateClient(account, sourceBucket);
            var destClient = CreateClient(account, destBucket);
            var sourceBlobClient = sourceClient.GetBlobClient(sourceKey);
            var destBlobClient = destClient.GetBlobClient(destKey);

            // The copy runs on the service side from the source URI; no blob data passes through
            // this process.
            var copyOperation = await destBlobClient.StartCopyFromUriAsync(sourceBlobClient.Uri, default, default, default, default, default, cancellationToken);

            // Wait for the copy operation to complete with verification
            await copyOperation.WaitForCompletionAsync(cancellationToken);

            // WaitForCompletionAsync polls the pending copy until the service reports it finished;
            // this check turns a copy that never finished into an exception.
            if (!copyOperation.HasCompleted)
                throw new TorraRixException($"Copy operation did not complete for {sourceKey}");

            // Additional verification: check if destination blob exists
            var destProperties = await destBlobClient.GetPropertiesAsync(null, cancellationToken);
            // A destination properties read follows the copy; a failed read throws
            // RequestFailedException, which callers classify for retry.
            if (destProperties?.Value == null)
            {
                throw new TorraRixException($"Copy verification failed for {sourceKey} - destination blob not found");
            }

            // Note: We skip source blob verification as it can cause deadlocks during nested copy operations
            // The destination creation and matching provider status is sufficient verification
        }

        /// <summary>
        /// Safe multipart copy operation that throws exceptions on failure
        /// </summary>
        private async Task SafeMultipartCopyObjectAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, long objectSize, TransferOptions options, CancellationToken cancellationToken, CopyResult result)
        {
            // For very large files, use the same single copy approach as Azure copy is server-side
            // Azure's copy operation is already optimized for large files
            await SafeSingleCopyObjectAsync(account, sourceBucket, sourceKey, destBucket, destKey, cancellationToken);
        }

        /// <summary>
        /// Helper method for single file server-side copy
        /// </summary>
        private async Task SingleCopyObjectAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, long objectSize, CancellationToken cancellationToken, TransferProgressTracker progressTracker, string? id = null)
        {
            // Reuse the safe copy method
            await SafeSingleCopyObjectAsync(account, sourceBucket, sourceKey, destBucket, destKey, cancellationToken);
        }

        /// <summary>
        /// Helper method for multipart server-side copy
        /// </summary>
        private async Task MultipartCopyObjectAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, long objectSize, TransferOptions options, CancellationToken cancellationToken, TransferProgressTracker progressTracker, string? id = null)
        {
            // For very large files, use the same single copy approach as Azure copy is server-side
            // Azure's copy operation is already optimized for large files
            await SafeSingleCopyObjectAsync(account, sourceBucket, sourceKey, destBucket, destKey, cancellationToken);
        }

        /// <summary>
        /// Helper method to copy folder contents with mixed success/failure reporting
        /// </summary>
        private async Task CopyFolderAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, TransferOptions options, CancellationToken cancellationToken, IProgress<ITransferProgress>? progress = default, string? id = null)
        {
            // Only the source container is needed here; destination clients are built per blob
            // inside SafeSingleCopyObjectAsync.
            var sourceClient = CreateClient(account, sourceBucket);

            // Ensure destination key ends with /
            if (!destKey.EndsWith("/"))
                destKey += "/";

            // List all objects with source prefix and calculate total size
            long totalSize = 0;
            // The whole prefix is listed before copying starts, which yields both the per-blob
            // work list and the byte total for progress. Blobs without a length count as 0.
            List<BlobItem> blobsToCopy = new List<BlobItem>();
            var blobsPageable = sourceClient.GetBlobsAsync(prefix: sourceKey, cancellationToken: cancellationToken);

            await foreach (var blobItem in blobsPageable)
            {
                blobsToCopy.Add(blobItem);
                totalSize += blobItem.Properties.ContentLength ?? 0;
            }

            // An empty prefix, or one with no blobs beneath it, is treated as a missing folder
            // rather than a successful copy of nothing.
            if (blobsToCopy.Count == 0)
            {
                throw new TorraRixNotFoundException($"Source folder not found: {sourceKey}", "NOT_FOUND");
            }

            // Initialize progress tracker for mixed success/failure reporting
            var progressTracker = new TransferProgressTracker(totalSize, progress);
            progressTracker.ReportStarting();

            // Track success/failure for each blob
            var copyResults = new ConcurrentDictionary<string, CopyResult>();
            // Permits equal ConcurrentChunks, so at most that many blob copies run at once; the
            // listing loop below waits for a free permit before starting each task.
            var semaphore = new SemaphoreSlim(options.ConcurrentChunks);
            var tasks = new List<Task>();

            Logger.LogDebug($"Starting folder copy: {blobsToCopy.Count} blobs, total size: {totalSize} bytes");

            // Process each blob with individual error tracking
            foreach (var blob in blobsToCopy)
            {
                // Awaiting here throttles task creation itself, not only execution, so the number
                // of copies in flight never exceeds the permit count.
                await semaphore.WaitAsync(cancellationToken);

                // Each task captures its own blob from the foreach variable, so concurrent tasks
                // never share a key.
                var task = Task.Run(async () =>
                {
                    var result = new CopyResult { SourceKey = blob.Name, Size = blob.Properties.ContentLength ?? 0 };

                    // Calculate relative path from source folder
                    string relativePath = blob.Name.Substring(sourceKey.Length);
                    // The source prefix is stripped and the destination prefix put in its place.
                    // Example: sourceKey "docs/", destKey "archive/" and blob "docs/a/b.txt" give
                    // "archive/a/b.txt".
                    string destinationKey = destKey + relativePath;
                    result.DestinationKey = destinationKey;

                    // Implement retry logic for individual blob copy
                    int retryCount = 0;

                    // Same limit as the file path: one try plus three retries per blob, and
                    // cancellation stops retrying without an exception for that blob.
                    while (retryCount <= 3 && !cancellationToken.IsCancellationRequested)
                    {
                        try
                        {
                            // Records how many retries preceded the attempt now running; after a
                            // success it shows the retry that worked.
                            result.RetryCount = retryCount;

                            // Use safe copy method that throws exceptions
                            await SafeSingleCopyObjectAsync(account, sourceBucket, blob.Name, destBucket, destinationKey, cancellationToken);

                            // Copy successful
                            result.MarkCompleted();

                            // Report progress only after successful copy
                            progressTracker.ReportChunkCompleted((int)(blob.Properties.ContentLength ?? 0));

                            Logger.LogDebug($"Successfully copied {blob.Name} to {destinationKey}" + (retryCount > 0 ? $" (retry {retryCount})" : ""));
                            break; // Success - exit retry loop
                        }
                        catch (Exception ex)
                        {
                            // Set common error information
                            result.MarkFailed(ex);

                            // Check if we should retry
                            bool shouldRetry = false;
                            // The same retry predicate as the file copy; a permission or not-found
                            // error stops at once so one inaccessible blob does not hold up the
                            // batch.
                            if (ex is global::Azure.RequestFailedException azureEx)
                            {
                                shouldRetry = IsRetryableError(azureEx) && !IsUnsupportedOperationError(azureEx) && !IsPermissionError(azureEx);
                            }
                            else
                            {
                                // For non-Azure exceptions, retry if they look like transient errors
                                var exceptionType = ex.GetType().Name;
                                shouldRetry = exceptionType.Contains("Http") || 
                                             exceptionType.Contains("Network") || 
                                             exceptionType.Contains("Socket") ||
                                             exceptionType.Contains("Timeout") ||
                                             ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
                                             ex.Message.Contains("network", StringComparison.OrdinalIgnoreCase);
                            }

                            // Retries for one blob do not block others; this task keeps its
                            // semaphore permit while it waits.
                            if (shouldRetry && retryCount < 3)
                            {
                                retryCount++;
                                // 1000, 2000 and 4000 ms for retries 1, 2 and 3.
                                int delayMs = Math.Min(1000 * (int)Math.Pow(2, retryCount - 1), 10000); // Exponential backoff, max 10s

                                Logger.LogWarning($"Retry {retryCount}/{3} for {blob.Name} after {delayMs}ms delay. Error: {ex.Message}");
                                await Task.Delay(delayMs, cancellationToken);
                            }
                            else
                            {
                                // Non-retryable error or max retries reached
                                if (result.IsUnsupportedOperation)
                                {
                                    // Logging takes the first matching category, in order:
                                    // unsupported, permission, retries exhausted, then any other
                                    // failure.
                                    Logger.LogWarning($"Unsupported operation for {blob.Name}: {ex.Message}");
                                }
                                else if (result.IsPermissionError)
                                {
                                    Logger.LogError($"Permission error copying {blob.Name}: {ex.Message}");
                                }
                                else if (retryCount >= 3)
                                {
                                    Logger.LogError($"Failed to copy {blob.Name} after {3} retries: {ex.Message}");
                                }
                                else if (result.IsRetryableError)
                                {
                                    Logger.LogError($"Failed to copy blob {blob.Name}: {ex.Message}");
                                }
                                else
                                {
                                    Logger.LogError($"Failed to copy blob {blob.Name}: {ex.Message}");
                                }

                                // Don't throw - continue with other blobs for mixed success/failure
                                break; // Exit retry loop
                            }
                        }
                    }

                    // Store result regardless of success/failure
                    copyResults[blob.Name] = result;
                    // The permit is returned only after the result is stored, so once every task
                    // has finished, every blob has an entry in copyResults.
                    semaphore.Release();
                }, cancellationToken);

                // The task list is awaited together below, so copies still running when listing
                // ends are all waited on.
                tasks.Add(task);
            }

            // Wait for all copy operations to complete
            await Task.WhenAll(tasks);

            // Analyze results for mixed success/failure reporting
            var failedCopies = copyResults.Values.Where(r => !r.Success).ToList();
            // Successes and failures are split from the same dictionary, so their counts add up to
            // the number of blobs processed.
            var successfulCopies = copyResults.Values.Where(r => r.Success).ToList();
            var unsupportedCopies = failedCopies.Where(r => r.IsUnsupportedOperation).ToList();
            var permissionFailedCopies = failedCopies.Where(r => r.IsPermissionError).ToList();
            var retryableFailedCopies = failedCopies.Where(r => r.IsRetryableError).ToList();

            // Counts go to the information log whether or not the call throws afterwards.
            Logger.LogInformation($"Copy operation completed: {successfulCopies.Count} successful, {failedCopies.Count} failed out of {blobsToCopy.Count} total blobs");

            if (unsupportedCopies.Any())
            {
                Logger.LogWarning($"Provider does not support some copy operations. Unsupported: {unsupportedCopies.Count} blobs");
            }

            if (permissionFailedCopies.Any())
            {
                Logger.LogWarning($"Permission errors encountered for {permissionFailedCopies.Count} blobs");
            }

            // Checked first: with no successes, the first recorded failure becomes the inner
            // exception whatever its type.
            if (successfulCopies.Count == 0 && failedCopies.Count > 0)
            {
                // Complete failure - no objects were copied successfully
                var firstError = failedCopies.First().Error;
                throw new TorraRixException($"All copy operations failed. Total blobs: {blobsToCopy.Count}", firstError);
            }

            // Check if all failures were permission errors - this should cause immediate failure
            if (permissionFailedCopies.Count == failedCopies.Count && permissionFailedCopies.Any())
            {
                // Reached only with at least one success. If every failure was a permission error,
                // the call still throws. Example: 10 blobs, 7 copied, 3 denied with 403 gives an
                // exception even though 7 copies exist.
                var firstError = permissionFailedCopies.First().Error;
                throw new TorraRixException($"All copy operations failed due to insufficient permissions. Failed blobs: {permissionFailedCopies.Count}", firstError);
            }

            // Mixed failures without that pattern do not throw; the caller sees a normal return
            // and only the logs record the failed blobs.
            if (failedCopies.Any())
            {
                // For partial failures, log them but don't fail the entire operation
                var summaryMessage = $"Partial copy operation completed. Success: {successfulCopies.Count}, Failed: {failedCopies.Count}";
                Logger.LogWarning(summaryMessage);

                // Report completion with only successful copies
                var successfulBytes = successfulCopies.Sum(r => r.Size);
                // Completion reports only the bytes actually copied. Example: blobs of 100, 200
                // and 300 bytes with the 200-byte one failed report 400 of 600.
                progressTracker.ReportCompleted(successfulBytes);
            }
            else
            {
                // All copies successful
                progressTracker.ReportCompleted(totalSize);
            }

            // Logged on every non-throwing path, including partial success.
            Logger.LogDebug($"Copy folder operation completed: {sourceKey} to {destKey} with {successfulCopies.Count}/{blobsToCopy.Count} blobs copied successfully");
        }

        /// <summary>
        /// Helper class to track copy operation results for mixed success/failure reporting
        /// </summary>
        private class CopyResult
        {
            /// <summary>
            /// Each instance records one attempt at a single blob; a separate instance is used for
            /// the delete phase of a move.
            /// </summary>
            public string SourceKey { get; set; } = string.Empty;
            public string DestinationKey { get; set; } = string.Empty;
            public long Size { get; set; }
            public bool Success { get; set; }
            public Exception? Error { get; set; }
            public bool IsUnsupportedOperation { get; set; }
            public bool IsPermissionError { get; set; }
            public bool IsRetryableError { get; set; }
            /// <summary>
            /// Nothing in these methods sets ETag.
            /// </summary>
            public string? ETag { get; set; }
            /// <summary>
            /// Starts at construction, so Duration includes any retry delays before the final
            /// attempt.
            /// </summary>
            public DateTime StartTime { get; set; } = DateTime.UtcNow;
            public DateTime? EndTime { get; set; }
            public int RetryCount { get; set; } = 0;

            /// <summary>
            /// Zero until MarkCompleted or MarkFailed sets EndTime.
            /// </summary>
            public TimeSpan Duration => EndTime?.Subtract(StartTime) ?? TimeSpan.Zero;

            /// <summary>
            /// Only the success flag and end time change; error fields left by an earlier failed
            /// attempt are not cleared.
            /// </summary>
            public void MarkCompleted()
            {
                Success = true;
                EndTime = DateTime.UtcNow;
            }

            /// <summary>
            /// Called on every failed attempt, so after retries these fields describe the last one.
            /// </summary>
            public void MarkFailed(Exception exception)
            {
                Success = false;
                Error = exception;
                EndTime = DateTime.UtcNow;

                // Analyze the exception to determine error type
                if (exception is global::Azure.RequestFailedException azureEx)
                {
                    // The three flags come from the same helpers used for retry decisions.
                    // Non-Azure exceptions leave the flags as they were, so the callers' log
                    // branches fall to the generic messages.
                    IsUnsupportedOperation = AzureCloudProviderService.IsUnsupportedOperationError(azureEx);
                    IsPermissionError = AzureCloudProviderService.IsPermissionError(azureEx);
                    IsRetryableError = AzureCloudProviderService.IsRetryableError(azureEx);
                }
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// The account's AccessKey is used as the storage account name and SecretKey as its key.
        /// </summary>
        private static string CreateConnectionString(ICloudAccount account)
        {
            // An account's ServiceUrl names the blob endpoint (another host, e.g. a local one);
            // without it the account's core.windows.net endpoint is used.
            if (!string.IsNullOrEmpty(account.ServiceUrl))
                return $"AccountName={account.AccessKey};AccountKey={account.SecretKey};BlobEndpoint={account.ServiceUrl}";
            // Without a ServiceUrl, the connection string targets the account on the public Azure
            // blob endpoint over https.
            return $"DefaultEndpointsProtocol=https;AccountName={account.AccessKey};AccountKey={account.SecretKey};EndpointSuffix=core.windows.net";
        }

        /// <summary>
        /// Builds a new client on every call; no connection or credential state is reused between
        /// operations.
        /// </summary>
        private static BlobContainerClient CreateClient(ICloudAccount account, string storageName)
        {
            string connectionString = CreateConnectionString(account);
            return new BlobContainerClient(connectionString, storageName);
        }

        /// <summary>
        /// Checks if an exception indicates an unsupported operation (provider limitation)
        /// </summary>
        private static bool IsUnsupportedOperationError(global::Azure.RequestFailedException ex)
        {
            // Azure-specific indicators of unsupported operations
            if (ex.ErrorCode == "FeatureNotSupported" ||
                ex.ErrorCode == "NotImplemented" ||
                ex.ErrorCode == "UnsupportedOperation" ||
                ex.ErrorCode == "MethodNotAllowed" ||
                ex.Status == 501 || // Not Implemented
                ex.Status == 405)   // Method Not Allowed
            {
                // A match on any of these codes or on status 501 or 405 counts as unsupported,
                // whatever the message says.
                return true;
            }

            // Additional provider-specific checks
            if (ex.ErrorCode == "InvalidOperation")
            {
                // Check if the error message indicates unsupported operations
                if (ex.Message.Contains("not supported", StringComparison.OrdinalIgnoreCase) ||
                    ex.Message.Contains("not implemented", StringComparison.OrdinalIgnoreCase) ||
                    ex.Message.Contains("unsupported", StringComparison.OrdinalIgnoreCase))
                {
                    // InvalidOperation counts only when the message says so, matched without
                    // regard to case.
                    return true;
                }
            }

            // Check for storage account limitations (e.g., Premium Storage doesn't support copy between storage types)
            if (ex.Status == 400)
            {
                // A plain 400 is usually a bad request, so only these two message texts mark it
                // unsupported; other 400s fall through to false.
                if (ex.Message.Contains("operation not supported", StringComparison.OrdinalIgnoreCase) ||
                    ex.Message.Contains("feature not available", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // Anything unmatched is not unsupported; retry is then decided by IsRetryableError and
            // IsPermissionError.
            return false;
        }

        /// <summary>
        /// Checks if an exception indicates an access/permission error
        /// </summary>
        private static bool IsPermissionError(global::Azure.RequestFailedException ex)
        {
            // 404 and ResourceNotFound are grouped with access errors here, so missing blobs or
            // containers are never retried and count as permission failures in folder results.
            return ex.Status == 401 || // Unauthorized
                   ex.Status == 403 || // Forbidden
                   ex.Status == 404 || // Not Found - blob or container doesn't exist
                   ex.ErrorCode == "AuthenticationFailed" ||
                   ex.ErrorCode == "AuthorizationFailure" ||
                   ex.ErrorCode == "InvalidAuthenticationInfo" ||
                   ex.ErrorCode == "AccountIsDisabled" ||
                   ex.ErrorCode == "InsufficientAccountPermissions" ||
                   ex.ErrorCode == "ResourceNotFound";
        }

        /// <summary>
        /// Checks if an exception indicates a retryable error (transient network issues)
        /// </summary>
        private static bool IsRetryableError(global::Azure.RequestFailedException ex)
        {
            // Azure-specific retryable errors
            return ex.Status == 500 || // Internal Server Error
                   ex.Status == 502 || // Bad Gateway
                   ex.Status == 503 || // Service Unavailable
                   ex.Status == 504 || // Gateway Timeout
                   ex.Status == 408 || // Request Timeout
                   ex.ErrorCode == "ServerBusy" ||
                   ex.ErrorCode == "InternalError" ||
                   ex.ErrorCode == "OperationTimedOut" ||
                   ex.ErrorCode == "TooManyRequests" ||
                   ex.Status == 429 || // Too Many Requests

                   // Network-related issues
                   ex.ErrorCode == "RequestTimeout" ||
                   ex.ErrorCode == "ServiceUnavailable";
        }

        /// <summary>
        /// Creates appropriate exception based on Azure error code
        /// </summary>
        internal Exception CreateException(global::Azure.RequestFailedException ex)
        {
            // Check for authentication/authorization errors
            if (ex.Status == 403 || ex.Status == 401)
            {
                // 401 and 403 both become security exceptions carrying the service's error code
                // and the "ACCESS" code.
                return new TorraRixSecurityException("Access denied: " + ex.ErrorCode, ex, "ACCESS");
            }
            else if (ex.Status == 404)
            {
                // Every 404 gets this message, whether the missing resource is a container or a
                // blob.
                return new TorraRixNotFoundException("Container not found: " + ex.ErrorCode, ex, "NOT_FOUND");
            }

            // Other statuses keep the service message with its error code appended, and the
            // original exception as inner exception.
            return new TorraRixException(ex.Message + ": " + ex.ErrorCode, ex);
        }

        /// <summary>
        /// Enhanced method that proper handles mixed success/failure scenarios for folder moves
        /// </summary>
        private async Task MoveFolderSafeAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, TransferOptions options, CancellationToken cancellationToken, IProgress<ITransferProgress>? progress, string? id = null)
        {
            // Runs as two phases: every blob is copied first, then only sources whose copy
            // succeeded are deleted, so a failed copy never loses its source.
            var sourceClient = CreateClient(account, sourceBucket);

            // Ensure source and destination keys end with /
            if (!sourceKey.EndsWith("/"))
            {
                // Both keys get a trailing "/" because MoveObjectAsync routes here when either key
                // has one. Example: "docs" and "archive/" become "docs/" and "archive/".
                sourceKey += "/";
            }

            if (!destKey.EndsWith("/"))
            {
                destKey += "/";
            }

            // List all objects with source prefix and calculate total size
            long totalSize = 0;
            // Listed once, before any copy, so blobs added under the prefix during the move are
            // not included.
            List<BlobItem> blobsToMove = new List<BlobItem>();
            var blobsPageable = sourceClient.GetBlobsAsync(prefix: sourceKey, cancellationToken: cancellationToken);

            await foreach (var blobItem in blobsPageable)
            {
                blobsToMove.Add(blobItem);
                totalSize += blobItem.Properties.ContentLength ?? 0;
            }

            // An empty prefix throws the same not-found exception as CopyFolderAsync, before any
            // progress is reported.
            if (blobsToMove.Count == 0)
            {
                throw new TorraRixNotFoundException($"Source folder not found: {sourceKey}", "NOT_FOUND");
            }

            // Initialize progress tracker
            var progressTracker = new TransferProgressTracker(totalSize, progress);
            // One tracker covers both phases; each blob contributes half its size after the copy
            // and half after the delete.
            progressTracker.ReportStarting();

            // PHASE 1: COPY ALL FILES FIRST
            var copyResults = new ConcurrentDictionary<string, CopyResult>();
            // Keyed by source name like copyResults, which lets the final tally pair each copy
            // with its delete.
            var deleteResults = new ConcurrentDictionary<string, CopyResult>();
            // The same semaphore throttles both phases; all copy tasks finish and return their
            // permits before the delete loop begins.
            var semaphore = new SemaphoreSlim(options.ConcurrentChunks);
            var copyTasks = new List<Task>();

            Logger.LogDebug($"Starting folder move: {blobsToMove.Count} blobs, total size: {totalSize} bytes");

            // Copy all blobs
            foreach (var blob in blobsToMove)
            {
                await semaphore.WaitAsync(cancellationToken);

                var copyTask = Task.Run(async () =>
                {
                    var result = new CopyResult { SourceKey = blob.Name, Size = blob.Properties.ContentLength ?? 0 };

                    // Calculate relative path from source folder
                    string relativePath = blob.Name.Substring(sourceKey.Length);
                    // Same prefix swap as CopyFolderAsync. Example: "docs/a/b.txt" becomes
                    // "archive/a/b.txt".
                    string destinationKey = destKey + relativePath;
                    result.DestinationKey = destinationKey;

                    // Implement retry logic for individual blob copy
                    int retryCount = 0;

                    // One try plus three retries per blob, and the same classification and backoff
                    // as the other copy loops.
                    while (retryCount <= 3 && !cancellationToken.IsCancellationRequested)
                    {
                        try
                        {
                            // Records the retry count of the attempt in progress, so a success
                            // shows which retry worked.
                            result.RetryCount = retryCount;

                            // Use safe copy method that throws exceptions
                            await SafeSingleCopyObjectAsync(account, sourceBucket, blob.Name, destBucket, destinationKey, cancellationToken);

                            // Copy successful
                            result.MarkCompleted();

                            // Report progress
                            progressTracker.ReportChunkCompleted((int)(blob.Properties.ContentLength ?? 0) / 2);

                            Logger.LogDebug($"Successfully copied {blob.Name} to {destinationKey}" + (retryCount > 0 ? $" (retry {retryCount})" : ""));
                            break; // Success - exit retry loop
                        }
                        catch (Exception ex)
                        {
                            // Set common error information
                            result.MarkFailed(ex);

                            // Check if we should retry
                            bool shouldRetry = false;
                            // Not-found and permission errors stop immediately; such a blob is
                            // left at the source and skipped by the delete phase.
                            if (ex is global::Azure.RequestFailedException azureEx)
                            {
                                shouldRetry = IsRetryableError(azureEx) && !IsUnsupportedOperationError(azureEx) && !IsPermissionError(azureEx);
                            }
                            else
                            {
                                // For non-Azure exceptions, retry if they look like transient errors
                                var exceptionType = ex.GetType().Name;
                                shouldRetry = exceptionType.Contains("Http") || 
                                             exceptionType.Contains("Network") || 
                                             exceptionType.Contains("Socket") ||
                                             exceptionType.Contains("Timeout") ||
                                             ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
                                             ex.Message.Contains("network", StringComparison.OrdinalIgnoreCase);
                            }

                            // Backoff of 1000, 2000 and 4000 ms; the permit is held during the
                            // wait.
                            if (shouldRetry && retryCount < 3)
                            {
                                retryCount++;
                                int delayMs = Math.Min(1000 * (int)Math.Pow(2, retryCount - 1), 10000); // Exponential backoff, max 10s

                                Logger.LogWarning($"Retry {retryCount}/{3} for copy of {blob.Name} after {delayMs}ms delay. Error: {ex.Message}");
                                await Task.Delay(delayMs, cancellationToken);
                            }
                            else
                            {
                                // Non-retryable error or max retries reached
                                if (result.IsUnsupportedOperation)
                                {
                                    Logger.LogWarning($"Unsupported operation for copy of {blob.Name}: {ex.Message}");
                                }
                                else if (result.IsPermissionError)
                                {
                                    Logger.LogError($"Permission error copying {blob.Name}: {ex.Message}");
                                }
                                else if (retryCount >= 3)
                                {
                                    Logger.LogError($"Failed to copy {blob.Name} after {3} retries: {ex.Message}");
                                }
                                else if (result.IsRetryableError)
                                {
                                    Logger.LogError($"Failed to copy blob {blob.Name}: {ex.Message}");
                                }
                                else
                                {
                                    Logger.LogError($"Failed to copy blob {blob.Name}: {ex.Message}");
                                }

                                // Don't throw - continue with other blobs for mixed success/failure
                                break; // Exit retry loop
                            }
                        }
                    }

                    // Store result regardless of success/failure
                    copyResults[blob.Name] = result;
                    // Released after storing the result, so copyResults is complete once all copy
                    // tasks finish.
                    semaphore.Release();
                }, cancellationToken);

                copyTasks.Add(copyTask);
            }

            // Wait for all copy operations to complete
            await Task.WhenAll(copyTasks);

            // Analyze copy results
            var failedCopies = copyResults.Values.Where(r => !r.Success).ToList();
            var successfulCopies = copyResults.Values.Where(r => r.Success).ToList();

            Logger.LogInformation($"Copy phase completed: {successfulCopies.Count} successful, {failedCopies.Count} failed out of {blobsToMove.Count} total blobs");

            // With no successful copy nothing is deleted; the move aborts with the first copy
            // error as the cause and the source untouched.
            if (successfulCopies.Count == 0 && failedCopies.Count > 0)
            {
                // Complete copy failure - abort move operation
                var firstError = failedCopies.First().Error;
                // Partial copy failure does not stop here; the delete phase then runs for the
                // blobs that did copy.
                throw new TorraRixException($"All copy operations failed during move. Total blobs: {blobsToMove.Count}", firstError);
            }

            // PHASE 2: DELETE SOURCE FILES
            var deleteTasks = new List<Task>();

            Logger.LogDebug($"Starting delete phase for {successfulCopies.Count} successfully copied blobs");

            // Only successfully copied blobs enter this loop, which keeps the source of any failed
            // copy in place.
            foreach (var successfulCopy in successfulCopies)
            {
                await semaphore.WaitAsync(cancellationToken);

                var deleteTask = Task.Run(async () =>
                {
                    // A fresh record is used for the delete attempt, so the copy record in
                    // copyResults keeps its own success state.
                    var result = new CopyResult { SourceKey = successfulCopy.SourceKey, Size = successfulCopy.Size  };

                    // Implement retry logic for source deletion
                    int retryCount = 0;

                    while (retryCount <= 3 && !cancellationToken.IsCancellationRequested)
                    {
                        try
                        {
                            // DeleteObjectAsync below wraps every failure as TorraRixException, so
                            // the retry test sees only that wrapper's type name and message, not
                            // an Azure status code.
                            result.RetryCount = retryCount;

                            // Delete source blob - only reached if copy succeeded
                            await DeleteObjectAsync(account, sourceBucket, successfulCopy.SourceKey, cancellationToken, null, id);

                            // Deletion successful
                            result.MarkCompleted();

                            // Report progress
                            progressTracker.ReportChunkCompleted((int)successfulCopy.Size / 2);

                            Logger.LogDebug($"Successfully deleted source {successfulCopy.SourceKey}" + (retryCount > 0 ? $" (retry {retryCount})" : ""));
                            break; // Success - exit retry loop
                        }
                        catch (Exception ex)
                        {
                            // Set common error information
                            result.MarkFailed(ex);

                            // Check if we should retry
                            bool shouldRetry = false;
                            // Rarely true in this phase, since DeleteObjectAsync wraps Azure
                            // exceptions before they reach here.
                            if (ex is global::Azure.RequestFailedException azureEx)
                            {
                                shouldRetry = IsRetryableError(azureEx) && !IsUnsupportedOperationError(azureEx) && !IsPermissionError(azureEx);
                            }
                            else
                            {
                                // For non-Azure exceptions, retry if they look like transient errors
                                var exceptionType = ex.GetType().Name;
                                // The wrapper's type name does not contain any of the listed
                                // words, so only a message mentioning timeout or network leads to
                                // a retry.
                                shouldRetry = exceptionType.Contains("Http") || 
                                             exceptionType.Contains("Network") || 
                                             exceptionType.Contains("Socket") ||
                                             exceptionType.Contains("Timeout") ||
                                             ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
                                             ex.Message.Contains("network", StringComparison.OrdinalIgnoreCase);
                            }

                            // Backoff of 1000, 2000 and 4000 ms for delete retries, as in the copy
                            // phase.
                            if (shouldRetry && retryCount < 3)
                            {
                                retryCount++;
                                int delayMs = Math.Min(1000 * (int)Math.Pow(2, retryCount - 1), 10000); // Exponential backoff, max 10s

                                Logger.LogWarning($"Retry {retryCount}/{3} for delete of {successfulCopy.SourceKey} after {delayMs}ms delay. Error: {ex.Message}");
                                await Task.Delay(delayMs, cancellationToken);
                            }
                            else
                            {
                                // Non-retryable error or max retries reached
                                if (result.IsUnsupportedOperation)
                                {
                                    Logger.LogWarning($"Unsupported delete operation for {successfulCopy.SourceKey}: {ex.Message}");
                                }
                                else if (result.IsPermissionError)
                                {
                                    // Delete failures are warnings rather than errors because the
                                    // data already exists at the destination.
                                    Logger.LogWarning($"Permission error deleting {successfulCopy.SourceKey}: {ex.Message} (copy succeeded)");
                                }
                                else if (retryCount >= 3)
                                {
                                    Logger.LogWarning($"Failed to delete {successfulCopy.SourceKey} after {3} retries: {ex.Message} (copy succeeded)");
                                }
                                else if (result.IsRetryableError)
                                {
                                    Logger.LogWarning($"Failed to delete source blob {successfulCopy.SourceKey}: {ex.Message} (copy succeeded)");
                                }
                                else
                                {
                                    Logger.LogWarning($"Failed to delete source blob {successfulCopy.SourceKey}: {ex.Message} (copy succeeded)");
                                }

                                // Don't throw - continue with other blobs for mixed success/failure
                                break; // Exit retry loop
                            }
                        }
                    }

                    // Store result regardless of success/failure
                    deleteResults[successfulCopy.SourceKey] = result;
                    // Returning the permit here lets the next queued delete start.
                    semaphore.Release();
                }, cancellationToken);

                deleteTasks.Add(deleteTask);
            }

            // Wait for all delete operations to complete
            await Task.WhenAll(deleteTasks);

            // Analyze delete results
            var failedDeletes = deleteResults.Values.Where(r => !r.Success).ToList();
            // Counts cover only attempted deletes, that is, successful copies; failed copies
            // appear in neither list.
            var successfulDeletes = deleteResults.Values.Where(r => r.Success).ToList();

            Logger.LogInformation($"Delete phase completed: {successfulDeletes.Count} successful, {failedDeletes.Count} failed out of {successfulCopies.Count} attempted deletes");

            // Determine true success - a move only succeeds if both copy AND delete succeed
            var fullySuccessfulMoves = copyResults.Values.Where(c => c.Success &&
                deleteResults.ContainsKey(c.SourceKey) && deleteResults[c.SourceKey].Success).ToList();

            // Blobs that were copied but whose delete failed or never ran; they exist at both
            // source and destination.
            var copiedButNotDeleted = copyResults.Values.Where(c => c.Success &&
                (!deleteResults.ContainsKey(c.SourceKey) || !deleteResults[c.SourceKey].Success)).ToList();

            // Full success requires every listed blob to be both copied and deleted; the whole
            // total is then reported.
            if (fullySuccessfulMoves.Count == blobsToMove.Count)
            {
                // All objects were successfully moved (copied and deleted)
                Logger.LogInformation($"Move operation completed successfully: all {blobsToMove.Count} blobs moved");
                progressTracker.ReportCompleted(totalSize);
            }
            else if (fullySuccessfulMoves.Count > 0)
            {
                // Partial success - some objects moved, some copied but not deleted, some failed to copy
                var fullyMovedBytes = fullySuccessfulMoves.Sum(r => r.Size);
                var copiedBytes = copiedButNotDeleted.Sum(r => r.Size);
                // Fully moved blobs count in full and copied-only blobs count half. Example: blobs
                // of 100, 200 and 300 bytes with the first two moved and the third only copied
                // report 300 + 150 = 450.
                var showBytes = fullyMovedBytes + (copiedBytes / 2);

                Logger.LogWarning($"Move operation partially completed: {fullySuccessfulMoves.Count} fully moved, {copiedButNotDeleted.Count} copied but not deleted, {failedCopies.Count} failed to copy");

                // Report partial completion
                progressTracker.ReportCompleted(showBytes);

                // For partial success, we don't throw an exception - the caller should check the results
                // But we log detailed information for debugging
            }
            else
            {
                // No objects were successfully moved
                Logger.LogError($"Move operation failed: no objects successfully moved");
                // Also reached when every copy succeeded but every delete failed: all data then
                // exists at both locations, yet the call throws.
                throw new TorraRixException($"Move operation failed: no objects were successfully moved out of {blobsToMove.Count} total");
            }

            // Report information about objects that were copied but not deleted (for cleanup)
            if (copiedButNotDeleted.Any())
            {
                // Logged after both the full and partial outcomes, so the leftover sources can be
                // found and removed by hand.
                Logger.LogWarning($"Warning: {copiedButNotDeleted.Count} objects were copied but could not be deleted from source. " +
                                $"These objects exist in both source and destination.");
            }

            // Logged on every non-throwing path with the count of blobs both copied and deleted.
            Logger.LogDebug($"Move folder operation completed: {sourceKey} to {destKey} with {fullySuccessfulMoves.Count}/{blobsToMove.Count} blobs fully moved");
        }

        #endregion
    }
}
