// Stand-in for the TorraRix backend's transfer, transfer-history and AdSignal material routes, as
// called by 006's DesktopTransferService, DesktopTransferHistoryService and AdSignalDesktopService.
// History rows are stored as posted and every list, trend and summary is computed from them. Cloud
// transfers are recorded (and can be cancelled) but not carried out: no transfer workers run here.
// Materials are recorded; compare_materials runs no media analysis (none is available here) and
// answers the two materials with no frame or audio comparisons.
using TorraRix.Desktop.Services;
using TorraRix.Desktop.Services.Backend;
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Services;
using TorraRix.Services.Services;

namespace TorraRix.Backend.Stub;

/// <summary>
/// Every route first resolves the caller with db.Me and works only on rows of the caller's account,
/// and the history windows, trends and summaries share Days, which limits the day count to 1..365
/// (30 when below 1), so the last day of every window is today in UTC.
/// </summary>
public static class TransferRoutes
{
    private const TransferStatus Finished = TransferStatus.Completed | TransferStatus.Canceled | TransferStatus.Error;

    public static void Map(WebApplication app, Store db)
    {
        // ---- cloud-to-cloud transfers
        app.MapGet("/api/transfer/get_all", (HttpContext context, int page = 1, int pagesize = 50, string sortfield = null, bool descending = false, int type = -1) =>
        {
            var me = db.Me(context);
            var transfers = AccountTransfers(db, me).Where(t => type == (int)TransferType.All || (int)t.TransferType == type).ToList();
            foreach (var t in transfers)
            {
                t.SourceCloudAccount = db.CloudAccounts.FirstOrDefault(a => a.Id == t.SourceCloudAccountId);
                t.DestinationCloudAccount = db.CloudAccounts.FirstOrDefault(a => a.Id == t.DestinationCloudAccountId);
            }
            return Store.Page(transfers, page, pagesize, sortfield, descending);
        });
        app.MapPost("/api/transfer/transfer", (HttpContext context, TransferRequest request) =>
        {
            var me = db.Me(context);
            CloudRoutes.Own(db, me, request.SourceCloudAccountId);
            CloudRoutes.Own(db, me, request.DestinationCloudAccountId);
            db.Transfers.Add(new Transfer
            {
                UserId = me.Id, SourceCloudAccountId = request.SourceCloudAccountId, SourceBucket = request.SourceBucket, SourcePath = request.SourcePath,
                DestinationCloudAccountId = request.DestinationCloudAccountId, DestinationBucket = request.DestinationBucket, DestinationPath = request.DestinationPath,
                AllowSkip = request.AllowSkip, KeepSourceTree = request.KeepSourceTree, TransferType = TransferType.Adhoc, TransferStatus = TransferStatus.Created,
            });
            return Results.Ok();
        });
        app.MapPost("/api/transfer/cancel_transfer", (HttpContext context, EntityReuest<Guid> request) =>
        {
            var transfer = Store.Found(AccountTransfers(db, db.Me(context)).FirstOrDefault(t => t.Id == request.Id), "Transfer");
            if ((transfer.TransferStatus & Finished) == 0) transfer.TransferStatus = TransferStatus.Canceled;
            return Results.Ok();
        });

        // ---- transfer history
        app.MapGet("/api/transferhistory/get_all", (HttpContext context, int page = 1, int pagesize = 50, string sortfield = null, bool descending = false,
            int origin = 0, int status = 0, int direction = 0) =>
            Details(db, Rows(db, db.Me(context)).Where(h => Store.Flags((int)h.Origin, origin) && Store.Flags((int)h.TransferStatus, status) && Store.Flags((int)h.Direction, direction)),
                page, pagesize, sortfield, descending));
        app.MapGet("/api/transferhistory/get_by_drive", (HttpContext context, Guid sharedCloudDriveId, int status = 0, int page = 1, int pagesize = 50, string sortfield = null, bool descending = false) =>
            Details(db, Rows(db, db.Me(context)).Where(h => h.SharedCloudDriveId == sharedCloudDriveId && Store.Flags((int)h.TransferStatus, status)), page, pagesize, sortfield, descending));
        app.MapGet("/api/transferhistory/get_by_backup", (HttpContext context, string cloudBackupId, int status = 0, int page = 1, int pagesize = 50, string sortfield = null, bool descending = false) =>
            Details(db, Rows(db, db.Me(context)).Where(h => h.CloudBackupId == cloudBackupId && Store.Flags((int)h.TransferStatus, status)), page, pagesize, sortfield, descending));
        // role: 1 = the account was the source, 2 = the destination, otherwise either.
        app.MapGet("/api/transferhistory/get_by_cloud_account", (HttpContext context, Guid cloudAccountId, int role = 0, int origin = 0, int status = 0, int direction = 0,
            int page = 1, int pagesize = 50, string sortfield = null, bool descending = false) =>
            Details(db, Rows(db, db.Me(context)).Where(h =>
                (role == 1 ? h.SourceCloudAccountId == cloudAccountId : role == 2 ? h.DestinationCloudAccountId == cloudAccountId : Touches(h, cloudAccountId)) &&
                Store.Flags((int)h.Origin, origin) && Store.Flags((int)h.TransferStatus, status) && Store.Flags((int)h.Direction, direction)), page, pagesize, sortfield, descending));

        app.MapGet("/api/transferhistory/get_trends_by_drive", (HttpContext context, Guid sharedCloudDriveId, int days = 30) =>
            Trends(Rows(db, db.Me(context)).Where(h => h.SharedCloudDriveId == sharedCloudDriveId), days));
        app.MapGet("/api/transferhistory/get_trends_by_backup", (HttpContext context, string cloudBackupId, int days = 30) =>
            Trends(Rows(db, db.Me(context)).Where(h => h.CloudBackupId == cloudBackupId), days));
        app.MapGet("/api/transferhistory/get_trends_by_cloud_account", (HttpContext context, Guid cloudAccountId, int days = 30) =>
            Trends(Rows(db, db.Me(context)).Where(h => Touches(h, cloudAccountId)), days));

        app.MapGet("/api/transferhistory/get_cloud_account_summary", (HttpContext context, Guid cloudAccountId, int days = 30) =>
        {
            var all = Rows(db, db.Me(context)).Where(h => Touches(h, cloudAccountId)).ToList();
            var window = Window(all, days);
            var incoming = window.Where(h => h.DestinationCloudAccountId == cloudAccountId).ToList();
            var outgoing = window.Where(h => h.SourceCloudAccountId == cloudAccountId).ToList();
            var speeds = window.Where(h => h.AverageSpeed > 0).ToList();
            return new CloudAccountSummaryData
            {
                CloudAccountId = cloudAccountId, TotalTransfers = all.Count, TransfersInWindow = window.Count,
                TransfersAsSource = outgoing.Count, TransfersAsDestination = incoming.Count,
                TotalBytesIn = incoming.Sum(h => h.TransferredSize), TotalBytesOut = outgoing.Sum(h => h.TransferredSize),
                TotalObjectsIn = incoming.Sum(h => h.TransferredObjects), TotalObjectsOut = outgoing.Sum(h => h.TransferredObjects),
                CompletedCount = window.Count(h => h.TransferStatus == TransferStatus.Completed), FailedCount = window.Count(h => h.TransferStatus == TransferStatus.Error),
                CanceledCount = window.Count(h => h.TransferStatus == TransferStatus.Canceled), ActiveCount = window.Count(h => (h.TransferStatus & Finished) == 0),
                AverageSpeed = speeds.Count == 0 ? 0 : speeds.Average(h => h.AverageSpeed),
                FirstTransferDate = all.Count == 0 ? null : all.Min(h => h.StartDate), LastTransferDate = all.Count == 0 ? null : all.Max(h => h.StartDate),
            };
        });
        app.MapGet("/api/transferhistory/get_origin_breakdown_by_cloud_account", (HttpContext context, Guid cloudAccountId, int days = 30) =>
            Window(Rows(db, db.Me(context)).Where(h => Touches(h, cloudAccountId)), days).GroupBy(h => h.Origin)
                .Select(g => new OriginBreakdownItem { Origin = g.Key, Count = g.Count(), TotalBytes = g.Sum(h => h.TransferredSize) })
                .OrderByDescending(x => x.Count).ToList());
        app.MapGet("/api/transferhistory/get_top_partners_by_cloud_account", (HttpContext context, Guid cloudAccountId, int days = 30, int top = 10) =>
        {
            var window = Window(Rows(db, db.Me(context)).Where(h => Touches(h, cloudAccountId)), days);
            List<PartnerAccountItem> Partners(IEnumerable<TransferHistory> rows, Func<TransferHistory, Guid?> partner, Func<TransferHistory, CloudProvider?> provider) =>
                rows.Where(h => partner(h) != null).GroupBy(partner)
                    .Select(g => new PartnerAccountItem
                    {
                        PartnerCloudAccountId = g.Key, PartnerCloudAccountName = db.CloudAccounts.FirstOrDefault(a => a.Id == g.Key)?.Name,
                        PartnerCloudProvider = provider(g.First()), TransferCount = g.Count(), TotalBytes = g.Sum(h => h.TransferredSize),
                    })
                    .OrderByDescending(x => x.TransferCount).Take(Top(top)).ToList();
            return new TopPartnersData
            {
                AsSource = Partners(window.Where(h => h.SourceCloudAccountId == cloudAccountId), h => h.DestinationCloudAccountId, h => h.DestinationCloudProvider),
                AsDestination = Partners(window.Where(h => h.DestinationCloudAccountId == cloudAccountId), h => h.SourceCloudAccountId, h => h.SourceCloudProvider),
            };
        });
        app.MapGet("/api/transferhistory/get_top_buckets_by_cloud_account", (HttpContext context, Guid cloudAccountId, int days = 30, int top = 10) =>
        {
            var window = Window(Rows(db, db.Me(context)).Where(h => Touches(h, cloudAccountId)), days);
            List<BucketActivityItem> Buckets(IEnumerable<TransferHistory> rows, Func<TransferHistory, string> bucket) =>
                rows.Where(h => !string.IsNullOrEmpty(bucket(h))).GroupBy(bucket)
                    .Select(g => new BucketActivityItem
                    {
                        Bucket = g.Key, TransferCount = g.Count(), TotalBytes = g.Sum(h => h.TransferredSize),
                        CompletedCount = g.Count(h => h.TransferStatus == TransferStatus.Completed), FailedCount = g.Count(h => h.TransferStatus == TransferStatus.Error),
                    })
                    .OrderByDescending(x => x.TransferCount).Take(Top(top)).ToList();
            return new TopBucketsData
            {
                AsSource = Buckets(window.Where(h => h.SourceCloudAccountId == cloudAccountId), h => h.SourceBucket),
                AsDestination = Buckets(window.Where(h => h.DestinationCloudAccountId == cloudAccountId), h => h.DestinationBucket),
            };
        });
        app.MapGet("/api/transferhistory/get_error_summary_by_cloud_account", (HttpContext context, Guid cloudAccountId, int days = 30, int top = 10) =>
        {
            var errors = Window(Rows(db, db.Me(context)).Where(h => Touches(h, cloudAccountId)), days).Where(h => h.TransferStatus == TransferStatus.Error).ToList();
            return new CloudAccountErrorSummaryData
            {
                TotalErrors = errors.Count,
                TopErrorMessages = errors.GroupBy(h => h.ErrorMessage ?? "")
                    .Select(g => new ErrorGroupItem { ErrorMessage = g.Key, Count = g.Count(), LastOccurrence = g.Max(h => h.EndDate ?? h.StartDate) })
                    .OrderByDescending(x => x.Count).Take(Top(top)).ToList(),
                RecentErrors = errors.OrderByDescending(h => h.StartDate).Take(Top(top)).Select(h => Detail(db, h)).ToList(),
            };
        });

        app.MapPost("/api/transferhistory/insert", (HttpContext context, TransferHistory value) =>
        {
            var me = db.Me(context);
            if (value.Id == Guid.Empty || db.Histories.Any(h => h.Id == value.Id)) value.Id = Guid.NewGuid();
            value.UserId = me.Id;
            value.AccountId = me.AccountId;
            if (value.StartDate == default) value.StartDate = DateTime.UtcNow;
            db.Histories.Add(value);
            return value;
        });
        app.MapPut("/api/transferhistory/update_status", (HttpContext context, TransferHistory value) =>
        {
            var row = Store.Found(Rows(db, db.Me(context)).FirstOrDefault(h => h.Id == value.Id), "Transfer history");
            row.TransferStatus = value.TransferStatus;
            row.TotalObjects = value.TotalObjects;
            row.TransferredObjects = value.TransferredObjects;
            row.FailedObjects = value.FailedObjects;
            row.SkippedObjects = value.SkippedObjects;
            row.TotalSize = value.TotalSize;
            row.TransferredSize = value.TransferredSize;
            row.AverageSpeed = value.AverageSpeed;
            row.ErrorMessage = value.ErrorMessage;
            row.EndDate = value.EndDate ?? ((value.TransferStatus & Finished) != 0 ? DateTime.UtcNow : null);
            return row;
        });
        app.MapDelete("/api/transferhistory/delete", (HttpContext context, Guid id) =>
        {
            db.Histories.Remove(Store.Found(Rows(db, db.Me(context)).FirstOrDefault(h => h.Id == id), "Transfer history"));
            return Results.Ok();
        });

        // ---- AdSignal materials
        app.MapPost("/api/desktop/add_material", (HttpContext context, AddMaterialRequest request) =>
        {
            var me = db.Me(context);
            if (string.IsNullOrWhiteSpace(request.Title)) throw new HttpError(400, "A title is required.");
            var account = CloudRoutes.Own(db, me, request.CloudAccountId);
            var now = DateTime.UtcNow;
            var material = new Material
            {
                Id = db.Materials.Count + 1, Identifier = Store.NewSecret(12), Title = request.Title, ExpectedDuration = request.ExpectedDuration,
                CreatedAt = now, UpdatedAt = now, Url = $"{account.Name}/{request.StorageName}/{request.Key}",
            };
            db.Materials.Add(new StoredMaterial { AccountId = me.AccountId, Material = material });
            return new CreateMaterialResponse
            {
                Material = new MaterialResponse
                {
                    Id = material.Id, Identifier = material.Identifier, Title = material.Title, ExpectedDuration = material.ExpectedDuration, CreatedAt = now, UpdatedAt = now,
                },
            };
        });
        app.MapGet("/api/desktop/get_materials", (HttpContext context, int page = 1, string title = null) =>
        {
            var me = db.Me(context);
            return Store.Page(db.Materials.Where(m => m.AccountId == me.AccountId && Store.Contains(m.Material.Title, title)).Select(m => m.Material),
                page, 20, nameof(Material.CreatedAt), true);
        });
        app.MapPost("/api/desktop/compare_materials", (HttpContext context, CompareMaterialsRequest request) =>
        {
            var me = db.Me(context);
            Material Find(int id) => Store.Found(db.Materials.FirstOrDefault(m => m.AccountId == me.AccountId && m.Material.Id == id), $"Material {id}").Material;
            return new CompareMaterialsResponse { Materials = [Find(request.MatrialId1), Find(request.MatrialId2)], FrameComparisons = [], AudioComparisons = [] };
        });
    }

    private static IEnumerable<Transfer> AccountTransfers(Store db, User me) =>
        db.Transfers.Where(t => db.Users.Any(u => u.Id == t.UserId && u.AccountId == me.AccountId));

    private static IEnumerable<TransferHistory> Rows(Store db, User me) => db.Histories.Where(h => h.AccountId == me.AccountId);

    private static bool Touches(TransferHistory h, Guid cloudAccountId) =>
        h.SourceCloudAccountId == cloudAccountId || h.DestinationCloudAccountId == cloudAccountId;

    private static int Top(int top) => top < 1 ? 10 : Math.Min(top, 50);

    private static int Days(int days) => days < 1 ? 30 : Math.Min(days, 365);

    /// <summary>The rows started in the last <paramref name="days"/> days, today (UTC) included.</summary>
    private static List<TransferHistory> Window(IEnumerable<TransferHistory> rows, int days)
    {
        var from = DateTime.UtcNow.Date.AddDays(1 - Days(days));
        return rows.Where(h => h.StartDate >= from).ToList();
    }

    /// <summary>One entry per day of the window, oldest first, days without transfers included.</summary>
    private static List<TransferTrendDay> Trends(IEnumerable<TransferHistory> rows, int days)
    {
        var byDay = Window(rows, days).ToLookup(h => h.StartDate.Date);
        var today = DateTime.UtcNow.Date;
        return Enumerable.Range(0, Days(days)).Select(i => today.AddDays(i + 1 - Days(days))).Select(day =>
        {
            var list = byDay[day].ToList();
            return new TransferTrendDay
            {
                Date = day, TransferCount = list.Count,
                CompletedVolume = list.Where(h => h.TransferStatus == TransferStatus.Completed).Sum(h => h.TransferredSize),
                SpeedSum = list.Where(h => h.AverageSpeed > 0).Sum(h => h.AverageSpeed), SpeedCount = list.Count(h => h.AverageSpeed > 0),
                CompletedCount = list.Count(h => h.TransferStatus == TransferStatus.Completed), FailedCount = list.Count(h => h.TransferStatus == TransferStatus.Error),
                CanceledCount = list.Count(h => h.TransferStatus == TransferStatus.Canceled),
            };
        }).ToList();
    }

    private static DTOResDesktopObject<TransferHistoryDetail> Details(Store db, IEnumerable<TransferHistory> rows, int page, int pagesize, string sortfield, bool descending) =>
        Store.Page(rows.Select(h => Detail(db, h)), page, pagesize, sortfield, descending);

    private static TransferHistoryDetail Detail(Store db, TransferHistory h)
    {
        var user = db.Users.FirstOrDefault(u => u.Id == h.UserId);
        return new TransferHistoryDetail
        {
            Id = h.Id, UserId = h.UserId, AccountId = h.AccountId, UserEmail = user?.Email, UserName = user?.Username, Origin = h.Origin, Direction = h.Direction,
            TransferStatus = h.TransferStatus, StartDate = h.StartDate, EndDate = h.EndDate,
            SourceCloudAccountId = h.SourceCloudAccountId, SourceCloudProvider = h.SourceCloudProvider, SourceBucket = h.SourceBucket, SourcePath = h.SourcePath,
            SourceCloudAccountName = db.CloudAccounts.FirstOrDefault(a => a.Id == h.SourceCloudAccountId)?.Name,
            DestinationCloudAccountId = h.DestinationCloudAccountId, DestinationCloudProvider = h.DestinationCloudProvider, DestinationBucket = h.DestinationBucket,
            DestinationPath = h.DestinationPath, DestinationCloudAccountName = db.CloudAccounts.FirstOrDefault(a => a.Id == h.DestinationCloudAccountId)?.Name,
            TotalObjects = h.TotalObjects, TransferredObjects = h.TransferredObjects, FailedObjects = h.FailedObjects, SkippedObjects = h.SkippedObjects,
            TotalSize = h.TotalSize, TransferredSize = h.TransferredSize, AverageSpeed = h.AverageSpeed, ErrorMessage = h.ErrorMessage, Name = h.Name,
            SharedCloudDriveId = h.SharedCloudDriveId, CloudBackupId = h.CloudBackupId,
            SharedCloudDriveName = db.Drives.FirstOrDefault(d => d.Id == h.SharedCloudDriveId)?.Name,
        };
    }
}
