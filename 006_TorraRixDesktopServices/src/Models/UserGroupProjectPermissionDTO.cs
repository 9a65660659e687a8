/*
 * Bundles a user group, a project and the permission entity between them.
 */
using TorraRix.Entities;

namespace TorraRix.Desktop.Services.Models;

public struct UserGroupProjectPermissionDTO
{
    public UserGroup UserGroup { get; set; }
    public Project Project { get; set; }
    public UserGroupProjectPermission Permission { get; set; }
}
