using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using TorraRix.Data;
using Microsoft.EntityFrameworkCore;

namespace TorraRix.Entities;

/// <summary>
/// Stores per-user, per-cloud-account FastrLink (clientside) transfer configuration.
/// One record exists per user per cloud account that has been configured.
/// </summary>
[Index(nameof(UserId), Name = "IX_FastrSettings_UserId")]
[Index(nameof(CloudAccountId), Name = "IX_FastrSettings_CloudAccountId")]
[Index(nameof(UserId), nameof(CloudAccountId), Name = "IX_FastrSettings_UserId_CloudAccountId", IsUnique = true)]
[Auditable]
public class FastrSettings : BaseEntity, IFastrSettings {
    /// <summary>The cloud account these settings apply to.</summary>
    [Required]
    public Guid CloudAccountId { get; set; }
    /// <summary>The user who owns these settings.</summary>
    [Required]
    public Guid UserId { get; set; }
    /// <summary>The account (tenant) the user belongs to.</summary>
    [Required]
    public Guid AccountId { get; set; }
    /// <summary>Maximum upload speed in bytes/s. 0 = unlimited.</summary>
    [Required]
    [DefaultValue(0)]
    public long MaxUploadBytesPerSecond { get; set; }
    /// <summary>Maximum download speed in bytes/s. 0 = unlimited.</summary>
    [Required]
    [DefaultValue(0)]
    public long MaxDownloadBytesPerSecond { get; set; }
    /// <summary>Maximum server-to-server transfer speed in bytes/s. 0 = unlimited.</summary>
    [Required]
    [DefaultValue(0)]
    public long MaxServerToServerBytesPerSecond { get; set; }
    /// <summary>What to do when a file with the same path already exists.</summary>
    [Required]
    [DefaultValue(0)]
    public int FileExistsAction { get; set; }
    /// <summary>True = verify the checksum after each file transfer.</summary>
    [Required]
    [DefaultValue(true)]
    public bool VerifyChecksum { get; set; } = true;
    /// <summary>Whether this settings record is active.</summary>
    [Required]
    [DefaultValue(true)]
    public bool Active { get; set; } = true;

    // Navigation properties
    [JsonIgnore]
    public User User { get; set; }
    /// <summary>
    /// The unique UserId and CloudAccountId index means saving a second settings row for the same
    /// pair fails.
    /// </summary>
    [JsonIgnore]
    public CloudAccount CloudAccount { get; set; }
}
