/*
 * Turns raw byte counts into ITransferProgress reports with an average speed measured from when
 * the tracker was created. Callers are expected to call ReportStarting, then ReportProgress with
 * cumulative byte counts, then ReportCompleted. When the progress sink is null, every report is a
 * no-op. Only ReportProgress takes the lock, so it alone is guarded against concurrent callers.
 */
using System;
using System.Collections.Concurrent;
using System.Dynamic;
using System.Net.Http;
using System.Net.Http.Headers;
using Box.V2.Exceptions;
using TorraRix;
using TorraRix.Cloud;
using TorraRix.Cloud.Providers.Box;
using TorraRix.Cloud.Transfer;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Box.V2;
using Box.V2.Config;
using Box.V2.Models;
using Box.V2.Request;
using TorraRix.Entities;
using TorraRix.Security;
using Microsoft.Extensions.Logging;

namespace TorraRix.Cloud.Providers.Box;

// Helper class for tracking transfer progress
internal class TransferProgressTracker
{
    private readonly long _totalSize;
    private readonly IProgress<ITransferProgress>? _progress;
    private readonly object _lock = new object();
    private readonly DateTime _startTime;
    private long _completedBytes;

    public long TotalSize => _totalSize;

    public TransferProgressTracker(long totalSize, IProgress<ITransferProgress>? progress)
    {
        _totalSize = totalSize;
        _progress = progress;
        _completedBytes = 0;
        // The clock starts at construction, not at ReportStarting, so Duration and speed include
        // any delay before the first report.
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
            // The argument is a running total. A value not above the last one is dropped, so
            // duplicate or out-of-order callbacks never move progress backwards; 500 after 800 is
            // ignored.
            if (bytes > _completedBytes)
            {
                _completedBytes = bytes;

                // Calculate speed based on elapsed time
                double speed = 0;
                var elapsed = DateTime.UtcNow - _startTime;
                if (elapsed.TotalSeconds > 0 && _completedBytes > 0)
                {
                    // This is the average over the whole transfer, not the current rate:
                    // 10,000,000 bytes after 4 seconds gives 2,500,000 bytes per second.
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
    }

    /// <summary>
    /// Reports finalSize as both Bytes and Size and ignores the constructor total and the last
    /// tracked count.
    /// </summary>
    public void ReportCompleted(long finalSize)
    {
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
