/*
 * Entity for a storage access key pair for a user and an account, with name, description, region,
 * DN and tier; Region starts as "default", the tier as All and CreateDate as UTC now.
 */
using TorraRix.Data;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Entities;

public class StorageApiKey : BaseEntity, IStorageApiKey
{
    public Guid UserId { get; set; }
    public Guid AccountId { get; set; }

    [Required, MaxLength(128)] public string Name { get; set; }
    [Required, MaxLength(100), Unicode(false)] public string AccessKey { get; set; }
    /// <summary>
    /// SecretKey exists on this class only, not on IStorageApiKey.
    /// </summary>
    [Required, MaxLength(100), Unicode(false)] public string SecretKey { get; set; }

    [MaxLength(2000)] public string Description { get; set; }
    [Required, MaxLength(25), DefaultValue("default")] public string Region { get; set; } = "default";
    [Required, MaxLength(128)] public string StorageDn { get; set; }
    [Required, DefaultValue(StorageTier.All)] public StorageTier StorageTier { get; set; } = StorageTier.All;
    [Required] public DateTime CreateDate { get; set; } = DateTime.UtcNow;
}
