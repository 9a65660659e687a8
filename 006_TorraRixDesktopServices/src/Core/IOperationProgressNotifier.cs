namespace TorraRix.Desktop.Services.Core
{
    /// <summary>
    /// Port for publishing server-authoritative progress updates for a tracked operation.
    /// Implementations deliver updates to all interested consumers — e.g. a SignalR group
    /// or an in-process event bus.
    /// </summary>
    public interface IOperationProgressNotifier
    {
        /// <summary>
        /// Publishes a progress update for the given operation.
        /// Silent no-op when no group/subscriber exists for <paramref name="operationId"/>.
        /// Implementations must not throw; errors should be swallowed or logged internally.
        /// </summary>
        Task PublishAsync(string operationId, long bytesTransferred, long totalBytes, string? status);
    }
}
