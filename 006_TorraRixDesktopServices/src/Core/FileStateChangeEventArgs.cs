namespace TorraRix.Desktop.Services.Core;

/// <summary>
/// Event arguments for file state change events.
/// </summary>
/// <param name="path">The file path that changed state.</param>
/// <param name="state">The new file state.</param>
/// <param name="oldPath">The previous path, if this was a rename operation.</param>
/// <param name="sequence">
/// Monotonic sequence number assigned by the service when the event was
/// accepted, in delivery order. Subscribers can use it to detect
/// out-of-order application. 0 means the service did not assign
/// a sequence; subscribers must treat 0 as "unsequenced" and skip the
/// out-of-order check (otherwise every event would look stale).
/// </param>
public class FileStateChangeEventArgs(
    string path,
    FileState state,
    string? oldPath = null,
    long sequence = 0) : EventArgs
{
    /// <summary>
    /// Gets the file path that experienced a state change.
    /// </summary>
    public string Path { get; } = path;

    /// <summary>
    /// Gets the new state of the file.
    /// </summary>
    public FileState State { get; } = state;

    /// <summary>
    /// Gets the previous file path if this represents a rename operation.
    /// </summary>
    public string? OldPath { get; } = oldPath;

    /// <summary>
    /// Gets the monotonic sequence number assigned to the event.
    /// 0 means unsequenced (synthetic event or
    /// producer that didn't know the next value).
    /// </summary>
    public long Sequence { get; } = sequence;
}
