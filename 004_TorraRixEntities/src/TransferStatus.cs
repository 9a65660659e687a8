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
    Paused = 1 << 7,
    // Phases of a running cloud-to-cloud transfer.
    Creating = 1 << 8,
    Scanning = 1 << 9,
    Executing = 1 << 10,
    Finalizing = 1 << 11,
    // Names the agent and services use, same values.
    Unknown = None,
    Pending = Created,
    InProgress = Running,
    Cancelled = Canceled,
    Failed = Error,
    Faulted = Error,
    STATUS_SUCCESS = Completed,
    STATUS_FAILED = Error,
    STATUS_CANCELED = Canceled
}
