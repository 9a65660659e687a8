namespace TorraRix.Entities;

/// <summary>
/// Bit values; the column comment on TransferHistory lists only Upload and Download.
/// </summary>
public enum TransferHistoryDirection
{
    Upload = 1,
    Download = 2,
    Copy = 4,
    Move = 8,
    Rename = 16,
    // Names the agent and desktop services use, same values.
    Push = Upload,
    Pull = Download,
    Cloud_to_Cloud_Copy = Copy,
    Cloud_to_Cloud_Move = Move,
    Cloud_to_Cloud_Rename = Rename
}
