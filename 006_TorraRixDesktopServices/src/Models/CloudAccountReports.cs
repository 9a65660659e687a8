using TorraRix.Entities;
using TorraRix.Services.Services;

namespace TorraRix.Desktop.Services.Models;

// ── 1. Summary Report ─────────────────────────────────────────────────────

public class CloudAccountSummaryReport
{
    public Guid CloudAccountId { get; set; }

    // As Source
    public int TransfersAsSource { get; set; }
    
    // As Destination
    public int TransfersAsDestination { get; set; }

    // Totals
    public int TotalTransfers { get; set; }
    /// <summary>
    /// Counts only the reporting window, while TotalTransfers counts all transfers.
    /// </summary>
    public int TransfersInWindow { get; set; }
    public long TotalBytesIn { get; set; }
    public string TotalBytesInFormatted { get; set; }
    /// <summary>
    /// Byte totals are split by direction, each with its own display text.
    /// </summary>
    public long TotalBytesOut { get; set; }
    public string TotalBytesOutFormatted { get; set; }
    public long TotalObjectsIn { get; set; }
    public long TotalObjectsOut { get; set; }

    // Status breakdown (active, completed, failed, canceled)
    public int CompletedCount { get; set; }
    public int FailedCount { get; set; }
    public int CanceledCount { get; set; }
    public int ActiveCount { get; set; }

    // Performance
    public double AverageSpeed { get; set; }
    /// <summary>
    /// Computed by the backend; this class does not fix its scale as fraction or percent.
    /// </summary>
    public double ErrorRate { get; set; }
    /// <summary>
    /// Null when the account has no transfers.
    /// </summary>
    public DateTime? FirstTransferDate { get; set; }
    public DateTime? LastTransferDate { get; set; }

    // Chart data
    public ChartDataItem[] ByOrigin { get; set; }
    public ChartDataItem[] ByStatus { get; set; }
    public ChartDataItem[] ByDirection { get; set; }
}

// ── 2. Transfer Activity Report ───────────────────────────────────────────

public class CloudAccountTransferActivityReport
{
    public Guid CloudAccountId { get; set; }

    /// <summary>
    /// Says whether the listed transfers had this account as source or destination.
    /// </summary>
    public string Role { get; set; }

    public List<TransferHistoryDetail> Data { get; set; }
    /// <summary>
    /// Total counts every matching record; Data holds only the requested page.
    /// </summary>
    public int Total { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}

// ── 3. Historical Trends Report ───────────────────────────────────────────

public class CloudAccountHistoricalTrendsReport
{
    public Guid CloudAccountId { get; set; }

    // Per-day time series
    public TimeSeriesDataPoint[] TransfersPerDay { get; set; }
    public TimeSeriesDataPoint[] DataVolumePerDay { get; set; }
    public TimeSeriesDataPoint[] AverageSpeedPerDay { get; set; }

    public ChartDataItem[] SuccessVsFailureRate { get; set; }

    public long CumulativeDataTransferred { get; set; }
    public string CumulativeDataTransferredFormatted { get; set; }
}

// ── 4. Origin Breakdown Report ────────────────────────────────────────────

public class CloudAccountOriginBreakdownReport
{
    public Guid CloudAccountId { get; set; }
    public ChartDataItem[] CountByOrigin { get; set; }
    public ChartDataItem[] BytesByOrigin { get; set; }
    /// <summary>
    /// Raw rows behind the two chart arrays above.
    /// </summary>
    public List<OriginBreakdownItem> Raw { get; set; }
}

// ── 5. Top Partners ───────────────────────────────────────────────────────

public class CloudAccountPartnerItem
{
    /// <summary>
    /// Nullable, so a partner may appear without a known account, name or provider.
    /// </summary>
    public Guid? PartnerCloudAccountId { get; set; }
    public string PartnerCloudAccountName { get; set; }
    public CloudProvider? PartnerCloudProvider { get; set; }
    public int TransferCount { get; set; }
    public long TotalBytes { get; set; }
    public string TotalBytesFormatted { get; set; }
}

public class CloudAccountTopPartnersReport
{
    public Guid CloudAccountId { get; set; }

    /// <summary>Top partners where the account was the source.</summary>
    public List<CloudAccountPartnerItem> AsSource { get; set; }

    /// <summary>Top partners where the account was the destination.</summary>
    public List<CloudAccountPartnerItem> AsDestination { get; set; }
}

// ── 5b. Top Buckets ───────────────────────────────────────────────────────

/// <summary>
/// Per-bucket file-transfer footprint.
/// </summary>
public class CloudAccountBucketItem
{
    /// <summary>
    /// Completed and failed counts sit next to the total, so other outcomes are whatever is left
    /// over.
    /// </summary>
    public string Bucket { get; set; }
    public int TransferCount { get; set; }
    public long TotalBytes { get; set; }
    public string TotalBytesFormatted { get; set; }
    public int CompletedCount { get; set; }
    public int FailedCount { get; set; }
}

/// <summary>
/// Top buckets where the account was the source or destination.
/// </summary>
public class CloudAccountTopBucketsReport
{
    public Guid CloudAccountId { get; set; }
    public List<CloudAccountBucketItem> AsSource { get; set; }
    public List<CloudAccountBucketItem> AsDestination { get; set; }
}

// ── 6. Error Analysis ─────────────────────────────────────────────────────

public class CloudAccountErrorGroup
{
    /// <summary>Distinct error message for this group.</summary>
    public string ErrorMessage { get; set; }

    /// <summary>Total failures sharing this error message.</summary>
    public int Count { get; set; }

    /// <summary>When the most recent failure in this group occurred.</summary>
    public DateTime LastOccurrence { get; set; }
}

public class CloudAccountErrorSummaryReport
{
    public Guid CloudAccountId { get; set; }
    /// <summary>
    /// All failures, where TopErrorMessages holds only the largest groups.
    /// </summary>
    public int TotalErrors { get; set; }

    /// <summary>Groups of failed transfers grouped by ErrorMessage.</summary>
    public List<CloudAccountErrorGroup> TopErrorMessages { get; set; }

    /// <summary>Most recent failed transfers.</summary>
    public List<TransferHistoryDetail> RecentErrors { get; set; }
}

// ── 7. Dashboard Aggregate ────────────────────────────────────────────────

public class CloudAccountDashboardReport
{
    /// <summary>
    /// Bundles four of the account reports so the dashboard can be filled from one response.
    /// </summary>
    public CloudAccountSummaryReport Summary { get; set; }
    public CloudAccountOriginBreakdownReport OriginBreakdown { get; set; }
    public CloudAccountTopPartnersReport TopPartners { get; set; }
    public CloudAccountHistoricalTrendsReport Trends { get; set; }
}
