using System.Collections.Generic;
using TorraRix.Services.Services;

namespace TorraRix.Desktop.Services.Models;

/// <summary>
/// A page of a drive's transfer history, filtered by direction ("All", "Upload" or "Download").
/// </summary>
public class DriveTransferActivityReport
{
    public string DriveId { get; set; }
    public string Direction { get; set; }
    public List<TransferHistoryDetail> Data { get; set; }
    public int Total { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}
