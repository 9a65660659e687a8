/*
 * Holds the shapes of data read from Google Drive responses, plus a helper that reports upload
 * progress. The Newtonsoft attributes map the API's camelCase keys onto the drive list, about and
 * quota types, and the page token fields let a caller request the next page. UploadProgressTracker
 * turns byte counts into TransferProgress reports: one starting report, one report per finished
 * chunk with a running total, and a final completed report. All of them are timed from when the
 * tracker was built.
 */
using System.Net.Http.Headers;
using TorraRix.Cloud.Transfer;
using Newtonsoft.Json;

namespace TorraRix.Cloud.Providers.GoogleDrive
{
    public class GoogleDriveChildrenResponse
    {
        public List<GoogleDriveCloudProviderService.GoogleDriveItem>? Files { get; set; }
        public string? NextPageToken { get; set; }
    }

    public class GoogleDriveCredentials
    {
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; set; }
        public DateTime ExpiryTime { get; set; }
    }

    /// <summary>
    /// Tracks and reports upload progress for Google Drive resumable uploads.
    /// </summary>
    internal class UploadProgressTracker
    {
        private readonly long _totalSize;
        private readonly IProgress<ITransferProgress>? _progress;
        private readonly DateTime _startTime;
        private readonly object _lock = new object();

        /// <summary>
        /// Running total of uploaded bytes, changed only inside the lock so that concurrent chunk
        /// reports never lose an addition.
        /// </summary>
        private long _completedBytes;

        public long TotalSize => _totalSize;

        public UploadProgressTracker(long totalSize, IProgress<ITransferProgress>? progress)
        {
            _totalSize = totalSize;
            _progress = progress;
            _completedBytes = 0;
            _startTime = DateTime.UtcNow;
        }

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

        public void ReportChunkCompleted(int chunkSize)
        {
            lock (_lock)
            {
                _completedBytes += chunkSize;

                double speed = 0;
                var duration = DateTime.UtcNow - _startTime;
                // Avoids dividing by zero when no time has passed. For example, 4 MiB done after 2
                // seconds gives a speed of 2,097,152 bytes per second.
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
        /// Reports finalSize as both bytes and size, so the completed report's bytes always equal
        /// its size, even if that differs from the size given at construction. It reads no shared
        /// mutable state, so it takes no lock.
        /// </summary>
        public void ReportCompleted(long finalSize)
        {
            var duration = DateTime.UtcNow - _startTime;
            double speed = 0;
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

    public class GoogleDrivesResponse
    {
        [JsonProperty("drives")]
        public List<GoogleDriveInfo>? Drives { get; set; }

        [JsonProperty("nextPageToken")]
        public string? NextPageToken { get; set; }
    }

    public class GoogleDriveAbout
    {
        [JsonProperty("storageQuota")]
        public GoogleDriveStorageQuota? StorageQuota { get; set; }
    }

    public class GoogleDriveStorageQuota
    {
        /// <summary>
        /// Nullable, so a quota field that is absent from the response stays null instead of
        /// reading as zero.
        /// </summary>
        [JsonProperty("limit")]
        public long? Limit { get; set; }

        [JsonProperty("usage")]
        public long? Usage { get; set; }

        [JsonProperty("usageInDrive")]
        public long? UsageInDrive { get; set; }
    }
}
