/*
 * Builds report objects for one cloud backup from its tracked file states and from daily transfer
 * trend data. Each summary, health, distribution or dashboard call fetches every file state from
 * the backup's file state manager, trims the local root into a base path, and runs one pass
 * through AggregateFileStates to fill a FileStateAggregation. Private builders then turn that
 * shared aggregation into sorted chart items, top-N lists and formatted sizes. The dashboard call
 * runs the pass once and gives the same aggregation to all three builders. GetFileStates does its
 * own filtering and paging, and BuildHistoricalTrends works only on the trend list it is given.
 */
using TorraRix.Desktop.Services.Core;
using TorraRix.Desktop.Services.Models;
using TorraRix.Services.Services;

namespace TorraRix.Desktop.Services
{
    /// <summary>
    /// Holds no instance fields, only static readonly tables, so every method depends on its
    /// arguments alone and one instance can serve any number of backups.
    /// </summary>
    public class BackupReportService : IBackupReportService
    {
        // Selected as natural human-readable breakpoints for file size distribution.
        // <1KB (tiny/empty), <100KB (small data/text), <1MB (large text/small image),
        // <10MB (documents/medium image), <100MB (audio/video/archives), <1GB (large media/backups), >1GB (huge container/disk volumes)
        private static readonly long KB = 1024;
        /// <summary>
        /// Binary units, so 1 MB here is 1024 × 1024 bytes, the same base FormatBytes uses for its
        /// text.
        /// </summary>
        private static readonly long MB = 1048576;
        private static readonly long GB = 1073741824;
        /// <summary>
        /// Only the labels are read when the report is built; the bucket each file lands in comes
        /// from GetSizeBucketIndex, so the seven rows here, the seven thresholds there and the
        /// seven-slot SizeHistogramBuckets array must stay in the same order and count.
        /// </summary>
        private static readonly (string Label, long Min, long Max)[] SizeHistogramDefinition =
        [
            ("< 1 KB", 0, KB),
            ("1 KB - 100 KB", KB, 102400),
            ("100 KB - 1 MB", 102400, MB),
            ("1 MB - 10 MB", MB, 10485760),
            ("10 MB - 100 MB", 10485760, 104857600),
            ("100 MB - 1 GB", 104857600, GB),
            ("> 1 GB", GB, long.MaxValue),
        ];

        /// <summary>
        /// Computes all file-level aggregations needed by reports from one GetAll result.
        /// This avoids calling FileStateManager.GetAll() multiple times.
        /// </summary>
        private static FileStateAggregation AggregateFileStates(FileStateModel[] allStates, string basePath)
        {
            // Fresh per call; the builders only read it or copy its lists, so the same instance
            // can be passed to several builders in any order.
            var agg = new FileStateAggregation();

            foreach (var f in allStates)
            {
                // Directories are only counted: they add nothing to size totals, extensions, the
                // histogram, the directory breakdown or AllFiles.
                if (f.IsDirectory)
                {
                    agg.TotalDirectories++;
                    continue;
                }

                agg.TotalFiles++;
                agg.TotalSizeBytes += f.Size;
                // Keeps the models themselves so the distribution builder can later sort by size
                // and by date without fetching the states again.
                agg.AllFiles.Add(f);

                // State count
                if (agg.CountByState.ContainsKey(f.State))
                    agg.CountByState[f.State]++;
                else
                    agg.CountByState[f.State] = 1;

                // Extension
                var ext = GetExtension(f.Path);
                // Keys are already lowercased by GetExtension and the dictionary also ignores
                // case, so "a.TXT" and "b.txt" add to one ".txt" entry holding (2, combined size).
                if (agg.ByExtension.TryGetValue(ext, out var existing))
                    agg.ByExtension[ext] = (existing.Item1 + 1, existing.Item2 + f.Size);
                else
                    agg.ByExtension[ext] = (1, f.Size);

                // Size histogram
                int bucketIndex = GetSizeBucketIndex(f.Size);
                // GetSizeBucketIndex always returns 0 to 6, which fits the seven-slot array.
                agg.SizeHistogramBuckets[bucketIndex]++;

                // Directory first-level
                var firstLevel = GetFirstLevelDirectory(f.Path, basePath);
                // An empty result comes back only when the file path or base path is empty; such
                // files still count everywhere else but are left out of the directory breakdown.
                if (!string.IsNullOrEmpty(firstLevel))
                {
                    if (agg.ByFirstLevelDir.TryGetValue(firstLevel, out var dirExisting))
                        agg.ByFirstLevelDir[firstLevel] = (dirExisting.Item1 + 1, dirExisting.Item2 + f.Size);
                    else
                        agg.ByFirstLevelDir[firstLevel] = (1, f.Size);
                }
            }

            return agg;
        }

        /// <summary>
        /// Lower bounds are inclusive: 1023 bytes gives 0, 1024 gives 1, 5000 gives 1 and exactly
        /// 1048576 gives 3; anything from 1 GB up, including long.MaxValue, gives 6.
        /// </summary>
        private static int GetSizeBucketIndex(long size)
        {
            if (size < KB) return 0;
            if (size < 100 * KB) return 1;
            if (size < MB) return 2;
            if (size < 10 * MB) return 3;
            if (size < 100 * MB) return 4;
            if (size < GB) return 5;
            return 6;
        }

        /// <summary>Single-pass aggregation of file states for a single backup.</summary>
        private class FileStateAggregation
        {
            /// <summary>
            /// Counts and totals cover files only, since directories are tallied separately in
            /// TotalDirectories.
            /// </summary>
            public int TotalFiles;
            public int TotalDirectories;
            public long TotalSizeBytes;
            public Dictionary<FileState, int> CountByState = [];
            public Dictionary<string, (int Count, long TotalSize)> ByExtension = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// One slot per row of SizeHistogramDefinition, indexed by GetSizeBucketIndex.
            /// </summary>
            public int[] SizeHistogramBuckets = new int[7];
            /// <summary>
            /// Keyed by the full first-level directory path from GetFirstLevelDirectory; files
            /// sitting directly in the root are keyed by the base path itself.
            /// </summary>
            public Dictionary<string, (int Count, long TotalSize)> ByFirstLevelDir = new(StringComparer.OrdinalIgnoreCase);
            public List<FileStateModel> AllFiles = [];
        }

        /// <summary>
        /// Does its own fetch and aggregation pass; callers wanting several reports should use
        /// GetFullDashboard so the states are read only once.
        /// </summary>
        public BackupSummaryReport GetSummary(
            ICloudBackupService backupService,
            IReadOnlyDictionary<string, TorraRix.Entities.TransferHistory> activeTransfers)
        {
            // The always-true predicate takes every tracked entry, files and directories alike.
            var allStates = backupService.FileStateManager.GetAll(t => true);
            // Trailing separators are removed so "C:\Backup\" and "C:\Backup" yield the same base,
            // which GetFirstLevelDirectory needs for its prefix check and substring length.
            string basePath = backupService.CloudInfo.LocalPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var agg = AggregateFileStates(allStates, basePath);
            return BuildSummaryReport(backupService, activeTransfers, agg);
        }

        public BackupSyncHealthReport GetSyncHealth(
            ICloudBackupService backupService,
            IReadOnlyDictionary<string, TorraRix.Entities.TransferHistory> activeTransfers)
        {
            var allStates = backupService.FileStateManager.GetAll(t => true);
            string basePath = backupService.CloudInfo.LocalPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var agg = AggregateFileStates(allStates, basePath);
            return BuildSyncHealthReport(backupService, activeTransfers, agg);
        }

        public BackupFileDistributionReport GetFileDistribution(
            ICloudBackupService backupService,
            int topNFiles = 20,
            int topNDirectories = 20)
        {
            var allStates = backupService.FileStateManager.GetAll(t => true);
            string basePath = backupService.CloudInfo.LocalPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var agg = AggregateFileStates(allStates, basePath);
            return BuildFileDistributionReport(backupService, agg, topNFiles, topNDirectories);
        }

        public BackupDashboardReport GetFullDashboard(
            ICloudBackupService backupService,
            IReadOnlyDictionary<string, TorraRix.Entities.TransferHistory> activeTransfers)
        {
            var allStates = backupService.FileStateManager.GetAll(t => true);
            string basePath = backupService.CloudInfo.LocalPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // One fetch and one pass feed all three sections, so they describe the same snapshot
            // of file states.
            var agg = AggregateFileStates(allStates, basePath);

            return new BackupDashboardReport
            {
                Summary = BuildSummaryReport(backupService, activeTransfers, agg),
                SyncHealth = BuildSyncHealthReport(backupService, activeTransfers, agg),
                FileDistribution = BuildFileDistributionReport(backupService, agg, topNFiles: 20, topNDirectories: 20)
            };
        }

        // ================================================================
        // Sub-report builders (using pre-computed aggregation)
        // ================================================================

        private static BackupSummaryReport BuildSummaryReport(
            ICloudBackupService backupService,
            IReadOnlyDictionary<string, TorraRix.Entities.TransferHistory> activeTransfers,
            FileStateAggregation agg)
        {
            var info = backupService.CloudInfo;

            var stateChartData = new List<ChartDataItem>();
            // Only states that actually occur get an item, so absent states never show as zero
            // slices.
            foreach (var kvp in agg.CountByState)
            {
                stateChartData.Add(new ChartDataItem
                {
                    Label = kvp.Key.ToString(),
                    Value = kvp.Value,
                    Color = GetStateColor(kvp.Key)
                });
            }
            // Largest count first; equal counts keep no particular order.
            stateChartData.Sort((a, b) => b.Value.CompareTo(a.Value));

            // A missing uploader reports "Unavailable" and a missing account "Unknown" instead of
            // failing.
            return new BackupSummaryReport
            {
                BackupId = info.Id,
                BackupName = info.Name,
                Status = backupService.Status.ToString(),
                UploaderStatus = backupService.Uploader?.Status.ToString() ?? "Unavailable",
                CloudProvider = info.Account?.CloudType.ToString() ?? "Unknown",
                StorageBucket = info.StorageName,
                LocalPath = info.LocalPath,
                Prefix = info.Prefix,
                Active = info.Active,
                CloudObjectsEncrypted = info.CloudObjectsEncrypted,
                LocalCacheEncrypted = info.LocalCacheEncrypted,
                KeepFileAfterUpload = info.KeepFileAfterUpload,
                SyncIntervalSeconds = info.SyncIntervalSeconds,
                TotalFiles = agg.TotalFiles,
                TotalDirectories = agg.TotalDirectories,
                TotalSizeBytes = agg.TotalSizeBytes,
                TotalSizeFormatted = FormatBytes(agg.TotalSizeBytes),
                FilesByState = stateChartData,
                TransferOptions = new TransferOptionsInfo
                {
                    ChunkSize = info.TransferOptions.ChunkSize,
                    RetryCount = info.TransferOptions.RetryCount,
                    ConcurrentChunks = info.TransferOptions.ConcurrentChunks,
                    ConcurrentFiles = info.TransferOptions.ConcurrentFiles
                }
            };
        }

        private static BackupSyncHealthReport BuildSyncHealthReport(
            ICloudBackupService backupService,
            IReadOnlyDictionary<string, TorraRix.Entities.TransferHistory> activeTransfers,
            FileStateAggregation agg)
        {
            var info = backupService.CloudInfo;

            // A state with no files leaves its count at zero because TryGetValue outputs the
            // default.
            agg.CountByState.TryGetValue(FileState.Normal, out int normalCount);
            agg.CountByState.TryGetValue(FileState.Uploading, out int uploadingCount);
            agg.CountByState.TryGetValue(FileState.Error, out int errorCount);
            // Both Deleting and RenameDeleting add into one deleting figure.
            int deletingCount = 0;
            if (agg.CountByState.TryGetValue(FileState.Deleting, out int delCount)) deletingCount += delCount;
            if (agg.CountByState.TryGetValue(FileState.RenameDeleting, out int renDelCount)) deletingCount += renDelCount;

            long totalTracked = agg.TotalFiles;
            // Only Normal files count as done: 150 Normal out of 200 files gives 75.0; with no
            // files at all the report shows 100 rather than dividing by zero.
            double completion = totalTracked > 0 ? Math.Round((double)normalCount / totalTracked * 100, 1) : 100;

            var breakdown = new List<ChartDataItem>();
            foreach (var kvp in agg.CountByState)
            {
                breakdown.Add(new ChartDataItem
                {
                    Label = kvp.Key.ToString(),
                    Value = kvp.Value,
                    Color = GetStateColor(kvp.Key)
                });
            }
            breakdown.Sort((a, b) => b.Value.CompareTo(a.Value));

            // ActiveUploadCount keeps only transfers whose backup id matches this backup and whose
            // direction is Upload, and falls back to 0 when no transfer dictionary was given.
            return new BackupSyncHealthReport
            {
                BackupId = info.Id,
                BackupStatus = backupService.Status.ToString(),
                FilesPendingUpload = uploadingCount,
                FilesUploading = uploadingCount,
                FilesNormal = normalCount,
                FilesWithErrors = errorCount,
                FilesDeleting = deletingCount,
                TotalTrackedFiles = totalTracked,
                SyncCompletionPercent = completion,
                ActiveUploadCount = activeTransfers?.Count(t => t.Value.CloudBackupId == info.Id && t.Value.Direction == TorraRix.Entities.TransferHistoryDirection.Upload) ?? 0,
                SyncStateBreakdown = breakdown
            };
        }

        private static BackupFileDistributionReport BuildFileDistributionReport(
            ICloudBackupService backupService,
            FileStateAggregation agg,
            int topNFiles = 20,
            int topNDirectories = 20)
        {
            var info = backupService.CloudInfo;
            string basePath = info.LocalPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // ---- File count by extension ----
            var fileCountByExt = new List<ChartDataItem>();
            var sizeByExt = new List<ChartDataItem>();
            // Each extension feeds both lists, which are then sorted and cut on their own, so the
            // top count list and the top size list may show different extensions.
            foreach (var kvp in agg.ByExtension)
            {
                fileCountByExt.Add(new ChartDataItem { Label = kvp.Key, Value = kvp.Value.Count });
                sizeByExt.Add(new ChartDataItem { Label = kvp.Key, Value = kvp.Value.TotalSize });
            }
            fileCountByExt.Sort((a, b) => b.Value.CompareTo(a.Value));
            sizeByExt.Sort((a, b) => b.Value.CompareTo(a.Value));

            // Keeps the first 15 after the descending sort, so only the 15 largest entries
            // survive.
            if (fileCountByExt.Count > 15) fileCountByExt.RemoveRange(15, fileCountByExt.Count - 15);
            if (sizeByExt.Count > 15) sizeByExt.RemoveRange(15, sizeByExt.Count - 15);

            // ---- File size histogram distribution ----
            var sizeDistribution = new List<ChartDataItem>();
            // Emits all seven rows, including empty buckets, so the chart always has a fixed set
            // of bars.
            for (int i = 0; i < SizeHistogramDefinition.Length; i++)
            {
                sizeDistribution.Add(new ChartDataItem
                {
                    Label = SizeHistogramDefinition[i].Label,
                    Value = agg.SizeHistogramBuckets[i]
                });
            }

            // ---- Largest files ----
            var sortedByLargest = new List<FileStateModel>(agg.AllFiles);
            // Sorting a copy leaves AllFiles unchanged for the recent-files sort below.
            sortedByLargest.Sort((a, b) => b.Size.CompareTo(a.Size));

            // Clamps to the number of files, so a backup with 8 files returns 8 even when 20 are
            // asked for.
            int largestCount = Math.Min(topNFiles, sortedByLargest.Count);
            var largestFiles = new List<LargeFileItem>(largestCount);
            for (int i = 0; i < largestCount; i++)
            {
                var item = sortedByLargest[i];
                largestFiles.Add(new LargeFileItem
                {
                    Path = item.Path,
                    FileName = Path.GetFileName(item.Path),
                    SizeBytes = item.Size,
                    SizeFormatted = FormatBytes(item.Size),
                    State = item.State.ToString(),
                    LastModifiedDateUtc = item.LastModifiedDateUtc
                });
            }

            // ---- Recently modified ----
            var sortedByRecent = new List<FileStateModel>(agg.AllFiles);
            sortedByRecent.Sort((a, b) => b.LastModifiedDateUtc.CompareTo(a.LastModifiedDateUtc));

            // The recent list has a fixed cap of 50, not tied to topNFiles.
            int recentCount = Math.Min(50, sortedByRecent.Count);
            var recentlyModified = new List<RecentFileItem>(recentCount);
            for (int i = 0; i < recentCount; i++)
            {
                var item = sortedByRecent[i];
                recentlyModified.Add(new RecentFileItem
                {
                    Path = item.Path,
                    FileName = Path.GetFileName(item.Path),
                    SizeBytes = item.Size,
                    SizeFormatted = FormatBytes(item.Size),
                    State = item.State.ToString(),
                    LastModifiedDateUtc = item.LastModifiedDateUtc
                });
            }

            // ---- Directory breakdown ----
            var directoryBreakdown = new List<DirectorySizeItem>();
            foreach (var kvp in agg.ByFirstLevelDir)
            {
                // The name comes from the last segment after trimming separators, so root-level
                // files grouped under the base path appear under the backup root folder's own
                // name.
                directoryBreakdown.Add(new DirectorySizeItem
                {
                    DirectoryPath = kvp.Key,
                    DirectoryName = Path.GetFileName(kvp.Key.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
                    TotalSizeBytes = kvp.Value.TotalSize,
                    TotalSizeFormatted = FormatBytes(kvp.Value.TotalSize),
                    FileCount = kvp.Value.Count
                });
            }
            directoryBreakdown.Sort((a, b) => b.TotalSizeBytes.CompareTo(a.TotalSizeBytes));
            // Cut after sorting by total size, so the largest topNDirectories directories are
            // kept.
            if (directoryBreakdown.Count > topNDirectories)
                directoryBreakdown.RemoveRange(topNDirectories, directoryBreakdown.Count - topNDirectories);

            return new BackupFileDistributionReport
            {
                BackupId = info.Id,
                FileCountByExtension = fileCountByExt,
                SizeByExtension = sizeByExt,
                SizeDistribution = sizeDistribution,
                LargestFiles = largestFiles,
                RecentlyModified = recentlyModified,
                DirectoryBreakdown = directoryBreakdown
            };
        }

        /// <summary>
        /// A state of 0 or below means no state filter; page is 1-based, so page 1 holds the newest
        /// pageSize files.
        /// </summary>
        public FileStateReport GetFileStates(
            ICloudBackupService backupService,
            int state = 0,
            int page = 1,
            int pageSize = 50)
        {
            var info = backupService.CloudInfo;
            var allStates = backupService.FileStateManager.GetAll(t => true);

            // Filter out directories — only report files
            var files = new List<FileStateModel>();
            foreach (var f in allStates)
            {
                if (!f.IsDirectory)
                    files.Add(f);
            }

            // Count by state BEFORE filtering
            var countByState = new Dictionary<FileState, (int Count, long TotalSize)>();
            // Counted over every file before any filter, so StateCounts stays the same whichever
            // state is selected.
            foreach (var f in files)
            {
                if (countByState.TryGetValue(f.State, out var existing))
                    countByState[f.State] = (existing.Count + 1, existing.TotalSize + f.Size);
                else
                    countByState[f.State] = (1, f.Size);
            }

            var stateCounts = new List<FileStateCount>();
            foreach (var kvp in countByState)
            {
                stateCounts.Add(new FileStateCount
                {
                    State = kvp.Key.ToString(),
                    Count = kvp.Value.Count,
                    TotalSize = kvp.Value.TotalSize,
                    TotalSizeFormatted = FormatBytes(kvp.Value.TotalSize)
                });
            }
            stateCounts.Sort((a, b) => b.Count.CompareTo(a.Count));

            // Filter by state if requested
            List<FileStateModel> filtered;
            if (state > 0)
            {
                // The integer is cast straight to the enum; a value that matches no stored file
                // simply yields an empty page and a total of 0.
                var targetState = (FileState)state;
                filtered = new List<FileStateModel>();
                foreach (var f in files)
                {
                    if (f.State == targetState)
                        filtered.Add(f);
                }
            }
            else
            {
                // Without a filter the same list is used, so the sort below also reorders it; the
                // counts are already done by then.
                filtered = files;
            }

            // Sort and page
            int total = filtered.Count;
            // Newest modification first, matching the order of the recent list in the distribution
            // report.
            filtered.Sort((a, b) => b.LastModifiedDateUtc.CompareTo(a.LastModifiedDateUtc));
            // Page 3 with pageSize 50 skips 100 and takes items 101 to 150; a page past the end
            // gives an empty list while Total still reports the full filtered count.
            int skip = (page - 1) * pageSize;
            var pageItems = filtered
                .Skip(skip)
                .Take(pageSize)
                .Select(f => new FileItemReport
                {
                    Path = f.Path,
                    FileName = Path.GetFileName(f.Path),
                    SizeBytes = f.Size,
                    SizeFormatted = FormatBytes(f.Size),
                    State = f.State.ToString(),
                    LastModifiedDateUtc = f.LastModifiedDateUtc
                })
                .ToList();

            return new FileStateReport
            {
                BackupId = info.Id,
                Files = pageItems,
                Total = total,
                Page = page,
                PageSize = pageSize,
                StateCounts = stateCounts
            };
        }

        /// <summary>
        /// Walks the trend days once in the order given, so every series keeps the caller's date
        /// order.
        /// </summary>
        public BackupHistoricalTrendsReport BuildHistoricalTrends(List<TransferTrendDay> trends, string backupName)
        {
            var transfersPerDay = new List<TimeSeriesDataPoint>(trends.Count);
            var dataVolumePerDay = new List<TimeSeriesDataPoint>(trends.Count);
            var averageSpeedPerDay = new List<TimeSeriesDataPoint>();

            int totalCompleted = 0;
            int totalFailed = 0;
            int totalCanceled = 0;
            long cumulativeData = 0;

            foreach (var trend in trends)
            {
                // Dates become "yyyy-MM-dd" strings, which sort the same way as the dates
                // themselves.
                var dateStr = trend.Date.ToString("yyyy-MM-dd");
                transfersPerDay.Add(new TimeSeriesDataPoint { Date = dateStr, Value = trend.TransferCount });

                // Days with no completed volume are left out, so this series can have fewer points
                // than the transfer count series.
                if (trend.CompletedVolume > 0)
                    dataVolumePerDay.Add(new TimeSeriesDataPoint { Date = dateStr, Value = trend.CompletedVolume });

                // Averages only days that have speed samples, which also keeps the division away
                // from zero.
                if (trend.SpeedCount > 0)
                    averageSpeedPerDay.Add(new TimeSeriesDataPoint { Date = dateStr, Value = Math.Round(trend.SpeedSum / trend.SpeedCount, 0) });

                totalCompleted += trend.CompletedCount;
                totalFailed += trend.FailedCount;
                totalCanceled += trend.CanceledCount;
                // The cumulative total adds completed volume only, and it is later formatted with
                // FormatBytes.
                cumulativeData += trend.CompletedVolume;
            }

            // Always three slices in a fixed order, even when a total is zero.
            var successVsFailure = new List<ChartDataItem>
            {
                new() { Label = "Completed", Value = totalCompleted, Color = "#22c55e" },
                new() { Label = "Failed", Value = totalFailed, Color = "#ef4444" },
                new() { Label = "Canceled", Value = totalCanceled, Color = "#f59e0b" }
            };

            // The backup id field is filled with the name passed in.
            return new BackupHistoricalTrendsReport
            {
                BackupId = backupName,
                TransfersPerDay = transfersPerDay,
                DataVolumePerDay = dataVolumePerDay,
                AverageSpeedPerDay = averageSpeedPerDay,
                SuccessVsFailureRate = successVsFailure,
                CumulativeDataTransferred = cumulativeData,
                CumulativeDataTransferredFormatted = FormatBytes(cumulativeData)
            };
        }

        // ================================================================
        // Helpers
        // ================================================================

        private static string GetExtension(string path)
        {
            // "photo.JPG" becomes ".jpg"; a path without an extension, such as "README", becomes
            // "(no extension)".
            var ext = Path.GetExtension(path);
            return string.IsNullOrEmpty(ext) ? "(no extension)" : ext.ToLowerInvariant();
        }

        /// <summary>
        /// With base "C:\Backup", the file "C:\Backup\Docs\a.txt" gives relative "Docs\a.txt" and
        /// returns "C:\Backup\Docs", while "C:\Backup\a.txt" has no further separator and returns
        /// the base path itself.
        /// </summary>
        private static string GetFirstLevelDirectory(string filePath, string basePath)
        {
            if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(basePath))
                return "";

            var relativePath = filePath;
            // The prefix is matched ignoring case and the leading separator is stripped
            // afterwards, so the relative part starts with the first folder name.
            if (filePath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                relativePath = filePath.Substring(basePath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            int sepIndex = relativePath.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
            // Requires a separator past position 0, so a relative path that begins with a
            // separator falls through to the base path.
            if (sepIndex > 0)
                return Path.Combine(basePath, relativePath.Substring(0, sepIndex));

            return basePath;
        }

        /// <summary>
        /// States without an entry fall to the default color, so new enum values still get a slice
        /// color.
        /// </summary>
        private static string GetStateColor(FileState state) => state switch
        {
            FileState.Normal => "#22c55e",
            FileState.Uploading => "#3b82f6",
            FileState.Downloading => "#8b5cf6",
            FileState.Deleting => "#ef4444",
            FileState.RenameDeleting => "#f97316",
            FileState.Deleted => "#6b7280",
            FileState.Temporary => "#a3a3a3",
            FileState.Ignore => "#d4d4d4",
            FileState.Reading => "#06b6d4",
            _ => "#9ca3af"
        };

        /// <summary>
        /// Picks the largest 1024-based unit below the value and shows one decimal: 1023 gives
        /// "1023 bytes", 1536 gives "1.5 KB", 1572864 gives "1.5 MB"; negative values land in the
        /// bytes branch.
        /// </summary>
        private static string FormatBytes(long bytes) => bytes switch
        {
            < 1024 => $"{bytes} bytes",
            < 1048576 => $"{bytes / 1024.0:0.0} KB",
            < 1073741824 => $"{bytes / 1048576.0:0.0} MB",
            < 1099511627776 => $"{bytes / 1073741824.0:0.0} GB",
            _ => $"{bytes / 1099511627776.0:0.0} TB"
        };
    }
}
