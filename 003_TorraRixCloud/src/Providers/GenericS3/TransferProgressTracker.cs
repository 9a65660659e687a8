/*
 * Turns transfer byte counts into reports for an optional progress listener, which may be null.
 * Callers report starting, then each finished chunk, then completion with the final size. Speed is
 * bytes so far divided by time since construction, an average rather than a per-chunk rate.
 */
using TorraRix.Cloud.Transfer;

namespace TorraRix.Cloud.Providers.GenericS3;

internal class TransferProgressTracker
{
    /// <summary>
    /// Guards the running total so concurrent chunk reports neither lose updates nor report totals
    /// out of order.
    /// </summary>
    private readonly object _lock = new object();
    private readonly long _totalSize;
    private readonly IProgress<ITransferProgress>? _progress;
    private readonly DateTime _startTime;
    private long _bytesTransferred = 0;
    private DateTime _lastProgressTime;

    public long TotalSize => _totalSize;

    public TransferProgressTracker(long totalSize, IProgress<ITransferProgress>? progress)
    {
        _totalSize = totalSize;
        _progress = progress;
        _bytesTransferred = 0;
        _startTime = DateTime.UtcNow;
        _lastProgressTime = _startTime;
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

    /// <summary>
    /// Adds the chunk and reports the cumulative total; e.g. chunks of 5 MB and 3 MB, reported 2 s
    /// after start, give 8 MB at 4 MB/s.
    /// </summary>
    public void ReportChunkCompleted(int chunkSize)
    {
        lock (_lock)
        {
            _bytesTransferred += chunkSize;
            
            double speed = 0;
            
            var now = DateTime.UtcNow;
            var duration = now - _startTime;
            
            if (duration.TotalSeconds > 0 && _bytesTransferred > 0)
            {
                speed = _bytesTransferred / duration.TotalSeconds;
            }
            
            _progress?.Report(new TransferProgress
            {
                Status = TransferProgressStatus.Transfering,
                Bytes = _bytesTransferred,
                Size = _totalSize,
                Speed = speed,
                Duration = duration
            });
            
            _lastProgressTime = now;
        }
    }

    /// <summary>
    /// Uses finalSize for both bytes and size, so it need not match the constructor's total; zero
    /// size or zero elapsed time gives speed 0.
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
