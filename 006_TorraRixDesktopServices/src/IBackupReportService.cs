/*
 * Builds backup reports synchronously from a live backup service. Summary, health and the full
 * dashboard also take a map of in-progress transfers keyed by string, while trends are built from
 * a supplied list.
 */
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;

namespace TorraRix.Desktop.Services;

public interface IBackupReportService
{
    BackupSummaryReport GetSummary(ICloudBackupService backupService, IReadOnlyDictionary<string, TransferHistory> activeTransfers);
    BackupSyncHealthReport GetSyncHealth(ICloudBackupService backupService, IReadOnlyDictionary<string, TransferHistory> activeTransfers);
    /// <summary>
    /// By default this selects state 0, page 1 and 50 entries per page, so page numbering starts at
    /// 1.
    /// </summary>
    FileStateReport GetFileStates(ICloudBackupService backupService, int state = 0, int page = 1, int pageSize = 50);
    BackupFileDistributionReport GetFileDistribution(ICloudBackupService backupService, int topNFiles = 20, int topNDirectories = 20);
    BackupHistoricalTrendsReport BuildHistoricalTrends(List<TorraRix.Services.Services.TransferTrendDay> trends, string backupName);
    BackupDashboardReport GetFullDashboard(ICloudBackupService backupService, IReadOnlyDictionary<string, TransferHistory> activeTransfers);
}
