using TorraRix.Cloud.Transfer;
using TorraRix.Desktop.Services.Models;
using System;

namespace TorraRix.Desktop.Services.Core
{
    /// <summary>
    /// Represents the progress of a file transfer operation, including transfer status, file path, bytes transferred, and more.
    /// </summary>
    public struct FileTransferProgress : ITransferProgress
    {
        /// <summary>
        /// Gets or initializes the identifier of the transfer operation the item belongs to.
        /// </summary>
        public string TransferId { get; init; }


        /// <summary>
        /// Gets or initializes the mode of the data transfer operation.
        /// </summary>
        public FileTransferMode TransferMode { get; init; }

        /// <summary>
        /// Gets or initializes the status of the transfer for a given item.
        /// </summary>
        public TransferProgressStatus Status { get; init; }

        /// <summary>
        /// Gets or initializes the storage type associated with the progress item.
        /// </summary>
        public StorageType StorageType { get; init; }

        /// <summary>
        /// Gets or initializes the file path of the file being transferred.
        /// </summary>
        public string Path { get; init; }

        /// <summary>
        /// Gets or initializes the number of bytes transferred for the current file.
        /// </summary>
        public long Bytes { get; init; }

        /// <summary>
        /// Gets or initializes the expected file size in bytes.
        /// </summary>
        public long Size { get; init; }

        /// <summary>
        /// Gets or initializes any exception that occurred during the transfer operation.
        /// </summary>
        public Exception Exception { get; init; }

        /// <summary>
        /// Gets or initializes the current transfer speed.
        /// </summary>
        public double Speed { get; init; }

        /// <summary>
        /// Gets or initializes the total transfer duration.
        /// </summary>
        public TimeSpan Duration { get; init; }

        /// <summary>
        /// Gets or initializes the transfer start time in UTC.
        /// </summary>
        public DateTime StartTimeUtc { get; init; }

        /// <summary>
        /// Gets or initializes the progress update time in UTC.
        /// </summary>
        public DateTime ProgressTimeUtc { get; init; }

        /// <summary>
        /// Gets or sets metadata about the cloud storage account associated with this transfer.
        /// </summary>
        public ICloudInfo CloudInfo { get; set; }
    }
}
