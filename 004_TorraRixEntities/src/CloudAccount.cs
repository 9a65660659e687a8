/*
 * Stores a tenant's connection to a cloud storage provider, with credentials marked NotLoggable,
 * an optional service URL, Shared and InternalStorage flags, a storage tier, auditing, and an
 * index on AccountId.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using TorraRix.Data;
using TorraRix.Log;
using Microsoft.EntityFrameworkCore;

namespace TorraRix.Entities;

[Index(nameof(AccountId), Name = "IX_CloudAccounts_AccountId")]
[Auditable]
public class CloudAccount : BaseEntity, ICloudAccount, IAccessKeySecretKeyProvider
{
    [Required]
    public Guid AccountId { get; set; }
    [Required]
    public Guid UserId { get; set; }
    /// <summary>
    /// Comment writes this mapping text into the database column's comment; it does not constrain
    /// the values CloudType can hold.
    /// </summary>
    [Required]
    [Comment("AWS: 1, Wasabi: 2, Azure: 4, S3Generic: 8, Google: 16")]
    public CloudProvider CloudType { get; set; }
    [Required]
    [MaxLength(50)]
    public string Name { get; set; }
    /// <summary>
    /// DefaultValue("") is only metadata; unlike CredentialsData, AccessKey and SecretKey have no
    /// initializer and start as null.
    /// </summary>
    [DefaultValue("")]
    [NotLoggable]
    public string AccessKey { get; set; }
    [DefaultValue("")]
    [NotLoggable]
    public string SecretKey { get; set; }
    [MaxLength(256)]
    [DefaultValue(null)]
    public string ServiceUrl { get; set; }
    [Required]
    [DefaultValue(true)]
    public bool Active { get; set; }
    [Required]
    [DefaultValue(false)]
    public bool Shared { get; set; }
    [Required]
    [DefaultValue(false)]
    public bool InternalStorage { get; set; }
    [Required]
    [DefaultValue(StorageTier.Global)]
    public StorageTier StorageTier { get; set; }
    /// <summary>
    /// A nullable bool field that can hold true, false or an unset state, kept out of both the
    /// database mapping and JSON output.
    /// </summary>
    [NotMapped]
    [JsonIgnore]
    public bool? __IsEncrypted;
    [DefaultValue("")]
    [NotLoggable]
    public string CredentialsData { get; set; } = ""; 
    [Required]
    [DefaultValue(false)]
    public bool Deleted { get; set; }

    // Navigation properties
    [JsonIgnore]
    public Account Account { get; set; }
}
