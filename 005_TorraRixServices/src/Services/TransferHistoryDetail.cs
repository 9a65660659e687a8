/*
 * Describes one transfer history row: who ran it, its origin, direction and status, and its dates.
 * It also holds the source and destination accounts, buckets and paths, object counts and sizes,
 * speed, error text, related drive or backup names, and both sizes as readable text.
 */
using TorraRix.Data;
using TorraRix.Entities;

namespace TorraRix.Services.Services;

public class TransferHistoryDetail : IDTO
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public Guid AccountId { get; set; }
    public string UserEmail { get; set; }
    public string UserName { get; set; }
    public TransferHistoryOrigin Origin { get; set; }
    public TransferHistoryDirection Direction { get; set; }
    public TransferStatus TransferStatus { get; set; }
    public DateTime StartDate { get; set; }
    /// <summary>
    /// EndDate and the cloud account ids and providers are nullable, unlike StartDate.
    /// </summary>
    public DateTime? EndDate { get; set; }
    public Guid? SourceCloudAccountId { get; set; }
    public CloudProvider? SourceCloudProvider { get; set; }
    public string SourceBucket { get; set; }
    public string SourcePath { get; set; }
    public Guid? DestinationCloudAccountId { get; set; }
    public CloudProvider? DestinationCloudProvider { get; set; }
    public string DestinationBucket { get; set; }
    public string DestinationPath { get; set; }
    public long TotalObjects { get; set; }
    public long TransferredObjects { get; set; }
    public long FailedObjects { get; set; }
    public long SkippedObjects { get; set; }
    public long TotalSize { get; set; }
    public long TransferredSize { get; set; }
    public double AverageSpeed { get; set; }
    public string ErrorMessage { get; set; }
    public string Name { get; set; }
    public Guid? SharedCloudDriveId { get; set; }
    public string CloudBackupId { get; set; }
    public string SharedCloudDriveName { get; set; }
    public string SourceCloudAccountName { get; set; }
    public string DestinationCloudAccountName { get; set; }

    /// <summary>
    /// Worked out on each read from the long byte counts.
    /// </summary>
    public string TotalSizeString => GetSizeString(TotalSize);
    public string TransferredSizeString => GetSizeString(TransferredSize);

    /// <summary>
    /// Each step divides by 1024 and shows one decimal in the current culture: 500 gives 500 bytes,
    /// 1536 gives 1.5 KB, 3221225472 gives 3.0 GB, and anything from 1099511627776 up is shown in
    /// TB.
    /// </summary>
    private static string GetSizeString(double bytes) =>
        bytes < 1024 ? $"{bytes} bytes" :
        bytes < 1048576 ? $"{bytes / 1024.0:0.0} KB" :
        bytes < 1073741824 ? $"{bytes / 1048576.0:0.0} MB" :
        bytes < 1099511627776 ? $"{bytes / 1073741824.0:0.0} GB" : $"{bytes / 1099511627776.0:0.0} TB";
}
