using Microsoft.Extensions.Logging;

namespace TorraRix.Desktop.Services.Core;

/// <summary>
/// Runs a file access again while it fails with an <see cref="IOException"/> (a file held open by
/// another writer), waiting longer each time up to a limit. A missing file or folder is not retried.
/// </summary>
public class FileAccessRetryPolicy(int maxRetries, int initialDelayMs, int maxDelayMs)
{
    /// <summary>
    /// Runs <paramref name="operation"/>; throws <see cref="CircuitBreakerOpenException"/> when the
    /// breaker refuses an attempt and <see cref="FileAccessRetryExhaustedException"/> after
    /// <c>maxRetries</c> retries have failed.
    /// </summary>
    public async Task<T> ExecuteAsync<T>(Func<CancellationToken, Task<T>> operation, FileSystemCircuitBreaker circuitBreaker, ILogger logger, CancellationToken cancellationToken)
    {
        var delayMs = initialDelayMs;
        for (var attempt = 0; ; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!circuitBreaker.AllowRequest())
            {
                throw new CircuitBreakerOpenException("The file system circuit breaker is open.");
            }

            try
            {
                return await operation(cancellationToken);
            }
            catch (IOException ex) when (ex is not FileNotFoundException && ex is not DirectoryNotFoundException)
            {
                if (attempt >= maxRetries)
                {
                    throw new FileAccessRetryExhaustedException($"File access failed after {attempt + 1} attempts.", attempt + 1, ex);
                }

                logger?.LogDebug(ex, "File access failed (attempt {Attempt}), retrying in {Delay} ms", attempt + 1, delayMs);
                await Task.Delay(delayMs, cancellationToken);
                delayMs = Math.Min(delayMs * 2, maxDelayMs);
            }
        }
    }
}

/// <summary>Thrown when the circuit breaker refuses a file access.</summary>
public class CircuitBreakerOpenException(string message) : Exception(message);

/// <summary>Thrown when a file stayed inaccessible through every retry.</summary>
public class FileAccessRetryExhaustedException(string message, int attempts, Exception innerException) : Exception(message, innerException)
{
    public int Attempts { get; } = attempts;
}
