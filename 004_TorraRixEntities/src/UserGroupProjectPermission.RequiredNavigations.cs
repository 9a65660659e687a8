/*
 * Join entity giving a user group a permission level on a project; both navigations are required
 * in object initializers and are omitted from JSON, leaving the ids.
 */
using TorraRix.Data;
using System.Text.Json.Serialization;

namespace TorraRix.Entities;

public class UserGroupProjectPermission : BaseEntity, IUserGroupProjectPermission
{
    [JsonIgnore] public required Project Project { get; set; }
    public Guid ProjectId { get; set; }

    [JsonIgnore] public required UserGroup UserGroup { get; set; }
    public Guid UserGroupId { get; set; }

    public ResourcePermissionType PermissionType { get; set; }
}
