/*
 * Permission level a single user holds on a shared cloud drive, with ids and navigations.
 */
namespace TorraRix.Entities;

public interface IUserSharedCloudDrivePermission
{
    ResourcePermissionType PermissionType { get; set; }
    SharedCloudDrive SharedCloudDrive { get; set; }
    Guid SharedCloudDriveId { get; set; }
    User User { get; set; }
    Guid UserId { get; set; }
}
