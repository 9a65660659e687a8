namespace TorraRix.Desktop.Services.Core;

/// <summary>
/// Configures the behavior of a <see cref="FileUploader"/>.
/// </summary>
public record struct FileUploaderOptions
{
    /// <summary>
    /// The explicit parameterless constructor is what makes the property initializers below apply
    /// to new FileUploaderOptions(); default(FileUploaderOptions) skips it and leaves every
    /// timeout, retry count and delay at zero.
    /// </summary>
    public FileUploaderOptions()
    {
    }

    /// <summary>
    /// When <c>true</c>, file operations that represent deletion (e.g. moving a file into the recycle bin) will be forwarded to the cloud.
    /// When <c>false</c>, such operations are ignored by the sync pipeline.
    /// </summary>
    public bool AllowDelete { get; init; }

    /// <summary>
    /// An optional progress reporter that will be notified with status updates during the upload.
    /// </summary>
    public IProgress<FileTransferProgress>? Progress { get; init; }

    /// <summary>
    /// Maximum time to wait for a file to become available for upload (exclusive access).
    /// Defaults to 1 minute.
    /// </summary>
    public TimeSpan FileAccessWaitTimeout { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Maximum time to wait for cloud progress during an upload stall.
    /// Defaults to 10 minutes.
    /// </summary>
    public TimeSpan UploadStallTimeout { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Maximum number of file access retries (in addition to the first try).
    /// Defaults to 5.
    /// </summary>
    public int MaxFileAccessRetries { get; init; } = 5;

    /// <summary>
    /// Base delay (in ms) for exponential backoff. Defaults to 500 ms.
    /// </summary>
    public int InitialRetryDelayMs { get; init; } = 500;

    /// <summary>
    /// Maximum delay (in ms) for a single backoff sleep. Defaults to 30 000 ms.
    /// </summary>
    public int MaxRetryDelayMs { get; init; } = 30000;

    /// <summary>
    /// Number of consecutive PUT failures before the circuit breaker opens. Defaults to 10.
    /// </summary>
    public int CircuitBreakerFailureThreshold { get; init; } = 10;

    /// <summary>
    /// How long (in seconds) the circuit stays open before allowing a probe request. Defaults to 60.
    /// </summary>
    public int CircuitBreakerRecoverySeconds { get; init; } = 60;
}
