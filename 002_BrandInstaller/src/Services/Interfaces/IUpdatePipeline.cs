using BrandInstaller.Configuration;
using BrandInstaller.ViewModels;

namespace BrandInstaller.Services.Interfaces;

/// <summary>
/// Runs the update, with a separate entry point for the part that needs elevation.
/// </summary>
public interface IUpdatePipeline
{
    /// <summary>
    /// Executes the complete update pipeline.
    /// </summary>
    Task ExecuteAsync(IProgress<InstallProgress> progress, CancellationToken ct = default);

    /// <summary>
    /// Runs the elevated part of the update for the given install path.
    /// Returns 0 on success, non-zero exit code on failure.
    /// </summary>
    /// <param name="installPath">Target install directory</param>
    Task<int> RegisterElevatedAsync(string installPath, CancellationToken ct = default);
}
