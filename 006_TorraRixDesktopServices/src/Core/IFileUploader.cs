using TorraRix.Desktop.Services.Models;
using TorraRix.Log;
using TorraRix.Servives;

namespace TorraRix.Desktop.Services.Core
{
    /// <summary>
    /// Provides a service for managing file upload operations to a cloud drive
    /// (<see cref="FileTransferMode.Upload"/>).
    /// </summary>
    public interface IFileUploader : IFileTransferBase
    {
        /// <summary>
        /// Upload settings kept apart from the shared TransferOptions that IFileTransferBase
        /// inherits.
        /// </summary>
        FileUploaderOptions UploadOptions { get; }

        /// <summary>
        /// Creates a folder record in the cloud for a local folder.
        /// </summary>
        /// <param name="localPath">The local path to the empty folder to create in the cloud.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        Task CreateCloudFolderAsync(string localPath, CancellationToken cancellationToken);

        /// <summary>
        /// Cancels an upload that's already in flight for a specific local path.
        /// Returns false when no in-flight upload is registered.
        /// </summary>
        /// <param name="path">The full local path of the in-flight upload.</param>
        bool CancelInFlightUpload(string path);
    }
}
