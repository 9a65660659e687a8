/*
 * Join entity giving one user a permission level on a project; both navigations are required in
 * initializers and are omitted from JSON.
 */
using TorraRix.Data;
using System.Text.Json.Serialization;

namespace TorraRix.Entities;

public class UserProjectPermission : BaseEntity, IUserProjectPermission
{
    [JsonIgnore] public required Project Project { get; set; }
    public Guid ProjectId { get; set; }

    [JsonIgnore] public required User User { get; set; }
    public Guid UserId { get; set; }
    public ResourcePermissionType PermissionType { get; set; }
}
