/*
 * Value-type result with an update-required flag plus current and new version strings.
 */
namespace TorraRix.Desktop.Services.Models;

public struct CheckUpdateResponse
{
    public bool IsUpdateRequired { get; set; }
    public string CurrentVersion { get; set; }
    public string NewVersion { get; set; }
}
