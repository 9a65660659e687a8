/*
 * Describes a user group by id, name and description with three lists: its project permissions,
 * its member users and its shared cloud drive permissions. Each entry holds both entities and the
 * record that joins them.
 */
namespace TorraRix.Services.DTO;

using TorraRix.Data;
    using TorraRix.Entities;

public class UserGroupWithDetailsDTO: IDTO
{
    Guid _id;
    String _name;
    String _description;
    /// <summary>
    /// Each list starts empty rather than null.
    /// </summary>
    List<UserGroupProjectPermissionDTO> _projects = new List<UserGroupProjectPermissionDTO>();
    List<UserUserGroupDTO> _users = new List<UserUserGroupDTO>();
    List<UserGroupSharedCloudDrivePermissionDTO> _drives = new List<UserGroupSharedCloudDrivePermissionDTO>();

    public Guid Id { get => _id; set => _id = value; }
    public String Name { get => _name; set => _name = value; }
    public String Description { get => _description; set => _description = value; }
    public List<UserGroupProjectPermissionDTO> ProjectsData { get => _projects; set => _projects = value; }
    public List<UserUserGroupDTO> UsersData { get => _users; set => _users = value; }
    public List<UserGroupSharedCloudDrivePermissionDTO> DrivesData { get => _drives; set => _drives = value; }
}
