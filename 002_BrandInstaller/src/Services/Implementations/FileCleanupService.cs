/*
 * Deletes an installation directory, optionally keeping named top-level folders and one file, and
 * schedules anything still locked for deletion at the next restart. DeleteDirectoryAsync drives
 * the work. It clears read-only flags, then tries one recursive delete when nothing is kept.
 * Otherwise it deletes files one by one, schedules locked ones for restart (optionally after
 * renaming them aside), and removes emptied directories deepest first. Every delete goes through
 * TryAsync, which retries on IO and access errors with a fixed pause, and the pending and failed
 * lists built along the way are returned as the CleanupResult.
 */
using System.Runtime.InteropServices;
using BrandInstaller.Infrastructure;
using BrandInstaller.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace BrandInstaller.Services.Implementations;

/// <summary>
/// Removes installation directories reliably.
/// </summary>
public class FileCleanupService : IFileCleanupService
{
    /// <summary>
    /// With a 500 ms pause between tries, a path that stays locked costs up to nine pauses, about
    /// 4.5 seconds, before TryAsync gives up.
    /// </summary>
    private const int MaxAttempts = 10;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(500);

    private readonly ILogger<FileCleanupService> _logger;

    public FileCleanupService(ILogger<FileCleanupService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Pending holds paths scheduled for removal at restart and failed holds paths neither removed
    /// nor scheduled; a missing directory gives two empty lists. Preserved names are top-level
    /// folder names matched case-insensitively, and skipFile is compared by full path.
    /// </summary>
    public async Task<CleanupResult> DeleteDirectoryAsync(
        string directory,
        IReadOnlyCollection<string>? preserveFolders = null,
        string? skipFile = null,
        bool renameLockedAside = false,
        CancellationToken ct = default)
    {
        var pending = new List<string>();
        var failed = new List<string>();

        if (!Directory.Exists(directory))
        {
            return new CleanupResult(pending, failed);
        }

        var preserved = new HashSet<string>(
            preserveFolders ?? Array.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);

        // Normalised once so each file can be compared by full path; keeping any folder or file
        // means the root must survive, which disables both the fast path and the final root
        // removal.
        var skip = skipFile is null ? null : SafeFullPath(skipFile);
        var anythingKept = preserved.Count > 0 || skip is not null;

        _logger.LogInformation("Removing directory: {Directory}", directory);

        // Done before any delete because read-only entries make File.Delete and Directory.Delete
        // fail; errors here are only logged.
        ClearReadOnlyAttributes(directory);

        // Fast path, nothing preserved: remove the whole tree at once.
        if (!anythingKept && await TryAsync(() => Directory.Delete(directory, recursive: true), directory, ct))
        {
            return new CleanupResult(pending, failed);
        }

        // Files inside preserved folders are never touched.
        var lockedFiles = new List<string>();
        // Reached when something is kept or the recursive delete kept failing; the file list is a
        // snapshot taken before any deletion.
        foreach (var file in EnumerateFilesSafe(directory))
        {
            ct.ThrowIfCancellationRequested();
            if (IsUnderPreservedFolder(directory, file, preserved))
            {
                continue;
            }

            if (skip is not null && string.Equals(SafeFullPath(file), skip, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogDebug("Leaving file in place: {File}", file);
                continue;
            }

            if (!await DeleteFileAsync(file, ct))
            {
                lockedFiles.Add(file);
            }
        }

        foreach (var locked in lockedFiles)
        {
            var deleteTarget = locked;

            if (renameLockedAside)
            {
                // A file still mapped by a running process cannot be deleted
                // until it closes. Moving it aside frees the path right away.
                var aside = $"{locked}.old-{Guid.NewGuid():N}";
                try
                {
                    // The new name is the old one plus a random suffix, so it cannot collide with
                    // an existing file; if the move fails, the original path is scheduled instead.
                    File.Move(locked, aside);
                    _logger.LogInformation("Renamed locked file aside: {File} -> {Aside}", locked, Path.GetFileName(aside));
                    deleteTarget = aside;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Locked file could not be renamed aside: {File}", locked);
                }
            }

            // Whichever path deleteTarget now holds is what lands in pending or failed, so callers
            // see the name that will actually be removed.
            if (ScheduleDeleteOnReboot(deleteTarget))
            {
                pending.Add(deleteTarget);
            }
            else
            {
                failed.Add(deleteTarget);
            }
        }

        // Folders at or below a preserved top-level folder are dropped, and sorting by descending
        // length puts deeper paths first, e.g. C:\app\a\b before C:\app\a, because the
        // non-recursive delete below only succeeds on empty directories.
        var directories = EnumerateDirectoriesSafe(directory)
            .Where(dir => !IsPreservedOrContainsPreserved(directory, dir, preserved))
            .OrderByDescending(dir => dir.Length)
            .ToList();

        // The root itself is only removed when nothing is kept inside it.
        if (!anythingKept)
        {
            // Appended after sorting, so the root is attempted last.
            directories.Add(directory);
        }

        foreach (var dir in directories)
        {
            ct.ThrowIfCancellationRequested();
            if (!Directory.Exists(dir))
            {
                continue;
            }

            // A directory on the path of the kept file cannot be removed.
            if (skip is not null && skip.StartsWith(SafeFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                // Example: with skip C:\app\bin\keep.exe, C:\app\bin gives the prefix C:\app\bin\
                // and is kept, while C:\app\binx does not match because of the appended separator.
                _logger.LogDebug("Directory left in place, contains kept file: {Directory}", dir);
                continue;
            }

            if (await TryAsync(
                    () =>
                    {
                        ClearReadOnly(dir);
                        Directory.Delete(dir, recursive: false);
                    },
                    dir,
                    ct))
            {
                continue;
            }

            // The directory is scheduled for removal on restart only when
            // everything left in it is already pending, failed or kept.
            bool empty;
            try
            {
                // An entry counts as left over only if it is not already pending, failed or the
                // kept file; matching is by the path strings as enumerated, compared
                // case-insensitively.
                empty = !Directory.EnumerateFileSystemEntries(dir)
                    .Any(entry => !pending.Contains(entry, StringComparer.OrdinalIgnoreCase)
                                  && !failed.Contains(entry, StringComparer.OrdinalIgnoreCase)
                                  && (skip is null || !string.Equals(SafeFullPath(entry), skip, StringComparison.OrdinalIgnoreCase)));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not inspect directory, left in place: {Directory}", dir);
                failed.Add(dir);
                continue;
            }

            if (!empty)
            {
                _logger.LogWarning("Directory not empty after cleanup, left in place: {Directory}", dir);
                failed.Add(dir);
            }
            else if (ScheduleDeleteOnReboot(dir))
            {
                pending.Add(dir);
            }
            else
            {
                failed.Add(dir);
            }
        }

        if (pending.Count > 0)
        {
            _logger.LogInformation("{Count} item(s) under {Directory} scheduled for removal on next restart.", pending.Count, directory);
        }

        if (failed.Count > 0)
        {
            _logger.LogWarning("{Count} item(s) under {Directory} could not be removed or scheduled.", failed.Count, directory);
        }

        return new CleanupResult(pending, failed);
    }

    /// <summary>
    /// A missing file counts as deleted, so repeated calls return true. Attributes are reset to
    /// Normal inside the retried action, so every attempt clears read-only first.
    /// </summary>
    public async Task<bool> DeleteFileAsync(string path, CancellationToken ct = default)
    {
        if (!File.Exists(path))
        {
            return true;
        }

        return await TryAsync(
            () =>
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            },
            path,
            ct);
    }

    /// <summary>
    /// Passes null as the new name with the delay-until-reboot flag, which in the Win32 MoveFileEx
    /// call asks the system to delete the path at the next restart; false means the request was
    /// refused.
    /// </summary>
    public bool ScheduleDeleteOnReboot(string path)
    {
        if (NativeMethods.MoveFileEx(path, null, NativeMethods.MoveFileFlagDelayUntilReboot))
        {
            _logger.LogInformation("Scheduled for removal on next restart: {Path}", path);
            return true;
        }

        _logger.LogWarning("Could not schedule removal on next restart ({Error}): {Path}", Marshal.GetLastWin32Error(), path);
        return false;
    }

    /// <summary>
    /// Retries a delete a few times before giving up.
    /// </summary>
    private async Task<bool> TryAsync(Action action, string path, CancellationToken ct)
    {
        // Only IOException and UnauthorizedAccessException are retried; any other exception
        // escapes at once. Cancellation during the pause surfaces as an exception from Task.Delay,
        // not as a false result.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt >= MaxAttempts)
                {
                    _logger.LogWarning(ex, "Still locked after {Attempts} attempts: {Path}", attempt, path);
                    return false;
                }

                _logger.LogDebug("Delete attempt {Attempt} failed for {Path}: {Message}", attempt, path, ex.Message);
                await Task.Delay(RetryDelay, ct);
            }
        }
    }

    /// <summary>
    /// An enumeration error ends the walk early and is logged at debug level only, so later deletes
    /// may still meet read-only entries.
    /// </summary>
    private void ClearReadOnlyAttributes(string directory)
    {
        try
        {
            foreach (var path in Directory.EnumerateFileSystemEntries(directory, "*", SearchOption.AllDirectories))
            {
                ClearReadOnly(path);
            }

            ClearReadOnly(directory);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not clear attributes under {Directory}.", directory);
        }
    }

    private static void ClearReadOnly(string path)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReadOnly) != 0)
            {
                File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only the first segment of the relative path is checked: for root C:\app, C:\app\Logs\a.txt
    /// yields Logs and is kept when Logs is preserved in any casing, while C:\app\data\Logs\a.txt
    /// is not.
    /// </summary>
    private static bool IsUnderPreservedFolder(string root, string path, HashSet<string> preserved)
    {
        if (preserved.Count == 0)
        {
            return false;
        }

        var relative = Path.GetRelativePath(root, path);
        var firstSegment = relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
        return preserved.Contains(firstSegment);
    }

    /// <summary>
    /// Uses the same first-segment rule, so a preserved folder and every directory beneath it stay
    /// off the removal list.
    /// </summary>
    private static bool IsPreservedOrContainsPreserved(string root, string dir, HashSet<string> preserved)
    {
        if (preserved.Count == 0)
        {
            return false;
        }

        var relative = Path.GetRelativePath(root, dir);
        var firstSegment = relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
        return preserved.Contains(firstSegment);
    }

    /// <summary>
    /// Falls back to the input when GetFullPath throws, so path comparisons never fail on a
    /// malformed path.
    /// </summary>
    private static string SafeFullPath(string path)
    {
        try
        {
            return Path.GetFullPath(path);
        }
        catch
        {
            return path;
        }
    }

    /// <summary>
    /// ToList forces enumeration inside the try, so access errors are caught here and a fixed
    /// snapshot is returned that later deletions cannot disturb; any error yields an empty list
    /// rather than a partial one.
    /// </summary>
    private IEnumerable<string> EnumerateFilesSafe(string directory)
    {
        try
        {
            return Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not enumerate files under {Directory}.", directory);
            return Enumerable.Empty<string>();
        }
    }

    private IEnumerable<string> EnumerateDirectoriesSafe(string directory)
    {
        try
        {
            return Directory.EnumerateDirectories(directory, "*", SearchOption.AllDirectories).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not enumerate directories under {Directory}.", directory);
            return Enumerable.Empty<string>();
        }
    }
}
