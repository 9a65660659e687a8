/*
 * Pairs a user group and a shared cloud drive with the permission record that joins them.
 */
namespace TorraRix.Services.DTO;

using TorraRix.Data;
    using TorraRix.Entities;

public class UserGroupSharedCloudDrivePermissionDTO : IDTO
{
    public UserGroup UserGroup { get; set; }
    public SharedCloudDrive SharedCloudDrive { get; set; }
    public UserGroupSharedCloudDrivePermission Permission { get; set; }
}
