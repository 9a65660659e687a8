using TorraRix.Log;
using TorraRix.Servives;

namespace TorraRix.Desktop.Services.Core
{
    /// <summary>
    /// Provides an interface for monitoring local file system changes and coordinating cloud file synchronization.
    /// </summary>
    /// <remarks>
    /// This directory watcher centralizes file change detection for both file managers (<see cref="IFileUploader"/>) 
    /// and file synchronizer (<see cref="IFileSynchronizer"/>) to maintain cloud consistency.
    /// All changes are propagated through this unified service for consistent handling across the system.
    /// Provides thread-safe path-based change processing for file system events.
    /// </remarks>
    public interface IDirectoryWatcher : IRunnableService, IAsyncDisposable, ILoggable
    {
        /// <summary>
        /// Gets the file state manager used to track and persist the state of files managed by this instance.
        /// </summary>
        IFileStateManager FileStateManager { get; }

        /// <summary>
        /// Core processing logic for a locally-detected change, callable without an OS
        /// <see cref="System.IO.FileSystemWatcher"/> event.
        /// </summary>
        /// <param name="change">The file change to process.</param>
        /// <param name="oldPath">Original path (required for Renamed changes; <c>null</c> for all others).</param>
        protected bool ProcessChange(
            FileChange change, string? oldPath = null);
    }
}
