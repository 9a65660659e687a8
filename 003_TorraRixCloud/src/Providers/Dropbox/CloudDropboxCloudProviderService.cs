using TorraRix.Cloud.Transfer;
using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Log;
using TorraRix.Security;
using Dropbox.Api;
using Dropbox.Api.Files;
using Dropbox.Api.Users;
using Microsoft.Extensions.Logging;
using System;

namespace TorraRix.Cloud.Providers.Dropbox
{
    /// <summary>
    /// Tracks upload progress for single-part and multipart uploads.
    /// </summary>
    internal class UploadProgressTracker
    {
        /// <summary>
        /// Total is fixed at construction; chunk reports do not cap completed bytes at it, so
        /// overlapping or repeated chunk sizes can push Bytes past Size.
        /// </summary>
        private readonly long _totalSize;
        private readonly IProgress<ITransferProgress>? _progress;
        private readonly DateTime _startTime;
        private long _completedBytes;
        /// <summary>
        /// Guards the completed-byte counter and the report that follows, so concurrent chunk
        /// completions each add once and report totals in order.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Gets the total size of the upload.
        /// </summary>
        public long TotalSize => _totalSize;

        /// <summary>
        /// Initializes a new instance of the <see cref="UploadProgressTracker"/> class.
        /// </summary>
        /// <param name="totalSize">The total size of the upload in bytes.</param>
        /// <param name="progress">The progress reporter.</param>
        public UploadProgressTracker(long totalSize, IProgress<ITransferProgress>? progress)
        {
            _totalSize = totalSize;
            _progress = progress;
            _completedBytes = 0;
            // Speed and duration are measured from construction, not from ReportStarting, so any
            // delay before the first report counts toward duration.
            _startTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Reports that the upload is starting.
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
        /// Reports that a chunk has been completed.
        /// </summary>
        /// <param name="chunkSize">The size of the completed chunk in bytes.</param>
        public void ReportChunkCompleted(int chunkSize)
        {
            // The report is raised inside the lock, so a slow progress handler holds up every
            // other chunk completing at the same time.
            lock (_lock)
            {
                _completedBytes += chunkSize;
                double speed = 0;
                var duration = DateTime.UtcNow - _startTime;
                // Zero elapsed time or zero bytes leaves speed at 0 instead of dividing by zero;
                // for example 4,000,000 bytes after 2 seconds gives 2,000,000 bytes per second.
                if (duration.TotalSeconds > 0 && _completedBytes > 0)
                {
                    speed = _completedBytes / duration.TotalSeconds;
                }

                _progress?.Report(new TransferProgress
                {
                    Status = TransferProgressStatus.Transfering,
                    Bytes = _completedBytes,
                    Size = _totalSize,
                    Speed = speed,
                    Duration = duration
                });
            }
        }

        /// <summary>
        /// Reports that the upload has completed.
        /// </summary>
        /// <param name="finalSize">The final size of the uploaded content.</param>
        public void ReportCompleted(long finalSize)
        {
            // Not locked, so this should run after every chunk has reported; it uses the given
            // final size rather than the counted bytes.
            var duration = DateTime.UtcNow - _startTime;
            double speed = 0;
            // Same zero guard as for chunks; a zero-byte upload reports speed 0.
            if (duration.TotalSeconds > 0 && finalSize > 0)
            {
                speed = finalSize / duration.TotalSeconds;
            }

            _progress?.Report(new TransferProgress
            {
                Status = TransferProgressStatus.Completed,
                Bytes = finalSize,
                Size = finalSize,
                Speed = speed,
                Duration = duration
            });
        }
    }

    /// <summary>
    /// Adds user agent and application key and secret to the base provider settings; the
    /// configuration constructor leaves binding and optional validation to the base class.
    /// </summary>
    public class DropboxCloudProviderServiceOptions : CloudProviderServiceOptions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DropboxCloudProviderServiceOptions"/> class.
        /// </summary>
        public DropboxCloudProviderServiceOptions()
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DropboxCloudProviderServiceOptions"/> class.
        /// </summary>

        public DropboxCloudProviderServiceOptions(Microsoft.Extensions.Configuration.IConfiguration config, string configSectionName, bool validate = false) : base(config, configSectionName, validate)
        {

        }

        /// <summary>
        /// Gets or sets the User agent.
        /// </summary>
        /// <value>
        /// The User agent.
        /// </value>
        public string UserAgent { get; set; }

        /// <summary>
        /// Gets or sets the application key.
        /// </summary>
        /// <value>
        /// The application key.
        /// </value>
        public string AppKey { get; set; }

        /// <summary>
        /// Gets or sets the application secret.
        /// </summary>
        /// <value>
        /// The application secret.
        /// </value>
        public string AppSecret { get; set; }
    }

}
