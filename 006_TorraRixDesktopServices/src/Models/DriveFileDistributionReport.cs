using System.Collections.Generic;

namespace TorraRix.Desktop.Services.Models;

/// <summary>File distribution analytics for a single drive — composition by extension, size bands, largest files, recent activity, and directory breakdown</summary>
public class DriveFileDistributionReport
{
    /// <summary>
    /// Nullable. The lists below have no initializer and stay null until assigned, so readers must
    /// handle null.
    /// </summary>
    public string? DriveId { get; set; }

    /// <summary>Chart-friendly count breakdown by file extension</summary>
    public List<ChartDataItem> FileCountByExtension { get; set; }

    /// <summary>Chart-friendly storage breakdown by file extension</summary>
    public List<ChartDataItem> SizeByExtension { get; set; }

    /// <summary>Chart-friendly file count by size band ranks</summary>
    public List<ChartDataItem> SizeDistribution { get; set; }

    /// <summary>Top files by size</summary>
    public List<LargeFileItem> LargestFiles { get; set; }

    /// <summary>Most recently modified files</summary>
    public List<RecentFileItem> RecentlyModified { get; set; }

    /// <summary>Directory-level file count breakdown</summary>
    public List<DirectorySizeItem> DirectoryBreakdown { get; set; }

}
