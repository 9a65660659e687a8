/*
 * Sync mode and drive kind, each numbered from 1, so 0 is unnamed.
 */
namespace TorraRix.Entities;

public enum SharedCloudDriveSyncType : int
{
    Stream = 0x1,
    Mirror = 0x2
}

public enum SharedCloudDriveType : int
{
    VirtualDrive = 0x1,
    LocalPath = 0x2
}
