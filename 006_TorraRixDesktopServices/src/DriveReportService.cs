/*
 * Builds read-only report models for one cloud drive from a snapshot of its tracked file states
 * and, for some reports, from the shared map of active transfers. Each snapshot-based entry point
 * fetches every state from the drive's FileStateManager, trims trailing separators from the
 * drive's local path, and folds the snapshot once through AggregateFileStates. Private builders
 * then turn that aggregate into summary, sync-health and distribution reports. GetFullDashboard
 * shares one aggregate among all three builders, so their numbers come from the same snapshot.
 * GetFileStates pages the raw snapshot directly, and BuildHistoricalTrends only reshapes the daily
 * transfer totals it is given.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorraRix.Entities;
using TorraRix.Desktop.Services.Core;
using TorraRix.Desktop.Services.Models;

namespace TorraRix.Desktop.Services
{
    /// <summary>
    /// Holds no instance state: every member works only on its arguments and static data, so one
    /// instance can serve any number of drives.
    /// </summary>
    public class DriveReportService : IDriveReportService
    {
        /// <summary>
        /// Binary units, each 1024 times the previous one; the histogram definition and
        /// GetSizeBucketIndex are both built on them.
        /// </summary>
        private static readonly long KB = 1024L;
        private static readonly long MB = 1024L * KB;
        private static readonly long GB = 1024L * MB;

        /// <summary>
        /// Histogram buckets in ascending order, each covering MinBytes inclusive up to MaxBytes
        /// exclusive. GetSizeBucketIndex hard-codes the same boundaries by position rather than
        /// reading this array, so a bucket added, removed or moved here must be mirrored there. The
        /// order here is also the order in which the report shows the bars.
        /// </summary>
        private static readonly (string Label, long MinBytes, long MaxBytes)[] SizeHistogramDefinition =
        [
            ("< 1 KB", 0L, KB),
            ("1 KB - 100 KB", KB, 100L * KB),
            ("100 KB - 1 MB", 100L * KB, MB),
            ("1 MB - 10 MB", MB, 10L * MB),
            ("10 MB - 100 MB", 10L * MB, 100L * MB),
            ("100 MB - 1 GB", 100L * MB, GB),
            ("> 1 GB", GB, long.MaxValue)
        ];

        /// <summary>
        /// Running totals gathered in a single pass over one state snapshot and then read by the
        /// report builders. Directories only raise TotalDirectories; every other field counts files
        /// alone.
        /// </summary>
        private class FileStateAggregation
        {
            public int TotalFiles;
            public int TotalDirectories;
            public long TotalSizeBytes;
            /// <summary>
            /// Keyed by state. A state with no files has no entry, so readers use TryGetValue with
            /// a zero fallback.
            /// </summary>
            public Dictionary<FileState, int> CountByState = new();
            /// <summary>
            /// Maps each extension to its file count and summed size. The comparer ignores case,
            /// although GetExtension already lowercases the keys.
            /// </summary>
            public Dictionary<string, (int Count, long SizeBytes)> ByExtension = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// One counter per histogram bucket, sized from the definition so that indices from
            /// GetSizeBucketIndex line up with the labels.
            /// </summary>
            public int[] SizeHistogramBuckets = new int[SizeHistogramDefinition.Length];
            /// <summary>
            /// Maps the full path of each first-level directory under the drive root to the count
            /// and size of the files beneath it. Files sitting directly in the root are keyed by
            /// the root path itself.
            /// </summary>
            public Dictionary<string, (int Count, long SizeBytes)> ByFirstLevelDir = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Every file entry (directories excluded), kept so the distribution report can sort by
            /// size and by modification time.
            /// </summary>
            public List<FileStateModel> AllFiles = new();
        }

        /// <summary>
        /// Walks the snapshot once. For each file it bumps the state counter, the extension totals
        /// and the histogram bucket, and, when a first-level directory is found, that directory's
        /// totals. basePath must come without a trailing separator, which is how the callers pass
        /// it. Example: a.TXT of 500 bytes and docs/b.txt of 2048 bytes both land under '.txt' as
        /// (2, 2548), in buckets 0 and 1. In the directory totals, the first goes under the root
        /// and the second under the root combined with docs.
        /// </summary>
        private static FileStateAggregation AggregateFileStates(FileStateModel[] allStates, string basePath)
        {
            var agg = new FileStateAggregation();

            foreach (var s in allStates)
            {
                if (s.IsDirectory)
                {
                    agg.TotalDirectories++;
                    continue;
                }

                agg.TotalFiles++;
                // Sizes add into a long, so totals beyond 2 GB do not wrap; the file count itself
                // is an int.
                agg.TotalSizeBytes += s.Size;
                agg.AllFiles.Add(s);

                if (agg.CountByState.ContainsKey(s.State))
                    agg.CountByState[s.State]++;
                else
                    agg.CountByState[s.State] = 1;

                var ext = GetExtension(s.Path);
                // Tuples are values, so the updated pair has to be written back into the
                // dictionary rather than changed in place.
                if (agg.ByExtension.TryGetValue(ext, out var extInfo))
                    agg.ByExtension[ext] = (extInfo.Count + 1, extInfo.SizeBytes + s.Size);
                else
                    agg.ByExtension[ext] = (1, s.Size);

                var bucketIdx = GetSizeBucketIndex(s.Size);
                agg.SizeHistogramBuckets[bucketIdx]++;

                // An empty result happens only when the file path or the base path is empty. Such
                // files still count in every other total but are left out of the directory
                // breakdown.
                var firstDir = GetFirstLevelDirectory(s.Path, basePath);
                if (!string.IsNullOrEmpty(firstDir))
                {
                    if (agg.ByFirstLevelDir.TryGetValue(firstDir, out var dirInfo))
                        agg.ByFirstLevelDir[firstDir] = (dirInfo.Count + 1, dirInfo.SizeBytes + s.Size);
                    else
                        agg.ByFirstLevelDir[firstDir] = (1, s.Size);
                }
            }

            return agg;
        }

        /// <summary>
        /// Maps a byte size to its histogram index using upper bounds that exclude the boundary:
        /// exactly 1024 bytes gives index 1, and 1048575 bytes gives index 2. Negative sizes fall
        /// into index 0, and anything of 1 GB or more lands in the last bucket.
        /// </summary>
        private static int GetSizeBucketIndex(long size)
        {
            if (size < KB) return 0;
            if (size < 100L * KB) return 1;
            if (size < MB) return 2;
            if (size < 10L * MB) return 3;
            if (size < 100L * MB) return 4;
            if (size < GB) return 5;
            return 6;
        }

        /// <summary>
        /// Takes a fresh snapshot on every call, so two separate calls can disagree while sync is
        /// running. GetFullDashboard is the entry point that keeps several reports consistent.
        /// </summary>
        public DriveSummaryReport GetSummary(
            ICloudDriveService driveService,
            IReadOnlyDictionary<string, TransferHistory> activeTransfers)
        {
            var allStates = driveService.FileStateManager.GetAll(t => true);
            // Trailing separators are trimmed so that stripping this prefix leaves a single
            // leading separator, which ToRelativePath and GetFirstLevelDirectory then trim off. It
            // also keeps Path.Combine from seeing a doubled separator.
            var basePath = driveService.CloudInfo.LocalPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var agg = AggregateFileStates(allStates, basePath);
            return BuildSummaryReport(driveService, activeTransfers, agg);
        }

        /// <summary>
        /// Same snapshot-and-aggregate steps as GetSummary, feeding the sync-health builder
        /// instead.
        /// </summary>
        public DriveSyncHealthReport GetSyncHealth(
            ICloudDriveService driveService,
            IReadOnlyDictionary<string, TransferHistory> activeTransfers)
        {
            var allStates = driveService.FileStateManager.GetAll(t => true);
            var basePath = driveService.CloudInfo.LocalPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var agg = AggregateFileStates(allStates, basePath);
            return BuildSyncHealthReport(driveService, activeTransfers, agg);
        }

        /// <summary>
        /// topNFiles caps the largest-files list and topNDirectories caps the directory breakdown.
        /// The extension lists and the recent-files list use fixed caps inside the builder.
        /// </summary>
        public DriveFileDistributionReport GetFileDistribution(
            ICloudDriveService driveService,
            int topNFiles = 20,
            int topNDirectories = 20)
        {
            var allStates = driveService.FileStateManager.GetAll(t => true);
            var basePath = driveService.CloudInfo.LocalPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var agg = AggregateFileStates(allStates, basePath);
            return BuildFileDistributionReport(driveService, agg, topNFiles, topNDirectories);
        }

        /// <summary>
        /// Combines drive configuration and live status with the aggregate. The state chart starts
        /// from the file-state counts and is then corrected with the active-transfer map. Any
        /// excess of running uploads over Uploading states is treated as files currently counted as
        /// Normal.
        /// </summary>
        private static DriveSummaryReport BuildSummaryReport(
            ICloudDriveService driveService,
            IReadOnlyDictionary<string, TransferHistory> activeTransfers,
            FileStateAggregation agg)
        {
            var cloudInfo = driveService.CloudInfo;
            // Active-transfer keys for this drive begin with its Name followed by a colon, matched
            // ignoring case. Every such upload counts here however old it is, unlike the time
            // filter used in the sync-health report.
            var drivePrefix = cloudInfo.Name + ":";
            var uploadingInTransfers = activeTransfers.Count(t =>
                t.Key.StartsWith(drivePrefix, StringComparison.OrdinalIgnoreCase) &&
                t.Value.Direction == TransferHistoryDirection.Upload);
            var downloadingInTransfers = activeTransfers.Count(t =>
                t.Key.StartsWith(drivePrefix, StringComparison.OrdinalIgnoreCase) &&
                t.Value.Direction == TransferHistoryDirection.Download);
            // The larger of the two upload counts wins. Example: 2 files in the Uploading state
            // but 5 upload transfers gives 5.
            var uploadingInFs = agg.CountByState.TryGetValue(FileState.Uploading, out var stateUploading) ? stateUploading : 0;
            var uploadingCount = Math.Max(uploadingInFs, uploadingInTransfers);

            var stateList = new List<ChartDataItem>();
            foreach (var kv in agg.CountByState)
            {
                stateList.Add(new ChartDataItem
                {
                    Label = kv.Key.ToString(),
                    Value = kv.Value,
                    Color = GetStateColor(kv.Key)
                });
            }
            stateList.Sort((a, b) => b.Value.CompareTo(a.Value));

            // Runs only when transfers exceed the file-state count. The surplus is taken from
            // Normal, and Uploading is set to the larger figure: Normal 100, Uploading 2 and 5
            // transfers give Normal 97 and Uploading 5. Normal is floored at zero, and an
            // Uploading entry is added if none existed. Entries left at zero or below are dropped,
            // and the list is re-sorted because its values changed.
            if (uploadingCount > uploadingInFs)
            {
                var normalCount = agg.CountByState.TryGetValue(FileState.Normal, out var normalValue) ? normalValue : 0;
                var adjustedNormal = Math.Max(0L, normalCount - (uploadingCount - uploadingInFs));

                var normalItem = stateList.Find(i => i.Label == FileState.Normal.ToString());
                if (normalItem != null) normalItem.Value = adjustedNormal;

                var uploadingItem = stateList.Find(i => i.Label == FileState.Uploading.ToString());
                if (uploadingItem != null)
                    uploadingItem.Value = uploadingCount;
                else
                    stateList.Add(new ChartDataItem
                    {
                        Label = FileState.Uploading.ToString(),
                        Value = uploadingCount,
                        Color = GetStateColor(FileState.Uploading)
                    });
                stateList.RemoveAll(i => i.Value <= 0);
                stateList.Sort((a, b) => b.Value.CompareTo(a.Value));
            }

            // Cache size comes from the state manager itself, separate from the summed size of the
            // tracked files.
            var cacheSize = driveService.FileStateManager.CacheSize;

            // A missing uploader, downloader or account yields 'Unavailable' or 'Unknown' instead
            // of a null reference. A maximum cache size of zero or less is shown as Unlimited.
            return new DriveSummaryReport
            {
                DriveId = cloudInfo.Id,
                DriveName = cloudInfo.DriveName,
                Name = cloudInfo.Name,
                Status = driveService.Status.ToString(),
                UploaderStatus = driveService.Uploader?.Status.ToString() ?? "Unavailable",
                DownloaderStatus = driveService.Downloader?.Status.ToString() ?? "Unavailable",
                CloudProvider = cloudInfo.Account?.CloudType.ToString() ?? "Unknown",
                StorageBucket = cloudInfo.StorageName,
                LocalPath = cloudInfo.LocalPath,
                Prefix = cloudInfo.Prefix,
                Active = cloudInfo.Active,
                DriveType = cloudInfo.DriveType.ToString(),
                SyncType = cloudInfo.SyncType.ToString(),
                SharedDrive = cloudInfo.SharedDrive,
                SharedDriveId = cloudInfo.SharedDriveId,
                PermissionType = cloudInfo.PermissionType.ToString(),
                AllowDelete = cloudInfo.AllowDelete,
                MaximumCacheSize = cloudInfo.MaximumCacheSize,
                MaximumCacheSizeFormatted = cloudInfo.MaximumCacheSize > 0 ? FormatBytes(cloudInfo.MaximumCacheSize) : "Unlimited",
                RotationalCache = cloudInfo.RotationalCache,
                CloudObjectsEncrypted = cloudInfo.CloudObjectsEncrypted,
                LocalCacheEncrypted = cloudInfo.LocalCacheEncrypted,
                KeepFileAfterUpload = cloudInfo.KeepFileAfterUpload,
                SyncIntervalSeconds = cloudInfo.SyncIntervalSeconds,
                TotalFiles = agg.TotalFiles,
                TotalDirectories = agg.TotalDirectories,
                TotalSizeBytes = agg.TotalSizeBytes,
                TotalSizeFormatted = FormatBytes(agg.TotalSizeBytes),
                CacheSizeBytes = cacheSize,
                CacheSizeFormatted = FormatBytes(cacheSize),
                FilesByState = stateList,
                TransferOptions = new TransferOptionsInfo
                {
                    ChunkSize = cloudInfo.TransferOptions.ChunkSize,
                    RetryCount = cloudInfo.TransferOptions.RetryCount,
                    ConcurrentChunks = cloudInfo.TransferOptions.ConcurrentChunks,
                    ConcurrentFiles = cloudInfo.TransferOptions.ConcurrentFiles
                }
            };
        }

        /// <summary>
        /// Derives pending counts and completion percentages from the aggregate and the transfer
        /// map. It applies the same upload correction as the summary, but counts only transfers
        /// that look live.
        /// </summary>
        private static DriveSyncHealthReport BuildSyncHealthReport(
            ICloudDriveService driveService,
            IReadOnlyDictionary<string, TransferHistory> activeTransfers,
            FileStateAggregation agg)
        {
            var cloudInfo = driveService.CloudInfo;
            var normalCount = agg.CountByState.TryGetValue(FileState.Normal, out var normalVal) ? normalVal : 0;
            var uploadingFsCount = agg.CountByState.TryGetValue(FileState.Uploading, out var uploadVal) ? uploadVal : 0;
            var downloadingFsCount = agg.CountByState.TryGetValue(FileState.Downloading, out var downloadVal) ? downloadVal : 0;
            var temporaryCount = agg.CountByState.TryGetValue(FileState.Temporary, out var tempVal) ? tempVal : 0;
            var errorCount = agg.CountByState.TryGetValue(FileState.Error, out var errorVal) ? errorVal : 0;
            // Deleting and RenameDeleting are reported together as a single deleting figure.
            var deletingCount = 0;
            if (agg.CountByState.TryGetValue(FileState.Deleting, out var deleteVal))
                deletingCount += deleteVal;
            if (agg.CountByState.TryGetValue(FileState.RenameDeleting, out var renameDeleteVal))
                deletingCount += renameDeleteVal;

            var totalTrackedFiles = agg.TotalFiles;

            var drivePrefix = cloudInfo.Name + ":";
            // A transfer counts as live if it has moved any bytes or started within the last 30
            // minutes before UtcNow. Older entries with no progress are ignored.
            var activeThreshold = DateTime.UtcNow.AddMinutes(-30);
            var uploadingInTransfers = activeTransfers.Count(t =>
                t.Key.StartsWith(drivePrefix, StringComparison.OrdinalIgnoreCase) &&
                t.Value.Direction == TransferHistoryDirection.Upload &&
                (t.Value.TransferredSize > 0 || t.Value.StartDate > activeThreshold));
            var downloadingInTransfers = activeTransfers.Count(t =>
                t.Key.StartsWith(drivePrefix, StringComparison.OrdinalIgnoreCase) &&
                t.Value.Direction == TransferHistoryDirection.Download &&
                (t.Value.TransferredSize > 0 || t.Value.StartDate > activeThreshold));

            // fsPendingUploadAdjustment is the surplus of live uploads over Uploading states, zero
            // or more. That many files are moved out of Normal, which is floored at zero.
            var uploadingCount = Math.Max(uploadingFsCount, uploadingInTransfers);
            var fsPendingUploadAdjustment = uploadingCount - uploadingFsCount;
            var adjustedNormalCount = Math.Max(0L, normalCount - fsPendingUploadAdjustment);

            // In Mirror sync, Temporary files also count as still to be synced; in other sync
            // types only Downloading files do.
            var isMirror = cloudInfo.SyncType == Desktop.Services.Models.CloudDriveSyncType.Mirror;
            var totalSyncRemainingFiles = isMirror
                ? temporaryCount + downloadingFsCount
                : downloadingFsCount;

            // Upload completion is the share of files in the adjusted Normal state. With no files
            // tracked, both percentages report 100. Example: 200 files with 150 Normal after
            // adjustment gives 75.0.
            var uploadCompletionPercent = totalTrackedFiles > 0
                ? Math.Round((double)adjustedNormalCount / (double)totalTrackedFiles * 100, 1)
                : 100d;

            // Download completion is the share of files not awaiting download. Example: 200 files
            // under Mirror with 10 Temporary and 10 Downloading gives 90.0.
            var downloadCompletionPercent = totalTrackedFiles > 0
                ? Math.Round((double)(totalTrackedFiles - totalSyncRemainingFiles) / (double)totalTrackedFiles * 100, 1)
                : 100d;

            // Plain mean of the two already-rounded figures, so the example gives 82.5. Math.Round
            // here uses the default midpoint rule, which rounds halves to even.
            var overallSyncCompletionPercent = Math.Round((uploadCompletionPercent + downloadCompletionPercent) / 2, 1);

            var stateList = new List<ChartDataItem>();
            foreach (var kv in agg.CountByState)
            {
                stateList.Add(new ChartDataItem
                {
                    Label = kv.Key.ToString(),
                    Value = kv.Value,
                    Color = GetStateColor(kv.Key)
                });
            }
            stateList.Sort((a, b) => b.Value.CompareTo(a.Value));

            // Same chart correction as in the summary, keyed on the surplus computed above.
            if (fsPendingUploadAdjustment > 0)
            {
                var normalItem = stateList.Find(i => i.Label == FileState.Normal.ToString());
                if (normalItem != null) normalItem.Value = adjustedNormalCount;

                var uploadingItem = stateList.Find(i => i.Label == FileState.Uploading.ToString());
                if (uploadingItem != null)
                    uploadingItem.Value = uploadingCount;
                else
                    stateList.Add(new ChartDataItem
                    {
                        Label = FileState.Uploading.ToString(),
                        Value = uploadingCount,
                        Color = GetStateColor(FileState.Uploading)
                    });
                stateList.RemoveAll(i => i.Value <= 0);
                stateList.Sort((a, b) => b.Value.CompareTo(a.Value));
            }

            // FilesPendingUpload carries the corrected upload count, while FilesUploading and
            // ActiveUploadCount both carry only the live transfer count.
            return new DriveSyncHealthReport
            {
                DriveId = cloudInfo.Id,
                DriveStatus = driveService.Status.ToString(),

                FilesPendingUpload = uploadingCount,
                FilesUploading = uploadingInTransfers,
                FilesPendingDownload = totalSyncRemainingFiles,
                FilesDownloading = downloadingInTransfers,
                FilesNormal = adjustedNormalCount,
                FilesTemporary = temporaryCount,
                FilesWithErrors = errorCount,
                FilesDeleting = deletingCount,

                TotalTrackedFiles = totalTrackedFiles,
                UploadCompletionPercent = uploadCompletionPercent,
                DownloadCompletionPercent = downloadCompletionPercent,
                OverallSyncCompletionPercent = overallSyncCompletionPercent,

                ActiveUploadCount = uploadingInTransfers,
                ActiveDownloadCount = downloadingInTransfers,
                SyncStateBreakdown = stateList
            };
        }

        /// <summary>
        /// Builds the chart lists from the aggregate: extension rankings, the size histogram,
        /// largest files, most recently modified files and per-directory sizes. Paths are made
        /// relative to the drive root for display.
        /// </summary>
        private static DriveFileDistributionReport BuildFileDistributionReport(
            ICloudDriveService driveService,
            FileStateAggregation agg,
            int topNFiles = 20,
            int topNDirectories = 20)
        {
            var cloudInfo = driveService.CloudInfo;
            var basePath = cloudInfo.LocalPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            var extCountList = new List<ChartDataItem>();
            var extSizeList = new List<ChartDataItem>();
            // Each extension goes into both lists. The lists are sorted and cut to 15 separately,
            // so the top extensions by count and by size can differ.
            foreach (var kv in agg.ByExtension)
            {
                extCountList.Add(new ChartDataItem { Label = kv.Key, Value = kv.Value.Count });
                extSizeList.Add(new ChartDataItem { Label = kv.Key, Value = kv.Value.SizeBytes });
            }
            extCountList.Sort((a, b) => b.Value.CompareTo(a.Value));
            extSizeList.Sort((a, b) => b.Value.CompareTo(a.Value));

            if (extCountList.Count > 15) extCountList.RemoveRange(15, extCountList.Count - 15);
            if (extSizeList.Count > 15) extSizeList.RemoveRange(15, extSizeList.Count - 15);

            // All buckets are emitted in definition order, including empty ones, so the chart
            // always has the same number of bars.
            var sizeHistogram = new List<ChartDataItem>();
            for (var i = 0; i < SizeHistogramDefinition.Length; i++)
            {
                sizeHistogram.Add(new ChartDataItem
                {
                    Label = SizeHistogramDefinition[i].Label,
                    Value = agg.SizeHistogramBuckets[i]
                });
            }

            // Copies are sorted so that AllFiles keeps its snapshot order for the next sort.
            // List.Sort is not stable, so files of equal size may come out in any order.
            var sortedBySize = new List<FileStateModel>(agg.AllFiles);
            sortedBySize.Sort((a, b) => b.Size.CompareTo(a.Size));
            var topCount = Math.Min(topNFiles, sortedBySize.Count);
            var largeFiles = new List<LargeFileItem>(topCount);
            for (var i = 0; i < topCount; i++)
            {
                var f = sortedBySize[i];
                largeFiles.Add(new LargeFileItem
                {
                    Path = ToRelativePath(f.Path, basePath),
                    FileName = Path.GetFileName(f.Path),
                    SizeBytes = f.Size,
                    SizeFormatted = FormatBytes(f.Size),
                    State = f.State.ToString(),
                    LastModifiedDateUtc = f.LastModifiedDateUtc
                });
            }

            var sortedByTime = new List<FileStateModel>(agg.AllFiles);
            sortedByTime.Sort((a, b) => b.LastModifiedDateUtc.CompareTo(a.LastModifiedDateUtc));
            // The recent-files list is fixed at 50 entries regardless of the caller's limits.
            var recentCount = Math.Min(50, sortedByTime.Count);
            var recentFiles = new List<RecentFileItem>(recentCount);
            for (var i = 0; i < recentCount; i++)
            {
                var f = sortedByTime[i];
                recentFiles.Add(new RecentFileItem
                {
                    Path = ToRelativePath(f.Path, basePath),
                    FileName = Path.GetFileName(f.Path),
                    SizeBytes = f.Size,
                    SizeFormatted = FormatBytes(f.Size),
                    State = f.State.ToString(),
                    LastModifiedDateUtc = f.LastModifiedDateUtc
                });
            }

            var dirBreakdown = new List<DirectorySizeItem>();
            // The root key becomes an empty DirectoryPath after ToRelativePath, while its
            // DirectoryName becomes the drive folder's own name.
            foreach (var kv in agg.ByFirstLevelDir)
            {
                dirBreakdown.Add(new DirectorySizeItem
                {
                    DirectoryPath = ToRelativePath(kv.Key, basePath),
                    DirectoryName = Path.GetFileName(kv.Key.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
                    TotalSizeBytes = kv.Value.SizeBytes,
                    TotalSizeFormatted = FormatBytes(kv.Value.SizeBytes),
                    FileCount = kv.Value.Count
                });
            }
            // Largest directories first, cut to topNDirectories.
            dirBreakdown.Sort((a, b) => b.TotalSizeBytes.CompareTo(a.TotalSizeBytes));
            if (dirBreakdown.Count > topNDirectories)
                dirBreakdown.RemoveRange(topNDirectories, dirBreakdown.Count - topNDirectories);

            return new DriveFileDistributionReport
            {
                DriveId = cloudInfo.Id,
                FileCountByExtension = extCountList,
                SizeByExtension = extSizeList,
                SizeDistribution = sizeHistogram,
                LargestFiles = largeFiles,
                RecentlyModified = recentFiles,
                DirectoryBreakdown = dirBreakdown
            };
        }

        /// <summary>
        /// Lists files one page at a time, newest modification first, with directories excluded.
        /// state is the numeric FileState value, and zero or less means no filter. StateCounts
        /// always covers every file regardless of the filter, while Total is the filtered count
        /// before paging.
        /// </summary>
        public DriveFileStateReport GetFileStates(
            ICloudDriveService driveService,
            int state = 0,
            int page = 1,
            int pageSize = 50)
        {
            var cloudInfo = driveService.CloudInfo;
            var basePath = cloudInfo.LocalPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var allStates = driveService.FileStateManager.GetAll(t => true);

            var fileStates = new List<FileStateModel>();
            foreach (var s in allStates)
            {
                if (!s.IsDirectory)
                    fileStates.Add(s);
            }

            var stateCountMap = new Dictionary<FileState, (int Count, long Size)>();
            foreach (var s in fileStates)
            {
                if (stateCountMap.TryGetValue(s.State, out var info))
                    stateCountMap[s.State] = (info.Count + 1, info.Size + s.Size);
                else
                    stateCountMap[s.State] = (1, s.Size);
            }

            var stateCounts = new List<FileStateCount>();
            foreach (var kv in stateCountMap)
            {
                stateCounts.Add(new FileStateCount
                {
                    State = kv.Key.ToString(),
                    Count = kv.Value.Count,
                    TotalSize = kv.Value.Size,
                    TotalSizeFormatted = FormatBytes(kv.Value.Size)
                });
            }
            stateCounts.Sort((a, b) => b.Count.CompareTo(a.Count));

            List<FileStateModel> filtered;
            if (state > 0)
            {
                // The cast has no range check: a number that matches no defined state simply finds
                // no files.
                var filterState = (FileState)state;
                filtered = new List<FileStateModel>();
                foreach (var f in fileStates)
                {
                    if (f.State == filterState)
                        filtered.Add(f);
                }
            }
            else
            {
                filtered = fileStates;
            }

            var total = filtered.Count;

            // Without a filter this sorts the file list itself. The state counts were already
            // taken, so the order change does not affect them.
            filtered.Sort((a, b) => b.LastModifiedDateUtc.CompareTo(a.LastModifiedDateUtc));
            // page is 1-based: with pageSize 50, page 3 skips 100 items and returns items 101 to
            // 150 of the sorted list. A page past the end yields an empty list, and Skip treats a
            // negative count as zero.
            var skip = (page - 1) * pageSize;
            var paged = filtered
                .Skip(skip)
                .Take(pageSize)
                .Select(t => new FileItemReport
                {
                    Path = ToRelativePath(t.Path, basePath),
                    FileName = Path.GetFileName(t.Path),
                    SizeBytes = t.Size,
                    SizeFormatted = FormatBytes(t.Size),
                    State = t.State.ToString(),
                    LastModifiedDateUtc = t.LastModifiedDateUtc
                })
                .ToList();

            return new DriveFileStateReport
            {
                DriveId = cloudInfo.Id,
                Files = paged,
                Total = total,
                Page = page,
                PageSize = pageSize,
                StateCounts = stateCounts
            };
        }

        /// <summary>
        /// Reshapes daily trend rows into chart series and totals for one drive; driveName is
        /// placed in the DriveId field.
        /// </summary>
        public DriveHistoricalTrendsReport BuildHistoricalTrends(
            System.Collections.Generic.List<TorraRix.Services.Services.TransferTrendDay> trends,
            string driveName)
        {
            var transfersPerDay = new List<TimeSeriesDataPoint>(trends.Count);
            var dataVolumePerDay = new List<TimeSeriesDataPoint>(trends.Count);
            var avgSpeedPerDay = new List<TimeSeriesDataPoint>();
            int totalCompleted = 0;
            int totalFailed = 0;
            int totalCanceled = 0;
            long cumulativeData = 0;

            // Every day gets a transfer-count point, but volume and speed points are added only
            // for days with data. The three series can therefore differ in length and in dates.
            foreach (var day in trends)
            {
                var dateStr = day.Date.ToString("yyyy-MM-dd");
                transfersPerDay.Add(new TimeSeriesDataPoint { Date = dateStr, Value = day.TransferCount });

                if (day.CompletedVolume > 0)
                    dataVolumePerDay.Add(new TimeSeriesDataPoint { Date = dateStr, Value = day.CompletedVolume });

                // Average speed per day is SpeedSum divided by SpeedCount, rounded to whole units;
                // the SpeedCount check avoids dividing by zero.
                if (day.SpeedCount > 0)
                    avgSpeedPerDay.Add(new TimeSeriesDataPoint
                    {
                        Date = dateStr,
                        Value = Math.Round(day.SpeedSum / day.SpeedCount, 0)
                    });

                totalCompleted += day.CompletedCount;
                totalFailed += day.FailedCount;
                totalCanceled += day.CanceledCount;
                // Cumulative volume is the sum of CompletedVolume over all the days passed in.
                cumulativeData += day.CompletedVolume;
            }

            // Fixed colors for the three outcome slices.
            var successFailure = new List<ChartDataItem>
            {
                new() { Label = "Completed", Value = totalCompleted, Color = "#22c55e" },
                new() { Label = "Failed", Value = totalFailed, Color = "#ef4444" },
                new() { Label = "Canceled", Value = totalCanceled, Color = "#f59e0b" }
            };

            return new DriveHistoricalTrendsReport
            {
                DriveId = driveName,
                TransfersPerDay = transfersPerDay,
                DataVolumePerDay = dataVolumePerDay,
                AverageSpeedPerDay = avgSpeedPerDay,
                SuccessVsFailureRate = successFailure,
                CumulativeDataTransferred = cumulativeData,
                CumulativeDataTransferredFormatted = FormatBytes(cumulativeData)
            };
        }

        /// <summary>
        /// Aggregates once and hands the same aggregate to all three builders, so the summary,
        /// health and distribution sections describe one snapshot. The distribution section uses
        /// its default caps of 20.
        /// </summary>
        public DriveDashboardReport GetFullDashboard(
            ICloudDriveService driveService,
            IReadOnlyDictionary<string, TransferHistory> activeTransfers)
        {
            var allStates = driveService.FileStateManager.GetAll(t => true);
            var basePath = driveService.CloudInfo.LocalPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var agg = AggregateFileStates(allStates, basePath);

            return new DriveDashboardReport
            {
                Summary = BuildSummaryReport(driveService, activeTransfers, agg),
                SyncHealth = BuildSyncHealthReport(driveService, activeTransfers, agg),
                FileDistribution = BuildFileDistributionReport(driveService, agg)
            };
        }

        /// <summary>
        /// Strips the base-path prefix, matched ignoring case, along with any leading separators. A
        /// path that does not start with the base path comes back unchanged. Example: base C:\Drive
        /// with C:\Drive\a\b.txt gives a\b.txt.
        /// </summary>
        private static string ToRelativePath(string fullPath, string basePath)
        {
            if (fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                return fullPath.Substring(basePath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return fullPath;
        }

        /// <summary>
        /// Returns the lowercased extension with its dot, such as '.jpg' from 'Photo.JPG'. Files
        /// with no extension share the '(no extension)' key.
        /// </summary>
        private static string GetExtension(string path)
        {
            var ext = Path.GetExtension(path);
            return string.IsNullOrEmpty(ext) ? "(no extension)" : ext.ToLowerInvariant();
        }

        /// <summary>
        /// Returns the absolute path of the first directory below the base path that holds the
        /// file, or the base path itself when the file sits directly in the root. Example: base
        /// C:\Drive with C:\Drive\docs\x\y.txt gives C:\Drive\docs, and C:\Drive\z.txt gives
        /// C:\Drive. Empty inputs give an empty string, which the aggregator skips.
        /// </summary>
        private static string GetFirstLevelDirectory(string filePath, string basePath)
        {
            if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(basePath))
                return "";

            var relative = filePath;
            if (filePath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                relative = filePath.Substring(basePath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // A separator at index 0 is not taken as a directory boundary, so such a path also
            // falls back to the base path.
            var sepIdx = relative.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
            if (sepIdx > 0)
                return Path.Combine(basePath, relative.Substring(0, sepIdx));
            return basePath;
        }

        /// <summary>
        /// Fixed chart color for each known state, with a shared fallback for any other value.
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
            FileState.Error => "#dc2626",
            _ => "#9ca3af"
        };

        /// <summary>
        /// Scales by powers of 1024 and shows one decimal place, using the current culture's
        /// decimal separator: 1536 gives 1.5 KB and 1073741824 gives 1.0 GB. Values under 1024,
        /// including negatives, are printed as whole bytes.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            return bytes switch
            {
                >= 1024L * 1024 * 1024 * 1024 => $"{bytes / 1099511627776.0:0.0} TB",
                >= 1024 * 1024 * 1024 => $"{bytes / 1073741824.0:0.0} GB",
                >= 1024 * 1024 => $"{bytes / 1048576.0:0.0} MB",
                >= 1024 => $"{bytes / 1024.0:0.0} KB",
                _ => $"{bytes} bytes"
            };
        }
    }
}
