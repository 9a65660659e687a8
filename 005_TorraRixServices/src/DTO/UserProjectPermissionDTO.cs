/*
 * Pairs a user and a project with their UserProjectPermission record.
 */
namespace TorraRix.Services.DTO;

using TorraRix.Data;
    using TorraRix.Entities;

public class UserProjectPermissionDTO : IDTO
{
    public User User { get; set; }
    public Project Project { get; set; }
    public UserProjectPermission Permission { get; set; }
}
