namespace BrandInstaller.Services.Interfaces;

/// <summary>
/// Stops any running instances of the application before install/update/uninstall.
/// </summary>
public interface IAppShutdownService
{
    /// <summary>
    /// Attempts graceful close, falls back to force-kill after timeout.
    /// </summary>
    /// <param name="installPath">Install path used for process path matching</param>
    Task StopAsync(string installPath, CancellationToken ct = default);

    /// <summary>
    /// Waits until the process with the given PID has fully exited.
    /// </summary>
    Task WaitForProcessExitAsync(int pid, CancellationToken ct = default);
}
