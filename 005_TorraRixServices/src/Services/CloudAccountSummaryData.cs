/*
 * Result shapes for per-cloud-account statistics: summary counts and byte totals, a breakdown by
 * transfer origin, top partner accounts, top buckets and error summaries. The list properties have
 * no initial value, so they stay null until whoever builds the result assigns them.
 */
using TorraRix.Data;
using TorraRix.Entities;

namespace TorraRix.Services.Services;

public class CloudAccountSummaryData : IDTO
{
    public Guid CloudAccountId { get; set; }
    public int TotalTransfers { get; set; }
    public int TransfersInWindow { get; set; }
    public int TransfersAsSource { get; set; }
    public int TransfersAsDestination { get; set; }
    public long TotalBytesIn { get; set; }
    public long TotalBytesOut { get; set; }
    public long TotalObjectsIn { get; set; }
    public long TotalObjectsOut { get; set; }
    public int CompletedCount { get; set; }
    public int FailedCount { get; set; }
    public int CanceledCount { get; set; }
    public int ActiveCount { get; set; }
    public double AverageSpeed { get; set; }
    /// <summary>
    /// Both dates are nullable, so an account with no transfers can leave them unset.
    /// </summary>
    public DateTime? FirstTransferDate { get; set; }
    public DateTime? LastTransferDate { get; set; }

    // Figures of GetCloudAccountSummary: the window against the window before it.
    public int ActiveTransfers { get; set; }
    public int Errors { get; set; }
    public int CurrentTransfersCount { get; set; }
    public int PreviousTransfersCount { get; set; }
    public long CurrentTransferredSize { get; set; }
    public long PreviousTransferredSize { get; set; }
    public double CurrentSuccessRate { get; set; }
    public double PreviousSuccessRate { get; set; }
    public double TransfersVariationPercentOnPrevious { get; set; }
    public double TransferredSizeVariationPercentOnPrevious { get; set; }
    /// <summary>
    /// The success rate change is named in points, while the two changes above are in percent, so
    /// the three are not on one scale.
    /// </summary>
    public double SuccessRateVariationPointsOnPrevious { get; set; }
}

public class OriginBreakdownItem : IDTO
{
    public TransferHistoryOrigin Origin { get; set; }
    public int Count { get; set; }
    public long TotalBytes { get; set; }
    public long TransferredSize { get; set; }
}

public class PartnerAccountItem : IDTO
{
    /// <summary>
    /// The partner Id and provider are nullable, so an item can carry a count and a byte total
    /// without naming a partner account.
    /// </summary>
    public Guid? PartnerCloudAccountId { get; set; }
    public string PartnerCloudAccountName { get; set; }
    public CloudProvider? PartnerCloudProvider { get; set; }
    public int TransferCount { get; set; }
    public long TotalBytes { get; set; }
}

public class TopPartnersData : IDTO
{
    /// <summary>
    /// AsSource and AsDestination use PartnerAccountItem, while the two direction-pair lists use
    /// TopPartnerCloudAccountItem.
    /// </summary>
    public List<PartnerAccountItem> AsSource { get; set; }
    public List<PartnerAccountItem> AsDestination { get; set; }
    public List<TopPartnerCloudAccountItem> SourceToDestination { get; set; }
    public List<TopPartnerCloudAccountItem> DestinationToSource { get; set; }
}

public class BucketActivityItem : IDTO
{
    public string Bucket { get; set; }
    public int TransferCount { get; set; }
    public long TotalBytes { get; set; }
    public int CompletedCount { get; set; }
    public int FailedCount { get; set; }
}

public class TopBucketsData : IDTO
{
    public List<BucketActivityItem> AsSource { get; set; }
    public List<BucketActivityItem> AsDestination { get; set; }
    /// <summary>
    /// Follows TopPartnersData for buckets: BucketActivityItem for one side, and TopBucketItem for
    /// the two pair lists.
    /// </summary>
    public List<TopBucketItem> SourceToDestination { get; set; }
    public List<TopBucketItem> DestinationToSource { get; set; }
}

public class ErrorGroupItem : IDTO
{
    public string ErrorMessage { get; set; }
    public int Count { get; set; }
    /// <summary>
    /// Stores one time per message group, alongside its Count.
    /// </summary>
    public DateTime LastOccurrence { get; set; }
}

public class CloudAccountErrorSummaryData : IDTO
{
    public int TotalErrors { get; set; }
    public List<ErrorGroupItem> TopErrorMessages { get; set; }
    /// <summary>
    /// RecentErrors holds full TransferHistoryDetail rows, while the other lists hold grouped
    /// summary items.
    /// </summary>
    public List<TransferHistoryDetail> RecentErrors { get; set; }
    public List<ErrorSummaryItem> ErrorMessages { get; set; }
    public List<ErrorSummaryItem> ErrorBuckets { get; set; }
    public List<CloudAccountErrorSummaryItem> ErrorCloudAccounts { get; set; }
    public List<ErrorSummaryItem> ErrorBucketsByDestinationCloudAccount { get; set; }
}
