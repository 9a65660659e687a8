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

    All = Direct | Drive | Sync | FastrLocal | FastrServerToServer,

    // Names the agent and services use for the origins above, same values.
    Manual = Direct,
    Local = Direct,
    CloudDrive = Drive,
    Scheduled = Sync,
    Peer2Peer = FastrLocal,
    Server = FastrServerToServer,
    // Origins with no counterpart above.
    CloudBackup = 1 << 5,
    WebAdmin = 1 << 6,
    Desktop = 1 << 7,
    Api = 1 << 8,
    CLI = 1 << 9,
    Recipe = 1 << 10
}
