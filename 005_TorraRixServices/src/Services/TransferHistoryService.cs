/*
 * Reads transfer history records and turns them into reporting data: a filtered detail listing,
 * per-day trend series, a summary comparing the current period with the one before it, an origin
 * breakdown, top partner accounts and buckets, and failure rankings. Each query method opens its
 * own repository with CreateRepository, builds an EF Core query over the TransferHistory set, and
 * lets the database do the filtering, grouping and counting. The reporting methods share one
 * shape: clamp days (and top) into range, derive a UTC window that ends at the close of today,
 * filter by account and window, then aggregate. The cloud-account reports count only scheduled
 * transfers plus the given user's manual ones. Inserts pass through a hook that fills in a start
 * time and an initial status, and the window filters depend on that start time.
 */
using System.Linq.Expressions;
using TorraRix.Entities;

using TorraRix.Servives;
using TorraRix.Data;
using TorraRix.DataAccess.Main;
using TorraRix.Cloud;
using TorraRix.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace TorraRix.Services.Services
{
    public partial class TransferHistoryService : ServiceBase<TransferHistory>, ITransferHistoryService
    {
        public TransferHistoryService(IConnectionStringProvider connection, IUserProvider user, ILoggerFactory loggerFactory)
            : base(connection, user, loggerFactory)
        {
        }
        /// <summary>
        /// Returns one flattened detail row per matching transfer, with the user's email and name
        /// and the names of the source account, destination account and shared drive filled in. A
        /// null predicate means no filter, so every row in the set is projected. The option
        /// argument is handed to ToDTOCollection unchanged, and this method does not inspect it.
        /// </summary>
        public DTOCollection<TransferHistoryDetail> GetAllDetails(Expression<Func<TransferHistory, bool>> predicate, DTOFilterOption option)
        {
            using var repository = CreateRepository();
            IQueryable<TransferHistory> entitiesQuery =
                repository.Set().AsQueryable();
            if (predicate != null)
            {
                // The predicate is applied before the projection, so it is written against the
                // entity shape and becomes part of the same translated query rather than a filter
                // over the projected rows.
                entitiesQuery = entitiesQuery.Where(predicate);
            }
            // The whole projection is part of the query, so navigation properties such as User,
            // SourceCloudAccount and SharedCloudDrive are read through joins rather than loaded as
            // separate entities. Each related name is read only when its id differs from the
            // default value and is null otherwise, so a transfer with no source, destination or
            // shared drive still produces a row.
            return entitiesQuery.Select(t => new TransferHistoryDetail
            {
                Id = t.Id,
                UserId = t.UserId,
                AccountId = t.AccountId,
                UserEmail = t.User.Email,
                UserName = t.User.Username,
                Origin = t.Origin,
                Direction = t.Direction,
                TransferStatus = t.TransferStatus,
                StartDate = t.StartDate,
                EndDate = t.EndDate,
                SourceCloudAccountId = t.SourceCloudAccountId,
                SourceCloudProvider = t.SourceCloudProvider,
                SourceBucket = t.SourceBucket,
                SourcePath = t.SourcePath,
                SourceCloudAccountName = t.SourceCloudAccountId != default ? t.SourceCloudAccount.Name : null,
                DestinationCloudAccountId = t.DestinationCloudAccountId,
                DestinationCloudProvider = t.DestinationCloudProvider,
                DestinationBucket = t.DestinationBucket,
                DestinationPath = t.DestinationPath,
                DestinationCloudAccountName = t.DestinationCloudAccountId != default ? t.DestinationCloudAccount.Name : null,
                TotalObjects = t.TotalObjects,
                TransferredObjects = t.TransferredObjects,
                FailedObjects = t.FailedObjects,
                SkippedObjects = t.SkippedObjects,
                TotalSize = t.TotalSize,
                TransferredSize = t.TransferredSize,
                AverageSpeed = t.AverageSpeed,
                ErrorMessage = t.ErrorMessage,
                Name = t.Name,
                SharedCloudDriveId = t.SharedCloudDriveId,
                CloudBackupId = t.CloudBackupId,
                SharedCloudDriveName = t.SharedCloudDriveId != default ? t.SharedCloudDrive.Name : null
            })
            .ToDTOCollection(option);
        }

        /// <summary>
        /// Builds a gap-free daily series for one shared drive. It has one entry per calendar day
        /// in the window, oldest first, and each entry holds the transfer count, the summed
        /// transferred size and the plain mean of the per-transfer average speeds.
        /// </summary>
        public async Task<List<TransferTrendDay>> GetTrendsByDrive(
       Guid accountId,
       Guid sharedCloudDriveId,
       int days,
       CancellationToken cancellationToken = default)
        {
            // Out-of-range windows are corrected rather than rejected: zero or negative values
            // fall back to 30, and anything above 365 is capped at 365. After these two lines,
            // days is always between 1 and 365.
            if (days < 1) days = 30;
            if (days > 365) days = 365;

            // The window is measured in UTC calendar days, which matches the UTC time that
            // BeforeInsert stores when a transfer has no start date.
            var todayUtc = DateTime.UtcNow.Date;
            // The window includes today, so it starts days - 1 days back. For example, with days =
            // 7, fromUtc is midnight six days ago, and the window covers those six days plus
            // today.
            var fromUtc = todayUtc.AddDays(-(days - 1));
            // Tomorrow's midnight is used as an exclusive upper bound, so a transfer started at
            // any moment today is included, even one seconds before midnight.
            var toExclusive = todayUtc.AddDays(1);

            using var repository = CreateRepository();

            var query =
                repository.Set().AsQueryable()
                    .Where(t =>
                        t.AccountId == accountId &&
                        t.SharedCloudDriveId == sharedCloudDriveId &&
                        t.StartDate >= fromUtc &&
                        t.StartDate < toExclusive);

            // The grouping by date part runs in the database, so only one aggregate row per day
            // that has transfers comes back, instead of every transfer.
            var grouped = await query
                .GroupBy(t => t.StartDate.Date)
                .Select(g => new
                {
                    Day = g.Key,
                    TransfersCount = g.Count(),
                    TransferredSize = g.Sum(x => x.TransferredSize),
                    AverageSpeed = g.Average(x => x.AverageSpeed),
                })
                .OrderBy(x => x.Day)
                .ToListAsync(cancellationToken);

            // Each key comes from a separate group, so the keys are unique and ToDictionary never
            // meets a duplicate day.
            var map = grouped.ToDictionary(x => x.Day, x => x);

            // The capacity equals days because the loop below adds exactly one entry for each day
            // from fromUtc up to, but not including, toExclusive.
            var result = new List<TransferTrendDay>(days);

            // The loop walks the whole window, not only the grouped rows, and that is what fills
            // days with no transfers. For example, with days = 3 and transfers only today, the
            // result is two zero entries followed by today's totals.
            for (var d = fromUtc; d < toExclusive; d = d.AddDays(1))
            {
                if (map.TryGetValue(d.Date, out var item))
                {
                    result.Add(new TransferTrendDay
                    {
                        Day = d,
                        TransfersCount = item.TransfersCount,
                        TransferredSize = item.TransferredSize,
                        AverageSpeed = item.AverageSpeed,
                    });
                }
                else
                {
                    // A day with no transfers gets explicit zeros, including an average speed of 0
                    // rather than a missing value, so the list always holds days entries in
                    // ascending order.
                    result.Add(new TransferTrendDay
                    {
                        Day = d,
                        TransfersCount = 0,
                        TransferredSize = 0,
                        AverageSpeed = 0d,
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Produces the same daily series as the shared-drive version, but selects transfers by the
        /// string backup identifier instead of a drive id. The clamping, window, grouping and
        /// zero-filling are the same step for step.
        /// </summary>
        public async Task<List<TransferTrendDay>> GetTrendsByBackup(
        Guid accountId,
        string cloudBackupId,
        int days,
        CancellationToken cancellationToken = default)
        {
            if (days < 1) days = 30;
            if (days > 365) days = 365;

            var todayUtc = DateTime.UtcNow.Date;
            var fromUtc = todayUtc.AddDays(-(days - 1));
            var toExclusive = todayUtc.AddDays(1);

            using var repository = CreateRepository();

            // A row is kept only when it belongs to this account and backup and started inside the
            // window. The window bounds come from the same UTC midnights as in the drive series.
            var query =
                repository.Set().AsQueryable()
                    .Where(t =>
                        t.AccountId == accountId &&
                        t.CloudBackupId == cloudBackupId &&
                        t.StartDate >= fromUtc &&
                        t.StartDate < toExclusive);

            var grouped = await query
                .GroupBy(t => t.StartDate.Date)
                .Select(g => new
                {
                    Day = g.Key,
                    TransfersCount = g.Count(),
                    TransferredSize = g.Sum(x => x.TransferredSize),
                    AverageSpeed = g.Average(x => x.AverageSpeed),
                })
                .OrderBy(x => x.Day)
                .ToListAsync(cancellationToken);

            // Days that have transfers are keyed by their UTC date, so the lookup in the loop
            // below matches them against the midnight values it steps through.
            var map = grouped.ToDictionary(x => x.Day, x => x);

            var result = new List<TransferTrendDay>(days);

            for (var d = fromUtc; d < toExclusive; d = d.AddDays(1))
            {
                if (map.TryGetValue(d.Date, out var item))
                {
                    result.Add(new TransferTrendDay
                    {
                        Day = d,
                        TransfersCount = item.TransfersCount,
                        TransferredSize = item.TransferredSize,
                        AverageSpeed = item.AverageSpeed,
                    });
                }
                else
                {
                    // Days with no transfers for this backup become zero entries, which keeps the
                    // output length equal to days.
                    result.Add(new TransferTrendDay
                    {
                        Day = d,
                        TransfersCount = 0,
                        TransferredSize = 0,
                        AverageSpeed = 0d,
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Compares two windows of the same length for transfers that read from one cloud account:
        /// the current one ending today and the one just before it. It returns the active and
        /// failed counts, the totals and success rates of both periods, and the change between
        /// them.
        /// </summary>
        public async Task<CloudAccountSummaryData> GetCloudAccountSummary(
     Guid accountId,
     Guid? userId,
     Guid cloudAccountId,
     int days,
     CancellationToken cancellationToken = default)
        {
            // The same clamping as the trend methods applies, so both periods are between 1 and
            // 365 days long.
            if (days < 1) days = 30;
            if (days > 365) days = 365;

            var todayUtc = DateTime.UtcNow.Date;

            // Current period
            var currentFrom = todayUtc.AddDays(-(days - 1));
            var currentToExclusive = todayUtc.AddDays(1);

            // Previous period of the same length
            var previousFrom = currentFrom.AddDays(-days);
            // The previous window ends exactly where the current one starts, so no day is counted
            // in both. For example, with days = 7 it runs from 13 days ago up to, but not
            // including, 6 days ago.
            var previousToExclusive = currentFrom;

            using var repository = CreateRepository();

            // This filter is reused by four separate queries below, and each CountAsync or
            // SumAsync sends its own request to the database. A row qualifies when it is
            // scheduled, whatever its user, or when it is manual and owned by the given user. It
            // must also have this cloud account as its source.
            var baseCurrentQuery =
                repository.Set().AsQueryable()
                    .Where(t =>
                        t.AccountId == accountId &&
                        (
                            (t.UserId == userId.GetValueOrDefault() && t.Origin == TransferHistoryOrigin.Manual) ||
                            (t.Origin == TransferHistoryOrigin.Scheduled)
                         ) &&
                        t.SourceCloudAccountId == cloudAccountId &&
                        t.StartDate >= currentFrom &&
                        t.StartDate < currentToExclusive);

            // Pending, in-progress and paused transfers count as active. They are still included
            // in the current total computed below.
            var currentActive = await baseCurrentQuery
                .Where(t =>
                    t.TransferStatus == TransferStatus.Pending ||
                    t.TransferStatus == TransferStatus.InProgress ||
                    t.TransferStatus == TransferStatus.Paused)
                .CountAsync(cancellationToken);

            var currentErrors = await baseCurrentQuery
                .Where(t => t.TransferStatus == TransferStatus.Failed)
                .CountAsync(cancellationToken);

            var currentTotalTransfers = await baseCurrentQuery.CountAsync(cancellationToken);
            // The cast to a nullable decimal lets the sum over no rows come back as null, which ??
            // then turns into 0.
            var currentTransferredSize = await baseCurrentQuery.SumAsync(t => (decimal?)t.TransferredSize, cancellationToken) ?? 0;

            // Failures are the only outcome subtracted, so active and other non-failed transfers
            // count toward success. For example, 10 transfers with 2 failed give (10 - 2) / 10 *
            // 100 = 80. With no transfers the rate is 0, not a division by zero.
            var currentRateSuccess = currentTotalTransfers == 0
                ? 0
                : ((double)(currentTotalTransfers - currentErrors) / currentTotalTransfers) * 100;


            // The previous-period figures use the same origin, account and source filter as the
            // current period, but over the earlier window. The filter is written out in full in
            // each of the three queries instead of being shared.
            var previousTransfersCount = await repository.Set().AsQueryable()
                .Where(t =>
                (
                            (t.UserId == userId.GetValueOrDefault() && t.Origin == TransferHistoryOrigin.Manual) ||
                            (t.Origin == TransferHistoryOrigin.Scheduled)
                         ) &&
                        t.AccountId == accountId &&
                        t.SourceCloudAccountId == cloudAccountId &&
                        t.StartDate >= previousFrom &&
                        t.StartDate < previousToExclusive)
                .CountAsync(cancellationToken);

            var previousTransferredSize = await repository.Set().AsQueryable()
                .Where(t =>
                (
                            (t.UserId == userId.GetValueOrDefault() && t.Origin == TransferHistoryOrigin.Manual) ||
                            (t.Origin == TransferHistoryOrigin.Scheduled)
                         ) &&
                        t.AccountId == accountId &&
                        t.SourceCloudAccountId == cloudAccountId &&
                        t.StartDate >= previousFrom &&
                        t.StartDate < previousToExclusive)
                .SumAsync(t => (decimal?)t.TransferredSize, cancellationToken) ?? 0;

            // Only failures are counted for the previous period. No active-transfer figure exists
            // for it.
            var previousErrors = await repository.Set().AsQueryable()
                .Where(t =>
                (
                            (t.UserId == userId.GetValueOrDefault() && t.Origin == TransferHistoryOrigin.Manual) ||
                            (t.Origin == TransferHistoryOrigin.Scheduled)
                         ) &&
                        t.AccountId == accountId &&
                        t.SourceCloudAccountId == cloudAccountId &&
                        t.StartDate >= previousFrom &&
                        t.StartDate < previousToExclusive &&
                        t.TransferStatus == TransferStatus.Failed)
                .CountAsync(cancellationToken);

            // The previous rate uses the same formula as the current one, and likewise falls back
            // to 0 when the earlier window has no transfers.
            var previousRateSuccess = previousTransfersCount == 0
                ? 0
                : ((double)(previousTransfersCount - previousErrors) / previousTransfersCount) * 100;

            // The summed sizes are narrowed to long when they are copied into the result.
            var result = new CloudAccountSummaryData
            {
                CloudAccountId = cloudAccountId,

                ActiveTransfers = currentActive,
                Errors = currentErrors,

                CurrentTransfersCount = currentTotalTransfers,
                PreviousTransfersCount = previousTransfersCount,

                CurrentTransferredSize = (long)currentTransferredSize,
                PreviousTransferredSize = (long)previousTransferredSize,

                CurrentSuccessRate = currentRateSuccess,
                PreviousSuccessRate = previousRateSuccess,
            };

            // CalculateVariationPercent gets the current value first and the previous value
            // second. Both calls read the values already copied into result, so the size
            // comparison uses the narrowed long figures.
            result.TransfersVariationPercentOnPrevious =
                CalculateVariationPercent(result.CurrentTransfersCount, result.PreviousTransfersCount);

            result.TransferredSizeVariationPercentOnPrevious =
                CalculateVariationPercent(result.CurrentTransferredSize, result.PreviousTransferredSize);

            // The change in success rate is a plain difference in percentage points, not a
            // relative percentage. For example, 80 now against 75 before gives 5.
            result.SuccessRateVariationPointsOnPrevious =
                result.CurrentSuccessRate - result.PreviousSuccessRate;

            return result;
        }




        /// <summary>
        /// Builds a daily series for transfers whose source is the given cloud account, under the
        /// same origin rule as the summary: scheduled transfers of the account plus the given
        /// user's manual ones. The filter and the grouping are built as one chained query.
        /// </summary>
        public async Task<List<TransferTrendDay>> GetTrendsByCloudAccount(
     Guid accountId,
     Guid? userId,
     Guid cloudAccountId,
     int days,
     CancellationToken cancellationToken = default)
        {
            if (days < 1) days = 30;
            if (days > 365) days = 365;

            var todayUtc = DateTime.UtcNow.Date;
            var fromUtc = todayUtc.AddDays(-(days - 1));
            var toExclusive = todayUtc.AddDays(1);

            using var repository = CreateRepository();

            // Only days that have transfers come back from the database. The map and loop below
            // add zero entries for the other days.
            var grouped = await repository.Set().AsQueryable()
                .Where(t =>
                (
                            (t.UserId == userId.GetValueOrDefault() && t.Origin == TransferHistoryOrigin.Manual) ||
                            (t.Origin == TransferHistoryOrigin.Scheduled)
                         ) &&
                    t.AccountId == accountId &&
                    t.SourceCloudAccountId == cloudAccountId &&
                    t.StartDate >= fromUtc &&
                    t.StartDate < toExclusive)
                .GroupBy(t => t.StartDate.Date)
                .Select(g => new
                {
                    Day = g.Key,
                    TransfersCount = g.Count(),
                    TransferredSize = g.Sum(x => x.TransferredSize),
                    AverageSpeed = g.Average(x => x.AverageSpeed),
                })
                .OrderBy(x => x.Day)
                .ToListAsync(cancellationToken);

            // The dictionary lets the loop look up each date directly. A date that is not in it
            // becomes a zero entry.
            var map = grouped.ToDictionary(x => x.Day, x => x);
            var result = new List<TransferTrendDay>(days);

            for (var d = fromUtc; d < toExclusive; d = d.AddDays(1))
            {
                if (map.TryGetValue(d.Date, out var item))
                {
                    result.Add(new TransferTrendDay
                    {
                        Day = d,
                        TransfersCount = item.TransfersCount,
                        TransferredSize = item.TransferredSize,
                        AverageSpeed = item.AverageSpeed,
                    });
                }
                else
                {
                    // A quiet day gets zero count, size and speed, so the series length always
                    // equals the clamped days.
                    result.Add(new TransferTrendDay
                    {
                        Day = d,
                        TransfersCount = 0,
                        TransferredSize = 0,
                        AverageSpeed = 0d,
                    });
                }
            }

            return result;
        }


        /// <summary>
        /// Splits the transfers from the given cloud account in the window by origin. Each origin
        /// gets its count and summed transferred size, and the origin with the largest count comes
        /// first.
        /// </summary>
        public async Task<List<OriginBreakdownItem>> GetOriginBreakdownByCloudAccount(
     Guid accountId,
     Guid? userId,
     Guid cloudAccountId,
     int days,
     CancellationToken cancellationToken = default)
        {
            if (days < 1) days = 30;
            if (days > 365) days = 365;

            var todayUtc = DateTime.UtcNow.Date;
            var fromUtc = todayUtc.AddDays(-(days - 1));
            var toExclusive = todayUtc.AddDays(1);

            using var repository = CreateRepository();

            // The filter admits only manual and scheduled rows, so the result holds at most those
            // two origins. An origin with no matching rows is left out rather than reported as
            // zero.
            var grouped = await repository.Set().AsQueryable()
                .Where(t =>
                (
                            (t.UserId == userId.GetValueOrDefault() && t.Origin == TransferHistoryOrigin.Manual) ||
                            (t.Origin == TransferHistoryOrigin.Scheduled)
                         ) &&
                    t.AccountId == accountId &&
                    t.SourceCloudAccountId == cloudAccountId &&
                    t.StartDate >= fromUtc &&
                    t.StartDate < toExclusive)
                .GroupBy(t => t.Origin)
                .Select(g => new
                {
                    Origin = g.Key,
                    Count = g.Count(),
                    TransferredSize = g.Sum(x => x.TransferredSize),
                })
                .OrderByDescending(x => x.Count)
                .ToListAsync(cancellationToken);

            // The mapping into OriginBreakdownItem runs in memory after the query and copies each
            // field one to one, keeping the descending order.
            return grouped.Select(x => new OriginBreakdownItem
            {
                Origin = x.Origin,
                Count = x.Count,
                TransferredSize = x.TransferredSize,
            }).ToList();
        }

        /// <summary>
        /// Ranks the cloud accounts that exchange data with the given account, in two directions.
        /// Where it is the source, the partners are destination accounts. Where it is the
        /// destination, the partners are source accounts.
        /// </summary>
        public async Task<TopPartnersData> GetTopPartnersByCloudAccount(
    Guid accountId,
    Guid? userId,
    Guid cloudAccountId,
    int days,
    int top,
    CancellationToken cancellationToken = default)
        {
            if (days < 1) days = 30;
            if (days > 365) days = 365;
            // top is clamped the same way as days: a value below 1 becomes 10, and a value above
            // 50 becomes 50.
            if (top < 1) top = 10;
            if (top > 50) top = 50;

            var todayUtc = DateTime.UtcNow.Date;
            var fromUtc = todayUtc.AddDays(-(days - 1));
            var toExclusive = todayUtc.AddDays(1);

            using var repository = CreateRepository();

            // Rows without a destination account are excluded, so every group has an id to unwrap
            // with Value. The filter fixes the source id, so the groups differ by destination
            // account together with that account's name and type. They are ranked by transfer
            // count, ties are broken by transferred size, and the list is then cut to top.
            var sourceToDestination = await repository.Set().AsQueryable()
                .Where(t =>
    (
        (t.UserId == userId.GetValueOrDefault() && t.Origin == TransferHistoryOrigin.Manual) ||
        (t.Origin == TransferHistoryOrigin.Scheduled)
    ) &&
                    t.AccountId == accountId &&
                    t.SourceCloudAccountId == cloudAccountId &&
                    t.DestinationCloudAccountId != null &&
                    t.StartDate >= fromUtc &&
                    t.StartDate < toExclusive)
                .GroupBy(t => new
                {
                    t.SourceCloudAccountId,
                    t.DestinationCloudAccountId,
                    DestinationName = t.DestinationCloudAccount!.Name,
                    DestinationProvider = t.DestinationCloudAccount.CloudType,
                })
                .Select(g => new TopPartnerCloudAccountItem
                {
                    CloudAccountId = g.Key.DestinationCloudAccountId!.Value,
                    Name = g.Key.DestinationName,
                    CloudProvider = g.Key.DestinationProvider,
                    TransfersCount = g.Count(),
                    TransferredSize = g.Sum(x => x.TransferredSize),
                })
                .OrderByDescending(x => x.TransfersCount)
                .ThenByDescending(x => x.TransferredSize)
                .Take(top)
                .ToListAsync(cancellationToken);

            // The reverse direction filters on the destination id and groups by source account.
            // The two lists are ranked and truncated independently, so one partner can appear in
            // both.
            var destinationToSource = await repository.Set().AsQueryable()
                .Where(t =>
    (
        (t.UserId == userId.GetValueOrDefault() && t.Origin == TransferHistoryOrigin.Manual) ||
        (t.Origin == TransferHistoryOrigin.Scheduled)
    ) &&
                    t.AccountId == accountId &&
                    t.DestinationCloudAccountId == cloudAccountId &&
                    t.SourceCloudAccountId != null &&
                    t.StartDate >= fromUtc &&
                    t.StartDate < toExclusive)
                .GroupBy(t => new
                {
                    t.DestinationCloudAccountId,
                    t.SourceCloudAccountId,
                    SourceName = t.SourceCloudAccount!.Name,
                    SourceProvider = t.SourceCloudAccount.CloudType,
                })
                .Select(g => new TopPartnerCloudAccountItem
                {
                    CloudAccountId = g.Key.SourceCloudAccountId!.Value,
                    Name = g.Key.SourceName,
                    CloudProvider = g.Key.SourceProvider,
                    TransfersCount = g.Count(),
                    TransferredSize = g.Sum(x => x.TransferredSize),
                })
                .OrderByDescending(x => x.TransfersCount)
                .ThenByDescending(x => x.TransferredSize)
                .Take(top)
                .ToListAsync(cancellationToken);

            return new TopPartnersData
            {
                SourceToDestination = sourceToDestination,
                DestinationToSource = destinationToSource
            };
        }
        /// <summary>
        /// Ranks buckets used together with the given cloud account. One list holds its own source
        /// buckets in outgoing transfers, and the other holds the destination buckets it received
        /// into.
        /// </summary>
        public async Task<TopBucketsData> GetTopBucketsByCloudAccount(
    Guid accountId,
    Guid? userId,
    Guid cloudAccountId,
    int days,
    int top,
    CancellationToken cancellationToken = default)
        {
            if (days < 1) days = 30;
            if (days > 365) days = 365;
            if (top < 1) top = 10;
            if (top > 50) top = 50;

            var todayUtc = DateTime.UtcNow.Date;
            var fromUtc = todayUtc.AddDays(-(days - 1));
            var toExclusive = todayUtc.AddDays(1);

            using var repository = CreateRepository();

            // Group those where this cloud account appears as SOURCE and uses SourceBucket
            var sourceToDestination = await repository.Set().AsQueryable()
                .Where(t =>
    (
        (t.UserId == userId.GetValueOrDefault() && t.Origin == TransferHistoryOrigin.Manual) ||
        (t.Origin == TransferHistoryOrigin.Scheduled)
    ) &&
                    t.AccountId == accountId &&
                    t.SourceCloudAccountId == cloudAccountId &&
                    !string.IsNullOrWhiteSpace(t.SourceBucket) &&
                    t.StartDate >= fromUtc &&
                    t.StartDate < toExclusive)
                .GroupBy(t => new
                {
                    t.SourceBucket,
                    DestinationName = t.DestinationCloudAccount!.Name,
                    DestinationProvider = t.DestinationCloudAccount.CloudType,
                })
                .Select(g => new TopBucketItem
                {
                    Name = g.Key.SourceBucket,
                    CloudAccountId = cloudAccountId,
                    CloudProvider = g.Key.DestinationProvider,
                    TransfersCount = g.Count(),
                    TransferredSize = g.Sum(x => x.TransferredSize),
                })
                .OrderByDescending(x => x.TransfersCount)
                .ThenByDescending(x => x.TransferredSize)
                .Take(top)
                .ToListAsync(cancellationToken);

            // This mirrors the query above for incoming transfers: it lists the destination
            // buckets of this account, keyed together with the source account's name and type, and
            // ranks them by count, then size.
            var destinationToSource = await repository.Set().AsQueryable()
                .Where(t =>
    (
        (t.UserId == userId.GetValueOrDefault() && t.Origin == TransferHistoryOrigin.Manual) ||
        (t.Origin == TransferHistoryOrigin.Scheduled)
    ) &&
                    t.AccountId == accountId &&
                    t.DestinationCloudAccountId == cloudAccountId &&
                    !string.IsNullOrWhiteSpace(t.DestinationBucket) &&
                    t.StartDate >= fromUtc &&
                    t.StartDate < toExclusive)
                .GroupBy(t => new
                {
                    t.DestinationBucket,
                    SourceName = t.SourceCloudAccount!.Name,
                    SourceProvider = t.SourceCloudAccount.CloudType,
                })
                .Select(g => new TopBucketItem
                {
                    Name = g.Key.DestinationBucket,
                    CloudAccountId = cloudAccountId,
                    CloudProvider = g.Key.SourceProvider,
                    TransfersCount = g.Count(),
                    TransferredSize = g.Sum(x => x.TransferredSize),
                })
                .OrderByDescending(x => x.TransfersCount)
                .ThenByDescending(x => x.TransferredSize)
                .Take(top)
                .ToListAsync(cancellationToken);

            return new TopBucketsData
            {
                SourceToDestination = sourceToDestination,
                DestinationToSource = destinationToSource
            };
        }

        /// <summary>
        /// Builds four failure rankings for transfers that left the given cloud account in the
        /// window: by error message, by source bucket, by destination account and by destination
        /// bucket. Each list holds only failed rows, is sorted by error count descending, and is
        /// cut to top entries on its own.
        /// </summary>
        public async Task<CloudAccountErrorSummaryData> GetErrorSummaryByCloudAccount(
     Guid accountId,
     Guid? userId,
     Guid cloudAccountId,
     int days,
     int top,
     CancellationToken cancellationToken = default)
        {
            if (days < 1) days = 30;
            if (days > 365) days = 365;
            if (top < 1) top = 10;
            if (top > 50) top = 50;

            var todayUtc = DateTime.UtcNow.Date;
            var fromUtc = todayUtc.AddDays(-(days - 1));
            var toExclusive = todayUtc.AddDays(1);

            using var repository = CreateRepository();

            // Messages are grouped by their stored text, and blank or whitespace-only messages are
            // dropped. Title repeats the grouping key, so the text serves as both identifier and
            // label.
            var errorMessages = await repository.Set().AsQueryable()
                .Where(t =>
    (
        (t.UserId == userId.GetValueOrDefault() && t.Origin == TransferHistoryOrigin.Manual) ||
        (t.Origin == TransferHistoryOrigin.Scheduled)
    ) &&
                    t.AccountId == accountId &&
                    t.SourceCloudAccountId == cloudAccountId &&
                    t.TransferStatus == TransferStatus.Failed &&
                    !string.IsNullOrWhiteSpace(t.ErrorMessage) &&
                    t.StartDate >= fromUtc &&
                    t.StartDate < toExclusive)
                .GroupBy(t => t.ErrorMessage!)
                .Select(g => new ErrorSummaryItem
                {
                    GroupKey = g.Key,
                    Title = g.Key,
                    Errors = g.Count(),
                })
                .OrderByDescending(x => x.Errors)
                .Take(top)
                .ToListAsync(cancellationToken);

            // Rows are dropped here only when SourceBucket is null. The grouping key is the bucket
            // name itself.
            var errorBuckets = await repository.Set().AsQueryable()
                .Where(t =>
    (
        (t.UserId == userId.GetValueOrDefault() && t.Origin == TransferHistoryOrigin.Manual) ||
        (t.Origin == TransferHistoryOrigin.Scheduled)
    ) &&
                    t.AccountId == accountId &&
                    t.SourceCloudAccountId == cloudAccountId &&
                    t.TransferStatus == TransferStatus.Failed &&
                    t.SourceBucket != null &&
                    t.StartDate >= fromUtc &&
                    t.StartDate < toExclusive)
                .GroupBy(t => t.SourceBucket!)
                .Select(g => new ErrorSummaryItem
                {
                    GroupKey = g.Key,
                    Title = g.Key,
                    Errors = g.Count(),
                })
                .OrderByDescending(x => x.Errors)
                .Take(top)
                .ToListAsync(cancellationToken);

            // Only rows whose destination account is present are grouped. The key carries the
            // destination id twice, once unwrapped as GroupKey for the item's CloudAccountId,
            // together with the account's name and type.
            var errorCloudAccounts = await repository.Set().AsQueryable()
                .Where(t =>
    (
        (t.UserId == userId.GetValueOrDefault() && t.Origin == TransferHistoryOrigin.Manual) ||
        (t.Origin == TransferHistoryOrigin.Scheduled)
    ) &&
                    t.AccountId == accountId &&
                    t.SourceCloudAccountId == cloudAccountId &&
                    t.TransferStatus == TransferStatus.Failed &&
                    t.DestinationCloudAccount != null &&
                    t.StartDate >= fromUtc &&
                    t.StartDate < toExclusive)
                .GroupBy(t => new
                {
                    GroupKey = t.DestinationCloudAccountId!.Value,
                    t.DestinationCloudAccountId,
                    DestinationName = t.DestinationCloudAccount!.Name,
                    DestinationProvider = t.DestinationCloudAccount.CloudType,
                })
                .Select(g => new CloudAccountErrorSummaryItem
                {
                    CloudAccountId = g.Key.GroupKey,
                    Name = g.Key.DestinationName,
                    CloudProvider = g.Key.DestinationProvider,
                    Errors = g.Count()
                })
                .OrderByDescending(x => x.Errors)
                .Take(top)
                .ToListAsync(cancellationToken);

            // Failed transfers are grouped by the bucket they were writing to, and rows with a
            // null destination bucket are left out.
            var errorBucketsByDestinationCloudAccount = await repository.Set().AsQueryable()
                .Where(t =>
    (
        (t.UserId == userId.GetValueOrDefault() && t.Origin == TransferHistoryOrigin.Manual) ||
        (t.Origin == TransferHistoryOrigin.Scheduled)
    ) &&
                    t.AccountId == accountId &&
                    t.SourceCloudAccountId == cloudAccountId &&
                    t.TransferStatus == TransferStatus.Failed &&
                    t.DestinationBucket != null &&
                    t.StartDate >= fromUtc &&
                    t.StartDate < toExclusive)
                .GroupBy(t => t.DestinationBucket!)
                .Select(g => new ErrorSummaryItem
                {
                    GroupKey = g.Key,
                    Title = g.Key,
                    Errors = g.Count(),
                })
                .OrderByDescending(x => x.Errors)
                .Take(top)
                .ToListAsync(cancellationToken);

            return new CloudAccountErrorSummaryData
            {
                ErrorMessages = errorMessages,
                ErrorBuckets = errorBuckets,
                ErrorCloudAccounts = errorCloudAccounts,
                ErrorBucketsByDestinationCloudAccount = errorBucketsByDestinationCloudAccount
            };
        }

        /// <summary>
        /// Fills in defaults on each entity in the insert: a missing start time becomes the current
        /// UTC time, and an Unknown status becomes Pending. Values that are already set are left as
        /// they are, and the insert is not cancelled here. Every window query above filters on
        /// StartDate, so a row left with the default date would fall outside all of them.
        /// </summary>
        protected override void BeforeInsert(object sender, CancelableOperationEventArgs<TransferHistory> e)
        {
            foreach (var entity in e.Entities)
            {
                if (entity.StartDate == default)
                {
                    entity.StartDate = DateTime.UtcNow;
                }

                if (entity.TransferStatus == TransferStatus.Unknown)
                {
                    entity.TransferStatus = TransferStatus.Pending;
                }
            }
        }
    }
}
