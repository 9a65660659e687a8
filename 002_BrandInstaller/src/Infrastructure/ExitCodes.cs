namespace BrandInstaller.Infrastructure;

/// <summary>
/// Process exit codes; callers read these numbers, so existing values must not be renumbered.
/// </summary>
public enum ExitCodes
{
    Success = 0,
    AlreadyRunning = 1,
    ConfigError = 2,
    InstallFailed = 3,
    InstallRolledBack = 4,
    UninstallFailed = 5,
    UserCancelled = 6,
    ElevationRequired = 7,
    AppNotInstalled = 8,
    MetadataInconsistent = 9
}

public enum InstallerMode
{
    Installer,
    /// <summary>Same value as Installer; App.xaml.cs names the install mode this way.</summary>
    Install = Installer,
    Updater,
    Uninstall
}
