namespace BrandInstaller.Services.Interfaces;

/// <summary>
/// Detects DLLs held by explorer.exe and restarts Explorer so loaded modules can be released.
/// </summary>
public interface IExplorerRestartService
{
    /// <summary>
    /// Returns true if any explorer.exe process has the given DLL loaded.
    /// </summary>
    bool IsModuleLoadedByExplorer(string dllPath);

    /// <summary>
    /// Returns true if any explorer.exe process has a module loaded from under the
    /// given directory.
    /// </summary>
    bool IsDirectoryLoadedByExplorer(string directory);

    /// <summary>
    /// The reason string is passed in for logging or display; the result reports whether the
    /// restart happened.
    /// </summary>
    Task<bool> RestartExplorerAsync(string reason, CancellationToken ct = default);
}
