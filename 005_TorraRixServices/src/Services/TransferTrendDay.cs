/*
 * Holds one day of a transfer trend in two field sets: Date with counts, completed volume, a speed
 * sum and speed count, and outcome counts; and Day with count, size and average speed.
 */
namespace TorraRix.Services.Services;

public class TransferTrendDay
{
    public DateTime Date { get; set; }
    public int TransferCount { get; set; }
    public long CompletedVolume { get; set; }
    public double SpeedSum { get; set; }
    public int SpeedCount { get; set; }
    public int CompletedCount { get; set; }
    public int FailedCount { get; set; }
    public int CanceledCount { get; set; }

    // Shape written by the zero-filled daily trends of TransferHistoryService.cs.
    public DateTime Day { get; set; }
    public int TransfersCount { get; set; }
    public long TransferredSize { get; set; }
    public double AverageSpeed { get; set; }
}
