using TorraRix.Cloud.Transfer;
using TorraRix.Desktop.Services.Models;
using TorraRix.Log;
using TorraRix.Servives;

namespace TorraRix.Desktop.Services.Core
{
    /// <summary>
    /// Implements the shared behaviors of <see cref="IFileDownloader"/> and <see cref="IFileUploader"/>.
    /// Transfers objects between a cloud drive and the local file system.
    /// </summary>
    public interface IFileTransferBase : ICloudInfoProvider, ILoggable, IProgressibleRunnableService<FileTransferProgress>
    {
        /// <summary>
        /// Represents the parameters that control transfers.
        /// </summary>
        TransferOptions TransferOptions { get; set; }
    }
}
