/*
 * Re-keys local state records when a cloud listing shows a known cloud id at a new path (a same-id
 * rename or move), and clears up what the old path leaves behind. ApplyDeferredCloudRename is the
 * entry point, called from the sync pass. It first stamps the old path and its subtree with
 * delete-grace and vacate marks. It then re-keys the root and descendant records through the state
 * manager and records the vacate in a time-stamped dictionary keyed by cloud id and path. Last, it
 * moves the cache entry on disk and leaves a Deleted marker at the old path.
 * WasCloudRenamePathVacatedRecently lets a later sync pass skip a backward re-key caused by a
 * stale listing. The two residue removers let the disk scan delete empty folders at vacated or
 * just-deleted paths instead of uploading them again.
 */
using TorraRix.Desktop.Services.Core;
using Microsoft.Extensions.Logging;

namespace TorraRix.Desktop.Services;

public partial class CloudDriveService
{
    #region Cloud rename reconciliation

    /// <summary>
    /// A cloud object found at a path with no local record, carrying what is needed to
    /// re-key the record that holds its cloud id elsewhere.
    /// </summary>
    private readonly record struct PendingRename(
        string NewLocalPath,
        string? NewParentId,
        string NewObjectName,
        long Size,
        bool IsDirectory,
        DateTime LastModifiedUtc);

    // Settled records are the only ones a same-id cloud rename may re-key.
    private static bool IsSettled(FileState state)
        => state is not (FileState.Uploading
            or FileState.Deleting
            or FileState.RenameDeleting
            or FileState.Deleted
            or FileState.Renaming);

    /// <summary>
    /// Applies a same-id cloud rename/move: re-keys the record (and its subtree) to the
    /// new path, moves the cache entry, and leaves a Deleted marker at the old path.
    /// </summary>
    private void ApplyDeferredCloudRename(string cloudId, PendingRename pr, FileStateModel oldRecord)
    {
        // The old path is taken as the record stores it, while the new path goes through
        // NormalizePath, the same helper CloudRenameVacatedKey uses.
        var oldPath = oldRecord.Path;
        var newPath = Core.FileStateManager.NormalizePath(pr.NewLocalPath);
        Logger?.LogInformation(
            "Detected same-id cloud rename/move (id '{Id}'): re-keying '{OldPath}' -> '{NewPath}'",
            cloudId, oldPath, newPath);

        // Delete-grace stamps keep the disk scan from resurrecting the old path.
        _stateManager.MarkLocalDelete(oldPath);
        // All stamps are set before any record moves. The root is stamped with true here and again
        // at the end of the method; subtree members are stamped with false below.
        _stateManager.MarkCloudRenameVacated(oldPath, true);

        // A directory flag on either side is enough to treat this as a directory move. So a
        // listing that reports the object as a file still walks the old subtree when the record
        // was a directory.
        var isDirectory = pr.IsDirectory || oldRecord.IsDirectory;
        IReadOnlyList<FileStateModel>? oldSubtree = null;
        if (isDirectory)
        {
            // The subtree is captured before re-keying, so it holds the old paths. Relocation and
            // demotion later map each old member path onto the new root.
            oldSubtree = _stateManager.GetByPathPrefix(oldPath);
            foreach (var member in oldSubtree)
            {
                _stateManager.MarkLocalDelete(member.Path);
                _stateManager.MarkCloudRenameVacated(member.Path, false);
            }
        }

        // The root record is copied with the cloud's name, parent id, size and modification time
        // but keeps its current state. A false return only means no record sat at the old path;
        // the subtree and disk steps still run.
        if (!_stateManager.ApplyCloudRename(oldPath, oldRecord with
            {
                Path = newPath,
                State = oldRecord.State,
                Size = pr.Size,
                IsDirectory = pr.IsDirectory,
                ObjectName = pr.NewObjectName,
                ParentId = pr.NewParentId,
                Id = cloudId,
                LastModifiedDateUtc = pr.LastModifiedUtc,
                LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime()
            }))
        {
            Logger?.LogWarning(
                "[ASPH-146] Root re-key '{OldPath}' -> '{NewPath}' (id '{Id}') found no record at the old path; continuing with subtree/disk reconciliation.",
                oldPath, newPath, cloudId);
        }

        if (isDirectory)
        {
            // Descendants are re-keyed by path prefix in the state manager; the returned count is
            // only used for the log line.
            var rekeyed = _stateManager.ApplyCloudRenameSubtree(oldPath, newPath);
            if (rekeyed > 0)
            {
                Logger?.LogInformation(
                    "[ASPH-146] Re-keyed {Count} descendant record(s) under cloud-renamed directory '{OldPath}' -> '{NewPath}'.",
                    rekeyed, oldPath, newPath);
            }
        }

        // This in-memory stamp, keyed by cloud id and old path, is what the rename pass in
        // ProcessDirectory checks to refuse a move back to this path during the grace period.
        MarkCloudRenameVacatedPath(cloudId, oldPath);
        // Relocation runs after the records have moved, so its demotion step finds the re-keyed
        // records at their new paths.
        RelocateCacheEntryForCloudRename(oldPath, newPath, oldRecord, oldSubtree);

        // The Deleted marker is only written when nothing occupies the old path. A record
        // recreated locally while re-keying is left as it is.
        if (_stateManager.Get(oldPath) == null)
        {
            // A Deleted record is added and then removed at once, the same pair of calls
            // EmitDeletedAndRemoveRecord makes for reaped items.
            _stateManager.Add(new FileStateModel
            {
                Path = oldPath,
                State = FileState.Deleted,
                IsDirectory = pr.IsDirectory,
                Size = oldRecord.Size,
                LastModifiedDateUtc = DateTime.UtcNow.ToUniversalTime(),
                LastReadWriteDateUtc = DateTime.UtcNow.ToUniversalTime()
            }, true);
            _stateManager.Remove(oldPath);
        }
        else
        {
            Logger?.LogDebug(
                "[ASPH-146] Skipping belt Deleted for '{OldPath}': a new record already occupies the old path (recreated locally while re-keying).",
                oldPath);
        }

        // The root vacate stamp is written again after the marker Add/Remove, so it is the last
        // write to the old path in this method.
        _stateManager.MarkCloudRenameVacated(oldPath, true);
    }

    /// <summary>
    /// Removes an untracked folder left at a cloud-rename-vacated path when it holds no
    /// files, so it is not uploaded again as a duplicate folder.
    /// </summary>
    private bool TryRemoveCloudRenameVacatedResidue(string path)
    {
        // Returns true only when the path has no record, no tracked records below it and no files
        // anywhere beneath it. Any exception returns false, and the caller then skips the
        // re-enqueue instead.
        try
        {
            if (_stateManager.Get(path) != null)
                return false;

            var tracked = _stateManager.GetByPathPrefix(path);
            if (tracked != null && tracked.Count > 0)
                return false;

            // Only files block removal; empty subfolders are deleted along with the tree by the
            // recursive Directory.Delete.
            if (Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Any())
                return false;

            Directory.Delete(path, true);
            Logger?.LogInformation(
                "[ASPH-241] Removed empty cache residue at cloud-rename-vacated path {Path} (would otherwise have been re-uploaded as a duplicate folder).",
                path);
            return true;
        }
        catch (Exception ex)
        {
            Logger?.LogDebug(ex,
                "[ASPH-241] Could not remove cache residue at cloud-rename-vacated path {Path}; skipping re-enqueue instead.",
                path);
            return false;
        }
    }

    /// <summary>
    /// Removes an untracked folder left at a just-deleted path when it holds no files,
    /// so it is not uploaded again once the delete grace expires.
    /// </summary>
    private bool TryRemoveLocallyDeletedResidue(string path)
    {
        // Uses the same checks as the cloud-rename residue remover. ReenqueueMissingDirectory
        // calls it for folders still inside the local-delete grace.
        try
        {
            if (_stateManager.Get(path) != null)
                return false;

            var tracked = _stateManager.GetByPathPrefix(path);
            if (tracked != null && tracked.Count > 0)
                return false;

            if (Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Any())
                return false;

            Directory.Delete(path, true);
            Logger?.LogInformation(
                "Disk-vs-database recovery: removed empty cache residue at just-deleted path {Path} (would otherwise have been re-uploaded as a new cloud folder once the grace expired).",
                path);
            return true;
        }
        catch (Exception ex)
        {
            Logger?.LogDebug(ex,
                "Disk-vs-database recovery: could not remove cache residue at just-deleted path {Path}; skipping re-enqueue instead.",
                path);
            return false;
        }
    }

    /// <summary>
    /// Each write also sweeps the dictionary, dropping entries older than
    /// CloudRenameLocalGracePeriod, so the map only holds recent vacates. Removing while
    /// enumerating is allowed on a ConcurrentDictionary.
    /// </summary>
    private void MarkCloudRenameVacatedPath(string cloudId, string oldPath)
    {
        var key = CloudRenameVacatedKey(cloudId, oldPath);
        var nowUtc = DateTime.UtcNow;
        _recentCloudRenameVacatedPaths[key] = nowUtc;
        foreach (var entry in _recentCloudRenameVacatedPaths)
        {
            if (nowUtc - entry.Value > CloudRenameLocalGracePeriod)
                _recentCloudRenameVacatedPaths.TryRemove(entry.Key, out _);
        }
    }

    /// <summary>
    /// An entry at exactly the grace age counts as expired here (&gt;=) and is removed on read. The
    /// sweep in MarkCloudRenameVacatedPath uses &gt; and would keep it.
    /// </summary>
    private bool WasCloudRenamePathVacatedRecently(string cloudId, string path)
    {
        var key = CloudRenameVacatedKey(cloudId, path);
        if (!_recentCloudRenameVacatedPaths.TryGetValue(key, out var vacatedUtc))
            return false;

        if (DateTime.UtcNow - vacatedUtc >= CloudRenameLocalGracePeriod)
        {
            _recentCloudRenameVacatedPaths.TryRemove(key, out _);
            return false;
        }

        return true;
    }

    /// <summary>
    /// The id and normalized path are joined with a NUL character. The dictionary uses
    /// OrdinalIgnoreCase, so "id\0C:\d\A" and "id\0C:\d\a" are the same entry.
    /// </summary>
    private static string CloudRenameVacatedKey(string cloudId, string path)
        => cloudId + "\0" + Core.FileStateManager.NormalizePath(path);

    /// <summary>
    /// Here the path is upper-cased because the defer dictionaries compare ordinally. A null id
    /// concatenates as empty, so id-less records key on "\0" plus the path.
    /// </summary>
    private static string VanishedReapDeferKey(string? cloudId, string path)
        => cloudId + "\0" + Core.FileStateManager.NormalizePath(path).ToUpperInvariant();

    /// <summary>
    /// Moves the cache entry of a cloud-renamed object to its new path. When the move is
    /// not possible the stale entry at the old path is deleted (the cloud is
    /// authoritative), unless a directory still holds un-uploaded or in-flight content.
    /// </summary>
    private void RelocateCacheEntryForCloudRename(
        string oldPath,
        string newPath,
        FileStateModel oldRecord,
        IReadOnlyList<FileStateModel>? oldSubtree)
    {
        // The outer catch logs any remaining failure, so this method never throws to
        // ApplyDeferredCloudRename.
        try
        {
            // Whether the entry is a file or a folder is decided by probing the disk, not by the
            // record's IsDirectory flag.
            var isDirectory = Directory.Exists(oldPath);
            var isFile = !isDirectory && File.Exists(oldPath);
            if (!isDirectory && !isFile)
            {
                Logger?.LogDebug(
                    "[ASPH-146] No cache entry to relocate for '{OldPath}' -> '{NewPath}'.",
                    oldPath, newPath);
                return;
            }

            if (string.Equals(oldPath, newPath, StringComparison.Ordinal))
            {
                Logger?.LogDebug(
                    "[ASPH-146] Cache relocation no-op for '{OldPath}': old and new paths are identical.",
                    oldPath);
                return;
            }

            // For a case-only rename such as "C:\d\Foo" to "C:\d\foo", the existence probe on a
            // case-insensitive file system would find the source itself. Occupancy is therefore
            // forced to false so the move is attempted.
            var caseOnly = string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase);
            var destinationOccupied = !caseOnly && (Directory.Exists(newPath) || File.Exists(newPath));
            if (!destinationOccupied)
            {
                try
                {
                    // The destination parent is created first so that a move into a folder not yet
                    // on disk does not fail.
                    var newParent = Path.GetDirectoryName(newPath);
                    if (!string.IsNullOrEmpty(newParent) && !Directory.Exists(newParent))
                        Directory.CreateDirectory(newParent);

                    if (isDirectory)
                        Directory.Move(oldPath, newPath);
                    else
                        File.Move(oldPath, newPath);

                    Logger?.LogInformation(
                        "[ASPH-146] Moved cache entry for cloud rename: '{OldPath}' -> '{NewPath}'.",
                        oldPath, newPath);
                    return;
                }
                catch (Exception ex)
                {
                    // For a case-only rename, old and new name the same entry, so falling through
                    // to the delete would remove the object's only cached copy.
                    if (caseOnly)
                    {
                        Logger?.LogError(ex,
                            "[ASPH-146] Case-only cache rename failed for '{OldPath}' -> '{NewPath}'; leaving the entry in place (delete fallback intentionally skipped for case-only renames).",
                            oldPath, newPath);
                        return;
                    }

                    Logger?.LogWarning(ex,
                        "[ASPH-146] Cache move failed for '{OldPath}' -> '{NewPath}'; falling back to deleting the old entry (cloud is authoritative).",
                        oldPath, newPath);
                }
            }

            // A directory is not deleted while any subtree member is in a state other than Normal,
            // Temporary or Deleted. The captured subtree is used when present, otherwise it is
            // queried fresh. File entries skip this check.
            if (isDirectory)
            {
                var blocker = (oldSubtree ?? _stateManager.GetByPathPrefix(oldPath))
                    .FirstOrDefault(m => m.State is not (FileState.Normal or FileState.Temporary or FileState.Deleted));
                if (blocker != null)
                {
                    Logger?.LogError(
                        "[ASPH-146] Refusing to delete vacated cache directory '{OldPath}' (dest '{NewPath}'): member '{BlockerPath}' is in state {BlockerState} (un-uploaded/in-flight content); relying on the delete-grace stamps and retrying on a later tick.",
                        oldPath, newPath, blocker.Path, blocker.State);
                    return;
                }
            }

            // This point is reached when the destination was occupied or the move failed.
            try
            {
                if (isDirectory)
                    Directory.Delete(oldPath, true);
                else
                    File.Delete(oldPath);

                Logger?.LogWarning(
                    "[ASPH-146] Deleted stale cache entry at vacated path '{OldPath}' (destination '{NewPath}' occupied: {Occupied}); cloud is authoritative.",
                    oldPath, newPath, destinationOccupied);
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex,
                    "[ASPH-146] Could not move OR delete cache entry at vacated path '{OldPath}' (dest '{NewPath}'); resurrection is only suppressed for the 5-minute delete grace.",
                    oldPath, newPath);
                // The demotion step is skipped when nothing was deleted.
                return;
            }

            // Runs only after the old entry's bytes were actually deleted, because only then can a
            // Normal record at the new path have lost its cache.
            DemoteRekeyedRecordsMissingCache(oldPath, newPath, oldRecord, oldSubtree);
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex,
                "[ASPH-146] Cache relocation failed for cloud rename '{OldPath}' -> '{NewPath}'.",
                oldPath, newPath);
        }
    }

    /// <summary>
    /// After the old cache entry was deleted, re-keyed file records that claimed cached
    /// bytes (Normal) but have none at the new path are demoted to Temporary.
    /// </summary>
    private void DemoteRekeyedRecordsMissingCache(
        string oldPath,
        string newPath,
        FileStateModel oldRecord,
        IReadOnlyList<FileStateModel>? oldSubtree)
    {
        try
        {
            // With an encrypted cache the bytes live under PermanentLocalPath, so a missing
            // plaintext file at the new path says nothing about the record.
            if (CloudInfo.LocalCacheEncrypted)
            {
                Logger?.LogDebug(
                    "[ASPH-146] Skipping cache-presence demotion for '{OldPath}' -> '{NewPath}': encrypted-cache drive (bytes live under PermanentLocalPath).",
                    oldPath, newPath);
                return;
            }

            // For a file rename, only the root record can have lost its bytes.
            if (!oldRecord.IsDirectory)
            {
                if (oldRecord.State == FileState.Normal && !File.Exists(newPath))
                {
                    _stateManager.SetState(newPath, FileState.Temporary);
                    Logger?.LogWarning(
                        "[ASPH-146] Demoted re-keyed file record '{NewPath}' to Temporary: its cache bytes were deleted with the vacated old entry.",
                        newPath);
                }
                return;
            }

            // Without a captured subtree there are no member paths to map.
            if (oldSubtree == null)
                return;

            foreach (var member in oldSubtree)
            {
                // Only Normal file records claim cached bytes; directories and other states are
                // left alone.
                if (member.IsDirectory || member.State != FileState.Normal)
                    continue;

                // The old root is swapped for the new one. For example, old "C:\d\a", new "C:\d\b"
                // and member "C:\d\a\x.txt" give "C:\d\b\x.txt".
                var memberNewPath = string.Equals(member.Path, oldPath, StringComparison.Ordinal)
                    ? newPath
                    : newPath + member.Path[oldPath.Length..];
                if (!File.Exists(memberNewPath))
                {
                    _stateManager.SetState(memberNewPath, FileState.Temporary);
                    Logger?.LogWarning(
                        "[ASPH-146] Demoted re-keyed file record '{NewPath}' to Temporary: its cache bytes were deleted with the vacated old entry.",
                        memberNewPath);
                }
            }
        }
        catch (Exception ex)
        {
            Logger?.LogWarning(ex,
                "[ASPH-146] Cache-presence demotion pass failed for '{OldPath}' -> '{NewPath}'.",
                oldPath, newPath);
        }
    }

    #endregion
}
