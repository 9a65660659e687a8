using TorraRix.Cloud.Transfer;

namespace TorraRix.Cloud.Providers.Azure;

/// <summary>
/// Tracks progress of Azure Storage transfers and reports to IProgress.
/// </summary>
public class TransferProgressTracker
{
    private readonly long _totalSize;
    private readonly IProgress<ITransferProgress>? _progress;
    private readonly DateTime _startTime;
    private long _completedBytes;
    private DateTime _lastProgressTime;
    /// <summary>
    /// Guards _completedBytes and _lastProgressTime, because the progress callbacks may arrive from
    /// several threads at once.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Gets the total size of the transfer.
    /// </summary>
    public long TotalSize => _totalSize;

    /// <summary>
    /// Initializes a new instance of the TransferProgressTracker class.
    /// </summary>
    /// <param name="totalSize">Total size in bytes</param>
    /// <param name="progress">Progress reporter</param>
    public TransferProgressTracker(long totalSize, IProgress<ITransferProgress>? progress)
    {
        _totalSize = totalSize;
        _progress = progress;
        _completedBytes = 0;
        // Speed and Duration are always measured from this point, so they are averages over the
        // whole transfer, not rates since the last report.
        _startTime = DateTime.UtcNow;
        _lastProgressTime = _startTime;
    }

    /// <summary>
    /// Reports that a transfer is starting.
    /// </summary>
    public void ReportStarting()
    {
        // Report initial starting state
        _progress?.Report(new TransferProgress
        {
            Status = TransferProgressStatus.Starting,
            Size = _totalSize,
            Speed = 0,
            Duration = TimeSpan.Zero
        });
    }

    /// <summary>
    /// Reports that bytes have been uploaded/downloaded.
    /// Thread-safe. Called from Azure SDK's progress handler.
    /// </summary>
    public void ReportProgress(long bytes)
    {
        // The check and the store below must be atomic, or two callers could both pass the check
        // and a smaller count could overwrite a larger one.
        lock (_lock)
        {
            // Only update if this is new progress
            if (bytes <= _completedBytes)
                return;

            // The value is a running total, not a delta: a report of 3000 after 2000 sets the
            // count to 3000 rather than 5000.
            _completedBytes = bytes;

            var now = DateTime.UtcNow;
            var speed = 0.0;

            var elapsed = now - _startTime;
            // On the first tick elapsed can be zero, so speed stays 0 instead of dividing by zero.
            if (elapsed.TotalSeconds > 0 && _completedBytes > 0)
            {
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

            _lastProgressTime = now;
        }
    }

    /// <summary>
    /// Reports that a chunk was completed.
    /// Thread-safe. Use this for chunk-based progress reporting in blockwise uploads/downloads.
    /// </summary>
    /// <param name="chunkSize">Size of the completed chunk in bytes</param>
    public void ReportChunkCompleted(int chunkSize)
    {
        lock (_lock)
        {
            // Unlike ReportProgress, this adds to the count and does no ordering check; mixing
            // both methods on one tracker would combine a total with deltas.
            _completedBytes += chunkSize;

            var now = DateTime.UtcNow;
            var speed = 0.0;

            var elapsed = now - _startTime;
            if (elapsed.TotalSeconds > 0 && _completedBytes > 0)
            {
                // A worked example: 10,485,760 bytes after 4 s gives 2,621,440 bytes per second.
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

            _lastProgressTime = now;
        }
    }

    /// <summary>
    /// Reports that the transfer completed.
    /// </summary>
    public void ReportCompleted(long finalSize)
    {
        // This runs without the lock, and it reports finalSize as both Bytes and Size, ignoring
        // _totalSize.
        var duration = DateTime.UtcNow - _startTime;
        var speed = 0.0;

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
