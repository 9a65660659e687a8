/*
 * Unpacks the installer's embedded ZIP package into a folder and clears out old application
 * content. ExtractAsync streams the resource to a temporary file and extracts that file on a
 * worker thread. Both phases map onto one progress range: the copy covers 0 to 0.3 and extraction
 * covers 0.3 to 1.0. ExtractToStagingAsync wraps this for updates by clearing the staging root
 * first and then checking for the application folder. SelectiveCleanupAsync empties an existing
 * application folder except for named subfolders.
 */
using System.IO.Compression;
using System.Reflection;
using BrandInstaller.Configuration;
using BrandInstaller.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace BrandInstaller.Services.Implementations;

/// <summary>
/// Extracts application files from the embedded ZIP resource.
/// </summary>
public class FileExtractionService : IFileExtractionService
{
    /// <summary>
    /// Share of overall progress given to the copy phase; e.g. half copied reports 0.15, and half
    /// extracted reports 0.3 + 0.5 × 0.7 = 0.65.
    /// </summary>
    private const double CopyShare = 0.3;
    private const int CopyBufferSize = 1024 * 1024;

    private readonly BrandConfig _config;
    private readonly ILogger<FileExtractionService> _logger;

    public FileExtractionService(BrandConfig config, ILogger<FileExtractionService> logger)
    {
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// Uses the first manifest resource name ending in app-files.zip, whatever its prefix; with
    /// none, an InvalidOperationException is thrown before anything is written.
    /// </summary>
    public async Task ExtractAsync(string destinationPath, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var assembly = Assembly.GetExecutingAssembly();

        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("app-files.zip", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Embedded resource ending with 'app-files.zip' was not found.");

        _logger.LogInformation("Found embedded resource: {ResourceName}", resourceName);

        // Work from disk rather than a MemoryStream of the whole
        // package, so its size is not bounded by installer memory.
        var tempZipPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.zip");

        try
        {
            _logger.LogInformation("Streaming embedded zip to temp file: {TempPath}", tempZipPath);

            // Both streams close at the end of this block, before extraction reopens the temp file
            // for reading, which FileShare.None would otherwise block.
            await using (var resourceStream = assembly.GetManifestResourceStream(resourceName)!)
            await using (var fileStream = new FileStream(
                tempZipPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: CopyBufferSize,
                useAsync: true))
            {
                await CopyWithProgressAsync(
                    resourceStream,
                    fileStream,
                    fraction => progress?.Report(fraction * CopyShare),
                    ct);
            }

            // Checked again so a cancellation arriving after the last read stops the work before
            // extraction starts.
            ct.ThrowIfCancellationRequested();

            _logger.LogInformation("Extracting zip to: {Destination}", destinationPath);

            Directory.CreateDirectory(destinationPath);

            // The synchronous ZIP work runs on the thread pool instead of the calling thread; its
            // exceptions, including the path-escape IOException, surface through this await.
            await Task.Run(
                () => ExtractArchive(
                    tempZipPath,
                    destinationPath,
                    fraction => progress?.Report(CopyShare + fraction * (1d - CopyShare)),
                    ct),
                ct);

            // Reported explicitly because the phase reports may not reach 1.0, for instance when
            // the resource stream is not seekable or every entry is empty.
            progress?.Report(1.0);
            _logger.LogInformation("Extraction complete.");
        }
        finally
        {
            // Runs on success, failure and cancellation alike; a failed delete is only logged, so
            // it does not replace the exception already in flight.
            if (File.Exists(tempZipPath))
            {
                try
                {
                    File.Delete(tempZipPath);
                    _logger.LogDebug("Deleted temp zip: {TempPath}", tempZipPath);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to delete temp zip: {TempPath}", tempZipPath);
                }
            }
        }
    }

    /// <summary>
    /// Returns the folder named by the configured application name inside the staging root; if the
    /// payload lacks that top-level folder, an InvalidOperationException is thrown after
    /// extraction.
    /// </summary>
    public async Task<string> ExtractToStagingAsync(string stagingRoot, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // A leftover from an interrupted run would mix two payloads.
        if (Directory.Exists(stagingRoot))
        {
            _logger.LogInformation("Removing stale staging directory: {Staging}", stagingRoot);
            // A locked leftover makes this throw, and no extraction is attempted.
            Directory.Delete(stagingRoot, recursive: true);
        }

        await ExtractAsync(stagingRoot, progress, ct);

        var staged = Path.Combine(stagingRoot, _config.Application.Name);
        if (!Directory.Exists(staged))
        {
            throw new InvalidOperationException(
                $"The update payload does not contain the expected '{_config.Application.Name}' folder.");
        }

        return staged;
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. Only top-level directory names are checked
    /// against the preserve list, case-insensitively; top-level files are deleted regardless, and
    /// each failed delete is logged and skipped rather than thrown.
    /// </summary>
    public Task SelectiveCleanupAsync(string appDirectory, List<string> preserveFolders, CancellationToken ct = default)
    {
        _logger.LogInformation("Performing selective cleanup in: {Directory}", appDirectory);

        if (!Directory.Exists(appDirectory))
        {
            _logger.LogWarning("Directory does not exist, skipping cleanup: {Directory}", appDirectory);
            return Task.CompletedTask;
        }

        var preserved = new HashSet<string>(preserveFolders, StringComparer.OrdinalIgnoreCase);

        // Files in the root of the app directory are always removed.
        foreach (var file in Directory.GetFiles(appDirectory))
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                File.Delete(file);
                _logger.LogDebug("Deleted file: {File}", file);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete file: {File}", file);
            }
        }

        // Dirs are removed unless preserved.
        foreach (var dir in Directory.GetDirectories(appDirectory))
        {
            ct.ThrowIfCancellationRequested();

            var dirName = Path.GetFileName(dir);
            if (preserved.Contains(dirName))
            {
                _logger.LogInformation("Preserving directory: {Directory}", dir);
                continue;
            }

            try
            {
                Directory.Delete(dir, recursive: true);
                _logger.LogDebug("Deleted directory: {Directory}", dir);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete directory: {Directory}", dir);
            }
        }

        _logger.LogInformation("Selective cleanup complete.");
        return Task.CompletedTask;
    }

    private static async Task CopyWithProgressAsync(Stream source, Stream destination, Action<double> report, CancellationToken ct)
    {
        // A non-seekable source gives total 0, and then the copy reports no progress.
        var total = source.CanSeek ? source.Length : 0;
        var buffer = new byte[CopyBufferSize];
        long copied = 0;

        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), ct);
            copied += read;

            if (total > 0)
            {
                report((double)copied / total);
            }
        }
    }

    private static void ExtractArchive(string zipPath, string destinationPath, Action<double> report, CancellationToken ct)
    {
        // The trailing separator makes the prefix test exact: with root C:\dest\, an entry
        // resolving to C:\dest2\x fails it, as does ..\evil.dll resolving to C:\evil.dll.
        var root = Path.GetFullPath(destinationPath);
        if (!root.EndsWith(Path.DirectorySeparatorChar))
        {
            root += Path.DirectorySeparatorChar;
        }

        using var archive = ZipFile.OpenRead(zipPath);

        // Progress is weighted by uncompressed bytes, so one large file moves it more than many
        // small ones; an archive whose entries are all empty sums to 0 and reports nothing.
        var totalUncompressedSize = archive.Entries.Sum(entry => entry.Length);
        long extracted = 0;

        foreach (var entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();

            var target = Path.GetFullPath(Path.Combine(root, entry.FullName));

            // Reject any entry that would escape the destination (ZipSlip).
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException($"The payload contains an entry outside the destination: {entry.FullName}");
            }

            // Folder entries end with a separator and have no file name part.
            if (entry.Name.Length == 0)
            {
                Directory.CreateDirectory(target);
                continue;
            }

            // Parent folders are created for every file because an archive need not contain
            // separate folder entries; existing files are overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);

            extracted += entry.Length;
            if (totalUncompressedSize > 0)
            {
                report((double)extracted / totalUncompressedSize);
            }
        }
    }
}
