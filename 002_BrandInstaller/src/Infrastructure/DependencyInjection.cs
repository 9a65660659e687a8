/*
 * Builds the service container for one run from the loaded BrandConfig. It registers the config
 * itself, file logging, the log location, the operation services, the three pipelines and the page
 * view models. The rollback journal is the only service registered as a singleton, so everything
 * resolved from the same provider shares one journal.
 */
using System.IO;
using BrandInstaller.Configuration;
using BrandInstaller.Logging;
using BrandInstaller.Services.Implementations;
using BrandInstaller.Services.Interfaces;
using BrandInstaller.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BrandInstaller.Infrastructure;

public static class DependencyInjection
{
    public static IServiceProvider Configure(BrandConfig brandConfig, string? logFileNameOverride = null)
    {
        var services = new ServiceCollection();

        // The same config instance is handed to every service that asks for BrandConfig.
        services.AddSingleton(brandConfig);

        // Logs go to a folder named after the assembly inside the user's temp directory.
        var logDirectory = Path.Combine(Path.GetTempPath(), brandConfig.Application.AssemblyName);
        // An explicit file name wins; otherwise updater mode writes update.log, and any other mode
        // writes install.log.
        var logFileName = logFileNameOverride
                          ?? (brandConfig.IsUpdaterMode ? "update.log" : "install.log");

        services.AddLogging(builder =>
        {
            builder.SetMinimumLevel(LogLevel.Debug);
            builder.AddProvider(new FileLoggerProvider(logDirectory, logFileName));
        });

        // Registered so other code can find the log folder and full log path without rebuilding
        // them.
        services.AddSingleton(new LogFileLocation(logDirectory, Path.Combine(logDirectory, logFileName)));

        services.AddTransient<IFileExtractionService, FileExtractionService>();
        services.AddTransient<IInstallerCopyService, InstallerCopyService>();
        services.AddTransient<IRegistryService, RegistryService>();
        services.AddTransient<IProtocolRegistrationService, ProtocolRegistrationService>();
        services.AddTransient<IShortcutService, ShortcutService>();
        services.AddTransient<IDllRegistrationService, DllRegistrationService>();
        services.AddTransient<IProcessLauncherService, ProcessLauncherService>();
        services.AddTransient<IAppShutdownService, AppShutdownService>();
        services.AddTransient<IFileReplacementService, FileReplacementService>();
        services.AddTransient<IExplorerRestartService, ExplorerRestartService>();
        services.AddTransient<IFileCleanupService, FileCleanupService>();
        services.AddTransient<ISyncRootCleanupService, SyncRootCleanupService>();

        // A singleton, so steps recorded by one pipeline or service are visible to any other
        // resolved from this provider.
        services.AddSingleton<IRollbackJournal, RollbackJournal>();

        // Pipelines and view models are transient, so each resolution gets a fresh instance.
        services.AddTransient<IInstallationPipeline, InstallationPipeline>();
        services.AddTransient<IUpdatePipeline, UpdatePipeline>();
        services.AddTransient<IUninstallationPipeline, UninstallationPipeline>();

        services.AddTransient<MainWindowViewModel>();
        services.AddTransient<WelcomePageViewModel>();
        services.AddTransient<LicensePageViewModel>();
        services.AddTransient<InstallPathPageViewModel>();
        services.AddTransient<ProgressPageViewModel>();
        services.AddTransient<CompletionPageViewModel>();
        services.AddTransient<UninstallPageViewModel>();

        return services.BuildServiceProvider();
    }
}
