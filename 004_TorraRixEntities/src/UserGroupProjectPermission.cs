/*
 * Grants a user group a permission type on a project; PermissionType lacks Required, but as an
 * enum it is never null and defaults to zero.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using TorraRix.Data;

namespace TorraRix.Entities;

public class UserGroupProjectPermission : BaseEntity, IUserGroupProjectPermission {
    [Required]
    public Guid UserGroupId { get; set; }
    [Required]
    public Guid ProjectId { get; set; }
    public ResourcePermissionType PermissionType { get; set; }

    // Navigation properties
    [JsonIgnore]
    public UserGroup UserGroup { get; set; }
    [JsonIgnore]
    public Project Project { get; set; }
}
