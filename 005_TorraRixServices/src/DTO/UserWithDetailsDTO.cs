/*
 * Describes a user by id, email, username, names, type and status, together with group
 * memberships, project permissions and shared cloud drive permissions. Each of these is a list of
 * link entries carrying both sides and the record that joins them.
 */
namespace TorraRix.Services.DTO;

using TorraRix.Data;
    using TorraRix.Entities;

public class UserWithDetailsDTO: IDTO
{
    Guid _id;
    String _email;
    String _username;
    String _firstname;
    String _lastname;
    
    UserType _type;
    UserStatus _status;
    /// <summary>
    /// The three lists start empty rather than null, so a new instance can take entries at once.
    /// </summary>
    List<UserUserGroupDTO> _groups = new List<UserUserGroupDTO>();
    List<UserProjectPermissionDTO> _projects = new List<UserProjectPermissionDTO>();
    List<UserSharedCloudDrivePermissionDTO> _drives = new List<UserSharedCloudDrivePermissionDTO>();

    public Guid Id { get => _id; set => _id = value; }
    public String Email { get => _email; set => _email = value; }
    public String Username { get => _username; set => _username = value; }
    public String Firstname { get => _firstname; set => _firstname = value; }
    public String Lastname { get => _lastname; set => _lastname = value; }
    /// <summary>
    /// Exposed as UserType, backed by the field _type.
    /// </summary>
    public UserType UserType { get => _type; set => _type = value; }
    public UserStatus Status { get => _status; set => _status = value; }
    public List<UserUserGroupDTO> Groups { get => _groups; set => _groups = value; }
    public List<UserProjectPermissionDTO> ProjectsData { get => _projects; set => _projects = value; }
    public List<UserSharedCloudDrivePermissionDTO> DrivesData { get => _drives; set => _drives = value; }
}
