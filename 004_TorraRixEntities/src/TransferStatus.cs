namespace TorraRix.Entities;

/// <summary>
/// None is zero and no combined value exists, unlike the other lists.
/// </summary>
public enum TransferStatus
{
    None = 0,
    Created = 1 << 0,
    Running = 1 << 1,
    Completed = 1 << 2,
    Canceled = 1 << 3,
    Error = 1 << 4,
    Canceling = 1 << 5,
    Pausing = 1 << 6,
    Paused = 1 << 7
}
