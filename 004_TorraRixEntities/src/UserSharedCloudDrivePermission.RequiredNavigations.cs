/*
 * Join entity giving one user a permission level on a shared cloud drive; both navigations are
 * required in initializers and are omitted from JSON.
 */
using TorraRix.Data;
using System.Text.Json.Serialization;

namespace TorraRix.Entities;

public class UserSharedCloudDrivePermission : BaseEntity, IUserSharedCloudDrivePermission
{
    [JsonIgnore] public required SharedCloudDrive SharedCloudDrive { get; set; }
    public Guid SharedCloudDriveId { get; set; }

    [JsonIgnore] public required User User { get; set; }
    public Guid UserId { get; set; }
    public ResourcePermissionType PermissionType { get; set; }
}
