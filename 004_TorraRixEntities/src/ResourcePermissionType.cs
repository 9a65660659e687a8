namespace TorraRix.Entities;

/// <summary>
/// Two distinct values; ReadWrite is not Read plus a write bit.
/// </summary>
public enum ResourcePermissionType
{
    Read = 0x1,
    ReadWrite = 0x2,
    // Names the desktop services use, same values.
    View = Read,
    ReadOnlyPermissionType = Read,
    ReadBlobWrite = ReadWrite
}
