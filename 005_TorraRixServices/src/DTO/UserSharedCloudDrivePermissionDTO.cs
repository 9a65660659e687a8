/*
 * Pairs a user and a shared cloud drive, held in SharedClouDrive, with their permission record.
 */
namespace TorraRix.Services.DTO;

using TorraRix.Data;
    using TorraRix.Entities;

public class UserSharedCloudDrivePermissionDTO : IDTO
{
    public User User { get; set; }
    public SharedCloudDrive SharedClouDrive { get; set; }
    public UserSharedCloudDrivePermission Permission { get; set; }
}
