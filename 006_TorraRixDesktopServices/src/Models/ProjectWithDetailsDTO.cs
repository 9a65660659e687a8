/*
 * A project's identity together with lists linking it to users, user groups and shared drives. As
 * a struct, its unassigned lists are null.
 */
namespace TorraRix.Desktop.Services.Models;

public struct ProjectWithDetailsDTO
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public List<UserProjectPermissionDTO> UsersData { get; set; }
    public List<UserGroupProjectPermissionDTO> GroupsData { get; set; }
    public List<SharedCloudDriveProjectDTO> DrivesData { get; set; }
}
