namespace BrandInstaller.Services.Interfaces;

/// <summary>
/// Reads and writes the Programs and Features uninstall entry and the recorded install path and
/// version.
/// </summary>
public interface IRegistryService
{
    /// <summary>
    /// Creates the Programs and Features uninstall entry.
    /// </summary>
    void CreateUninstallEntry(string installPath);

    /// <summary>
    /// Removes the Programs and Features uninstall entry.
    /// </summary>
    void RemoveUninstallEntry();

    /// <summary>
    /// Reads the install path from the registry.
    /// Returns null if not installed.
    /// </summary>
    string? ReadInstallPathFromRegistry();

    /// <summary>
    /// Reads the installed version from the registry.
    /// Returns null if not installed.
    /// </summary>
    string? ReadInstalledVersion();

    /// <summary>
    /// Checks if the application is currently installed.
    /// </summary>
    bool IsInstalled();
}
