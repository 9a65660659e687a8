/*
 * Defines a drive that an account exposes from one cloud account, with an optional Prefix, storage
 * identifiers, an objects-per-folder setting, encryption and delete flags, drive and sync types,
 * and auditing; projects attach to it through ProjectSharedCloudDrive rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using TorraRix.Data;
using Microsoft.EntityFrameworkCore;

namespace TorraRix.Entities;

[Auditable]
public class SharedCloudDrive : BaseEntity, ISharedCloudDrive
{
    [Required]
    public Guid AccountId { get; set; }
    [Required]
    public Guid CreatorUserId { get; set; }
    [Required]
    public Guid CloudAccountId { get; set; }
    [Required]
    [DefaultValue(true)]
    public bool Active { get; set; }
    [Required]
    [MaxLength(50)]
    public string Name { get; set; }
    [MaxLength(1024)]
    public string Prefix { get; set; }
    [MaxLength(1024)]
    public string PrefixId { get; set; }
    [MaxLength(64)]
    public string StorageId { get; set; }
    [Required]
    [MaxLength(64)]
    public string StorageName { get; set; }
    /// <summary>
    /// DefaultValue(10000) only documents the value; the property has no initializer, so a drive
    /// built in code holds 0 until it is set.
    /// </summary>
    [Required]
    [DefaultValue(10000)]
    public int ObjectsPerFolder { get; set; }
    [Required]
    [DefaultValue(false)]
    public bool AllowDelete { get; set; }
    [DefaultValue(false)]
    public bool LocalCacheEncrypted { get; set; }
    [DefaultValue(false)]
    public bool CloudObjectsEncrypted { get; set; }
    [Required]
    [DefaultValue(SharedCloudDriveType.VirtualDrive)]
    public SharedCloudDriveType DriveType { get; set; }
    [Required]
    [DefaultValue(SharedCloudDriveSyncType.Mirror)]
    public SharedCloudDriveSyncType SyncType { get; set; }
    [Required]
    [DefaultValue(false)]
    public bool Deleted { get; set; }

    // Navigation properties
    [JsonIgnore]
    public Account Account { get; set; }
    [JsonIgnore]
    public User CreatorUser { get; set; }
    /// <summary>
    /// CloudAccount is the one navigation here without JsonIgnore, so a loaded cloud account is
    /// serialized inside the drive; that cloud account's own Account navigation is ignored, which
    /// ends the nesting.
    /// </summary>
    public CloudAccount CloudAccount { get; set; }
    [JsonIgnore]
    public ICollection<ProjectSharedCloudDrive> ProjectSharedCloudDrives { get; set; }
}
