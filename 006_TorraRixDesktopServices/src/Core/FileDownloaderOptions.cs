using System;

namespace TorraRix.Desktop.Services.Core
{
    /// <summary>
    /// Contains configuration options for a file downloader operation.
    /// </summary>
    public record struct FileDownloaderOptions
    {
        /// <summary>
        /// Gets an optional progress reporter.
        /// </summary>
        public IProgress<FileTransferProgress>? Progress { get; init; }
    }
}
