namespace TorraRix.Desktop.Services.Core
{
    /// <summary>
    /// Permit-style budget gate for cloud-side file operations. One or more
    /// <see cref="IFileUploader"/> instances sharing an instance bound the rate of
    /// cloud API requests.
    /// </summary>
    /// <remarks>
    /// <see cref="WaitAsync"/> throws when the supplied cancellation token fires,
    /// so callers must catch <see cref="OperationCanceledException"/>.
    /// </remarks>
    public interface IFileOperationBudget
    {
        /// <summary>
        /// Acquires a permit, blocking until one is available. Throws on cancellation.
        /// </summary>
        Task WaitAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Returns a permit. Pair every successful <see cref="WaitAsync"/> with a
        /// <c>finally</c>-block <c>Release()</c>.
        /// </summary>
        void Release();
    }
}
