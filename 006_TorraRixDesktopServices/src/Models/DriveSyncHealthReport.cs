using System.Collections.Generic;

namespace TorraRix.Desktop.Services.Models;

/// <summary>Report containing sync health metrics for every file tracked on a single drive broken down by action, and status</summary>
public class DriveSyncHealthReport
{
    /// <summary>
    /// Counts start at zero, and SyncStateBreakdown is null until assigned.
    /// </summary>
    public string? DriveId { get; set; }

    /// <summary>Drive current State based off FileGroup totals and Transfer states </summary>
    public string? DriveStatus { get; set; }

    /// <summary>Count of files that need uploading but aren't yet in progress.</summary>
    public long FilesPendingUpload { get; set; }

    /// <summary>Count of files currently being uploaded.</summary>
    public long FilesUploading { get; set; }

    /// <summary>Count of files pending download.</summary>
    public long FilesPendingDownload { get; set; }

    /// <summary>Count of files currently being downloaded.</summary>
    public long FilesDownloading { get; set; }

    /// <summary>Count of files in the normal/synchronized state (no action needed).</summary>
    public long FilesNormal { get; set; }

    /// <summary>Count of temporary files.</summary>
    public long FilesTemporary { get; set; }

    /// <summary>Count of files with an error status needing attention.</summary>
    public long FilesWithErrors { get; set; }

    /// <summary>Count of files marked for deletion (pending or being processed).</summary>
    public long FilesDeleting { get; set; }

    /// <summary>Total number of tracked files on this drive.</summary>
    public long TotalTrackedFiles { get; set; }

    public double UploadCompletionPercent { get; set; }

    public double DownloadCompletionPercent { get; set; }

    /// <summary>
    /// The three percentages are independent fields. Nothing in this type keeps them consistent
    /// with the counts.
    /// </summary>
    public double OverallSyncCompletionPercent { get; set; }

    /// <summary>Number of active upload slots in use right now.</summary>
    public int ActiveUploadCount { get; set; }

    /// <summary>Number of active download slots in use right now.</summary>
    public int ActiveDownloadCount { get; set; }

    /// <summary>Chart-friendly breakdown rows showing count by sync state label</summary>
    public List<ChartDataItem> SyncStateBreakdown { get; set; }

}
