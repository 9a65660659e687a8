/*
 * Checks a loaded BrandConfig for required values before it is used. Validate collects every
 * problem instead of stopping at the first, so one pass can report all missing fields at once.
 * Some fields are required outright. The protocol name and the context-menu library path are
 * required only when their feature is enabled. A set Mode must be one of the two known values.
 */
namespace BrandInstaller.Configuration;

public static class BrandConfigValidator
{
    public static List<string> Validate(BrandConfig config)
    {
        // An empty list on return means the configuration passed every check.
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(config.Company.Name))
            errors.Add("Company.Name is required.");

        if (string.IsNullOrWhiteSpace(config.Application.Name))
            errors.Add("Application.Name is required.");

        if (string.IsNullOrWhiteSpace(config.Application.DisplayName))
            errors.Add("Application.DisplayName is required.");

        if (string.IsNullOrWhiteSpace(config.Application.Version))
            errors.Add("Application.Version is required.");

        if (string.IsNullOrWhiteSpace(config.Application.AssemblyName))
            errors.Add("Application.AssemblyName is required.");

        if (string.IsNullOrWhiteSpace(config.Application.AppExeRelativePath))
            errors.Add("Application.AppExeRelativePath is required.");

        if (string.IsNullOrWhiteSpace(config.Installer.DefaultInstallPath))
            errors.Add("Installer.DefaultInstallPath is required.");

        if (string.IsNullOrWhiteSpace(config.Installer.RegistryKeyName))
            errors.Add("Installer.RegistryKeyName is required.");

        if (string.IsNullOrWhiteSpace(config.Assets.AppZip))
            errors.Add("Assets.AppZip is required.");

        if (string.IsNullOrWhiteSpace(config.Shortcuts.Name))
            errors.Add("Shortcuts.Name is required.");

        // A disabled protocol may leave its name blank without error.
        if (config.Protocol.Enabled && string.IsNullOrWhiteSpace(config.Protocol.Name))
            errors.Add("Protocol.Name is required when Protocol is enabled.");

        if (config.ContextMenuDll.Enabled && string.IsNullOrWhiteSpace(config.ContextMenuDll.RelativePath))
            errors.Add("ContextMenuDll.RelativePath is required when ContextMenuDll is enabled.");

        if (string.IsNullOrWhiteSpace(config.Strings.WindowTitle))
            errors.Add("Strings.WindowTitle is required.");

        if (string.IsNullOrWhiteSpace(config.Strings.WelcomeHeading))
            errors.Add("Strings.WelcomeHeading is required.");

        // A blank Mode is not reported here, although it then matches neither mode flag on
        // BrandConfig; values are compared without regard to case, so "Updater" is accepted.
        if (!string.IsNullOrWhiteSpace(config.Mode)
            && !config.Mode.Equals("installer", StringComparison.OrdinalIgnoreCase)
            && !config.Mode.Equals("updater", StringComparison.OrdinalIgnoreCase))
            errors.Add($"Mode '{config.Mode}' is not recognized. Expected 'installer' or 'updater'.");

        return errors;
    }
}
