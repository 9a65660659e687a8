/*
 * Builds drive reports synchronously from a live drive service. Summary, health and the full
 * dashboard also take in-progress transfers keyed by string, while trends come from a supplied
 * list.
 */
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;

namespace TorraRix.Desktop.Services;

public interface IDriveReportService
{
    DriveSummaryReport GetSummary(ICloudDriveService driveService, IReadOnlyDictionary<string, TransferHistory> activeTransfers);
    DriveSyncHealthReport GetSyncHealth(ICloudDriveService driveService, IReadOnlyDictionary<string, TransferHistory> activeTransfers);
    /// <summary>
    /// Defaults are state 0, page 1 and 50 entries per page.
    /// </summary>
    DriveFileStateReport GetFileStates(ICloudDriveService driveService, int state = 0, int page = 1, int pageSize = 50);
    DriveFileDistributionReport GetFileDistribution(ICloudDriveService driveService, int topNFiles = 20, int topNDirectories = 20);
    DriveHistoricalTrendsReport BuildHistoricalTrends(List<TorraRix.Services.Services.TransferTrendDay> trends, string driveName);
    DriveDashboardReport GetFullDashboard(ICloudDriveService driveService, IReadOnlyDictionary<string, TransferHistory> activeTransfers);
}
