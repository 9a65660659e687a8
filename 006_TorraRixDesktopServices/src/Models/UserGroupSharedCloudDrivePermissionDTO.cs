/*
 * Bundles a user group, a shared cloud drive and the permission entity linking them.
 */
using TorraRix.Entities;

namespace TorraRix.Desktop.Services.Models;

public struct UserGroupSharedCloudDrivePermissionDTO
{
    public UserGroup UserGroup { get; set; }
    public SharedCloudDrive SharedCloudDrive { get; set; }
    public UserGroupSharedCloudDrivePermission Permission { get; set; }
}
