namespace TorraRix.Desktop.Services.Core
{
    /// <summary>
    /// Implements the streaming synchronization background service that handles object deletion and updates at destination and source ends.
    /// </summary>
    public interface IFileSynchronizer
    {
        /// <summary>
        /// Asynchronously synchronizes the specified object and its children, incorporating any updated metadata.
        /// </summary>
        /// <param name="path">The cloud path of the object to sync.</param>
        /// <param name="id">The object id, or <see langword="null"/> to resolve the object id.</param>
        Task SynchronizeObjects(string path = "/", string? id = null);
    }
}
