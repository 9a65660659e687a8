/*
 * Maintains the product's entry in the Windows list of installed programs, under the machine-wide
 * Uninstall key named by the configuration. CreateUninstallEntry writes the display and uninstall
 * values plus a custom InstallPath value. The read methods fetch values back from the same key,
 * and IsInstalled treats the presence of InstallPath as the sign of an installation.
 */
using BrandInstaller.Configuration;
using BrandInstaller.Services.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace BrandInstaller.Services.Implementations;

public class RegistryService : IRegistryService
{
    private readonly BrandConfig _config;
    private readonly ILogger<RegistryService> _logger;

    private string RegistryKeyName => _config.Installer.RegistryKeyName;
    /// <summary>
    /// Built on each access from the configured key name, so every method addresses the same
    /// subkey.
    /// </summary>
    private string UninstallKeyPath =>
        $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{RegistryKeyName}";

    public RegistryService(BrandConfig config, ILogger<RegistryService> logger)
    {
        _config = config;
        _logger = logger;
    }

    public void CreateUninstallEntry(string installPath)
    {
        _logger.LogInformation("Creating uninstall registry entry at: {KeyPath}", UninstallKeyPath);

        var displayIcon = _config.ResolveAppExePath(installPath);
        var uninstallString = Path.Combine(installPath, _config.Installer.InstallerSubfolder, _config.Installer.InstallerExeName);

        // The 64-bit registry view keeps the key path the same whether the process runs as 32-bit
        // or 64-bit, avoiding redirection to WOW6432Node.
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = baseKey.CreateSubKey(UninstallKeyPath, writable: true)
            ?? throw new InvalidOperationException($"Failed to create registry key: {UninstallKeyPath}");

        key.SetValue("DisplayName", _config.Application.DisplayName);
        key.SetValue("ApplicationVersion", _config.Application.Version);
        key.SetValue("Publisher", _config.Company.Name);
        // The ",0" suffix selects the first icon resource in the executable.
        key.SetValue("DisplayIcon", $"{displayIcon},0");
        key.SetValue("DisplayVersion", _config.Application.Version);
        key.SetValue("URLInfoAbout", _config.Company.Url);
        key.SetValue("Contact", _config.Company.Contact);
        // Local date as eight digits: year, then month, then day.
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        // The installer executable is quoted and given an uninstall argument, so the removal
        // command runs that installer in uninstall mode.
        key.SetValue("UninstallString", $"\"{uninstallString}\" uninstall");
        // Stored as a DWORD counted in kilobytes.
        key.SetValue("EstimatedSize", _config.Installer.EstimatedSizeKB, RegistryValueKind.DWord);
        key.SetValue("InstallPath", installPath);
        // Setting NoModify and NoRepair to 1 hides the change and repair options for this entry.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);

        _logger.LogInformation("Uninstall registry entry created successfully.");
    }

    public void RemoveUninstallEntry()
    {
        _logger.LogInformation("Removing uninstall registry entry: {KeyPath}", UninstallKeyPath);

        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            baseKey.DeleteSubKeyTree(UninstallKeyPath, throwOnMissingSubKey: false);
            _logger.LogInformation("Uninstall registry entry removed.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove uninstall registry entry: {KeyPath}", UninstallKeyPath);
            // The error is logged and then rethrown, so callers still see the failure. A missing
            // key alone does not throw.
            throw;
        }
    }

    public string? ReadInstallPathFromRegistry()
    {
        _logger.LogDebug("Reading install path from registry: {KeyPath}", UninstallKeyPath);

        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = baseKey.OpenSubKey(UninstallKeyPath);

        // Null when the key is missing, or when the value is absent or not a string.
        var installPath = key?.GetValue("InstallPath") as string;
        if (installPath != null)
            _logger.LogDebug("Found install path: {InstallPath}", installPath);
        else
            _logger.LogDebug("Install path not found in registry.");

        return installPath;
    }

    public string? ReadInstalledVersion()
    {
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = baseKey.OpenSubKey(UninstallKeyPath);
        return key?.GetValue("DisplayVersion") as string;
    }

    /// <summary>
    /// True only when InstallPath is present as a string, so an entry without it counts as not
    /// installed.
    /// </summary>
    public bool IsInstalled()
    {
        return ReadInstallPathFromRegistry() != null;
    }
}
