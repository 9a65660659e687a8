/*
 * Entity recording one transfer run: owner, optional source and destination accounts, providers,
 * buckets and paths, origin, direction, status, start and end times, object and byte counters,
 * speed, error, and links to a drive or backup. The indexes declared above support lookups by
 * user, account, status, origin, start date, drive or backup id. Sizes are shown for display
 * through GetSizeString, which steps through binary units from bytes up to TB.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using TorraRix.Data;
using Microsoft.EntityFrameworkCore;
using System.Text.Json.Serialization;

namespace TorraRix.Entities;

[Auditable]
[Index(nameof(UserId), Name = "IX_TransferHistories_UserId")]
[Index(nameof(AccountId), Name = "IX_TransferHistories_AccountId")]
[Index(nameof(TransferStatus), Name = "IX_TransferHistories_TransferStatus")]
[Index(nameof(Origin), Name = "IX_TransferHistories_Origin")]
[Index(nameof(StartDate), Name = "IX_TransferHistories_StartDate")]
[Index(nameof(SharedCloudDriveId), Name = "IX_TransferHistories_SharedCloudDriveId")]
[Index(nameof(CloudBackupId), Name = "IX_TransferHistories_CloudBackupId")]
public class TransferHistory : BaseEntity
{
    [Required] 
    public Guid UserId { get; set; }
    [Required] 
    public Guid AccountId { get; set; }
    
    /// <summary>
    /// Both ids are nullable, so a record may have no linked source or destination cloud account,
    /// and likewise no provider.
    /// </summary>
    public Guid? SourceCloudAccountId { get; set; }
    public Guid? DestinationCloudAccountId { get; set; }

    public CloudProvider? SourceCloudProvider { get; set; }
    public CloudProvider? DestinationCloudProvider { get; set; }

    [MaxLength(256), DefaultValue("")]
    public string SourceBucket { get; set; }
    [MaxLength(1024), DefaultValue("")]
    public string SourcePath { get; set; }
    
    [MaxLength(256), DefaultValue("")]
    public string DestinationBucket { get; set; }
    [MaxLength(1024), DefaultValue("")]
    public string DestinationPath { get; set; }

    /// <summary>
    /// Comment sets the text stored as the database column comment; it does not change how the enum
    /// maps.
    /// </summary>
    [Required, DefaultValue(TransferHistoryOrigin.Direct), Comment("Direct: 1, Drive: 2, Sync: 4, FastrLocal: 8, FastrServerToServer: 16")]
    public TransferHistoryOrigin Origin { get; set; }
    
    [Required, DefaultValue(TransferHistoryDirection.Upload), Comment("Upload: 1, Download: 2")]
    public TransferHistoryDirection Direction { get; set; }
    
    [Required, DefaultValue(TransferStatus.Created), Comment("None: 0, Created: 1, Running: 2, Completed: 4, Canceled: 8, Error: 16")]
    public TransferStatus TransferStatus { get; set; }

    [Required]
    public DateTime StartDate { get; set; }
    public DateTime? EndDate { get; set; }

    [Required, DefaultValue(0)]
    public long TotalObjects { get; set; }
    [Required, DefaultValue(0)]
    public long TransferredObjects { get; set; }
    [Required, DefaultValue(0)]
    public long FailedObjects { get; set; }
    [Required, DefaultValue(0)]
    public long SkippedObjects { get; set; }

    [Required, DefaultValue(0)]
    public long TotalSize { get; set; }
    [Required, DefaultValue(0)]
    public long TransferredSize { get; set; }

    /// <summary>
    /// These have no setter, so EF Core does not map them as columns, but System.Text.Json still
    /// includes them in its output.
    /// </summary>
    public string TotalSizeString => GetSizeString(TotalSize);
    public string TransferredSizeString => GetSizeString(TransferredSize);
    [Required, DefaultValue(0)]
    public double AverageSpeed { get; set; }
    
    [MaxLength(2000)]
    public string ErrorMessage { get; set; }
    [MaxLength(256)]
    public string Name { get; set; }
    public Guid? SharedCloudDriveId { get; set; }
    [MaxLength(64)]
    public string CloudBackupId { get; set; }

    [JsonIgnore]
    public User User { get; set; }
    [JsonIgnore]
    public CloudAccount SourceCloudAccount { get; set; }
    [JsonIgnore]
    public CloudAccount DestinationCloudAccount { get; set; }
    [JsonIgnore]
    public SharedCloudDrive SharedCloudDrive { get; set; }

    /// <summary>
    /// Picks the first unit the value falls below, dividing by 1024 for each step and printing one
    /// decimal in the current culture: 1536 gives "1.5 KB", 5368709120 gives "5.0 GB", and 500
    /// gives "500 bytes" with no decimal.
    /// </summary>
    private static string GetSizeString(double bytes)
    {
        if (bytes < 1024) return $"{bytes} bytes";
        if (bytes < 1024 * 1024) return $"{bytes / 1024:0.0} KB";
        if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024 * 1024):0.0} MB";
        // The long literal keeps 1024^4 from overflowing int, while 1024^3, at 1073741824, still
        // fits in int.
        if (bytes < 1024L * 1024 * 1024 * 1024) return $"{bytes / (1024 * 1024 * 1024):0.0} GB";
        return $"{bytes / (1024L * 1024 * 1024 * 1024):0.0} TB";
    }
}
