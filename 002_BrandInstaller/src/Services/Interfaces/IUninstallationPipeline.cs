namespace BrandInstaller.Services.Interfaces;

/// <summary>
/// Runs the full uninstall and reports the outcome as an UninstallResult.
/// </summary>
public interface IUninstallationPipeline
{
    /// <summary>
    /// Executes the complete uninstallation pipeline.
    /// </summary>
    /// <param name="removeLocalData">If true, also removes local data</param>
    /// <param name="progress">Progress reporter</param>
    /// <param name="ct">Cancellation token</param>
    Task<UninstallResult> ExecuteAsync(bool removeLocalData, IProgress<InstallProgress> progress, CancellationToken ct = default);
}
