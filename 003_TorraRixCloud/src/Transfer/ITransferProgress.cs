using System;

namespace TorraRix.Cloud.Transfer
{
    /// <summary>
    /// Snapshot reported through IProgress during a transfer.
    /// </summary>
    public interface ITransferProgress
    {
        string TransferId { get; }
        TransferProgressStatus Status { get; }
        long Bytes { get; } // Number of bytes transferred
        /// <summary>
        /// Bytes over Size gives the fraction done: 250 of 1000 is 25 percent.
        /// </summary>
        long Size { get; }  // Total number of bytes to transfer

        /// <summary>
        /// Set for failed transfers, as the Failed status suggests.
        /// </summary>
        Exception Exception { get; }

        double Speed { get; } // Speed in bytes per second

        TimeSpan Duration { get; }
        DateTime StartTimeUtc { get; }
        DateTime ProgressTimeUtc { get; }
    }

    public enum TransferProgressStatus
    {
        NotStarted,
        Starting,
        Transfering,
        Completed,
        Failed,
        NotFound,
        // Names the desktop services and agent use, same values.
        Pending = NotStarted,
        WaitingForTransfer = NotStarted,
        Started = Starting,
        LocalWorkStarted = Starting,
        Processing = Transfering,
        Error = Failed
    }
}
