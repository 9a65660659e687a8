/*
 * Grants a single user a permission type on a project, the per-user counterpart of the group
 * grant, with both navigations excluded from JSON.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using TorraRix.Data;

namespace TorraRix.Entities;

public class UserProjectPermission : BaseEntity, IUserProjectPermission
{
    [Required]
    public Guid UserId { get; set; }
    [Required]
    public Guid ProjectId { get; set; }
    public ResourcePermissionType PermissionType { get; set; }

    // Navigation properties
    [JsonIgnore]
    public User User { get; set; }
    [JsonIgnore]
    public Project Project { get; set; }
}
