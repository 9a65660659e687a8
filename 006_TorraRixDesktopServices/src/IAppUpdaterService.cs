/*
 * Checks for application updates and runs one, with optional exit callbacks.
 */
using NetSparkle;

namespace TorraRix.Desktop.Services;

public interface IAppUpdaterService
{
    public Task<CheckUpdateResult> CheckForUpdates();
    public void Update(Func<Task>? appExit, Func<bool>? appExiting);
}
