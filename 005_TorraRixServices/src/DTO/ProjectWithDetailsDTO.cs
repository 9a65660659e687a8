/*
 * Describes a project by id, name and description together with its user, user group and shared
 * cloud drive links; each link entry carries both entities and the record that joins them.
 */
namespace TorraRix.Services.DTO;

using TorraRix.Data;
    using TorraRix.Entities;

public class ProjectWithDetailsDTO : IDTO
{
    Guid _id;
    string _name;
    string _description;
    /// <summary>
    /// The three lists start empty, not null, though their setters accept null.
    /// </summary>
    List<UserProjectPermissionDTO> _users = new List<UserProjectPermissionDTO>();
    List<UserGroupProjectPermissionDTO> _userGroups = new List<UserGroupProjectPermissionDTO>();
    List<SharedCloudDriveProjectDTO> _drives = new List<SharedCloudDriveProjectDTO>();

    public Guid Id { get => _id; set => _id = value; }
    public string Name { get => _name; set => _name = value; }
    public string Description { get => _description; set => _description = value; }
    public List<UserProjectPermissionDTO> UsersData { get => _users; set => _users = value; }
    public List<UserGroupProjectPermissionDTO> GroupsData { get => _userGroups; set => _userGroups = value; }
    public List<SharedCloudDriveProjectDTO> DrivesData { get => _drives; set => _drives = value; }
}
