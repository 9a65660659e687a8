using BrandInstaller.Configuration;

namespace BrandInstaller.Services.Interfaces;

public interface IShortcutService
{
    /// <summary>
    /// Creates shortcuts defined in the configuration.
    /// Returns list of created shortcut paths.
    /// </summary>
    List<string> CreateShortcuts(string targetExePath, ShortcutsConfig config);

    /// <summary>
    /// Deletes the specified shortcut files.
    /// </summary>
    void DeleteShortcuts(List<string> shortcutPaths);

    /// <summary>
    /// Deletes the shortcuts described by the configuration.
    /// </summary>
    void DeleteShortcutsByConfig(ShortcutsConfig config);
}
