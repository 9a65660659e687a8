namespace TorraRix.Desktop.Services.Core;

/// <summary>
/// Limits how many concurrent filesystem open/read operations file processors may have inflight,
/// shared across all drives. Implemented as a non-FIFO semaphore so that a small drive can start
/// open/read work while a large drive is uploading data.
/// </summary>
public sealed class FileOperationBudget : IFileOperationBudget, IDisposable
{
    /// <summary>
    /// Created with equal initial and maximum counts, so each Release must follow a completed
    /// WaitAsync; an extra Release throws SemaphoreFullException.
    /// </summary>
    private readonly SemaphoreSlim _semaphore;

    /// <summary>
    /// maxConcurrent must be at least 1; zero would let no caller ever proceed.
    /// </summary>
    public FileOperationBudget(int maxConcurrent)
    {
        if (maxConcurrent < 1)
            throw new ArgumentOutOfRangeException(nameof(maxConcurrent));
        _semaphore = new SemaphoreSlim(maxConcurrent, maxConcurrent);
    }

    /// <summary>
    /// Cancellation throws OperationCanceledException without taking a slot, so the caller must not
    /// Release in that case.
    /// </summary>
    public Task WaitAsync(CancellationToken cancellationToken) =>
        _semaphore.WaitAsync(cancellationToken);

    public void Release() => _semaphore.Release();

    public void Dispose() => _semaphore.Dispose();
}
