using LiteDB;

namespace TorraRix.Desktop.Services.Core;

/// <summary>
/// Represents a file's state information in the local database.
/// </summary>
/// <remarks>
/// This is the desktop app's LiteDB storage model for file state tracking.
/// </remarks>
public record FileStateModel
{
    /// <summary>
    /// Gets the full path of the file (used as document ID in LiteDB).
    /// </summary>
    [BsonId]
    public required string Path { get; init; }

    /// <summary>
    /// Gets or sets the file object id in the cloud.
    /// </summary>
    public string? Id { get; set; }

    /// <summary>
    /// Gets the parent folder object id.
    /// </summary>
    public string? ParentId { get; init; }

    /// <summary>
    /// Gets the current name of the file or folder.
    /// </summary>
    public string? ObjectName { get; init; }

    /// <summary>
    /// Gets the hash of the file.
    /// </summary>
    public string? Hash { get; init; }

    /// <summary>
    /// Gets the current processing state of the file.
    /// </summary>
    public required FileState State { get; init; }

    /// <summary>
    /// Gets the size of the file in bytes.
    /// </summary>
    public required long Size { get; init; }

    /// <summary>
    /// Gets the UTC date when the file was last modified.
    /// </summary>
    public required DateTime LastModifiedDateUtc { get; init; }

    /// <summary>
    /// Gets the UTC date when the file state was last read from or written to the database.
    /// </summary>
    public required DateTime LastReadWriteDateUtc { get; init; }

    /// <summary>
    /// Gets the UTC timestamp when the file transitioned to its current <see cref="State"/>.
    /// </summary>
    public DateTime? StateChangedUtc { get; init; }

    /// <summary>
    /// Gets a value indicating whether this represents a folder (true) or file (false).
    /// </summary>
    public bool IsDirectory { get; init; }
}
