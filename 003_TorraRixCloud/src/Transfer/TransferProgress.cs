/*
 * Snapshot of one transfer's state at ProgressTimeUtc. Its properties are init-only, so each
 * update is a new value, and as a struct it is copied when passed.
 */
namespace TorraRix.Cloud.Transfer;

public struct TransferProgress : ITransferProgress
{
    public string TransferId { get; init; }

    public TransferProgressStatus Status { get; init; }

    public long Bytes { get; init; }

    public long Size { get; init; }

    public Exception Exception { get; init; }

    public double Speed { get; init; }

    public TimeSpan Duration { get; init; }

    public DateTime StartTimeUtc { get; init; }

    public DateTime ProgressTimeUtc { get; init; }


}
