using System.Collections.Generic;

namespace TorraRix.Desktop.Services.Models;

/// <summary>
/// A page of a drive's file states, with counts per state over the whole drive.
/// </summary>
public class DriveFileStateReport
{
    public string DriveId { get; set; }
    public List<FileItemReport> Files { get; set; }
    public int Total { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    public List<FileStateCount> StateCounts { get; set; }
}
