/*
 * Holds one product's branding settings in nested sections, each with defaults, and turns their
 * placeholder templates into concrete text and paths. ResolveTemplate fills the {company}, {app},
 * {version} and {displayName} tokens from the Company and Application sections, and fills
 * {installPath} only when a path is passed. ResolveInstallPath builds the default install folder
 * and expands environment variables. ResolveAppExePath joins an install folder with the
 * application's relative executable path. Mode picks the installer or updater flow through
 * IsInstallerMode and IsUpdaterMode.
 */
namespace BrandInstaller.Configuration;

/// <summary>
/// Every section starts as a new instance, so nested reads such as Company.Name do not meet a null
/// section unless a caller assigns one.
/// </summary>
public class BrandConfig
{
    /// <summary>
    /// A configuration that never sets Mode keeps this default and runs as the installer.
    /// </summary>
    public string Mode { get; set; } = "installer";
    public CompanyConfig Company { get; set; } = new();
    public ApplicationConfig Application { get; set; } = new();
    public AssetsConfig Assets { get; set; } = new();
    public InstallerConfig Installer { get; set; } = new();
    public UpdaterConfig Updater { get; set; } = new();
    public ProtocolConfig Protocol { get; set; } = new();
    public ShortcutsConfig Shortcuts { get; set; } = new();
    public ContextMenuDllConfig ContextMenuDll { get; set; } = new();
    public PostInstallConfig PostInstall { get; set; } = new();
    public ThemeConfig Theme { get; set; } = new();
    public StringsConfig Strings { get; set; } = new();

    /// <summary>
    /// Tokens are replaced with ordinal, case-sensitive matching, and unknown placeholders are left
    /// as typed; for example, with Application.Name "Foo" and Version "2.1", "{app} v{version}"
    /// becomes "Foo v2.1".
    /// </summary>
    public string ResolveTemplate(string template, string? installPath = null)
    {
        // Null or empty templates come back unchanged, so unset strings can be passed without a
        // separate check.
        if (string.IsNullOrEmpty(template)) return template;
        var result = template
            .Replace("{company}", Company.Name)
            .Replace("{app}", Application.Name)
            .Replace("{version}", Application.Version)
            .Replace("{displayName}", Application.DisplayName);
        // With no path given, any {installPath} token stays in the text rather than being blanked.
        if (installPath is not null)
            result = result.Replace("{installPath}", installPath);
        return result;
    }

    /// <summary>
    /// Only {company} and {app} are substituted here, before environment variables are expanded, so
    /// "%ProgramFiles%\{company}\{app}" becomes a full folder under that system directory.
    /// </summary>
    public string ResolveInstallPath()
    {
        var template = Installer.DefaultInstallPath
            .Replace("{company}", Company.Name)
            .Replace("{app}", Application.Name);
        return Environment.ExpandEnvironmentVariables(template);
    }

    public string ResolveAppExePath(string installPath)
    {
        var combined = Path.Combine(installPath, Application.AppExeRelativePath);
        // A blank install path skips GetFullPath, so the relative executable path comes back as is
        // instead of being resolved against the current working directory.
        return string.IsNullOrWhiteSpace(installPath) ? combined : Path.GetFullPath(combined);
    }

    /// <summary>
    /// Both checks ignore case. A blank or unknown Mode makes both false, and the validator rejects
    /// only unknown values that are not blank.
    /// </summary>
    public bool IsInstallerMode => Mode.Equals("installer", StringComparison.OrdinalIgnoreCase);
    public bool IsUpdaterMode => Mode.Equals("updater", StringComparison.OrdinalIgnoreCase);
}

public class CompanyConfig
{
    public string Name { get; set; } = "";
    public string Contact { get; set; } = "";
    public string Url { get; set; } = "";
}

public class ApplicationConfig
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Version { get; set; } = "";
    public string AssemblyName { get; set; } = "";
    public string AppExeRelativePath { get; set; } = "";
}

public class AssetsConfig
{
    public string Icon { get; set; } = "icon.ico";
    public string Logo { get; set; } = "logo.png";
    public string License { get; set; } = "license.txt";
    public string AppZip { get; set; } = "app-files.zip";
}

public class InstallerConfig
{
    public string DefaultInstallPath { get; set; } = "";
    public string RegistryKeyName { get; set; } = "";
    public int EstimatedSizeKB { get; set; }
    public string InstallerSubfolder { get; set; } = "Installer";
    public string InstallerExeName { get; set; } = "installer.exe";
}

public class UpdaterConfig
{
    public List<string> PreserveFolders { get; set; } = new() { "data", "cache" };
    public bool LaunchAppAfterUpdate { get; set; } = true;
    public string AgentHostUrl { get; set; } = "http://localhost:29123";
    public List<string> ProcessNames { get; set; } = new();
    public string AgentProcessName { get; set; } = "BelneniaAgent";
    public List<string> ShellExtensionFiles { get; set; } = new();
}

public class ProtocolConfig
{
    public bool Enabled { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
}

public class ShortcutsConfig
{
    public string Name { get; set; } = "";
    public bool Desktop { get; set; } = true;
    public bool StartMenu { get; set; } = true;
    public bool Startup { get; set; } = true;
}

public class ContextMenuDllConfig
{
    public bool Enabled { get; set; }
    public string RelativePath { get; set; } = "";
}

public class PostInstallConfig
{
    public bool Enabled { get; set; }
    public string OpenUrl { get; set; } = "";
}

public class ThemeConfig
{
    public string PrimaryColor { get; set; } = "#FF6A00";
    public string AccentColor { get; set; } = "#FF8C00";
    public string BackgroundColor { get; set; } = "#FFFFFF";
    public string SidebarColor { get; set; } = "#1A1A2E";
    public string SidebarTextColor { get; set; } = "#FFFFFF";
    public string TextColor { get; set; } = "#333333";
    public string SuccessColor { get; set; } = "#4CAF50";
    public string ErrorColor { get; set; } = "#F44336";
    public int HeaderFontSize { get; set; } = 22;
    public int BodyFontSize { get; set; } = 13;
}

/// <summary>
/// Holds the text for each page and dialog. Most entries default to empty and are meant to come
/// from configuration, but the validator requires only WindowTitle and WelcomeHeading.
/// </summary>
public class StringsConfig
{
    // Chrome / window
    public string WindowTitle { get; set; } = "";

    // Welcome page
    public string WelcomeHeading { get; set; } = "";
    public string WelcomeBody { get; set; } = "";

    // License page
    public string LicenseHeading { get; set; } = "";
    public string LicensePrompt { get; set; } = "";
    public string LicenseAcceptText { get; set; } = "";

    // Install path page
    public string InstallPathHeading { get; set; } = "";
    public string InstallPathBody { get; set; } = "";
    public string InstallPathBrowseButton { get; set; } = "Browse...";

    // Progress page
    public string ProgressHeading { get; set; } = "";
    public List<string> ProgressSteps { get; set; } = new();

    // Completion page
    public string CompletionHeading { get; set; } = "";
    public string CompletionBody { get; set; } = "";

    // Already-installed dialog
    public string AlreadyInstalledTitle { get; set; } = "";
    public string AlreadyInstalledMessage { get; set; } = "";
    public string AlreadyInstalledConfirm { get; set; } = "Yes, Reinstall";
    public string AlreadyInstalledCancel { get; set; } = "Cancel";

    // Update flow
    public string UpdateHeading { get; set; } = "";
    public string UpdateBody { get; set; } = "";
    public string UpdateProgressHeading { get; set; } = "";
    public string UpdateCompletionHeading { get; set; } = "";
    public string UpdateCompletionBody { get; set; } = "";
    /// <summary>
    /// {displayName} is one of the tokens ResolveTemplate substitutes.
    /// </summary>
    public string UpdateWaitingStep { get; set; } = "Waiting for {displayName} to close...";
    /// <summary>
    /// {installedVersion} is not among the tokens ResolveTemplate replaces, so this text needs its
    /// own substitution.
    /// </summary>
    public string UpdateInstalledVersionNote { get; set; } = "Currently installed: v{installedVersion}";

    // Both modes
    public string SlowStepNote { get; set; } = "This can take a minute.";

    // Uninstall flow
    public string UninstallHeading { get; set; } = "";
    public string UninstallBody { get; set; } = "";
    public string UninstallButton { get; set; } = "Uninstall";
    public string RemoveLocalDataLabel { get; set; } = "";
    public string UninstallSuccess { get; set; } = "";
    public List<string> UninstallProgressSteps { get; set; } = new();
    public string UninstallRestartNote { get; set; } =
        "Some files are still in use and will be removed the next time Windows starts.";
    public string UninstallExplorerRestartNote { get; set; } =
        "Windows Explorer could not be restarted. Sign out and back in to finish.";

    // Buttons
    public string CancelButton { get; set; } = "Cancel";
    public string NextButton { get; set; } = "Next";
    public string BackButton { get; set; } = "Back";
    public string FinishButton { get; set; } = "Finish";
    public string ErrorTitle { get; set; } = "Error";
    public string RollbackMessage { get; set; } = "";
}
