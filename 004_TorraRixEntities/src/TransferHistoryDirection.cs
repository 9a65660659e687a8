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
    Rename = 16
}
