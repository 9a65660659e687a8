/*
 * Turns one cloud account's transfer history, fetched through the injected history service, into
 * report objects for charts and tables. Each public method awaits its backend calls, replaces null
 * lists with empty ones, and maps the raw data through static helpers that build chart items,
 * format byte counts and pick origin colors. The dashboard method starts four of the other report
 * methods together and awaits them as a group. The summary report inside it makes two backend
 * calls, so the dashboard makes five calls in all. The only state is the injected service, and no
 * method here writes to it.
 */
using TorraRix.Desktop.Services.Backend;
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Services.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TorraRix.Desktop.Services;

public class CloudAccountReportService : ICloudAccountReportService
{
    /// <summary>
    /// Backend gateway behind every report; each public method forwards the caller's token, account
    /// id and cancellation token to it unchanged.
    /// </summary>
    private readonly IDesktopTransferHistoryService _transferHistoryService;

    public CloudAccountReportService(IDesktopTransferHistoryService transferHistoryService)
    {
        _transferHistoryService = transferHistoryService;
    }

    /// <summary>
    /// Awaits the summary data and then the origin breakdown one after the other, then derives the
    /// error rate and the three charts from them.
    /// </summary>
    public async Task<CloudAccountSummaryReport> GetSummaryAsync(string token, Guid cloudAccountId, int days, CancellationToken cancellationToken = default)
    {
        CloudAccountSummaryData data = await _transferHistoryService.GetCloudAccountSummary(token, cloudAccountId, days, cancellationToken);
        List<OriginBreakdownItem> originItems = await _transferHistoryService.GetOriginBreakdownByCloudAccount(token, cloudAccountId, days, cancellationToken);

        // The denominator adds the failed count to the objects moved in and out. For example, 90
        // in, 8 out and 2 failed give 100, so the error rate is 0.02. The zero check keeps an
        // empty window at a rate of 0 instead of dividing by zero.
        long totalObjects = data.TotalObjectsIn + data.TotalObjectsOut + data.FailedCount;
        double errorRate = totalObjects > 0 ? (double)data.FailedCount / totalObjects : 0;

        return new CloudAccountSummaryReport
        {
            CloudAccountId = data.CloudAccountId,
            TotalTransfers = data.TotalTransfers,
            TransfersInWindow = data.TransfersInWindow,
            TransfersAsSource = data.TransfersAsSource,
            TransfersAsDestination = data.TransfersAsDestination,
            TotalBytesIn = data.TotalBytesIn,
            TotalBytesInFormatted = FormatBytes(data.TotalBytesIn),
            TotalBytesOut = data.TotalBytesOut,
            TotalBytesOutFormatted = FormatBytes(data.TotalBytesOut),
            TotalObjectsIn = data.TotalObjectsIn,
            TotalObjectsOut = data.TotalObjectsOut,
            CompletedCount = data.CompletedCount,
            FailedCount = data.FailedCount,
            CanceledCount = data.CanceledCount,
            ActiveCount = data.ActiveCount,
            AverageSpeed = data.AverageSpeed,
            ErrorRate = errorRate,
            FirstTransferDate = data.FirstTransferDate,
            LastTransferDate = data.LastTransferDate,
            ByOrigin = BuildOriginChart(originItems ?? new List<OriginBreakdownItem>()),
            ByStatus = BuildStatusChart(data),
            ByDirection = BuildDirectionChart(data)
        };
    }

    /// <summary>
    /// Passes every filter straight to the backend and always sorts by "StartDate" with the flag
    /// set to true. Page and pageSize in the report echo the arguments rather than anything the
    /// backend returns.
    /// </summary>
    public async Task<CloudAccountTransferActivityReport> GetTransferActivityAsync(string token, Guid cloudAccountId, int role, int origin, int status, int direction, int page, int pageSize, CancellationToken cancellationToken = default)
    {
        DTOResDesktopObject<TransferHistoryDetail> result = await _transferHistoryService.GetByCloudAccount(token, cloudAccountId, role, origin, status, direction, page, pageSize, "StartDate", true, cancellationToken);

        // Role 1 maps to "Source", 2 to "Destination", and any other value to "All". This label is
        // for display only, because the raw role number was already sent as the filter.
        string roleName = role == 1 ? "Source" : role == 2 ? "Destination" : "All";

        return new CloudAccountTransferActivityReport
        {
            CloudAccountId = cloudAccountId,
            Role = roleName,
            Data = result.Data ?? new List<TransferHistoryDetail>(),
            Total = result.Total,
            Page = page,
            PageSize = pageSize
        };
    }

    /// <summary>
    /// A null trend list is replaced with an empty one before the report is built, so every series
    /// comes out empty.
    /// </summary>
    public async Task<CloudAccountHistoricalTrendsReport> GetHistoricalTrendsAsync(string token, Guid cloudAccountId, int days, CancellationToken cancellationToken = default)
    {
        List<TransferTrendDay> trends = await _transferHistoryService.GetTrendsByCloudAccount(token, cloudAccountId, days, cancellationToken);
        return BuildTrendsReport(cloudAccountId, trends ?? new List<TransferTrendDay>());
    }

    public async Task<CloudAccountOriginBreakdownReport> GetOriginBreakdownAsync(string token, Guid cloudAccountId, int days, CancellationToken cancellationToken = default)
    {
        List<OriginBreakdownItem> origins = await _transferHistoryService.GetOriginBreakdownByCloudAccount(token, cloudAccountId, days, cancellationToken);
        // The list is used twice below and also kept as Raw, so it must not be null past this
        // point.
        origins = origins ?? new List<OriginBreakdownItem>();

        return new CloudAccountOriginBreakdownReport
        {
            CloudAccountId = cloudAccountId,
            CountByOrigin = BuildOriginChart(origins),
            BytesByOrigin = origins.Select(o => new ChartDataItem
            {
                Label = o.Origin.ToString(),
                Value = o.TotalBytes,
                Color = GetOriginColor(o.Origin)
            }).ToArray(),
            Raw = origins
        };
    }

    /// <summary>
    /// The backend result itself may be null, and so may either list inside it. In any of these
    /// cases the matching side of the report is an empty list.
    /// </summary>
    public async Task<CloudAccountTopPartnersReport> GetTopPartnersAsync(string token, Guid cloudAccountId, int days, int top, CancellationToken cancellationToken = default)
    {
        TopPartnersData result = await _transferHistoryService.GetTopPartnersByCloudAccount(token, cloudAccountId, days, top, cancellationToken);

        return new CloudAccountTopPartnersReport
        {
            CloudAccountId = cloudAccountId,
            AsSource = (result?.AsSource ?? new List<PartnerAccountItem>()).Select(MapPartner).ToList(),
            AsDestination = (result?.AsDestination ?? new List<PartnerAccountItem>()).Select(MapPartner).ToList()
        };
    }

    /// <summary>
    /// Null handling matches the partners report: a missing result or missing list yields empty
    /// lists.
    /// </summary>
    public async Task<CloudAccountTopBucketsReport> GetTopBucketsAsync(string token, Guid cloudAccountId, int days, int top, CancellationToken cancellationToken = default)
    {
        TopBucketsData result = await _transferHistoryService.GetTopBucketsByCloudAccount(token, cloudAccountId, days, top, cancellationToken);

        return new CloudAccountTopBucketsReport
        {
            CloudAccountId = cloudAccountId,
            AsSource = (result?.AsSource ?? new List<BucketActivityItem>()).Select(MapBucket).ToList(),
            AsDestination = (result?.AsDestination ?? new List<BucketActivityItem>()).Select(MapBucket).ToList()
        };
    }

    /// <summary>
    /// A null error summary gives TotalErrors 0 and empty grouped and recent error lists.
    /// </summary>
    public async Task<CloudAccountErrorSummaryReport> GetErrorSummaryAsync(string token, Guid cloudAccountId, int days, int top, CancellationToken cancellationToken = default)
    {
        CloudAccountErrorSummaryData error = await _transferHistoryService.GetErrorSummaryByCloudAccount(token, cloudAccountId, days, top, cancellationToken);

        return new CloudAccountErrorSummaryReport
        {
            CloudAccountId = cloudAccountId,
            TotalErrors = error?.TotalErrors ?? 0,
            TopErrorMessages = (error?.TopErrorMessages ?? new List<ErrorGroupItem>()).Select(e => new CloudAccountErrorGroup
            {
                ErrorMessage = e.ErrorMessage,
                Count = e.Count,
                LastOccurrence = e.LastOccurrence
            }).ToList(),
            RecentErrors = error?.RecentErrors ?? new List<TransferHistoryDetail>()
        };
    }

    /// <summary>
    /// All four tasks are started before any await, so their backend calls overlap and share one
    /// cancellation token. Partners are fixed at the top 10. The summary also fetches the origin
    /// breakdown, so that data is requested twice.
    /// </summary>
    public async Task<CloudAccountDashboardReport> GetDashboardAsync(string token, Guid cloudAccountId, int days, CancellationToken cancellationToken = default)
    {
        Task<CloudAccountSummaryReport> summaryTask = GetSummaryAsync(token, cloudAccountId, days, cancellationToken);
        Task<CloudAccountOriginBreakdownReport> originTask = GetOriginBreakdownAsync(token, cloudAccountId, days, cancellationToken);
        Task<CloudAccountTopPartnersReport> partnersTask = GetTopPartnersAsync(token, cloudAccountId, days, 10, cancellationToken);
        Task<CloudAccountHistoricalTrendsReport> trendsTask = GetHistoricalTrendsAsync(token, cloudAccountId, days, cancellationToken);

        // If any task faults or is canceled, this await throws and no dashboard is built.
        // Otherwise all four have finished, so the Result reads below do not block.
        await Task.WhenAll(summaryTask, originTask, partnersTask, trendsTask);

        return new CloudAccountDashboardReport
        {
            Summary = summaryTask.Result,
            OriginBreakdown = originTask.Result,
            TopPartners = partnersTask.Result,
            Trends = trendsTask.Result
        };
    }

    /// <summary>
    /// Produces three daily series with one point per trend day, in the backend's order, with dates
    /// formatted as yyyy-MM-dd. It also produces totals across all days.
    /// </summary>
    private static CloudAccountHistoricalTrendsReport BuildTrendsReport(Guid cloudAccountId, List<TransferTrendDay> trends)
    {
        // The cumulative total sums only completed volume. For example, days with 1 GiB and 512
        // MiB give 1610612736, which is formatted as "1.5 GB".
        long cumulative = trends.Sum(t => t.CompletedVolume);

        return new CloudAccountHistoricalTrendsReport
        {
            CloudAccountId = cloudAccountId,
            TransfersPerDay = trends.Select(t => new TimeSeriesDataPoint
            {
                Date = t.Date.ToString("yyyy-MM-dd"),
                Value = t.TransferCount
            }).ToArray(),
            DataVolumePerDay = trends.Select(t => new TimeSeriesDataPoint
            {
                Date = t.Date.ToString("yyyy-MM-dd"),
                Value = t.CompletedVolume
            }).ToArray(),
            AverageSpeedPerDay = trends.Select(t => new TimeSeriesDataPoint
            {
                Date = t.Date.ToString("yyyy-MM-dd"),
                Value = t.SpeedCount > 0 ? t.SpeedSum / t.SpeedCount : 0
            }).ToArray(),
            SuccessVsFailureRate = new[]
            {
                new ChartDataItem { Label = "Completed", Value = trends.Sum(t => t.CompletedCount), Color = "#22c55e" },
                new ChartDataItem { Label = "Failed", Value = trends.Sum(t => t.FailedCount), Color = "#ef4444" },
                new ChartDataItem { Label = "Canceled", Value = trends.Sum(t => t.CanceledCount), Color = "#94a3b8" }
            },
            CumulativeDataTransferred = cumulative,
            CumulativeDataTransferredFormatted = FormatBytes(cumulative)
        };
    }

    /// <summary>
    /// Emits one item per origin entry, labeled with the enum name and sized by its transfer count.
    /// </summary>
    private static ChartDataItem[] BuildOriginChart(List<OriginBreakdownItem> origins)
    {
        return origins.Select(o => new ChartDataItem
        {
            Label = o.Origin.ToString(),
            Value = o.Count,
            Color = GetOriginColor(o.Origin)
        }).ToArray();
    }

    /// <summary>
    /// Always returns these four entries in this order, even when a count is zero.
    /// </summary>
    private static ChartDataItem[] BuildStatusChart(CloudAccountSummaryData data)
    {
        return new[]
        {
            new ChartDataItem { Label = "Completed", Value = data.CompletedCount, Color = "#22c55e" },
            new ChartDataItem { Label = "Failed", Value = data.FailedCount, Color = "#ef4444" },
            new ChartDataItem { Label = "Canceled", Value = data.CanceledCount, Color = "#94a3b8" },
            new ChartDataItem { Label = "Active", Value = data.ActiveCount, Color = "#3b82f6" }
        };
    }

    /// <summary>
    /// Incoming means the account was the destination, and outgoing means it was the source.
    /// </summary>
    private static ChartDataItem[] BuildDirectionChart(CloudAccountSummaryData data)
    {
        return new[]
        {
            new ChartDataItem { Label = "In (as destination)", Value = data.TransfersAsDestination, Color = "#0ea5e9" },
            new ChartDataItem { Label = "Out (as source)", Value = data.TransfersAsSource, Color = "#f97316" }
        };
    }

    /// <summary>
    /// When the partner has no name, a missing partner id yields "Local / Agent" and a present id
    /// yields "Unknown".
    /// </summary>
    private static CloudAccountPartnerItem MapPartner(PartnerAccountItem p)
    {
        return new CloudAccountPartnerItem
        {
            PartnerCloudAccountId = p.PartnerCloudAccountId,
            PartnerCloudAccountName = p.PartnerCloudAccountName ?? (p.PartnerCloudAccountId == null ? "Local / Agent" : "Unknown"),
            PartnerCloudProvider = p.PartnerCloudProvider,
            TransferCount = p.TransferCount,
            TotalBytes = p.TotalBytes,
            TotalBytesFormatted = FormatBytes(p.TotalBytes)
        };
    }

    private static CloudAccountBucketItem MapBucket(BucketActivityItem b)
    {
        return new CloudAccountBucketItem
        {
            Bucket = b.Bucket,
            TransferCount = b.TransferCount,
            TotalBytes = b.TotalBytes,
            TotalBytesFormatted = FormatBytes(b.TotalBytes),
            CompletedCount = b.CompletedCount,
            FailedCount = b.FailedCount
        };
    }

    /// <summary>
    /// Five origins get their own color. Any other value, including undefined enum values, falls
    /// back to the same grey used for Canceled.
    /// </summary>
    private static string GetOriginColor(TransferHistoryOrigin origin)
    {
        return origin switch
        {
            TransferHistoryOrigin.WebAdmin => "#3b82f6",
            TransferHistoryOrigin.Desktop => "#8b5cf6",
            TransferHistoryOrigin.Api => "#10b981",
            TransferHistoryOrigin.CLI => "#f59e0b",
            TransferHistoryOrigin.Recipe => "#ef4444",
            _ => "#94a3b8"
        };
    }

    /// <summary>
    /// Uses binary multiples of 1024 and picks the largest unit not above the value, with one
    /// decimal place. For example, 1536 gives "1.5 KB" and 1023 gives "1023 bytes". Values above
    /// the terabyte threshold stay in TB, and negative values fall through to the plain bytes form.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        const long K = 1024;
        const long M = K * 1024;
        const long G = M * 1024;
        const long T = G * 1024;

        // Checked from the largest unit down, so each value stops at the first threshold it
        // reaches.
        if (bytes >= T)
            return $"{bytes / (double)T:0.0} TB";
        if (bytes >= G)
            return $"{bytes / (double)G:0.0} GB";
        if (bytes >= M)
            return $"{bytes / (double)M:0.0} MB";
        if (bytes >= K)
            return $"{bytes / (double)K:0.0} KB";
        return $"{bytes} bytes";
    }
}
