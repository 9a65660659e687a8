/*
 * Extends the provider contract with stream-based upload and download of one object; each returns
 * ObjectMetadata and can report ITransferProgress.
 */
using TorraRix.Cloud.Providers;
using TorraRix.Entities;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TorraRix.Cloud.Transfer
{
    public interface ICloudProviderTransferService : Providers.ICloudProviderService
    {
        /// <summary>
        /// Same signature as the inherited UploadObjectAsync, so it hides it, and one public method
        /// implements both.
        /// </summary>
        Task<ObjectMetadata> UploadObjectAsync(ICloudAccount account, string storageName, string key, Stream stream, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null, string name = null);

        Task<ObjectMetadata> DownloadObjectAsync(ICloudAccount account, string storageName, string key, Stream stream, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null, string name = null);



    }
}
