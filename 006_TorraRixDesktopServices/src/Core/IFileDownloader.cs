using TorraRix.Cloud.Transfer;
using TorraRix.Desktop.Services.Models;
using TorraRix.Log;
using TorraRix.Servives;

namespace TorraRix.Desktop.Services.Core
{
    /// <summary>
    /// Implements a file transfer (<see cref="FileTransferMode.Download"/>) service that downloads objects from a
    /// cloud drive and stores their data with their meta-information locally.
    /// </summary>
    public interface IFileDownloader : IFileTransferBase, ICloudInfoProvider, ILoggable, IProgressibleRunnableService<FileTransferProgress>
    {
        /// <summary>
        /// Download settings kept apart from the shared TransferOptions.
        /// </summary>
        FileDownloaderOptions DownloadOptions { get; }

    }
}
