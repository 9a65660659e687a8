/*
 * A user group's identity plus lists of its project permissions, user links and drive permissions.
 * Unassigned lists are null.
 */
namespace TorraRix.Desktop.Services.Models;

public struct UserGroupWithDetailsDTO
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public List<UserGroupProjectPermissionDTO> ProjectsData { get; set; }
    public List<UserUserGroupDTO> UsersData { get; set; }
    public List<UserGroupSharedCloudDrivePermissionDTO> DrivesData { get; set; }
}
