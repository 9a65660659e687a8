using System.Security.Cryptography;

namespace TorraRix.Cloud.Transfer;

/// <summary>
/// Provides helpers for computing SHA256 checksums of streams and files.
/// </summary>
public static class ChecksumHelper
{
    /// <summary>
    /// Computes the SHA256 checksum of a stream from its beginning.
    /// Requires a seekable stream; the original stream position is restored after the computation.
    /// </summary>
    public static async Task<string> ComputeSha256Async(System.IO.Stream stream, CancellationToken cancellationToken = default)
    {
        // Rewinding is needed to hash from the start, so a forward-only stream is rejected rather
        // than hashed from its current position.
        if (!stream.CanSeek)
        {
            throw new InvalidOperationException("Stream must be seekable to compute checksum.");
        }

        var originalPosition = stream.Position;
        stream.Position = 0;

        try
        {


            using var sha256 = SHA256.Create();
            var hash = await sha256.ComputeHashAsync(stream, cancellationToken);
            // Lowercase hex, 64 characters; comparisons against remote checksums should use the
            // same casing.
            return Convert.ToHexStringLower(hash);
        }
        finally
        {
            // Restored even on cancellation or failure, so callers can go on reading where they
            // were.
            stream.Position = originalPosition;
        }
    }

    /// <summary>
    /// Computes the SHA256 checksum of the first <paramref name="length"/> bytes of a seekable
    /// stream; the original stream position is restored after the computation.
    /// </summary>
    public static async Task<string> ComputeSha256Async(System.IO.Stream stream, long length, CancellationToken cancellationToken = default)
    {
        var originalPosition = stream.Position;
        stream.Position = 0;

        try
        {
            using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[81920];
            int read;
            while (length > 0 && (read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, length)), cancellationToken)) > 0)
            {
                sha256.AppendData(buffer, 0, read);
                length -= read;
            }
            return Convert.ToHexStringLower(sha256.GetHashAndReset());
        }
        finally
        {
            stream.Position = originalPosition;
        }
    }

    /// <summary>
    /// Computes the SHA256 checksum of a file on disk without modifying the file itself.
    /// </summary>
    public static async Task<string> ComputeFileSha256Async(string filePath, CancellationToken cancellationToken = default)
    {
        // FileShare.Read lets other readers open the file but blocks writers while it is hashed.
        await using var fileStream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 1024 * 1024, // 1MB buffer
            useAsync: true);

        using var sha256 = SHA256.Create();
        var hash = await sha256.ComputeHashAsync(fileStream, cancellationToken);
        return Convert.ToHexStringLower(hash);
    }
}
