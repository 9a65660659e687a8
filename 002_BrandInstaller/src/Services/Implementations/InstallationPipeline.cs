/*
 * Runs five phases in a fixed order: stop the running app, extract, copy the installer, register,
 * and create shortcuts. After every side effect except the shutdown, it records an undo action in
 * the shared rollback journal, so RollbackAsync can later reverse whatever finished. The phase
 * counter drives both the progress reports and the failure log. Any failure other than
 * cancellation or an existing PipelineException is logged with its phase and rethrown as a
 * PipelineException with ExitCodes.InstallFailed.
 */
using System.IO;
using BrandInstaller.Configuration;
using BrandInstaller.Infrastructure;
using BrandInstaller.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace BrandInstaller.Services.Implementations;

/// <summary>
/// Orchestrates a fresh install: stop a running copy, extract the payload, copy the installer,
/// register (uninstall entry, protocol, shell extension) and create shortcuts. Each completed step
/// records its undo in the journal; a failure is not rolled back here, the progress page offers
/// Retry or Rollback.
/// </summary>
public class InstallationPipeline : IInstallationPipeline
{
    /// <summary>
    /// Must equal the number of phases in ExecuteAsync; Report divides by it, so the last phase
    /// (index 4) reported done gives (4 + 1) / 5 * 100 = 100.
    /// </summary>
    private const int PhaseCount = 5;

    private readonly BrandConfig _config;
    private readonly IFileExtractionService _fileExtraction;
    private readonly IInstallerCopyService _installerCopy;
    private readonly IAppShutdownService _appShutdown;
    private readonly IRegistryService _registry;
    private readonly IProtocolRegistrationService _protocolRegistration;
    private readonly IDllRegistrationService _dllRegistration;
    private readonly IShortcutService _shortcuts;
    private readonly IFileCleanupService _fileCleanup;
    private readonly IRollbackJournal _journal;
    private readonly ILogger<InstallationPipeline> _logger;

    public InstallationPipeline(
        BrandConfig config,
        IFileExtractionService fileExtraction,
        IInstallerCopyService installerCopy,
        IAppShutdownService appShutdown,
        IRegistryService registry,
        IProtocolRegistrationService protocolRegistration,
        IDllRegistrationService dllRegistration,
        IShortcutService shortcuts,
        IFileCleanupService fileCleanup,
        IRollbackJournal journal,
        ILogger<InstallationPipeline> logger)
    {
        _config = config;
        _fileExtraction = fileExtraction;
        _installerCopy = installerCopy;
        _appShutdown = appShutdown;
        _registry = registry;
        _protocolRegistration = protocolRegistration;
        _dllRegistration = dllRegistration;
        _shortcuts = shortcuts;
        _fileCleanup = fileCleanup;
        _journal = journal;
        _logger = logger;
    }

    public async Task ExecuteAsync(string installPath, IProgress<InstallProgress> progress, CancellationToken ct = default)
    {
        // Advances only after a phase's done report, so a failure during the installer copy is
        // logged as phase 2.
        var phase = 0;
        try
        {
            _logger.LogInformation("Installing {App} {Version} into {InstallPath}",
                _config.Application.DisplayName, _config.Application.Version, installPath);

            // Phase 0: a running copy holds its binaries locked.
            Report(progress, phase, done: false);
            await _appShutdown.StopAsync(installPath, ct);
            // Postfix increment: the done report carries the current phase, then the counter moves
            // to the next one.
            Report(progress, phase++, done: true);

            // Phase 1: extract the payload; a folder this run created is removed on rollback.
            Report(progress, phase, done: false);
            var appDir = Path.Combine(installPath, _config.Application.Name);
            // Checked before extraction, because the folder exists afterwards either way; a folder
            // left by an earlier install is never deleted on rollback.
            var appDirExisted = Directory.Exists(appDir);
            // A fixed copy for the callback, since the lambda would otherwise see later values of
            // phase.
            var extractPhase = phase;
            await _fileExtraction.ExtractAsync(installPath,
                new StepProgressReporter(fraction => Report(progress, extractPhase, done: false, fraction)), ct);
            if (!appDirExisted)
            {
                _journal.RecordAction($"Delete {appDir}", () => _fileCleanup.DeleteDirectoryAsync(appDir));
            }
            Report(progress, phase++, done: true);

            // Phase 2: the copied installer is what the uninstall entry starts.
            Report(progress, phase, done: false);
            var installerCopy = await _installerCopy.CopyInstallerAsync(installPath, ct);
            // Recorded only after the copy returns, so a failed copy leaves no undo entry.
            _journal.RecordAction($"Delete {installerCopy}", () => _fileCleanup.DeleteFileAsync(installerCopy));
            Report(progress, phase++, done: true);

            // Phase 3: registration.
            Report(progress, phase, done: false);
            // Resolved before registration because the protocol handler and the shortcuts both
            // point at this exe.
            var appExePath = _config.ResolveAppExePath(installPath);
            _registry.CreateUninstallEntry(installPath);
            // Journal actions return a task, so synchronous undo calls end with
            // Task.CompletedTask.
            _journal.RecordAction("Remove uninstall entry", () => { _registry.RemoveUninstallEntry(); return Task.CompletedTask; });
            if (_config.Protocol.Enabled)
            {
                _protocolRegistration.Register(_config.Protocol.Name, appExePath, _config.Protocol.Description);
                _journal.RecordAction($"Unregister protocol {_config.Protocol.Name}",
                    () => { _protocolRegistration.Unregister(_config.Protocol.Name); return Task.CompletedTask; });
            }
            if (_config.ContextMenuDll.Enabled)
            {
                var dllPath = Path.Combine(installPath, _config.ContextMenuDll.RelativePath);
                await _dllRegistration.RegisterAsync(dllPath, ct);
                _journal.RecordAction($"Unregister {dllPath}", () => _dllRegistration.UnregisterAsync(dllPath));
            }
            Report(progress, phase++, done: true);

            // Phase 4: shortcuts.
            Report(progress, phase, done: false);
            var created = _shortcuts.CreateShortcuts(appExePath, _config.Shortcuts);
            _journal.RecordAction("Delete shortcuts", () => { _shortcuts.DeleteShortcuts(created); return Task.CompletedTask; });
            // No increment here: this is the last phase, and its done report already yields 100
            // percent.
            Report(progress, phase, done: true);

            _logger.LogInformation("Install complete ({Count} step(s) recorded).", _journal.CompletedStepCount);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not PipelineException)
        {
            _logger.LogError(ex, "Install failed at phase {Phase}.", phase);
            throw new PipelineException(ExitCodes.InstallFailed, ex.Message, ex);
        }
    }

    public async Task RollbackAsync(CancellationToken ct = default)
    {
        // A false result is only logged; the method still returns normally to its caller.
        if (!await _journal.RollbackAllAsync(ct))
        {
            _logger.LogError("Install rollback finished with failures.");
        }
    }

    /// <summary>
    /// Phase i is shown as step i of the configured progress steps; the percentage counts finished
    /// phases plus the fraction of the current one.
    /// </summary>
    private void Report(IProgress<InstallProgress> progress, int phase, bool done, double withinPhase = 0.0)
    {
        var steps = _config.Strings.ProgressSteps;
        // Example: phase 1 at half its work gives (1 + 0.5) / 5 * 100 = 30, and the same phase
        // done gives 40; the cast truncates, and the clamp keeps a stray fraction within its
        // phase.
        var percent = (int)((phase + (done ? 1.0 : Math.Clamp(withinPhase, 0.0, 1.0))) / PhaseCount * 100.0);
        // A phase with no configured step text shows an empty message.
        var message = phase < steps.Count ? _config.ResolveTemplate(steps[phase]) : string.Empty;
        progress.Report(new InstallProgress(percent, message, phase, IsComplete: done));
    }
}
