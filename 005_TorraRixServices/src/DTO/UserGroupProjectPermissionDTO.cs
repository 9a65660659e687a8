/*
 * Pairs a user group and a project with the permission record between them.
 */
namespace TorraRix.Services.DTO;

using TorraRix.Data;
    using TorraRix.Entities;

public class UserGroupProjectPermissionDTO : IDTO
{
    public UserGroup UserGroup { get; set; }
    public Project Project { get; set; }
    public UserGroupProjectPermission Permission { get; set; }
}
