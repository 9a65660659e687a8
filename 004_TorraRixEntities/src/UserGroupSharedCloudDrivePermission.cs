/*
 * Grants a user group a permission type on a shared cloud drive, the drive counterpart of the
 * group's project grant, with both navigations excluded from JSON.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using TorraRix.Data;

namespace TorraRix.Entities;

public class UserGroupSharedCloudDrivePermission : BaseEntity, IUserGroupSharedCloudDrivePermission
{
    [Required]
    public Guid UserGroupId { get; set; }
    [Required]
    public Guid SharedCloudDriveId { get; set; }
    public ResourcePermissionType PermissionType { get; set; }

    // Navigation properties
    [JsonIgnore]
    public UserGroup UserGroup { get; set; }
    [JsonIgnore]
    public SharedCloudDrive SharedCloudDrive { get; set; }
}
