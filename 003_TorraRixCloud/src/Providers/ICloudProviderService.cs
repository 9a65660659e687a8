/*
 * Declares the calls every provider service offers on top of ICloudServiceBase: listing storages
 * and their objects, reading byte ranges, looking up region and metadata, generating download and
 * upload URIs, and deleting, creating folders, uploading, copying, moving and renaming objects.
 * Each call takes the ICloudAccount to act for. Most also accept a CancellationToken and an
 * optional id beside the key. Delete, upload, copy, move and rename can report ITransferProgress.
 */
using TorraRix.Cloud.Storage;
using TorraRix.Cloud.Transfer;
using TorraRix.Entities;
using TorraRix.Log;
using TorraRix.Services;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TorraRix.Cloud.Providers
{
    public interface ICloudProviderService : ICloudServiceBase
    {
        bool SupportsPathMetadataLookup { get; }
        
        [return: NotLoggable]
        Task<ICloudStorageCollection> GetStorages(ICloudAccount account, bool includeRegion = true, bool includeSize = true, string prefix = null);

        /// <summary>
        /// Returns a page of objects sized by count, 1000 by default; the returned collection
        /// carries a ContinuationToken matching the continuationToken parameter.
        /// </summary>
        [return: NotLoggable]
        Task<ICloudStorageObjectCollection> GetStorageObjects(ICloudAccount account, string storageName, string path, bool groupKeys = true, string continuationToken = null, int count = 1000, string id = null);

        /// <summary>
        /// Reads the span between the start and end byte positions of one object as a stream.
        /// </summary>
        Task<System.IO.Stream> GetObjectStreamAsync(ICloudAccount cloudAccount, string storageName, string key, long start, long end, string id = null, CancellationToken cancellationToken = default(CancellationToken));

        Task<string> GetRegion(ICloudAccount cloudAccount, string storageName);

        /// <summary>
        /// Both URI generators default expireHours to 24, and the upload one can also set a
        /// contentType.
        /// </summary>
        Task<Uri> GenerateDownloadUri(ICloudAccount cloudAccount, string storageName, string key, int expireHours = 24, bool forceToDownload = false, CancellationToken cancellationToken = default, string id = null);

        Task<Uri> GenerateUploadUri(ICloudAccount cloudAccount, string storageName, string key, int expireHours = 24, string contentType = null, CancellationToken cancellationToken = default, string id = null);

        Task<ObjectMetadata> GetObjectMetadata(ICloudAccount cloudAccount, string storageName, string key, CancellationToken cancellationToken = default, string id = null);
        Task DeleteObjectAsync(ICloudAccount cloudAccount, string storageName, string key, CancellationToken cancellationToken = default,
            IProgress<ITransferProgress> progress = null, string id = null);
        Task<ObjectMetadata> CreateFolderAsync(ICloudAccount cloudAccount, string storageName, string path, string folderName, CancellationToken cancellationToken = default, string id = null);

        /// <summary>
        /// Its result is marked NotLoggable, like the results of both listing calls.
        /// </summary>
        [return: NotLoggable]
        Task<ObjectMetadata> UploadObjectAsync(ICloudAccount account, string storageName, string key, Stream stream, TransferOptions options,
            CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null, string name = null);

        /// <summary>
        /// Copy returns the new object's metadata and takes a separate destId for the target;
        /// MoveObjectAsync below returns no metadata.
        /// </summary>
        Task<ObjectMetadata> CopyObjectAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, TransferOptions options,
            CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null, string name = null, string destId = null);
        Task MoveObjectAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, TransferOptions options,
            CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null, string name = null, string destId = null);
        /// <summary>
        /// Renames within one bucket by newName instead of a full destination key.
        /// </summary>
        Task RenameObjectAsync(ICloudAccount account, string bucket, string sourceKey, string newName, TransferOptions options,
            CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null);
    }
}
