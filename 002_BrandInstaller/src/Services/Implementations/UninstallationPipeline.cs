/*
 * Reads the install path from the registry and stops with ExitCodes.AppNotInstalled when there is
 * none. Otherwise it runs five phases in order, reporting each one before it starts. No journal is
 * kept, so nothing here can be rolled back. Files are removed in two passes, first the application
 * folder and then the install root, with locked files renamed aside. Every item left for a reboot
 * goes into one list, which is returned with a flag telling whether an Explorer restart failed.
 * The uninstall entry is removed last.
 */
using System.IO;
using BrandInstaller.Configuration;
using BrandInstaller.Infrastructure;
using BrandInstaller.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace BrandInstaller.Services.Implementations;

/// <summary>
/// Orchestrates the uninstall: stop the app, remove shortcuts, shell extension, protocol handler and
/// sync roots, delete the files (keeping the preserved data folders unless asked otherwise) and the
/// uninstall entry. Files still in use, such as the running uninstaller itself, are scheduled for
/// removal at the next reboot.
/// </summary>
public class UninstallationPipeline : IUninstallationPipeline
{
    /// <summary>
    /// Phases are 0 to 4; Report(progress, 4) shows 80 percent, and the closing report sends 100.
    /// </summary>
    private const int PhaseCount = 5;

    private readonly BrandConfig _config;
    private readonly IAppShutdownService _appShutdown;
    private readonly IRegistryService _registry;
    private readonly IProtocolRegistrationService _protocolRegistration;
    private readonly IDllRegistrationService _dllRegistration;
    private readonly IShortcutService _shortcuts;
    private readonly IExplorerRestartService _explorer;
    private readonly IFileCleanupService _fileCleanup;
    private readonly ISyncRootCleanupService _syncRootCleanup;
    private readonly ILogger<UninstallationPipeline> _logger;

    public UninstallationPipeline(
        BrandConfig config,
        IAppShutdownService appShutdown,
        IRegistryService registry,
        IProtocolRegistrationService protocolRegistration,
        IDllRegistrationService dllRegistration,
        IShortcutService shortcuts,
        IExplorerRestartService explorer,
        IFileCleanupService fileCleanup,
        ISyncRootCleanupService syncRootCleanup,
        ILogger<UninstallationPipeline> logger)
    {
        _config = config;
        _appShutdown = appShutdown;
        _registry = registry;
        _protocolRegistration = protocolRegistration;
        _dllRegistration = dllRegistration;
        _shortcuts = shortcuts;
        _explorer = explorer;
        _fileCleanup = fileCleanup;
        _syncRootCleanup = syncRootCleanup;
        _logger = logger;
    }

    public async Task<UninstallResult> ExecuteAsync(bool removeLocalData, IProgress<InstallProgress> progress, CancellationToken ct = default)
    {
        // A missing, empty or whitespace path all count as not installed.
        var installPath = _registry.ReadInstallPathFromRegistry();
        if (string.IsNullOrWhiteSpace(installPath))
        {
            throw new PipelineException(ExitCodes.AppNotInstalled,
                _config.Application.DisplayName + " is not installed on this computer.");
        }

        var appDir = Path.Combine(installPath, _config.Application.Name);
        // Collects every path that is deleted only at the next reboot.
        var pending = new List<string>();
        var shellRestartFailed = false;
        _logger.LogInformation("Uninstalling from {InstallPath} (remove local data: {RemoveLocalData})", installPath, removeLocalData);

        Report(progress, 0);
        await _appShutdown.StopAsync(installPath, ct);

        Report(progress, 1);
        _shortcuts.DeleteShortcutsByConfig(_config.Shortcuts);
        if (_config.ContextMenuDll.Enabled)
        {
            var dllPath = Path.Combine(installPath, _config.ContextMenuDll.RelativePath);
            await _dllRegistration.UnregisterAsync(dllPath, ct);
            // Explorer keeps an unregistered extension loaded until it restarts.
            if (_explorer.IsDirectoryLoadedByExplorer(installPath)
                && !await _explorer.RestartExplorerAsync("releasing the shell extension", ct))
            {
                // Set only when Explorer had the install folder loaded and the restart reported
                // failure; the uninstall still continues.
                shellRestartFailed = true;
            }
        }

        Report(progress, 2);
        if (_config.Protocol.Enabled)
        {
            _protocolRegistration.Unregister(_config.Protocol.Name);
        }
        // Runs whether or not the protocol is enabled.
        _syncRootCleanup.RemoveSyncRootsUnder(installPath);

        Report(progress, 3);
        // The application folder keeps its preserved data folders unless asked to remove them; the
        // install root then keeps that folder, and the running uninstaller is left for the reboot.
        var appResult = await _fileCleanup.DeleteDirectoryAsync(appDir,
            removeLocalData ? null : _config.Updater.PreserveFolders, renameLockedAside: true, ct: ct);
        // Read before the root pass so that pass can skip the running uninstaller.
        var self = Environment.ProcessPath;
        // When data is kept, the application folder's name is the preserve list, so the root pass
        // leaves the folder that still holds the preserved data; null removes everything.
        var rootResult = await _fileCleanup.DeleteDirectoryAsync(installPath,
            removeLocalData ? null : new[] { _config.Application.Name }, skipFile: self, renameLockedAside: true, ct: ct);
        pending.AddRange(appResult.PendingReboot);
        pending.AddRange(rootResult.PendingReboot);
        // The uninstaller is scheduled first and its folder after it, because a folder is deleted
        // at reboot only once it is empty.
        if (self is not null && self.StartsWith(installPath, StringComparison.OrdinalIgnoreCase)
            && _fileCleanup.ScheduleDeleteOnReboot(self))
        {
            pending.Add(self);
            var selfDir = Path.GetDirectoryName(self);
            if (selfDir is not null && _fileCleanup.ScheduleDeleteOnReboot(selfDir))
                pending.Add(selfDir);
            // The install root is scheduled only when local data goes too, since otherwise it
            // still holds the kept application folder.
            if (removeLocalData && _fileCleanup.ScheduleDeleteOnReboot(installPath))
                pending.Add(installPath);
        }

        Report(progress, 4);
        _registry.RemoveUninstallEntry();

        // Built directly rather than through Report, which would give 4 * 100 / 5 = 80.
        progress.Report(new InstallProgress(100, Message(PhaseCount - 1), PhaseCount - 1, IsComplete: true));
        _logger.LogInformation("Uninstall complete; {Count} item(s) wait for a reboot.", pending.Count);
        return new UninstallResult(pending, shellRestartFailed);
    }

    /// <summary>
    /// Integer arithmetic: phase 3 gives 300 / 5 = 60.
    /// </summary>
    private void Report(IProgress<InstallProgress> progress, int phase) =>
        progress.Report(new InstallProgress(phase * 100 / PhaseCount, Message(phase), phase));

    private string Message(int phase)
    {
        var steps = _config.Strings.UninstallProgressSteps;
        // A phase beyond the configured steps gets an empty message.
        return phase < steps.Count ? _config.ResolveTemplate(steps[phase]) : string.Empty;
    }
}
