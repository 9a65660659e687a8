/*
 * Builds one list of .lnk paths from the shortcut config, with one entry per enabled location and
 * all sharing one resolved file name, and uses it both to create and to delete shortcuts.
 * CreateShortcuts returns the paths it saved, which the install pipeline passes back for rollback.
 * DeleteShortcutsByConfig recomputes the paths, so uninstall needs no saved list. Creation throws
 * at the first failure, while deletion logs each failure and goes on.
 */
using System.IO;
using BrandInstaller.Configuration;
using BrandInstaller.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace BrandInstaller.Services.Implementations;

/// <summary>
/// Creates and removes the desktop, Start menu and startup shortcuts (.lnk) through the
/// WScript.Shell COM object.
/// </summary>
public class ShortcutService : IShortcutService
{
    private readonly BrandConfig _config;
    private readonly ILogger<ShortcutService> _logger;

    public ShortcutService(BrandConfig config, ILogger<ShortcutService> logger)
    {
        _config = config;
        _logger = logger;
    }

    public List<string> CreateShortcuts(string targetExePath, ShortcutsConfig config)
    {
        var created = new List<string>();
        // Returns null when the WScript.Shell COM class is not registered.
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("WScript.Shell is not available.");
        // Late-bound through dynamic, so a misspelled member fails only at run time.
        dynamic shell = Activator.CreateInstance(shellType)!;

        foreach (var path in ShortcutPaths(config))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Nothing is written to disk until Save is called.
            dynamic link = shell.CreateShortcut(path);
            link.TargetPath = targetExePath;
            link.WorkingDirectory = Path.GetDirectoryName(targetExePath) ?? string.Empty;
            // ",0" selects the first icon resource in the exe.
            link.IconLocation = targetExePath + ",0";
            link.Save();
            // Added only after Save, so the list holds only the files actually written.
            created.Add(path);
            _logger.LogInformation("Created shortcut: {Path}", path);
        }

        return created;
    }

    public void DeleteShortcuts(List<string> shortcutPaths)
    {
        foreach (var path in shortcutPaths)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                    _logger.LogInformation("Deleted shortcut: {Path}", path);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete shortcut: {Path}", path);
            }
        }
    }

    public void DeleteShortcutsByConfig(ShortcutsConfig config) => DeleteShortcuts(ShortcutPaths(config));

    /// <summary>
    /// One .lnk per enabled location, named after the resolved shortcut name.
    /// </summary>
    private List<string> ShortcutPaths(ShortcutsConfig config)
    {
        // All locations share this one name; the special folders resolve for the profile of the
        // user running this process.
        var fileName = _config.ResolveTemplate(config.Name) + ".lnk";
        var paths = new List<string>();
        if (config.Desktop)
            paths.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), fileName));
        if (config.StartMenu)
            paths.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), fileName));
        if (config.Startup)
            paths.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), fileName));
        return paths;
    }
}
