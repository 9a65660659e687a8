/*
 * Join entity giving a user group a permission level on a shared cloud drive; both navigations are
 * required in object initializers and are omitted from JSON, leaving the ids.
 */
using TorraRix.Data;
using System.Text.Json.Serialization;

namespace TorraRix.Entities;

public class UserGroupSharedCloudDrivePermission : BaseEntity, IUserGroupSharedCloudDrivePermission
{
    [JsonIgnore] public required SharedCloudDrive SharedCloudDrive { get; set; }
    public Guid SharedCloudDriveId { get; set; }

    [JsonIgnore] public required UserGroup UserGroup { get; set; }
    public Guid UserGroupId { get; set; }
    public ResourcePermissionType PermissionType { get; set; }
}
