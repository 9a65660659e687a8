/*
 * Reports whether a newer application version exists, and which one.
 */
namespace TorraRix.Desktop.Services;

public class CheckUpdateResult
{
    public bool UpdateAvailable { get; set; }
    public string UpdateVersion { get; set; }
}
