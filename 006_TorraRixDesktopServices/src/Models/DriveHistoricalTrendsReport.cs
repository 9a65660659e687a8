using System.Collections.Generic;

namespace TorraRix.Desktop.Services.Models;

/// <summary>Historical transfer and activity trends for a single drive — time-series data for charting (UI provides presentation)</summary>
public class DriveHistoricalTrendsReport
{
    /// <summary>
    /// The series lists have no initializer and are null until filled. CumulativeDataTransferred is
    /// one total, not a series, and its formatted string is set separately.
    /// </summary>
    public string? DriveId { get; set; }

    /// <summary>Transfers completed per day over the reporting window.</summary>
    public List<TimeSeriesDataPoint> TransfersPerDay { get; set; }

    /// <summary>Data volume transferred per day (bytes) over the reporting window</summary>
    public List<TimeSeriesDataPoint> DataVolumePerDay { get; set; }

    /// <summary>Average transfer speed per day (bytes/second) over the reporting window</summary>
    public List<TimeSeriesDataPoint> AverageSpeedPerDay { get; set; }

    /// <summary>Success vs failure rate breakdown — separate chart-friendly column data</summary>
    public List<ChartDataItem> SuccessVsFailureRate { get; set; }

    /// <summary>Cumulative data transferred over time (bytes progressively growing)</summary>
    public long CumulativeDataTransferred { get; set; }

    /// <summary>Cumulative data transferred formatted</summary>
    public string CumulativeDataTransferredFormatted { get; set; }

}
