using System.IO;
using System.Security.Cryptography;
using BrandInstaller.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace BrandInstaller.Services.Implementations;

/// <summary>
/// Swaps staged files into the install directory. A file that is replaced or no longer shipped is
/// first renamed aside to "&lt;name&gt;.&lt;id&gt;.old" (a rename also works on a file a running
/// process holds open), and every move is recorded in the rollback journal so a failed update can
/// put the previous files back. Backups stay until a sweep can delete them.
/// </summary>
public class FileReplacementService : IFileReplacementService
{
    private const string BackupSuffix = ".old";

    private readonly IRollbackJournal _journal;
    private readonly ILogger<FileReplacementService> _logger;

    public FileReplacementService(IRollbackJournal journal, ILogger<FileReplacementService> logger)
    {
        _journal = journal;
        _logger = logger;
    }

    public async Task<FileReplacementResult> ReplaceAsync(
        string stagedDir,
        string targetDir,
        IReadOnlyCollection<string> preserveFolders,
        IProgress<double>? fileProgress = null,
        CancellationToken ct = default)
    {
        var preserved = new HashSet<string>(preserveFolders, StringComparer.OrdinalIgnoreCase);
        var stagedFiles = Directory.GetFiles(stagedDir, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(stagedDir, file))
            .ToList();
        var changed = new List<string>();
        var unchanged = 0;

        Directory.CreateDirectory(targetDir);
        _logger.LogInformation("Replacing files in {Target} from {Staged} ({Count} file(s)).", targetDir, stagedDir, stagedFiles.Count);

        for (var i = 0; i < stagedFiles.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var relative = stagedFiles[i];
            var source = Path.Combine(stagedDir, relative);
            var destination = Path.Combine(targetDir, relative);

            // Files the user keeps in a preserved folder are never overwritten; new ones are added.
            if ((IsPreserved(relative, preserved) && File.Exists(destination))
                || !await HasFileChangedAsync(source, destination, ct))
            {
                unchanged++;
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                var backup = MoveAside(destination);
                File.Copy(source, destination, overwrite: false);
                changed.Add(destination);
                _journal.RecordAction($"Restore {destination}", () => Restore(destination, backup));
            }

            fileProgress?.Report((i + 1d) / stagedFiles.Count);
        }

        // Files the new version no longer ships are moved aside as well, except in preserved
        // folders and earlier backups.
        var shipped = new HashSet<string>(stagedFiles, StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.GetFiles(targetDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(targetDir, file);
            if (shipped.Contains(relative) || IsPreserved(relative, preserved) || IsBackup(file))
                continue;

            var backup = MoveAside(file);
            _journal.RecordAction($"Restore removed {file}", () => Restore(file, backup));
        }

        fileProgress?.Report(1.0);
        _logger.LogInformation("{Changed} file(s) replaced, {Unchanged} unchanged.", changed.Count, unchanged);
        return new FileReplacementResult(changed, unchanged);
    }

    public int SweepSupersededFiles(string targetDir)
    {
        var removed = 0;
        foreach (var backup in FindSupersededFiles(targetDir))
        {
            try
            {
                File.SetAttributes(backup, FileAttributes.Normal);
                File.Delete(backup);
                removed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Still held open; a later sweep or the reboot schedule removes it.
                _logger.LogDebug("Superseded file still locked: {File}", backup);
            }
        }

        if (removed > 0)
            _logger.LogInformation("Swept {Count} superseded file(s) in {Target}.", removed, targetDir);
        return removed;
    }

    public IReadOnlyList<string> FindSupersededFiles(string targetDir)
    {
        if (!Directory.Exists(targetDir))
            return Array.Empty<string>();

        return Directory.GetFiles(targetDir, "*" + BackupSuffix, SearchOption.AllDirectories)
            .Where(IsBackup)
            .ToList();
    }

    public async Task<bool> HasFileChangedAsync(string stagedFile, string installedFile, CancellationToken ct = default)
    {
        if (!File.Exists(installedFile))
            return true;
        if (new FileInfo(stagedFile).Length != new FileInfo(installedFile).Length)
            return true;

        var stagedHash = await HashAsync(stagedFile, ct);
        var installedHash = await HashAsync(installedFile, ct);
        return !stagedHash.AsSpan().SequenceEqual(installedHash);
    }

    private static async Task<byte[]> HashAsync(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return await SHA256.HashDataAsync(stream, ct);
    }

    /// <summary>
    /// Renames an existing file to a unique backup name and returns it, or null when there was no
    /// file.
    /// </summary>
    private string? MoveAside(string path)
    {
        if (!File.Exists(path))
            return null;

        var backup = $"{path}.{Guid.NewGuid():N}{BackupSuffix}";
        File.Move(path, backup);
        _logger.LogDebug("Moved aside: {File} -> {Backup}", path, Path.GetFileName(backup));
        return backup;
    }

    /// <summary>
    /// Rollback of one file: the new copy goes, the backup (if there was an original) comes back.
    /// Throws when the backup has already been swept, so the journal reports an incomplete rollback.
    /// </summary>
    private Task Restore(string path, string? backup)
    {
        if (backup is not null && !File.Exists(backup))
            throw new FileNotFoundException("The backup of a replaced file is gone.", backup);

        if (File.Exists(path))
            File.Delete(path);
        if (backup is not null)
            File.Move(backup, path);
        return Task.CompletedTask;
    }

    private static bool IsPreserved(string relativePath, HashSet<string> preserved)
    {
        var firstSegment = relativePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
        return preserved.Contains(firstSegment);
    }

    /// <summary>
    /// Backups look like "&lt;name&gt;.&lt;32 hex digits&gt;.old".
    /// </summary>
    private static bool IsBackup(string path)
    {
        if (!path.EndsWith(BackupSuffix, StringComparison.OrdinalIgnoreCase))
            return false;
        var stem = Path.GetFileNameWithoutExtension(path);
        var id = Path.GetExtension(stem).TrimStart('.');
        return id.Length == 32 && Guid.TryParseExact(id, "N", out _);
    }
}
