using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace TorraRix.Entities;

/// <summary>
/// Membership of a user in a user group.
/// </summary>
public class UserUserGroup : BaseEntity
{
    [Required] public Guid UserId { get; set; }
    [Required] public Guid UserGroupId { get; set; }

    [JsonIgnore] public User User { get; set; }
    [JsonIgnore] public UserGroup UserGroup { get; set; }
}
