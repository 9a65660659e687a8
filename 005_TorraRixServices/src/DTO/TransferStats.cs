/*
 * Holds transfer and sync sizes over a date range; TotalSize adds them on each read, so 300 and
 * 200 give 500.
 */
namespace TorraRix.Services.DTO;

using TorraRix.Data;
    using TorraRix.Entities;

public class TransferStats : IDTO
{
    public long TransferSize { get; set; }
    public long SyncSize { get; set; }
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public long TotalSize => TransferSize + SyncSize;
}
