/*
 * Flattened view of one shared cloud drive: its own settings, its cloud account, and lists linking
 * it to projects, users and user groups.
 */
using TorraRix.Entities;

namespace TorraRix.Desktop.Services.Models;

public struct SharedCloudDriveWithDetailsDTO
{
    public Guid Id { get; set; }
    public Guid AccountId { get; set; }
    public Guid CreatorUserId { get; set; }
    public Guid CloudAccountId { get; set; }
    public bool Active { get; set; }
    public string Name { get; set; }
    public string Prefix { get; set; }
    public string PrefixId { get; set; }
    public string StorageId { get; set; }
    public string StorageName { get; set; }
    public int ObjectsPerFolder { get; set; }
    public bool AllowDelete { get; set; }
    /// <summary>
    /// The two encryption flags are independent, one for the local cache and one for objects stored
    /// in the cloud.
    /// </summary>
    public bool LocalCacheEncrypted { get; set; }
    public bool CloudObjectsEncrypted { get; set; }
    public SharedCloudDriveType DriveType { get; set; }
    public SharedCloudDriveSyncType SyncType { get; set; }
    public bool Deleted { get; set; }
    public CloudAccount CloudAccount { get; set; }
    /// <summary>
    /// These three lists are null unless assigned, since a default struct leaves reference members
    /// unset.
    /// </summary>
    public List<SharedCloudDriveProjectDTO> ProjectsData { get; set; }
    public List<UserSharedCloudDrivePermissionDTO> UsersData { get; set; }
    public List<UserGroupSharedCloudDrivePermissionDTO> GroupsData { get; set; }
}
