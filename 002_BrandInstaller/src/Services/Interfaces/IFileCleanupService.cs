using BrandInstaller.Configuration;

namespace BrandInstaller.Services.Interfaces;

/// <summary>
/// File and directory deletion used by install, update and uninstall cleanup.
/// </summary>
public interface IFileCleanupService
{
    /// <summary>
    /// Deletes a file.
    /// </summary>
    Task<bool> DeleteFileAsync(string path, CancellationToken ct = default);

    /// <summary>
    /// Deletes the contents of a directory.
    /// </summary>
    /// <param name="preserveFolders">Optional folder names that should not be deleted.</param>
    /// <param name="skipFile">Optional filename (relative to directory) that should never be deleted.</param>
    /// <param name="renameLockedAside">If true, files that can't be deleted are renamed aside
    /// instead of aborting.</param>
    Task<CleanupResult> DeleteDirectoryAsync(string directory, IReadOnlyCollection<string>? preserveFolders = null, string? skipFile = null, bool renameLockedAside = false, CancellationToken ct = default);

    /// <summary>
    /// Schedules a file for deletion on the next reboot.
    /// Returns true if the operation was queued.
    /// </summary>
    bool ScheduleDeleteOnReboot(string path);
}
