namespace BrandInstaller.Services.Interfaces;

/// <summary>
/// Opens URLs and starts executables, with or without the installer's own elevation.
/// </summary>
public interface IProcessLauncherService
{
    /// <summary>
    /// Opens a URL.
    /// </summary>
    void OpenUrl(string url);

    /// <summary>
    /// Launches an EXE normally (inherits elevation).
    /// </summary>
    void LaunchApp(string exePath);

    /// <summary>
    /// Launches an EXE as the current interactive user.
    /// </summary>
    Task LaunchAppAsUserAsync(string exePath);
    /// <summary>
    /// Runs this installer again with elevation and the given arguments; the result is the child's
    /// exit code, or null when none is available.
    /// </summary>
    Task<int?> RunSelfElevatedAsync(string arguments, CancellationToken ct = default);
}
