using TorraRix.Data;
using TorraRix.Entities;

namespace TorraRix.Services.Services;

/// <summary>
/// A partner cloud account of one cloud account, with the transfers between them.
/// </summary>
public class TopPartnerCloudAccountItem : IDTO
{
    public Guid CloudAccountId { get; set; }
    public string Name { get; set; }
    public CloudProvider CloudProvider { get; set; }
    public int TransfersCount { get; set; }
    public long TransferredSize { get; set; }
}

/// <summary>
/// A bucket of one cloud account; CloudProvider is the provider on the other side.
/// </summary>
public class TopBucketItem : IDTO
{
    public Guid CloudAccountId { get; set; }
    public string Name { get; set; }
    public CloudProvider CloudProvider { get; set; }
    public int TransfersCount { get; set; }
    public long TransferredSize { get; set; }
}

/// <summary>
/// Failed transfers counted under one key (message or bucket name).
/// </summary>
public class ErrorSummaryItem : IDTO
{
    public string GroupKey { get; set; }
    public string Title { get; set; }
    public int Errors { get; set; }
}

/// <summary>
/// Failed transfers counted per destination cloud account.
/// </summary>
public class CloudAccountErrorSummaryItem : IDTO
{
    public Guid CloudAccountId { get; set; }
    public string Name { get; set; }
    public CloudProvider CloudProvider { get; set; }
    public int Errors { get; set; }
}

public partial class TransferHistoryService
{
    /// <summary>
    /// Change of current against previous in percent; from zero it is 100 (or 0 when both are 0).
    /// </summary>
    private static double CalculateVariationPercent(double current, double previous)
        => previous == 0 ? (current == 0 ? 0 : 100) : (current - previous) / previous * 100;
}
