/*
 * Base for cloud storage providers that puts one guard layer in front of each
 * ICloudProviderService operation implemented here. Each explicit interface member rejects null
 * required arguments, refuses the call once the instance is disposed, then hands it to an abstract
 * member of the same name that a concrete provider overrides. Failures other than
 * TorraRixValidationException are wrapped in a TorraRixException carrying an operation message.
 * Rename is the one operation with shared logic: it derives a destination key beside the source
 * key and routes through the provider's move. Disposal happens at most once and delegates cleanup
 * to DisposeProvider.
 */
using TorraRix.Cloud;
using TorraRix.Cloud.Storage;
using TorraRix.Cloud.Transfer;
using TorraRix.Common.Proxy;
using TorraRix.Entities;
using TorraRix.Log;
using TorraRix.Messaging;
using TorraRix.Security;
using TorraRix.Services;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TorraRix.Cloud.Providers
{
    /// <summary>
    /// Abstract base class for cloud provider services (AWS S3, Azure Blob, Google Cloud Storage, etc.).
    /// Implements common interface operations and delegates provider-specific logic to abstract methods.
    /// All interface methods validate parameters and wrap exceptions appropriately.
    /// </summary>
    public abstract class CloudProviderService : CloudServiceBase, ICloudProviderService
    {
        /// <summary>
        /// Set once by Dispose and never cleared; each wrapped operation checks it after its
        /// argument checks and throws a TorraRixValidationException with code "DISPOSED", which the
        /// catch filter lets through unwrapped.
        /// </summary>
        private bool _disposed;

        public CloudProviderService(IUserProvider user = null, ILoggerFactory loggerFactory = null) : base(user, loggerFactory)
        {
        }

        /// <summary>When <c>true</c>, callers may resolve paths via repeated metadata lookups. Override to <c>false</c> for providers with costly listing APIs.</summary>
        public virtual bool SupportsPathMetadataLookup => true;

        /// <inheritdoc/>
        [return: NotLoggable]
        Task<ICloudStorageCollection> ICloudProviderService.GetStorages(ICloudAccount account, bool includeRegion, bool includeSize, string prefix)
        {
            // The null checks run before the disposed check, so a disposed instance called with a
            // null account still reports ArgumentNullException; both checks sit outside the try
            // and are never wrapped.
            if (account == null) throw new ArgumentNullException(nameof(account));

            if (_disposed)
                throw new Error.TorraRixValidationException("Service is disposed.", "DISPOSED");

            // The call inside binds to the protected abstract GetStorages, not back to this
            // member, because an explicit interface implementation cannot be called by its simple
            // name, so there is no recursion.
            try
            {
                // Sizes are only requested together with regions: includeSize true with
                // includeRegion false reaches the provider as false. A null prefix becomes "", so
                // providers never receive null.
                return GetStorages(account, includeRegion, includeSize && includeRegion, prefix ?? "");
            }
            catch (Exception ex) when (ex is not Error.TorraRixValidationException)
            {
                // The provider's task is returned without await, so this catch sees only
                // exceptions thrown before that task is returned; a failure stored inside the task
                // reaches the caller unwrapped. The same holds for every non-async wrapper below.
                throw new Error.TorraRixException("Error getting storage objects", ex, Error.TorraRixExceptionLevel.Error);
            }
        }

        /// <inheritdoc/>
        [return: NotLoggable]
        Task<ICloudStorageObjectCollection> ICloudProviderService.GetStorageObjects(ICloudAccount account, string storageName, string path,
            bool groupKeys, string continuationToken, int count, string id)
        {
            if (account == null) throw new ArgumentNullException(nameof(account));
            if (storageName == null) throw new ArgumentNullException(nameof(storageName));
            if (path == null) throw new ArgumentNullException(nameof(path));

            if (_disposed)
                throw new Error.TorraRixValidationException("Service is disposed.", "DISPOSED");

            try
            {
                // "/" stands for the storage root and is sent as the empty path; any other path,
                // including "" or "folder/", is passed as given.
                path = path == "/" ? string.Empty : path;
                // An empty continuation token becomes null, so a provider only has to test for
                // null to know the listing starts at its first page.
                return GetStorageObjects(account, storageName, path, groupKeys, string.IsNullOrEmpty(continuationToken) ? null : continuationToken, count, id);
            }
            catch (Exception ex) when (ex is not Error.TorraRixValidationException)
            {
                throw new Error.TorraRixException("Error getting storage objects", ex, Error.TorraRixExceptionLevel.Error);
            }
        }

        /// <inheritdoc/>
        Task<Stream> ICloudProviderService.GetObjectStreamAsync(ICloudAccount cloudAccount, string storageName, string key, long start, long end, string id, CancellationToken cancellationToken)
        {
            if (cloudAccount == null) throw new ArgumentNullException(nameof(cloudAccount));
            if (storageName == null) throw new ArgumentNullException(nameof(storageName));
            if (key == null) throw new ArgumentNullException(nameof(key));

            if (_disposed)
                throw new Error.TorraRixValidationException("Service is disposed.", "DISPOSED");

            try
            {
                // start and end are forwarded without range checks; what they mean for the
                // returned stream is left to the provider.
                return GetObjectStreamAsync(cloudAccount, storageName, key, start, end, id, cancellationToken);
            }
            catch (Exception ex) when (ex is not Error.TorraRixValidationException)
            {
                throw new Error.TorraRixException("Error getting object stream", ex, Error.TorraRixExceptionLevel.Error);
            }
        }

        Task<string> ICloudProviderService.GetRegion(ICloudAccount account, string storageName)
        {
            if (account == null) throw new ArgumentNullException(nameof(account));
            if (storageName == null) throw new ArgumentNullException(nameof(storageName));

            if (_disposed)
                throw new Error.TorraRixValidationException("Service is disposed.", "DISPOSED");

            try
            {
                return GetRegion(account, storageName);
            }
            catch (Exception ex) when (ex is not Error.TorraRixValidationException)
            {
                throw new Error.TorraRixException("Error getting region.", ex, Error.TorraRixExceptionLevel.Error);
            }
        }

        /// <inheritdoc/>
        Task<Uri> ICloudProviderService.GenerateDownloadUri(ICloudAccount cloudAccount, string storageName, string key, int expireHours, bool forceToDownload, CancellationToken cancellationToken, string id)
        {
            if (cloudAccount == null) throw new ArgumentNullException(nameof(cloudAccount));
            if (storageName == null) throw new ArgumentNullException(nameof(storageName));
            if (key == null) throw new ArgumentNullException(nameof(key));

            if (_disposed)
                throw new Error.TorraRixValidationException("Service is disposed.", "DISPOSED");

            try
            {
                // expireHours is forwarded exactly as the caller gave it; the 24-hour default on
                // the abstract member applies only when a provider calls that member itself with
                // the argument omitted.
                return GenerateDownloadUri(cloudAccount, storageName, key, expireHours, forceToDownload, cancellationToken, id);
            }
            catch (Exception ex) when (ex is not Error.TorraRixValidationException)
            {
                throw new Error.TorraRixException("Error generate download uri", ex, Error.TorraRixExceptionLevel.Error);
            }
        }

        /// <inheritdoc/>
        Task<Uri> ICloudProviderService.GenerateUploadUri(ICloudAccount cloudAccount, string storageName, string key, int expireHours, string contentType, CancellationToken cancellationToken, string id)
        {
            if (cloudAccount == null) throw new ArgumentNullException(nameof(cloudAccount));
            if (storageName == null) throw new ArgumentNullException(nameof(storageName));
            if (key == null) throw new ArgumentNullException(nameof(key));

            if (_disposed)
                throw new Error.TorraRixValidationException("Service is disposed.", "DISPOSED");

            try
            {
                return GenerateUploadUri(cloudAccount, storageName, key, expireHours, contentType, cancellationToken, id);
            }
            catch (Exception ex) when (ex is not Error.TorraRixValidationException)
            {
                throw new Error.TorraRixException("Error generate upload uri", ex, Error.TorraRixExceptionLevel.Error);
            }
        }

        /// <inheritdoc/>
        Task<ObjectMetadata> ICloudProviderService.GetObjectMetadata(ICloudAccount cloudAccount, string storageName, string key, CancellationToken cancellationToken, string id)
        {
            if (cloudAccount == null) throw new ArgumentNullException(nameof(cloudAccount));
            if (storageName == null) throw new ArgumentNullException(nameof(storageName));
            if (key == null) throw new ArgumentNullException(nameof(key));

            if (_disposed)
                throw new Error.TorraRixValidationException("Service is disposed.", "DISPOSED");

            try
            {
                return GetObjectMetadata(cloudAccount, storageName, key, cancellationToken, id);
            }
            catch (Exception ex) when (ex is not Error.TorraRixValidationException)
            {
                throw new Error.TorraRixException("Error get object metadata", ex, Error.TorraRixExceptionLevel.Error);
            }
        }

        /// <inheritdoc/>
        async Task ICloudProviderService.DeleteObjectAsync(ICloudAccount cloudAccount, string storageName, string key, CancellationToken cancellationToken, IProgress<ITransferProgress> progress, string id)
        {
            if (cloudAccount == null) throw new ArgumentNullException(nameof(cloudAccount));
            if (storageName == null) throw new ArgumentNullException(nameof(storageName));
            if (key == null) throw new ArgumentNullException(nameof(key));

            if (_disposed)
                throw new Error.TorraRixValidationException("Service is disposed.", "DISPOSED");

            try
            {
                // Unlike the non-async wrappers, this one awaits the provider, so failures inside
                // the provider's task are wrapped too. Its argument and disposed checks also
                // surface through the returned task rather than as a synchronous throw.
                await DeleteObjectAsync(cloudAccount, storageName, key, cancellationToken, progress, id);
            }
            catch (Exception ex) when (ex is not Error.TorraRixValidationException)
            {
                throw new Error.TorraRixException("Error delete object", ex, Error.TorraRixExceptionLevel.Error);
            }
        }

        /// <inheritdoc/>
        async Task<ObjectMetadata> ICloudProviderService.CreateFolderAsync(ICloudAccount cloudAccount, string storageName, string path, string folderName, CancellationToken cancellationToken, string id)
        {
            if (cloudAccount == null) throw new ArgumentNullException(nameof(cloudAccount));
            if (storageName == null) throw new ArgumentNullException(nameof(storageName));
            if (path == null) throw new ArgumentNullException(nameof(path));
            if (folderName == null) throw new ArgumentNullException(nameof(folderName));

            if (_disposed)
                throw new Error.TorraRixValidationException("Service is disposed.", "DISPOSED");

            try
            {
                // Awaited as well, so any provider failure other than a validation exception
                // reaches the caller as a TorraRixException with the message "Error create
                // folder".
                return await CreateFolderAsync(cloudAccount, storageName, path, folderName, cancellationToken, id);
            }
            catch (Exception ex) when (ex is not Error.TorraRixValidationException)
            {
                throw new Error.TorraRixException("Error create folder", ex, Error.TorraRixExceptionLevel.Error);
            }
        }

        /// <inheritdoc/>
        Task<ObjectMetadata> ICloudProviderService.UploadObjectAsync(ICloudAccount cloudAccount, string storageName, string key, Stream stream, TransferOptions options, CancellationToken cancellationToken, IProgress<ITransferProgress> progress, string id, string name)
        {
            if (cloudAccount == null) throw new ArgumentNullException(nameof(cloudAccount));
            if (storageName == null) throw new ArgumentNullException(nameof(storageName));
            if (key == null) throw new ArgumentNullException(nameof(key));

            if (_disposed)
                throw new Error.TorraRixValidationException("Service is disposed.", "DISPOSED");

            try
            {
                // stream is not null-checked here; whether a null stream is accepted is up to the
                // provider's UploadObjectAsync.
                return UploadObjectAsync(cloudAccount, storageName, key, stream, options, cancellationToken, progress, id, name);
            }
            catch (Exception ex) when (ex is not Error.TorraRixValidationException)
            {
                throw new Error.TorraRixException("Error get object metadata", ex, Error.TorraRixExceptionLevel.Error);
            }
        }

        /// <inheritdoc/>
        Task<ObjectMetadata> ICloudProviderService.CopyObjectAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, TransferOptions options, CancellationToken cancellationToken, IProgress<ITransferProgress> progress, string id, string name, string destId = null)
        {
            if (account == null) throw new ArgumentNullException(nameof(account));
            if (sourceBucket == null) throw new ArgumentNullException(nameof(sourceBucket));
            if (sourceKey == null) throw new ArgumentNullException(nameof(sourceKey));
            if (destBucket == null) throw new ArgumentNullException(nameof(destBucket));
            if (destKey == null) throw new ArgumentNullException(nameof(destKey));

            if (_disposed)
                throw new Error.TorraRixValidationException("Service is disposed.", "DISPOSED");

            try
            {
                // destId is forwarded unchanged, so the provider decides what a null destination
                // id means.
                return CopyObjectAsync(account, sourceBucket, sourceKey, destBucket, destKey, options, cancellationToken, progress, id, name, destId);
            }
            catch (Exception ex) when (ex is not Error.TorraRixValidationException)
            {
                throw new Error.TorraRixException("Error copying object", ex, Error.TorraRixExceptionLevel.Error);
            }
        }

        /// <inheritdoc/>
        Task ICloudProviderService.MoveObjectAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, TransferOptions options, CancellationToken cancellationToken, IProgress<ITransferProgress> progress, string id, string name, string destId = null)
        {
            if (account == null) throw new ArgumentNullException(nameof(account));
            if (sourceBucket == null) throw new ArgumentNullException(nameof(sourceBucket));
            if (sourceKey == null) throw new ArgumentNullException(nameof(sourceKey));
            if (destBucket == null) throw new ArgumentNullException(nameof(destBucket));
            if (destKey == null) throw new ArgumentNullException(nameof(destKey));

            if (_disposed)
                throw new Error.TorraRixValidationException("Service is disposed.", "DISPOSED");

            try
            {
                // Same forwarding as the copy wrapper; the move itself, including any
                // copy-then-delete steps, is entirely the provider's.
                return MoveObjectAsync(account, sourceBucket, sourceKey, destBucket, destKey, options, cancellationToken, progress, id, name, destId);
            }
            catch (Exception ex) when (ex is not Error.TorraRixValidationException)
            {
                throw new Error.TorraRixException("Error moving object", ex, Error.TorraRixExceptionLevel.Error);
            }
        }

        /// <inheritdoc/>
        public virtual Task RenameObjectAsync(ICloudAccount account, string bucket, string sourceKey, string newName, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null)
        {
            // Only direct callers reach this branch, because the interface wrapper rejects a null
            // source key; newName is then used as the whole destination key. Calling this public
            // method directly also skips the wrapper's disposed check.
            if (sourceKey is null)
                return MoveObjectAsync(account, bucket, sourceKey, bucket, newName, options, cancellationToken, progress, id, newName, null);

            // A trailing slash marks a folder key: it is stripped to find the parent and put back
            // on the result. For "docs/old/" renamed to "new", trimmed is "docs/old", the last
            // slash is at index 4, parent is "docs", and the destination is "docs/new/".
            bool trailing = sourceKey.EndsWith("/", StringComparison.Ordinal);
            // TrimEnd removes every trailing slash, so "a//" trims to "a" while only one slash is
            // added back.
            string trimmed = trailing ? sourceKey.TrimEnd('/') : sourceKey;
            int slash = trimmed.LastIndexOf('/');
            string parent = slash < 0 ? string.Empty : trimmed.Substring(0, slash);
            // A key with no slash, such as "old.txt", has an empty parent, so the new name alone,
            // "new.txt", becomes the destination key.
            string destKey = parent.Length == 0 ? newName : parent + "/" + newName;
            if (trailing) destKey += "/";
            // The move stays inside the same bucket, passes newName as the display name and leaves
            // destId null, so a rename costs whatever the provider's move costs.
            return MoveObjectAsync(account, bucket, sourceKey, bucket, destKey, options, cancellationToken, progress, id, newName, null);
        }

        /// <inheritdoc/>
        Task ICloudProviderService.RenameObjectAsync(ICloudAccount account, string bucket, string sourceKey, string newName, TransferOptions options, CancellationToken cancellationToken, IProgress<ITransferProgress> progress, string id)
        {
            if (account == null) throw new ArgumentNullException(nameof(account));
            if (bucket == null) throw new ArgumentNullException(nameof(bucket));
            if (sourceKey == null) throw new ArgumentNullException(nameof(sourceKey));
            if (newName == null) throw new ArgumentNullException(nameof(newName));

            if (_disposed)
                throw new Error.TorraRixValidationException("Service is disposed.", "DISPOSED");

            try
            {
                // Dispatches to the public virtual RenameObjectAsync, so a provider that overrides
                // it replaces the key derivation and still keeps these checks.
                return RenameObjectAsync(account, bucket, sourceKey, newName, options, cancellationToken, progress, id);
            }
            catch (Exception ex) when (ex is not Error.TorraRixValidationException)
            {
                throw new Error.TorraRixException("Error renaming object", ex, Error.TorraRixExceptionLevel.Error);
            }
        }

        [NotInterceptable]
        void IDisposable.Dispose()
        {
            // DisposeProvider runs at most once. _disposed is set first, so the instance counts as
            // disposed even if DisposeProvider throws, and later calls do nothing.
            if (!_disposed)
            {
                _disposed = true;
                DisposeProvider();
            }
        }

        /// <summary>
        /// Provider cleanup hook, called only from Dispose; the Wasabi provider's implementation is
        /// empty.
        /// </summary>
        protected abstract void DisposeProvider();

        /// <summary>
        /// Provider-specific implementation of <see cref="ICloudProviderService.GetStorages"/>.
        /// </summary>
        [return: NotLoggable]
        protected abstract Task<ICloudStorageCollection> GetStorages(ICloudAccount cloudAccount, bool includeRegion = true, bool includeSize = true, string prefix = null);

        /// <summary>
        /// Provider-specific implementation of <see cref="ICloudProviderService.GetStorageObjects"/>.
        /// </summary>
        [return: NotLoggable]
        protected abstract Task<ICloudStorageObjectCollection> GetStorageObjects(ICloudAccount cloudAccount, string storageName, string path, bool groupKeys = true, string continuationToken = null, int count = 1000, string id = null);
        /// <summary>
        /// Protected, so outside code reaches these only through the guarded interface wrappers;
        /// their default values apply only when a provider calls them itself.
        /// </summary>
        protected abstract Task<Stream> GetObjectStreamAsync(ICloudAccount cloudAccount, string storageName, string key, long start, long end, string id = null, CancellationToken cancellationToken = default);
        protected abstract Task<Uri> GenerateDownloadUri(ICloudAccount cloudAccount, string storageName, string key, int expireHours = 24, bool forceToDownload = false, CancellationToken cancellationToken = default, string id = null);
        protected abstract Task<Uri> GenerateUploadUri(ICloudAccount cloudAccount, string storageName, string key, int expireHours = 24, string contentType = null, CancellationToken cancellationToken = default, string id = null);
        protected abstract Task<ObjectMetadata> GetObjectMetadata(ICloudAccount cloudAccount, string storageName, string key, CancellationToken cancellationToken = default, string id = null);
        protected abstract Task DeleteObjectAsync(ICloudAccount cloudAccount, string storageName, string key, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null);

        /// <summary>
        /// Creates a folder named <c>folderName</c> under <c>path</c>.
        /// </summary>
        protected abstract Task<ObjectMetadata> CreateFolderAsync(ICloudAccount cloudAccount, string storageName, string path, string folderName, CancellationToken cancellationToken = default, string id = null);
        /// <summary>
        /// Besides serving the wrapper, the Wasabi provider calls this from CreateClient to choose
        /// a regional endpoint.
        /// </summary>
        protected abstract Task<string> GetRegion(ICloudAccount account, string storageName);

        /// <summary>
        /// Copy, upload and move are public, so callers holding the concrete type can invoke them
        /// directly and skip the wrappers' null and disposed checks. RenameObjectAsync reaches
        /// MoveObjectAsync this way.
        /// </summary>
        public abstract Task<ObjectMetadata> CopyObjectAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null, string name = null, string destId = null);
        [return: NotLoggable]
        public abstract Task<ObjectMetadata> UploadObjectAsync(ICloudAccount account, string storageName, string key, Stream stream, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null, string name = null);
        public abstract Task MoveObjectAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null, string name = null, string destId = null);

    }
}
