/*
 * Entity for a user group in an account, with member links and per-project and per-drive
 * permission collections, all starting empty and skipped in JSON together with Account.
 */
using TorraRix.Data;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace TorraRix.Entities;

/// <summary>
/// Non-unique index on AccountId for an account's groups; nothing here keeps group names unique
/// within an account.
/// </summary>
[Index(nameof(AccountId), IsUnique = false, Name = "IX_UserGroup_AccountId")]
public class UserGroup : BaseEntity, IUserGroup
{
    [Required] public Guid AccountId { get; set; }
    [MaxLength(255), Required] public string Name { get; set; }
    [DefaultValue("")] public string Description { get; set; }
    [Required, DefaultValue(true)] public bool Active { get; set; }
    [Required, DefaultValue(false)] public bool Deleted { get; set; }

    [JsonIgnore] public Account Account { get; set; }
    [JsonIgnore] public ICollection<UserUserGroup> UserUserGroups { get; set; } = [];
    [JsonIgnore] public ICollection<UserGroupProjectPermission> UserGroupProjectPermissions { get; set; } = [];
    [JsonIgnore] public ICollection<UserGroupSharedCloudDrivePermission> UserGroupSharedCloudDrivePermissions { get; set; } = [];
}
