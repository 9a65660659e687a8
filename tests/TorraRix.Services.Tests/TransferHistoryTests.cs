/*
 * Seeds two cloud accounts and five transfer rows in the constructor, then checks
 * TransferHistoryService's per-cloud-account reports and account-wide summaries against totals
 * worked out from those rows. The ServiceDatabase fixture is shared by the class, so each test
 * adds two more accounts and five more rows to the same database. The reports filter by the new
 * account a, or by this instance's backup id. Rows left by the other test's constructor therefore
 * don't change the counts.
 */
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Services.Services;

namespace TorraRix.Services.Tests;

/// <summary>Transfer history and its reports, on rows the test inserts through the service.</summary>
public class TransferHistoryTests : IClassFixture<ServiceDatabase>
{
    readonly ServiceDatabase db;
    readonly TransferHistoryService service;
    /// <summary>
    /// These are fresh for each test instance. SaveChanges in the constructor gives them the ids
    /// that the rows point at.
    /// </summary>
    readonly CloudAccount a = Cloud("A", CloudProvider.AWS), b = Cloud("B", CloudProvider.Azure);
    /// <summary>
    /// Every row carries this id as text, so the backup trend calls pick out only this instance's
    /// rows.
    /// </summary>
    readonly Guid backup = Guid.NewGuid();

    static CloudAccount Cloud(string name, CloudProvider type) => new() { Name = name, CloudType = type, Active = true };

    public TransferHistoryTests(ServiceDatabase db)
    {
        this.db = db;
        service = new TransferHistoryService(db.Connection, db.AdminUser, db.Logs);
        using (var ctx = db.Context())
        {
            // The accounts are saved before any Row is built, because each row copies from.Id and
            // to.Id.
            foreach (var c in new[] { a, b }) { c.AccountId = db.Account.Id; c.UserId = db.Admin.Id; ctx.CloudAccounts.Add(c); }
            ctx.SaveChanges();
        }
        var today = DateTime.UtcNow.Date;
        // TransferredObjects and AverageSpeed are both size over ten, so a 100-byte row counts 10
        // objects.
        TransferHistory Row(CloudAccount from, CloudAccount to, TransferStatus status, long size, string fromBucket, string toBucket,
            DateTime start, TransferHistoryOrigin origin = TransferHistoryOrigin.Scheduled, string error = null) => new()
        {
            UserId = db.Admin.Id, AccountId = db.Account.Id, SourceCloudAccountId = from.Id, DestinationCloudAccountId = to.Id,
            SourceCloudProvider = from.CloudType, DestinationCloudProvider = to.CloudType, SourceBucket = fromBucket, DestinationBucket = toBucket,
            TransferStatus = status, TransferredSize = size, TransferredObjects = size / 10, AverageSpeed = size / 10.0, StartDate = start,
            Origin = origin, ErrorMessage = error, Name = "t", CloudBackupId = backup.ToString()
        };
        // The rows from a to b are, on photos today, a completed 100 and a failed 0 with error
        // "denied"; on docs today, a manual completed 50; on photos ten days back, a completed 30.
        // There is also a completed 70 from b to a today.
        service.As<ITransferHistoryService>().Insert(
            Row(a, b, TransferStatus.Completed, 100, "photos", "backup", today),
            Row(a, b, TransferStatus.Failed, 0, "photos", "backup", today, error: "denied"),
            Row(a, b, TransferStatus.Completed, 50, "docs", "backup", today, TransferHistoryOrigin.Manual),
            Row(a, b, TransferStatus.Completed, 30, "photos", "backup", today.AddDays(-10)),
            Row(b, a, TransferStatus.Completed, 70, "backup", "restore", today));
    }

    [Fact]
    public async Task CloudAccountReports()
    {
        var account = db.Account.Id;
        // With a as source over 7 days, the current window holds today's three rows (100+0+50 =
        // 150). The previous window holds the 30-byte row from ten days back. Only the failed row
        // counts as an error.
        var summary = await service.GetCloudAccountSummary(account, db.Admin.Id, a.Id, 7);
        Assert.Equal((3, 1, 1, 150L, 30L), (summary.CurrentTransfersCount, summary.PreviousTransfersCount, summary.Errors, summary.CurrentTransferredSize, summary.PreviousTransferredSize));
        // Variation is (current − previous) / previous × 100: (3−1)/1 gives 200, and (150−30)/30
        // gives 400.
        Assert.Equal((200d, 400d), (summary.TransfersVariationPercentOnPrevious, summary.TransferredSizeVariationPercentOnPrevious));
        // Two of the three current transfers completed, so the rate is 200/3 ≈ 66.67, compared to
        // six decimals.
        Assert.Equal(200d / 3, summary.CurrentSuccessRate, 6);

        var trend = await service.GetTrendsByCloudAccount(account, db.Admin.Id, a.Id, 7);
        Assert.Equal(7, trend.Count);
        // The seven days end today; all three current rows fall on the last day, so the first six
        // are zero.
        Assert.Equal((DateTime.UtcNow.Date, 3, 150L), (trend[^1].Day, trend[^1].TransfersCount, trend[^1].TransferredSize));
        Assert.All(trend.Take(6), d => Assert.Equal(0, d.TransfersCount));

        var origins = await service.GetOriginBreakdownByCloudAccount(account, db.Admin.Id, a.Id, 7);
        // Scheduled holds the completed 100 and the failed 0 (2 rows, 100 bytes); Manual holds the
        // 50.
        Assert.Equal([(TransferHistoryOrigin.Scheduled, 2, 100L), (TransferHistoryOrigin.Manual, 1, 50L)], origins.Select(o => (o.Origin, o.Count, o.TransferredSize)));

        var partners = await service.GetTopPartnersByCloudAccount(account, db.Admin.Id, a.Id, 7, 5);
        Assert.Equal(("B", CloudProvider.Azure, 3, 150L), partners.SourceToDestination.Select(p => (p.Name, p.CloudProvider, p.TransfersCount, p.TransferredSize)).Single());
        // The reverse direction holds only the b-to-a row of 70 bytes.
        Assert.Equal(("B", 1, 70L), partners.DestinationToSource.Select(p => (p.Name, p.TransfersCount, p.TransferredSize)).Single());

        var buckets = await service.GetTopBucketsByCloudAccount(account, db.Admin.Id, a.Id, 7, 5);
        Assert.Equal([("photos", 2, 100L), ("docs", 1, 50L)], buckets.SourceToDestination.Select(x => (x.Name, x.TransfersCount, x.TransferredSize)));
        Assert.Equal("restore", buckets.DestinationToSource.Single().Name);

        var errors = await service.GetErrorSummaryByCloudAccount(account, db.Admin.Id, a.Id, 7, 5);
        Assert.Equal(("denied", 1), (errors.ErrorMessages.Single().Title, errors.ErrorMessages.Single().Errors));
        Assert.Equal("photos", errors.ErrorBuckets.Single().Title);
        Assert.Equal((b.Id, "B"), (errors.ErrorCloudAccounts.Single().CloudAccountId, errors.ErrorCloudAccounts.Single().Name));
        Assert.Equal("backup", errors.ErrorBucketsByDestinationCloudAccount.Single().Title);

        // The filter keeps only the b-to-a row. The details join in both account names and the
        // email of the user who made the transfer.
        var details = service.GetAllDetails(t => t.SourceCloudAccountId == b.Id, new DTOFilterOption()).Data.Single();
        Assert.Equal(("B", "A", db.Admin.Email), (details.SourceCloudAccountName, details.DestinationCloudAccountName, details.UserEmail));
    }

    [Fact]
    public async Task AccountWideSummaries()
    {
        var account = db.Account.Id;
        var summary = await service.GetAccountSummaryAsync(account, a.Id, 30);
        // Over 30 days, a is the source of four rows and the destination of one; of the five, four
        // completed and one failed.
        Assert.Equal((5, 4, 1, 4, 1), (summary.TotalTransfers, summary.TransfersAsSource, summary.TransfersAsDestination, summary.CompletedCount, summary.FailedCount));
        // Bytes in is the 70 from b. Bytes out is 100+0+50+30 = 180.
        Assert.Equal((70L, 180L), (summary.TotalBytesIn, summary.TotalBytesOut));

        var origins = await service.GetOriginBreakdownAsync(account, a.Id, null, 30);
        // Scheduled counts the three from a other than the manual one, plus the b-to-a row.
        Assert.Equal(4, origins.Single(o => o.Origin == TransferHistoryOrigin.Scheduled).Count);

        var partners = await service.GetTopPartnersAsync(account, a.Id);
        // As source, b is a's only partner: four rows and 180 bytes.
        Assert.Equal((b.Id, 4, 180L), partners.AsSource.Select(p => (p.PartnerCloudAccountId.Value, p.TransferCount, p.TotalBytes)).Single());

        var buckets = await service.GetTopBucketsAsync(account, a.Id, null, 30, 5);
        // photos leads as source with three rows (100, the failed 0, and 30), one of them failed.
        Assert.Equal(("photos", 3, 1), buckets.AsSource.Select(x => (x.Bucket, x.TransferCount, x.FailedCount)).First());

        var errors = await service.GetCloudAccountErrorSummaryAsync(account, a.Id, null, 30, 5);
        Assert.Equal((1, "denied"), (errors.TotalErrors, errors.TopErrorMessages.Single().ErrorMessage));

        var trend = await service.GetTransferTrendAsync(account, a.Id, null, 30);
        // Only two days have rows, ten days back and today. Today's four are three from a plus the
        // b-to-a row: three completed and one failed.
        Assert.Equal((DateTime.UtcNow.Date, 4, 3, 1), trend.Select(d => (d.Date, d.TransferCount, d.CompletedCount, d.FailedCount)).Last());
        Assert.Equal(2, trend.Count);
        var byBackup = await service.GetTrendAggregateAsync(30, account, backup);
        // Completed volume for the backup sums 100+50+30+70 = 250; the failed row adds 0.
        Assert.Equal(250L, byBackup.Sum(d => d.CompletedVolume));
        // Today's four rows share the backup id, so the last day of the 7-day backup trend counts
        // four.
        Assert.Equal(4, (await service.GetTrendsByBackup(account, backup.ToString(), 7))[^1].TransfersCount);
    }
}
