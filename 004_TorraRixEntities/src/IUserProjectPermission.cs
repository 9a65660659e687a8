/*
 * Permission level a single user holds on a project, with both ids and navigations.
 */
namespace TorraRix.Entities;

public interface IUserProjectPermission
{
    ResourcePermissionType PermissionType { get; set; }
    Project Project { get; set; }
    Guid ProjectId { get; set; }
    User User { get; set; }
    Guid UserId { get; set; }
}
