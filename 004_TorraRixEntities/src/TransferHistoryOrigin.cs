namespace TorraRix.Entities;

/// <summary>
/// Each origin is a single bit, so origins combine with bitwise OR.
/// </summary>
public enum TransferHistoryOrigin
{
    Direct = 1 << 0,
    Drive = 1 << 1,
    Sync = 1 << 2,
    FastrLocal = 1 << 3,
    FastrServerToServer = 1 << 4,

    All = Direct | Drive | Sync | FastrLocal | FastrServerToServer
}
