namespace BrandInstaller.Services.Interfaces;

/// <summary>
/// Runs the full install into a chosen path; a failed run can be undone through the rollback
/// journal.
/// </summary>
public interface IInstallationPipeline
{
    /// <summary>
    /// Executes the complete installation pipeline into <paramref name="installPath"/>.
    /// </summary>
    Task ExecuteAsync(string installPath, IProgress<InstallProgress> progress, CancellationToken ct = default);

    /// <summary>
    /// Undoes the steps recorded so far (newest first).
    /// </summary>
    Task RollbackAsync(CancellationToken ct = default);
}
