/*
 * Permission level a user group holds on a shared cloud drive, with both ids and navigations.
 */
namespace TorraRix.Entities;

public interface IUserGroupSharedCloudDrivePermission
{
    ResourcePermissionType PermissionType { get; set; }
    SharedCloudDrive SharedCloudDrive { get; set; }
    Guid SharedCloudDriveId { get; set; }
    UserGroup UserGroup { get; set; }
    Guid UserGroupId { get; set; }
}
