/*
 * Pairs a user and a user group with the UserUserGroup membership record.
 */
namespace TorraRix.Services.DTO;

using TorraRix.Data;
    using TorraRix.Entities;

public class UserUserGroupDTO : IDTO
{
    public User User { get; set; }
    public UserGroup UserGroup { get; set; }
    public UserUserGroup UserUserGroup { get; set; }
}
