/*
 * Encrypts a file under the cloud's local folder into a cache folder under PermanentLocalPath, as
 * numbered 1 MB chunk files plus a manifest.json holding the base64 IV and the ordered chunk
 * names. Decrypt reads that manifest back and rebuilds the file. Move and copy keep the cache
 * folder in step when the logical file is renamed or duplicated. GetEncryptedFileFolder maps each
 * logical path to its cache folder, so Encrypt and Decrypt must be given the same logical path to
 * meet. Each operation reports Processing and then Completed or Error through the shared progress
 * sink.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorraRix.Servives;
using TorraRix.Cloud.Transfer;
using TorraRix.Log;
using TorraRix.Error;
using TorraRix.Desktop.Services.Models;
using Microsoft.Extensions.Logging;

namespace TorraRix.Desktop.Services.Core;

public class FileEncryptor : IFileEncryptor
{
    private readonly ICloudInfo _cloudInfo;
    private readonly IProgress<FileTransferProgress> _progress;
    private readonly Aes _aes;
    
    
    /// <summary>
    /// Plaintext bytes per chunk file, 1,048,576. With the default AES CBC mode and PKCS7 padding,
    /// a full chunk is written as 1,048,592 bytes, because a whole padding block is added when the
    /// length is already a multiple of 16.
    /// </summary>
    private const int _chunkSize = 1024 * 1024; // 1MB
    
    /// <summary>
    /// Starts at the enum's default value and is changed only by StartAsync, StopAsync and
    /// DisposeAsync.
    /// </summary>
    public RunnableServiceStatus Status { get; private set; }
    public ILogger? Logger { get; }
    
    public FileEncryptor(ICloudInfo cloudInfo, IProgress<FileTransferProgress> progress, ILoggerFactory? loggerFactory = null)
    {
        _cloudInfo = cloudInfo;
        _progress = progress;
        _aes = Aes.Create();
        Status = default;
        // The logger factory is optional. When it is null, Logger stays null and every Logger?.
        // call in the class does nothing.
        Logger = loggerFactory?.CreateLogger<FileEncryptor>();
    }

    public Task Encrypt(string filePath)
    {
        // Forwards a null transferId, so the progress reports from this overload carry no transfer
        // id.
        return Encrypt(filePath, null);
    }

    /// <summary>
    /// Failures are reported as Error progress and logged, but not rethrown, so the caller's task
    /// completes normally even when encryption fails.
    /// </summary>
    public async Task Encrypt(string filePath, string? transferId)
    {
        try
        {
            _progress.Report(new FileTransferProgress()
            {
                Bytes = 0,
                Size = 0,
                Status = TransferProgressStatus.Processing,
                CloudInfo = _cloudInfo,
                Path = filePath,
                StorageType = _cloudInfo.StorageType,
                TransferMode = FileTransferMode.Encrypt,
                TransferId = transferId
            });

            var key = GetEncryptionKey();
            var encryptedFileFolder = GetEncryptedFileFolder(filePath);
            // Clearing the folder first matters because chunk names repeat between runs. If a
            // longer earlier version left chunk3.dat behind, it would otherwise stay beside a new
            // three-chunk set.
            if(Directory.Exists(encryptedFileFolder))
            {
                Directory.Delete(encryptedFileFolder, true);
            }
            Directory.CreateDirectory(encryptedFileFolder);

            // A new IV is made on each Encrypt. It is stored in the manifest, which is the only
            // way Decrypt can recover it.
            var iv = GenerateIV();
            var fileChunks = new List<string>();

            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    var chunkNumber = 0;
                    
                    // One chunk file is written for each pass. A 2.5 MB file gives chunk0, chunk1
                    // (1 MB each) and chunk2 (0.5 MB). An empty file skips the loop, and the
                    // manifest gets an empty Chunks list.
                    while (fileStream.Position < fileStream.Length)
                    {
                        var chunkFileName = $"chunk{chunkNumber}.dat";
                        // A new encryptor is made per chunk, so each chunk file is a complete
                        // ciphertext with its own padding. Chunks can therefore be decrypted one
                        // at a time and appended.
                        using (var encryptor = aes.CreateEncryptor())
                        using (var chunkStream = new FileStream(Path.Combine(encryptedFileFolder, chunkFileName), FileMode.Create, FileAccess.Write))
                        using (var cryptoStream = new CryptoStream(chunkStream, encryptor, CryptoStreamMode.Write))
                        {
                            var buffer = new byte[_chunkSize];
                            // Only bytesRead bytes are encrypted. The position therefore advances
                            // by exactly what was read, and the last chunk holds just the
                            // remainder.
                            var bytesRead = await fileStream.ReadAsync(buffer, 0, _chunkSize);
                            await cryptoStream.WriteAsync(buffer, 0, bytesRead);
                            fileChunks.Add(chunkFileName);
                            chunkNumber++;
                        }
                    }
                }
            }
            // save metadata file as a json file
            var manifest = new { IV = Convert.ToBase64String(iv), Chunks = fileChunks };
            // The manifest is written after all chunks, so a folder that has a manifest has
            // already had every listed chunk written.
            await File.WriteAllTextAsync(Path.Combine(encryptedFileFolder, "manifest.json"),
                JsonSerializer.Serialize(manifest));
                 
            _progress.Report(new FileTransferProgress()
            {
                Bytes = 0,
                Size = 0,
                Status = TransferProgressStatus.Completed,
                CloudInfo = _cloudInfo,
                Path = filePath,
                StorageType = _cloudInfo.StorageType,
                TransferMode = FileTransferMode.Encrypt,
                TransferId = transferId
            });
        }
        catch (Exception ex)
        {
            // The error report carries the exception itself, which gives progress listeners the
            // cause without reading the log.
            _progress.Report(new FileTransferProgress()
            {
                Bytes = 0,
                Size = 0,
                Status = TransferProgressStatus.Error,
                CloudInfo = _cloudInfo,
                Path = filePath,
                StorageType = _cloudInfo.StorageType,
                TransferMode = FileTransferMode.Encrypt,
                Exception = ex,
                TransferId = transferId

            });

            Logger?.LogError(ex, "Failed to encrypt '{Path}'", filePath);
        }
    }

    /// <summary>
    /// Rebuilds filePath from its cache folder. Unlike Encrypt, this method rethrows after
    /// reporting, so callers see the failure.
    /// </summary>
    public async Task Decrypt(string filePath, FileStateModel fileState)
    {
        // Stays false until the output file is about to be truncated. Errors before that point,
        // such as a missing folder, manifest or parent directory problem, leave any existing file
        // at filePath alone.
        var replaceExisting = false;
        try
        {
            _progress.Report(new FileTransferProgress()
            {
                Bytes = 0,
                Size = 0,
                Status = TransferProgressStatus.Processing,
                CloudInfo = _cloudInfo,
                Path = filePath,
                StorageType = _cloudInfo.StorageType,
                TransferMode = FileTransferMode.Decrypt,
            });
                
            
            var key = GetEncryptionKey();
            var encryptedFileFolder = GetEncryptedFileFolder(filePath);
                
            // Directory entries have no chunk cache. Decrypt only makes sure the directory exists
            // and then reports completion.
            if (fileState.IsDirectory)
            {
                if(!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }
                    
                _progress.Report(new FileTransferProgress()
                {
                    Bytes = 0,
                    Size = 0,
                    Status = TransferProgressStatus.Completed,
                    CloudInfo = _cloudInfo,
                    Path = filePath,
                    StorageType = _cloudInfo.StorageType,
                    TransferMode = FileTransferMode.Decrypt,
                });
                    
                return;
            }
            // A missing cache folder or manifest throws here. The catch below turns it into an
            // Error report and rethrows it.
            if(!Directory.Exists(encryptedFileFolder))
            {
                throw new DirectoryNotFoundException("Encrypted file folder not found: " + encryptedFileFolder);
            }
                
            var manifestPath = Path.Combine(encryptedFileFolder, "manifest.json");
            if(!File.Exists(manifestPath))
            {
                throw new FileNotFoundException("Manifest file not found: " + manifestPath);
            }
                
            var manifestJson = await File.ReadAllTextAsync(manifestPath);
            // Maps onto the private Manifest class, whose property names match the anonymous
            // object Encrypt serializes.
            var manifest = JsonSerializer.Deserialize<Manifest>(manifestJson);
                
            var iv = Convert.FromBase64String(manifest.IV);
                
            // The parent folder of the output is created if needed, because the FileStream below
            // cannot create missing directories.
            var finalFileDir = Path.GetDirectoryName(filePath);
            if(!Directory.Exists(finalFileDir))
            {
                Directory.CreateDirectory(finalFileDir);
            }
                
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;
                // Set just before FileMode.Create truncates the target. From here on, a failure
                // would leave a partial file, so the catch deletes it.
                replaceExisting = true;
                // This stream is disposed when the enclosing aes block ends. That flushes and
                // closes the file before the timestamp is set below.
                await using var finalFile = new FileStream(filePath, FileMode.Create, FileAccess.Write);
                    
                // Chunks are appended in manifest order, which is the order Encrypt wrote them.
                // That order restores the original byte sequence.
                foreach (var chunk in manifest.Chunks)
                {
                    var chunkFilePath = Path.Combine(encryptedFileFolder, chunk);
                    if (!File.Exists(chunkFilePath))
                    {
                        throw new FileNotFoundException($"Chunk file not found: " + chunkFilePath);
                    }
                    Console.WriteLine($"Decrypting chunk: {chunkFilePath} to {filePath}");
                    await using var chunkStream = new FileStream(chunkFilePath, FileMode.Open, FileAccess.Read);
                    // Each chunk gets its own decryptor, matching the per-chunk encryptor, so each
                    // chunk's padding is stripped before it is appended.
                    using (var decryptor = aes.CreateDecryptor())
                    await using (var cryptoStream = new CryptoStream(chunkStream, decryptor, CryptoStreamMode.Read))
                    {
                        await cryptoStream.CopyToAsync(finalFile);
                    }
                }
            }
                
            // Setting the time after the file is closed keeps later writes from overwriting the
            // stored last-modified time.
            FileTimestamps.SetLastWriteTimeFromUtc(filePath, fileState.LastModifiedDateUtc);
                
            _progress.Report(new FileTransferProgress()
            {
                Bytes = 0,
                Size = 0,
                Status = TransferProgressStatus.Completed,
                CloudInfo = _cloudInfo,
                Path = filePath,
                StorageType = _cloudInfo.StorageType,
                TransferMode = FileTransferMode.Decrypt,
            });
                
            return;

        }
        catch (Exception ex)
        {
            // Only output that this call has started to write is deleted. A failure during that
            // cleanup is logged as a warning, so it does not hide the original exception.
            if (replaceExisting)
            {
                try
                {
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                catch (Exception cleanupError)
                {
                    Logger?.LogWarning(cleanupError, "Could not remove the partial decrypt output at '{Path}'", filePath);
                }
            }

            _progress.Report(new FileTransferProgress()
            {
                Bytes = 0,
                Size = 0,
                Status = TransferProgressStatus.Error,
                CloudInfo = _cloudInfo,
                Path = filePath,
                StorageType = _cloudInfo.StorageType,
                TransferMode = FileTransferMode.Decrypt,
                Exception = ex

            });
            Logger?.LogError(ex, "Failed to decrypt '{Path}'", filePath);
            // The original exception is rethrown after the report and the log entry.
            throw;
        }
    }

    public async Task ReadUnEncryptedObjects(string filePath)
    {
        try
        {
            _progress.Report(new FileTransferProgress()
            {
                Bytes = 0,
                Size = 0,
                Status = TransferProgressStatus.Processing,
                CloudInfo = _cloudInfo,
                Path = filePath,
                StorageType = _cloudInfo.StorageType,
                TransferMode = FileTransferMode.Decrypt,
            });
                
                await Task.Delay(1000);
                
            _progress.Report(new FileTransferProgress()
            {
                Bytes = 0,
                Size = 0,
                Status = TransferProgressStatus.Completed,
                CloudInfo = _cloudInfo,
                Path = filePath,
                StorageType = _cloudInfo.StorageType,
                TransferMode = FileTransferMode.Decrypt,
            });
        }
        catch (Exception ex)
        {
            _progress.Report(new FileTransferProgress()
            {
                Bytes = 0,
                Size = 0,
                Status = TransferProgressStatus.Error,
                CloudInfo = _cloudInfo,
                Path = filePath,
                StorageType = _cloudInfo.StorageType,
                TransferMode = FileTransferMode.Decrypt,
                Exception = ex
            });
            Logger?.LogError(ex, "Failed to read the unencrypted object '{Path}'", filePath);
        }
    }

    /// <summary>
    /// Removes the whole cache folder for filePath, chunks and manifest alike. Nothing happens if
    /// the folder does not exist.
    /// </summary>
    public async Task DeleteEncryptedObjects(string filePath)
    {
        try
        {
            // deleted the encrypted file folder
            var encryptedFileFolder = GetEncryptedFileFolder(filePath);
            if(Directory.Exists(encryptedFileFolder))
            {
                // The recursive delete runs on a thread-pool thread so the caller's thread is not
                // blocked by disk I/O.
                await Task.Run(() =>
                {
                    Directory.Delete(encryptedFileFolder, true);
                });
                
            }
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Renames the cache folder along with the logical file, so later Decrypt calls on newLocalPath
    /// find the existing chunks.
    /// </summary>
    public async Task MoveEncryptedFileAsync(
        string oldLocalPath,
        string newLocalPath,
        CancellationToken cancellationToken = default)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            var oldChunkDir = GetEncryptedFileFolder(oldLocalPath);
            var newChunkDir = GetEncryptedFileFolder(newLocalPath);

            // A rename that changes only the extension keeps the same cache folder.
            if (oldChunkDir == newChunkDir)
                return;

            // Only rename the chunk cache if it actually exists.
            // If it does not exist, a fresh placeholder hydration
            // will create the correct encrypted cache later.
            if (!Directory.Exists(oldChunkDir))
            {
                Logger?.LogDebug("Source not hydrated, skipping cache mirror");
                return;
            }

            // Directory.Move needs the destination's parent folder to exist, so it is created
            // first. The move itself still fails if newChunkDir already exists, and that failure
            // ends up wrapped as a TorraRixException below.
            var destinationParentFolder = Path.GetDirectoryName(newChunkDir);
            if (!string.IsNullOrEmpty(destinationParentFolder) &&
                !Directory.Exists(destinationParentFolder))
            {
                Directory.CreateDirectory(destinationParentFolder);
            }

            // The token is passed to Task.Run, so it can stop the move only before the move
            // starts, not partway through.
            await Task.Run(() =>
            {
                Directory.Move(oldChunkDir, newChunkDir);
            }, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through unchanged, so callers can tell it apart from failure.
            throw;
        }
        catch (TorraRixException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception is wrapped at Error level with both paths, and the original is
            // kept as the inner exception.
            throw new TorraRixException(
                $"Failed to move encrypted cache from '{oldLocalPath}' to '{newLocalPath}'.",
                ex,
                TorraRixExceptionLevel.Error);
        }
    }
    
    /// <summary>
    /// Duplicates the cache folder for a copied logical file. Unlike the move, the source folder
    /// stays in place.
    /// </summary>
    public async Task CopyEncryptedFileAsync(
        string oldLocalPath,
        string newLocalPath,
        CancellationToken cancellationToken = default)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            var oldChunkDir = GetEncryptedFileFolder(oldLocalPath);
            var newChunkDir = GetEncryptedFileFolder(newLocalPath);

            // Only copy the chunk cache if it actually exists.
            // If it does not exist, a fresh placeholder hydration
            // will create the correct encrypted cache later.
            if (!Directory.Exists(oldChunkDir))
            {
                Logger?.LogDebug("Source not hydrated, skipping cache mirror");
                return;
            }
            
            // Copying into an existing folder overwrites files with the same name. Files that
            // exist only at the destination are left as they are.
            if(!Directory.Exists(newChunkDir))
            {
                Directory.CreateDirectory(newChunkDir);
            }
            
            foreach (var sourceFile in Directory.GetFiles(oldChunkDir, "*", SearchOption.AllDirectories))
            {
                // Cancellation is checked before each file, so a cancelled copy can leave some
                // files already copied.
                cancellationToken.ThrowIfCancellationRequested();

                // Nested files keep their place, so oldDir\a\chunk0.dat is copied to
                // newDir\a\chunk0.dat.
                var relativeFilePath = Path.GetRelativePath(oldChunkDir, sourceFile);
                var destinationFile = Path.Combine(newChunkDir, relativeFilePath);
                var destinationParentFolder = Path.GetDirectoryName(destinationFile);
                if (!string.IsNullOrEmpty(destinationParentFolder) &&
                    !Directory.Exists(destinationParentFolder))
                {
                    Directory.CreateDirectory(destinationParentFolder);
                }

                await Task.Run(() =>
                {
                    File.Copy(sourceFile, destinationFile, true);
                }, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (TorraRixException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new TorraRixException(
                $"Failed to copy encrypted cache from '{oldLocalPath}' to '{newLocalPath}'.",
                ex,
                TorraRixExceptionLevel.Error);
        }
    }

    /// <summary>
    /// Maps a logical path to its cache folder. For example, with LocalPath C:\Cloud,
    /// C:\Cloud\docs\report.pdf becomes PermanentLocalPath\docs\report.
    /// </summary>
    private string GetEncryptedFileFolder(string logicalFilePath)
    {
        var relativePath = Path.GetRelativePath(_cloudInfo.LocalPath, logicalFilePath);
        // A file directly under LocalPath has an empty directory part, so its cache folder sits
        // directly under PermanentLocalPath.
        var relativeDirectory = Path.GetDirectoryName(relativePath) ?? string.Empty;

// Preserve the logical folder hierarchy in the cache, but replace the
// final path segment with a cache-storage name.
        var cacheParent = Path.Combine(
            _cloudInfo.PermanentLocalPath,
            relativeDirectory);

        // The extension is dropped from the folder name, so report.pdf and report.txt in the same
        // folder map to the same cache folder.
        var cacheName = Path.GetFileNameWithoutExtension(relativePath);

        return Path.Combine(cacheParent, cacheName);
    }

    private byte[] GenerateIV()
    {
        // 16 bytes is the AES block size, which is the IV length AES requires.
        byte[] iv = new byte[16];
        RandomNumberGenerator.Fill(iv);
        return iv;
    }

    private byte[] GetEncryptionKey()
    {
        var keyString = _cloudInfo.Account.Id.ToString("N") + _cloudInfo.Account.Id.ToString("N");
        using(var sha256 = SHA256.Create())
        {
            return sha256.ComputeHash(Encoding.UTF8.GetBytes(keyString));
        }
    }
    
    /// <summary>
    /// Removes the whole local folder, but only when the cache is marked as encrypted. After this,
    /// StartAsync and StopAsync throw ObjectDisposedException.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if(Directory.Exists(_cloudInfo.LocalPath) && _cloudInfo.LocalCacheEncrypted)
        {
            Directory.Delete(_cloudInfo.LocalPath, true);
        }
        Status = RunnableServiceStatus.Disposed;
        return ValueTask.CompletedTask;
    }
    
    public Task PauseAsync()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Calling this again while Running does nothing. It creates the local folder if needed before
    /// marking the service as Running.
    /// </summary>
    public Task StartAsync()
    {
        if (Status == RunnableServiceStatus.Running)
        {
            return Task.CompletedTask;
        }
        
        if (Status == RunnableServiceStatus.Disposed)
        {
            throw new ObjectDisposedException(nameof(FileEncryptor));
        }

        if (!Directory.Exists(_cloudInfo.LocalPath))
        {
            Directory.CreateDirectory(_cloudInfo.LocalPath);
        }
        Status = RunnableServiceStatus.Running;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Calling this again while Stopped does nothing. No files are touched, so stopping only
    /// changes Status.
    /// </summary>
    public Task StopAsync()
    {
        if(Status == RunnableServiceStatus.Stopped)
            return Task.CompletedTask;
        if (Status == RunnableServiceStatus.Disposed)
        {
            throw new ObjectDisposedException(nameof(FileEncryptor));
        }
        Status = RunnableServiceStatus.Stopped;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Matches the anonymous object that Encrypt writes. System.Text.Json matches property names
    /// case-sensitively by default, so the pinned names "IV" and "Chunks" must match exactly.
    /// </summary>
    private class Manifest
    {
        [JsonPropertyName("IV")]
        public string IV { get; set; }
        [JsonPropertyName("Chunks")]
        public List<string> Chunks { get; set; }
    }
}
