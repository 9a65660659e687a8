/*
 * Transfer tuning values with a validation method. DefaultValue attributes only describe defaults
 * and never assign them.
 */
using TorraRix.Common;
using System.ComponentModel;

namespace TorraRix.Cloud.Transfer;

public struct TransferOptions : IOptionBase
{
    [DefaultValue(1024 * 1024 * 5)]
    public int ChunkSize { get; init; }

    [DefaultValue(5)]
    public byte RetryCount { get; init; }

    [DefaultValue(5)]
    public byte ConcurrentChunks { get; init; }

    [DefaultValue(5)]
    public byte ConcurrentFiles { get; init; }

    public void ValidateProperties()
    {
        // Chunks must be at least 5 MiB (5,242,880 bytes), so an unset ChunkSize of 0 is rejected.
        if (ChunkSize < 1024 * 1024 * 5) throw new ArgumentOutOfRangeException(nameof(ChunkSize));

        if (RetryCount < 0) throw new ArgumentOutOfRangeException(nameof(RetryCount));

        // Both concurrency limits accept 1 to 100 inclusive.
        if (ConcurrentChunks < 1 || ConcurrentChunks > 100) throw new ArgumentOutOfRangeException(nameof(ConcurrentChunks));

        if (ConcurrentFiles < 1 || ConcurrentFiles > 100) throw new ArgumentOutOfRangeException(nameof(ConcurrentFiles));
    }
}
