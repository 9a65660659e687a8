/*
 * Grants a single user a permission type on a shared cloud drive.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using TorraRix.Data;

namespace TorraRix.Entities;

public class UserSharedCloudDrivePermission : BaseEntity, IUserSharedCloudDrivePermission
{
    [Required]
    public Guid UserId { get; set; }
    [Required]
    public Guid SharedCloudDriveId { get; set; }
    public ResourcePermissionType PermissionType { get; set; }

    // Navigation properties
    [JsonIgnore]
    public User User { get; set; }
    /// <summary>
    /// Unlike User, this navigation is serialized, so a loaded drive appears in the JSON, along
    /// with its CloudAccount if that is loaded too.
    /// </summary>
    public SharedCloudDrive SharedCloudDrive { get; set; }
}
