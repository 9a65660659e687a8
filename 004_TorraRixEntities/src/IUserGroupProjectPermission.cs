/*
 * Permission level a user group holds on a project, with both ids and navigations.
 */
namespace TorraRix.Entities;

public interface IUserGroupProjectPermission
{
    ResourcePermissionType PermissionType { get; set; }
    Project Project { get; set; }
    Guid ProjectId { get; set; }
    UserGroup UserGroup { get; set; }
    Guid UserGroupId { get; set; }
}
