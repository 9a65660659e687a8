/*
 * Contract for a shared cloud drive; Prefix, PrefixId, StorageId, StorageName, CloudAccount and
 * DriveType are read-only, as SharedCloudDrive computes them from its name, id and account instead
 * of storing them.
 */
using TorraRix.Data;

namespace TorraRix.Entities;

public interface ISharedCloudDrive : IBaseEntity, ILogicalDeleteableEntity
{
    Account Account { get; set; }
    User CreatorUser { get; set; }
    bool Active { get; set; }
    string Name { get; set; }
    string Prefix { get; }
    string PrefixId { get; }
    string StorageId { get; }
    string StorageName { get; }
    CloudAccount CloudAccount { get; }
    int ObjectsPerFolder { get; set; }
    bool AllowDelete { get; set; }
    bool LocalCacheEncrypted { get; set; }
    bool CloudObjectsEncrypted { get; set; }
    SharedCloudDriveType DriveType { get; }
    SharedCloudDriveSyncType SyncType { get; set; }
}
