/*
 * Fills in missing directory state records between the drive's local root and a given directory.
 * HandleSharedDriveMessage calls it before recording a file or folder that another member of a
 * shared drive created.
 */
using TorraRix.Desktop.Services.Core;
using Microsoft.Extensions.Logging;

namespace TorraRix.Desktop.Services;

public partial class CloudDriveService
{
    #region Shared drives

    /// <summary>
    /// Ensures every directory between the drive's LocalPath and the given directory has
    /// a state record; missing ones are added as Temporary directories, top-down.
    /// Existing records are left untouched.
    /// </summary>
    private void EnsureKnownDirectoryStates(string? directoryPath)
    {
        // A null or empty directory, such as the result of GetDirectoryName for a root path, does
        // nothing.
        if (string.IsNullOrEmpty(directoryPath))
            return;

        try
        {
            // Both paths are made absolute and stripped of trailing separators so the length and
            // prefix tests below compare paths of the same form.
            var fullDrivePath = Path.GetFullPath(CloudInfo.LocalPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullDirectoryPath = Path.GetFullPath(directoryPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            var chain = new List<string>();
            // The upward walk stops at the drive root (length no longer greater), outside the
            // drive (prefix mismatch) or at the first directory that already has a record. For
            // example, with drive "C:\D", target "C:\D\a\b" and "C:\D\a" already recorded, the
            // chain is ["C:\D\a\b"].
            while (!string.IsNullOrEmpty(fullDirectoryPath)
                   && fullDirectoryPath.Length > fullDrivePath.Length
                   && fullDirectoryPath.StartsWith(fullDrivePath, StringComparison.OrdinalIgnoreCase)
                   && _stateManager.Get(fullDirectoryPath) == null)
            {
                chain.Add(fullDirectoryPath);

                var parentPath = Path.GetDirectoryName(fullDirectoryPath);
                // Stops at a file-system root, where GetDirectoryName returns null or the same
                // path.
                if (string.IsNullOrEmpty(parentPath) ||
                    string.Equals(parentPath, fullDirectoryPath, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                fullDirectoryPath = parentPath;
            }

            // The chain was built child first, so it is replayed in reverse to add parents before
            // their children.
            for (var i = chain.Count - 1; i >= 0; i--)
            {
                _stateManager.Add(new FileStateModel
                {
                    Path = chain[i],
                    State = FileState.Temporary,
                    Size = 0,
                    IsDirectory = true,
                    LastModifiedDateUtc = DateTime.UtcNow.ToUniversalTime(),
                    LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime(),
                    ObjectName = Path.GetFileName(chain[i])
                }, true);
            }
        }
        catch (Exception ex)
        {
            // A failure is only logged; the caller still adds its own record afterwards.
            Logger?.LogWarning(ex, "EnsureKnownDirectoryStates failed for {Path}", directoryPath);
        }
    }

    #endregion
}
