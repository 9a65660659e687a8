namespace BrandInstaller.Services.Interfaces;

/// <summary>
/// Extracts the embedded payload, either straight into the app directory or into a staging folder.
/// </summary>
public interface IFileExtractionService
{
    /// <summary>
    /// Extracts the embedded payload to the destination path.
    /// </summary>
    /// <param name="destinationPath">Target directory for extraction</param>
    /// <param name="progress">Progress reporter (0.0 to 1.0)</param>
    /// <param name="ct">Cancellation token</param>
    Task ExtractAsync(string destinationPath, IProgress<double>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Extracts the embedded payload into a staging folder so the new app
    /// can be prepared without touching the running install. Returns the path
    /// of the staging folder.
    /// </summary>
    Task<string> ExtractToStagingAsync(string stagingRoot, IProgress<double>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Deletes the contents of the application directory except preserved folders.
    /// </summary>
    Task SelectiveCleanupAsync(string appDirectory, List<string> preserveFolders, CancellationToken ct = default);
}
