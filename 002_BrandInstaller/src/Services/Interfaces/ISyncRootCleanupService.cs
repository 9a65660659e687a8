namespace BrandInstaller.Services.Interfaces;

/// <summary>
/// Removes stale sync-root folders.
/// </summary>
public interface ISyncRootCleanupService
{
    /// <summary>
    /// Removes any stale sync-root folders under the given product directory.
    /// </summary>
    /// <returns>Count of stale folders removed.</returns>
    int RemoveSyncRootsUnder(string productDirectory);
}
