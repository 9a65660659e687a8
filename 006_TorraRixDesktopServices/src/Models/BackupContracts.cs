/*
 * Plain property bags for backup reports: summary, sync health, paged transfer activity, paged
 * file states, file distribution, historical trends, and a dashboard bundling three of them. None
 * of the classes has logic or a constructor, so every list and nested object is null on a new
 * instance until it is set. Each numeric value paired with a formatted string is set separately,
 * and nothing here keeps the two in step. Two small chart shapes, a labelled value and a dated
 * value, are reused across the reports.
 */
using TorraRix.Services.Services;

namespace TorraRix.Desktop.Services.Models;

// ── Shared chart helpers ──────────────────────────────────────────────────

public class ChartDataItem
{
    /// <summary>
    /// Label and Value form one chart slice or bar, and Color is a free string with no format
    /// enforced here.
    /// </summary>
    public string Label { get; set; }
    public double Value { get; set; }
    public string Color { get; set; }
}

public class TimeSeriesDataPoint
{
    /// <summary>
    /// The date is text, so sorting these points as strings orders them by date only if the text
    /// format allows it.
    /// </summary>
    public string Date { get; set; }
    public double Value { get; set; }
}

// ── 1. Summary Report ─────────────────────────────────────────────────────

public class BackupSummaryReport
{
    public string BackupId { get; set; }
    public string BackupName { get; set; }
    public string Status { get; set; }
    public string UploaderStatus { get; set; }

    // Cloud provider
    public string CloudProvider { get; set; }
    public string StorageBucket { get; set; }

    // Local source
    public string LocalPath { get; set; }
    public string Prefix { get; set; }

    // General config flags
    public bool Active { get; set; }
    public bool CloudObjectsEncrypted { get; set; }
    public bool LocalCacheEncrypted { get; set; }
    public bool KeepFileAfterUpload { get; set; }
    /// <summary>
    /// The interval is held as whole seconds in an int.
    /// </summary>
    public int SyncIntervalSeconds { get; set; }

    // File counters
    public long TotalFiles { get; set; }
    public long TotalDirectories { get; set; }
    public long TotalSizeBytes { get; set; }
    /// <summary>
    /// This is independent of TotalSizeBytes, so updating one does not change the other.
    /// </summary>
    public string TotalSizeFormatted { get; set; }

    // Breakdown by state
    public List<ChartDataItem> FilesByState { get; set; }

    // Transfer options
    public TransferOptionsInfo TransferOptions { get; set; }
}

/// <summary>
/// This nests under BackupSummaryReport.TransferOptions and holds the four transfer tuning values
/// as ints.
/// </summary>
public class TransferOptionsInfo
{
    public int ChunkSize { get; set; }
    public int RetryCount { get; set; }
    public int ConcurrentChunks { get; set; }
    public int ConcurrentFiles { get; set; }
}

// ── 2. Sync Health Report ─────────────────────────────────────────────────

public class BackupSyncHealthReport
{
    public string BackupId { get; set; }
    public string BackupStatus { get; set; }

    // Derived counters
    public long FilesPendingUpload { get; set; }
    public long FilesUploading { get; set; }
    public long FilesNormal { get; set; }
    public long FilesWithErrors { get; set; }
    public long FilesDeleting { get; set; }
    /// <summary>
    /// This is not computed here from the five counters above; whatever fills the report supplies
    /// it.
    /// </summary>
    public long TotalTrackedFiles { get; set; }

    public double SyncCompletionPercent { get; set; }

    // State breakdown
    public List<ChartDataItem> SyncStateBreakdown { get; set; }

    // Active transfers count
    public int ActiveUploadCount { get; set; }
}

// ── 3. Transfer Activity Report ───────────────────────────────────────────

public class BackupTransferActivityReport
{
    public string BackupId { get; set; }
    public List<TransferHistoryDetail> Data { get; set; }
    /// <summary>
    /// Total counts every row, while Data holds only the current page, so Data.Count can be smaller
    /// than Total.
    /// </summary>
    public int Total { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}

// ── 4a. File State Report ─────────────────────────────────────────────────

public class FileStateReport
{
    public string BackupId { get; set; }
    public List<FileItemReport> Files { get; set; }
    public int Total { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    /// <summary>
    /// The per-state totals are separate from Files, which holds a single page only.
    /// </summary>
    public List<FileStateCount> StateCounts { get; set; }
}

/// <summary>
/// Count is an int, while TotalSize is a long byte sum.
/// </summary>
public class FileStateCount
{
    public string State { get; set; }
    public int Count { get; set; }
    public long TotalSize { get; set; }
    public string TotalSizeFormatted { get; set; }
}

public class FileItemReport
{
    public string Path { get; set; }
    public string FileName { get; set; }
    public long SizeBytes { get; set; }
    public string SizeFormatted { get; set; }
    public string State { get; set; }
    public DateTime LastModifiedDateUtc { get; set; }
}

// ── 4b. File Distribution Report ──────────────────────────────────────────

public class BackupFileDistributionReport
{
    public string BackupId { get; set; }
    public List<ChartDataItem> FileCountByExtension { get; set; }
    public List<ChartDataItem> SizeByExtension { get; set; }
    public List<ChartDataItem> SizeDistribution { get; set; }
    public List<LargeFileItem> LargestFiles { get; set; }
    public List<RecentFileItem> RecentlyModified { get; set; }
    public List<DirectorySizeItem> DirectoryBreakdown { get; set; }
}

/// <summary>
/// It has the same six properties as FileItemReport and RecentFileItem but is a separate type, so a
/// list of one cannot be assigned to another without mapping.
/// </summary>
public class LargeFileItem
{
    public string Path { get; set; }
    public string FileName { get; set; }
    public long SizeBytes { get; set; }
    public string SizeFormatted { get; set; }
    public string State { get; set; }
    public DateTime LastModifiedDateUtc { get; set; }
}

public class RecentFileItem
{
    public string Path { get; set; }
    public string FileName { get; set; }
    public long SizeBytes { get; set; }
    public string SizeFormatted { get; set; }
    public string State { get; set; }
    public DateTime LastModifiedDateUtc { get; set; }
}

/// <summary>
/// The directory name and the full path are stored separately, with FileCount as an int and the
/// size as a long.
/// </summary>
public class DirectorySizeItem
{
    public string DirectoryPath { get; set; }
    public string DirectoryName { get; set; }
    public long TotalSizeBytes { get; set; }
    public string TotalSizeFormatted { get; set; }
    public int FileCount { get; set; }
}

// ── 5. Historical Trends Report ───────────────────────────────────────────

public class BackupHistoricalTrendsReport
{
    public string BackupId { get; set; }
    public List<TimeSeriesDataPoint> TransfersPerDay { get; set; }
    public List<TimeSeriesDataPoint> DataVolumePerDay { get; set; }
    public List<TimeSeriesDataPoint> AverageSpeedPerDay { get; set; }
    /// <summary>
    /// The success and failure shares reuse the label-value chart shape.
    /// </summary>
    public List<ChartDataItem> SuccessVsFailureRate { get; set; }
    /// <summary>
    /// This long byte total sits beside its text form, and each is set on its own.
    /// </summary>
    public long CumulativeDataTransferred { get; set; }
    public string CumulativeDataTransferredFormatted { get; set; }
}

// ── 6. Dashboard Aggregate ────────────────────────────────────────────────

public class BackupDashboardReport
{
    /// <summary>
    /// The dashboard holds whole report objects, and trends, transfer activity and file states are
    /// not part of it.
    /// </summary>
    public BackupSummaryReport Summary { get; set; }
    public BackupSyncHealthReport SyncHealth { get; set; }
    public BackupFileDistributionReport FileDistribution { get; set; }
}
