/*
 * Mutable record of one transfer's controls, timing and progress, shared by reference between the
 * transfer manager and its callers.
 */
namespace TorraRix.Cloud.Providers.LocalHttp;

/// <summary>
/// 客户端传输操作的执行状态
/// </summary>
public class ClientTransferState
{
    public string TransferId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public CancellationTokenSource CancellationTokenSource { get; set; } = new();
    public ManualResetEventSlim PauseEvent { get; set; } = new(true);
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public DateTime? PausedTime { get; set; }
    /// <summary>
    /// Sum of finished pause intervals; a pause still in progress shows only in PausedTime until
    /// resume.
    /// </summary>
    public TimeSpan? PausedDuration { get; set; }
    public long TransferredBytes { get; set; }
    public long TotalBytes { get; set; }
    public string? ErrorMessage { get; set; }
}
