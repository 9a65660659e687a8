namespace TorraRix.Desktop.Services.Core;

/// <summary>
/// Captures a rename that has not yet been applied to the server but is still within the retry budget.
/// </summary>
public sealed record PendingRenameRetry
{
    /// <summary>
    /// Gets the local full path after the rename.
    /// </summary>
    public required string DestPath { get; init; }

    /// <summary>
    /// Gets the full path before the rename.
    /// </summary>
    public required string OldPath { get; init; }

    /// <summary>
    /// Gets the cloud file ID.
    /// </summary>
    public required string CloudId { get; init; }

    /// <summary>
    /// Gets the leaf name at the destination.
    /// </summary>
    public required string NewName { get; init; }

    /// <summary>
    /// Gets the key of the rename source.
    /// </summary>
    public required string SourceKey { get; init; }

    /// <summary>
    /// Gets the number of retries already attempted (drives the cap).
    /// </summary>
    public int Attempts { get; init; }

    /// <summary>
    /// Gets the UTC timestamp of the most recent attempt.
    /// </summary>
    public required DateTime LastAttemptUtc { get; init; }

    /// <summary>
    /// Gets the UTC timestamp of the first failed attempt (drives the max-age window).
    /// </summary>
    public required DateTime FirstFailedUtc { get; init; }
}
