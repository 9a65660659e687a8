/*
 * Bundles a user, a project and the permission entity linking them.
 */
using TorraRix.Entities;

namespace TorraRix.Desktop.Services.Models;

public struct UserProjectPermissionDTO
{
    public User User { get; set; }
    public Project Project { get; set; }
    public UserProjectPermission Permission { get; set; }
}
