namespace TorraRix.Desktop.Services.Models;

/// <summary>Composite dashboard report combining the summary, sync health and file distribution reports of a drive into a single response</summary>
public class DriveDashboardReport
{
    /// <summary>Drive summary details</summary>
    public DriveSummaryReport? Summary { get; set; }

    /// <summary>Sync health details</summary>
    public DriveSyncHealthReport? SyncHealth { get; set; }

    /// <summary>File distribution details</summary>
    public DriveFileDistributionReport? FileDistribution { get; set; }

}
