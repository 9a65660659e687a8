/*
 * Reports an upload's progress to an optional IProgress: a Starting event, then Transfering events
 * as the byte count grows, then a Completed event. ReportProgress takes a running total, not a
 * delta, and its lock keeps the stored count rising when callers on several threads report at
 * once. Speed is the average in bytes per second since construction, not the current rate.
 */
using TorraRix.Cloud.Transfer;

namespace TorraRix.Cloud.Providers.OneDrive;

/// <summary>
/// Tracks upload progress and reports it with speed and duration.
/// </summary>
internal class UploadProgressTracker
{
    private readonly long _totalSize;
    private readonly IProgress<ITransferProgress>? _progress;
    private readonly DateTime _startTime;
    private long _completedBytes;
    private readonly object _lock = new();

    public long TotalSize => _totalSize;

    public UploadProgressTracker(long totalSize, IProgress<ITransferProgress>? progress)
    {
        _totalSize = totalSize;
        _progress = progress;
        _completedBytes = 0;
        // The clock starts here, so Duration and Speed also count any time before ReportStarting
        // is called.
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

    public void ReportProgress(long bytes)
    {
        lock (_lock)
        {
            // Only report forward progress
            if (bytes <= _completedBytes)
                return;

            // Equal or lower totals were dropped above, so reports never go back: 5 MB then 4 MB
            // yields only the 5 MB report.
            _completedBytes = bytes;

            double speed = 0;
            var elapsed = DateTime.UtcNow - _startTime;
            if (elapsed.TotalSeconds > 0 && _completedBytes > 0)
            {
                // Example: 10,000,000 bytes after 4 seconds gives 2,500,000 bytes per second.
                speed = _completedBytes / elapsed.TotalSeconds;
            }

            _progress?.Report(new TransferProgress
            {
                Status = TransferProgressStatus.Transfering,
                Bytes = _completedBytes,
                Size = _totalSize,
                Speed = speed,
                Duration = elapsed
            });
        }
    }

    public void ReportCompleted(long finalSize)
    {
        // Unlike ReportProgress, this takes no lock and ignores _completedBytes; both Bytes and
        // Size come from finalSize, not _totalSize.
        var elapsed = DateTime.UtcNow - _startTime;
        double speed = 0;
        if (elapsed.TotalSeconds > 0 && finalSize > 0)
        {
            speed = finalSize / elapsed.TotalSeconds;
        }

        _progress?.Report(new TransferProgress
        {
            Status = TransferProgressStatus.Completed,
            Bytes = finalSize,
            Size = finalSize,
            Speed = speed,
            Duration = elapsed
        });
    }
}
