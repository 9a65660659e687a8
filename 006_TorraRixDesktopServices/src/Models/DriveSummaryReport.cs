using System.Collections.Generic;

namespace TorraRix.Desktop.Services.Models;

/// <summary>
/// Statistical summary of a single drive including identity, configuration, storage bucket info,
/// status, file counts, transfer stats, and cache metrics.  Formatted strings are provided
/// for all byte-sized values.
/// </summary>
public class DriveSummaryReport
{
    /// <summary>
    /// Lists and formatted strings are null until assigned. Keep each Formatted string in step with
    /// its byte count.
    /// </summary>
    public string? DriveId { get; set; }

    /// <summary>Drive identity ─────────────────────────────────────────</summary>
    public string? DriveName { get; set; }
    public string? Name { get; set; }
    public string? Status { get; set; }
    public string? UploaderStatus { get; set; }
    public string? DownloaderStatus { get; set; }

    /// <summary>Connection details ─────────────────────────────────────</summary>
    public string? CloudProvider { get; set; }
    public string? StorageBucket { get; set; }
    public string? LocalPath { get; set; }
    public string? Prefix { get; set; }
    public bool Active { get; set; }

    /// <summary>Drive type and permissions ──────────────────────────────</summary>
    public string? DriveType { get; set; }
    public string? SyncType { get; set; }
    public bool SharedDrive { get; set; }
    public string? SharedDriveId { get; set; }
    public string? PermissionType { get; set; }
    public bool AllowDelete { get; set; }

    /// <summary>Cache configuration ──────────────────────────────────────</summary>
    public long MaximumCacheSize { get; set; }
    /// <summary>
    /// Text form of MaximumCacheSize, so set both together.
    /// </summary>
    public string MaximumCacheSizeFormatted { get; set; }
    public bool RotationalCache { get; set; }
    public bool CloudObjectsEncrypted { get; set; }
    public bool LocalCacheEncrypted { get; set; }
    public bool KeepFileAfterUpload { get; set; }

    /// <summary>Sync interval in seconds ──────────────────────────────</summary>
    public int SyncIntervalSeconds { get; set; }

    /// <summary>Storage metrics (bytes) ──────────────────────────────────</summary>
    public long TotalFiles { get; set; }
    /// <summary>
    /// A long holds totals above int.MaxValue (2,147,483,647).
    /// </summary>
    public long TotalDirectories { get; set; }
    public long TotalSizeBytes { get; set; }
    /// <summary>
    /// Text form of TotalSizeBytes.
    /// </summary>
    public string TotalSizeFormatted { get; set; }

    /// <summary>Cache metrics (bytes) ────────────────────────────────────</summary>
    public long CacheSizeBytes { get; set; }
    /// <summary>
    /// Text form of CacheSizeBytes.
    /// </summary>
    public string CacheSizeFormatted { get; set; }

    /// <summary>File state breakdown rows ────────────────────────────────</summary>
    public List<ChartDataItem> FilesByState { get; set; }

    /// <summary>Transfer options per drive ───────────────────────────────</summary>
    public TransferOptionsInfo? TransferOptions { get; set; }
}
