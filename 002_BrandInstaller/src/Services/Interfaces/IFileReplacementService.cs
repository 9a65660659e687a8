using BrandInstaller.Configuration;

namespace BrandInstaller.Services.Interfaces;

/// <summary>
/// Swaps staged files into the install directory and tracks superseded files left behind.
/// </summary>
public interface IFileReplacementService
{
    /// <summary>
    /// Replaces target directory contents with staged contents, preserving specified folders.
    /// </summary>
    /// <param name="stagedDir">Directory containing staged new files</param>
    /// <param name="targetDir">Target application directory</param>
    /// <param name="preserveFolders">Folder names to preserve from target</param>
    /// <param name="fileProgress">Progress reporter (0.0 to 1.0)</param>
    /// <param name="ct">Cancellation token</param>
    Task<FileReplacementResult> ReplaceAsync(
        string stagedDir,
        string targetDir,
        IReadOnlyCollection<string> preserveFolders,
        IProgress<double>? fileProgress = null,
        CancellationToken ct = default);

    /// <summary>
    /// Deletes superseded files in the install directory and returns how many were removed.
    /// </summary>
    int SweepSupersededFiles(string targetDir);

    /// <summary>
    /// Lists superseded files without deleting them. Empty when nothing needs cleaning.
    /// </summary>
    IReadOnlyList<string> FindSupersededFiles(string targetDir);

    /// <summary>
    /// Compares <paramref name="stagedFile"/> against <paramref name="installedFile"/>.
    /// Returns true when the file needs replacing.
    /// </summary>
    Task<bool> HasFileChangedAsync(string stagedFile, string installedFile, CancellationToken ct = default);
}
