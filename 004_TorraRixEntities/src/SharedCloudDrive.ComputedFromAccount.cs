/*
 * Entity for a shared cloud drive. Prefixes, storage id, cloud account and drive type are computed
 * on read rather than stored, from Account and its first cloud account with Shared set. Reading
 * them needs Account.CloudAccounts loaded with such an entry, or First throws.
 */
using TorraRix.Data;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace TorraRix.Entities;

public class SharedCloudDrive : BaseEntity, ISharedCloudDrive
{
    [Required] public Account Account { get; set; }
    [Required] public User CreatorUser { get; set; }

    [Required] public bool Active { get; set; }
    [MaxLength(255), Required] public string Name { get; set; }
    [NotMapped] public string Prefix => $"{Account.PrefixId}-vd{Id}-";
    [NotMapped] public string PrefixId => $"{Name}-{Id}";
    /// <summary>
    /// The BelneniaConnection tier uses PrefixId; any other tier uses Account.PrefixId plus the
    /// lowercased tier name, so a PrefixId of "acme" with Scale gives "acme-scale".
    /// </summary>
    [NotMapped] public string StorageId => CloudAccount.StorageTier == StorageTier.BelneniaConnection ? PrefixId : $"{Account.PrefixId}-{CloudAccount.StorageTier.ToString().ToLower()}";
    [NotMapped] public string StorageName => StorageId;

    [NotMapped] public CloudAccount CloudAccount => (CloudAccount) Account.CloudAccounts.First(x => x.Shared == true);

    [JsonIgnore] public ICollection<UserSharedCloudDrivePermission> UserSharedCloudDrivePermissions { get; set; } = [];
    [JsonIgnore] public ICollection<UserGroupSharedCloudDrivePermission> UserGroupSharedCloudDrivePermissions { get; set; } = [];

    public int ObjectsPerFolder { get; set; } = 100;
    public bool AllowDelete { get; set; } = true;
    public bool LocalCacheEncrypted { get; set; }
    public bool CloudObjectsEncrypted { get; set; }

    /// <summary>
    /// This is an exact, case-sensitive match: only "rclone" gives LocalPath, and anything else,
    /// null included, gives VirtualDrive.
    /// </summary>
    public SharedCloudDriveType DriveType => CloudAccount.ServiceUrl == "rclone" ? SharedCloudDriveType.LocalPath : SharedCloudDriveType.VirtualDrive;
    public SharedCloudDriveSyncType SyncType { get; set; }
}
