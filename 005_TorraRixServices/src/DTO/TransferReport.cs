/*
 * Shapes for a transfer report. A request gives a date range and filters. Results come as rows
 * summed per cloud provider, rows per provider and region pair, and one history row per transfer
 * with its counts, sizes, cost and requester.
 */
namespace TorraRix.Services.DTO;

using TorraRix.Data;
using TorraRix.Entities;

public class TransferReportRequest
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    /// <summary>
    /// AccountId and UserId may be null, whereas the enum filters below always hold a value, their
    /// zero member when never set.
    /// </summary>
    public Guid? AccountId { get; set; }
    public Guid? UserId { get; set; }
    public TransferType TransferType { get; set; }
    public TransferStatus TransferStatus { get; set; }
    public CloudProvider Source { get; set; }
    /// <summary>
    /// Source holds one provider and Sources holds an array; the class itself does not choose
    /// between them.
    /// </summary>
    public CloudProvider[] Sources { get; set; }
}

public class TransferReportSummary : IDTO
{
    public CloudProvider Source { get; set; }
    public long TransferredSize { get; set; }
    public decimal Cost { get; set; }
}

public class TransferReportRegionSummary : IDTO
{
    public CloudProvider Source { get; set; }
    public string SourceRegion { get; set; }
    public string DestinationRegion { get; set; }
    public long TransferredSize { get; set; }
    public decimal Cost { get; set; }
}

public class TransferReportHistory : IDTO
{
    public Guid Id { get; set; }
    public TransferType TransferType { get; set; }
    public TransferStatus TransferStatus { get; set; }
    public CloudProvider Source { get; set; }
    public string SourceRegion { get; set; }
    public string SourceBucket { get; set; }
    public string DestinationBucket { get; set; }
    public string DestinationRegion { get; set; }
    public long TotalSize { get; set; }
    public long Total { get; set; }
    public long TransferredSize { get; set; }
    public long Transferred { get; set; }
    public long Skipped { get; set; }
    public long Failed { get; set; }
    public long Deleted { get; set; }
    public decimal TransferredCost { get; set; }
    public DateTime RequestDate { get; set; }
    public string Username { get; set; }
    public string AccountName { get; set; }
}
