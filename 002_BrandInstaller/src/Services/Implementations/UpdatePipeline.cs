/*
 * Updates an existing installation in place. It finds the install path in the registry, stops the
 * running application, extracts the embedded payload to a staging folder, and swaps the changed
 * files into the application directory. It then refreshes the registration, cleans up, and can
 * relaunch the application. ExecuteAsync runs these steps in order and advances a step index that
 * drives the progress reports. On any exception it rolls back through the journal, deletes the
 * staging folder, relaunches only after a successful rollback, and rethrows. Registration that
 * needs elevation goes to an elevated run of the same executable served by RegisterElevatedAsync.
 */
using BrandInstaller.Configuration;
using BrandInstaller.Infrastructure;
using BrandInstaller.Services.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.IO;

namespace BrandInstaller.Services.Implementations;

/// <summary>
/// Orchestrates <c>BrandInstaller --update</c>: replaces the installed application's binaries with a
/// newer version while leaving the installation directory itself untouched.
///
/// The update is leaner than <see cref="InstallerPipeline"/>: it runs unelevated, and the shell
/// extension is re-registered through the elevated <c>--register-shell-extension</c> self-invocation
/// only when it changed.
/// </summary>
public class UpdatePipeline : IUpdatePipeline
{
    private readonly BrandConfig _config;
    private readonly IFileExtractionService _fileExtraction;
    private readonly IFileReplacementService _fileReplacement;
    private readonly IAppShutdownService _appShutdown;
    private readonly IRegistryService _registry;
    private readonly IProtocolRegistrationService _protocolRegistration;
    private readonly IDllRegistrationService _dllRegistration;
    private readonly IProcessLauncherService _processLauncher;
    private readonly IExplorerRestartService _explorer;
    private readonly IFileCleanupService _fileCleanup;
    /// <summary>
    /// ExecuteAsync calls only this journal's rollback, and only from its catch block.
    /// </summary>
    private readonly IRollbackJournal _journal;
    private readonly ILogger<UpdatePipeline> _logger;

    public UpdatePipeline(
        BrandConfig config,
        IFileExtractionService fileExtraction,
        IFileReplacementService fileReplacement,
        IAppShutdownService appShutdown,
        IRegistryService registry,
        IProtocolRegistrationService protocolRegistration,
        IDllRegistrationService dllRegistration,
        IProcessLauncherService processLauncher,
        IExplorerRestartService explorer,
        IFileCleanupService fileCleanup,
        IRollbackJournal journal,
        ILogger<UpdatePipeline> logger)
    {
        _config = config;
        _fileExtraction = fileExtraction;
        _fileReplacement = fileReplacement;
        _appShutdown = appShutdown;
        _registry = registry;
        _protocolRegistration = protocolRegistration;
        _dllRegistration = dllRegistration;
        _processLauncher = processLauncher;
        _explorer = explorer;
        _fileCleanup = fileCleanup;
        _journal = journal;
        _logger = logger;
    }

    public async Task ExecuteAsync(IProgress<InstallProgress> progress, CancellationToken ct = default)
    {
        // The step captions. Their count is the denominator of the percent computed in ReportStep,
        // so stepIndex advances once per announced step.
        var steps = _config.Strings.ProgressSteps;
        var stepIndex = 0;
        // Both start empty so the catch block can run whatever step failed: DeleteStaging ignores
        // an empty path, and RelaunchAppAsync skips an empty executable path.
        var stagingRoot = string.Empty;
        var appExePath = string.Empty;

        try
        {
            // Announces step 0 at 0 percent before any work, so the first caption shows while the
            // registry is read.
            ReportStep(progress, stepIndex, steps);

            // ---------------------------------------------------------------
            // Step 0: Find the existing installation and derive the application
            // directory to update.
            // ---------------------------------------------------------------
            var installPath = _registry.ReadInstallPathFromRegistry();
            // A missing registry value and a value pointing at a folder that no longer exists are
            // both treated as not installed.
            if (string.IsNullOrWhiteSpace(installPath) || !Directory.Exists(installPath))
            {
                throw new PipelineException(
                    ExitCodes.AppNotInstalled,
                    _config.Application.DisplayName + " is not installed on this computer. Run the full installer instead.");
            }

            // The application directory is installPath plus the application name; for example,
            // C:\Apps\Brand with name App gives C:\Apps\Brand\App. The staging folder sits
            // directly under installPath instead.
            var appDir = Path.Combine(installPath, _config.Application.Name);
            appExePath = _config.ResolveAppExePath(installPath);
            _logger.LogInformation("Update target: {AppDir}", appDir);

            // A previous update may have left .old backups of locked files; sweep the ones that have
            // become unlocked since.
            _fileReplacement.SweepSupersededFiles(appDir);
            // Each ReportStep with ++stepIndex announces the step about to run. Step 1 is flagged
            // indeterminate because stopping the application reports no fraction.
            ReportStep(progress, ++stepIndex, steps, indeterminate: true);

            // ---------------------------------------------------------------
            // Step 1: Stop the application (a running process holds its
            // binaries locked).
            // ---------------------------------------------------------------
            await _appShutdown.StopAsync(installPath, ct);
            ReportStep(progress, ++stepIndex, steps);

            // ---------------------------------------------------------------
            // Step 2: Extract the embedded payload to a staging directory inside
            // the installation directory, with progress.
            // ---------------------------------------------------------------
            stagingRoot = Path.Combine(installPath, ".staging-" + _config.Application.Version);
            // stagingRoot is assigned before this call, so an extraction that throws partway still
            // lets the catch block delete the partly filled folder. StepProgress captures the
            // current stepIndex value, so the extraction's fractions stay mapped to step 2.
            var stagedAppDir = await _fileExtraction.ExtractToStagingAsync(
                stagingRoot,
                StepProgress(progress, stepIndex, steps),
                ct);
            ReportStep(progress, ++stepIndex, steps);

            // ---------------------------------------------------------------
            // Step 3: Detect whether the shell extension changed, then swap
            // the changed files in.
            // ---------------------------------------------------------------
            var shellExtensionChanged = await HasShellExtensionChangedAsync(stagedAppDir, appDir, ct);
            // The shell-extension comparison above must run before this replacement. Afterwards
            // the live files would match the staged ones, and the change would go unseen.
            var result = await _fileReplacement.ReplaceAsync(
                stagedAppDir,
                appDir,
                _config.Updater.PreserveFolders,
                StepProgress(progress, stepIndex, steps),
                ct);
            // Step 4 is shown as indeterminate only when the shell extension changed, because only
            // then does it wait on an elevated child process.
            ReportStep(progress, ++stepIndex, steps, indeterminate: shellExtensionChanged);

            // ---------------------------------------------------------------
            // Step 4: Make the registration match what was just installed.
            // ---------------------------------------------------------------
            await UpdateRegistrationAsync(installPath, shellExtensionChanged, ct);
            ReportStep(progress, ++stepIndex, steps);

            // ---------------------------------------------------------------
            // Step 5: Remove the staging payload and sweep superseded .old backups.
            // ---------------------------------------------------------------
            DeleteStaging(stagingRoot);
            // Swept a second time because the replacement in step 3 can leave new .old backups.
            // Those still locked are handled in RefreshExplorerAsync.
            _fileReplacement.SweepSupersededFiles(appDir);
            ReportStep(progress, ++stepIndex, steps, indeterminate: true);

            // ---------------------------------------------------------------
            // Step 6: Restart Explorer only when needed — when the shell extension
            // changed or when locked backups need releasing.
            // ---------------------------------------------------------------
            await RefreshExplorerAsync(appDir, shellExtensionChanged, ct);
            ReportStep(progress, ++stepIndex, steps);

            // ---------------------------------------------------------------
            // Step 7: Relaunch the application if configured to do so.
            // ---------------------------------------------------------------
            if (_config.Updater.LaunchAppAfterUpdate)
            {
                // RelaunchAppAsync logs and returns if the executable is missing, and swallows
                // launch errors, so this cannot fail a finished update.
                await RelaunchAppAsync(appExePath);
            }

            // stepIndex moves past the last executed step. The completion report below uses
            // steps.Count - 1 instead, clamped to 0 when there are no captions, together with 100
            // percent and the last caption or "Complete".
            stepIndex++;
            _logger.LogInformation(
                "Update to {Version} complete ({Count} file(s) replaced).",
                _config.Application.Version, result.ChangedFiles.Count);
            progress.Report(new InstallProgress(
                100,
                steps.Count > 0 ? _config.ResolveTemplate(steps[^1]) : "Complete",
                Math.Max(steps.Count - 1, 0),
                IsComplete: true,
                Indeterminate: false));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Update failed at step {StepIndex}. Rolling back.", stepIndex);
            // CancellationToken.None is used so that a cancellation which caused the failure
            // cannot also stop the rollback.
            var rolledBack = await _journal.RollbackAllAsync(CancellationToken.None);
            DeleteStaging(stagingRoot);
            // The application is relaunched only when the rollback reports success, that is, when
            // the previous files are back in place.
            if (!rolledBack)
            {
                _logger.LogError("The rollback did not finish; leaving the application closed.");
            }
            else if (_config.Updater.LaunchAppAfterUpdate)
            {
                await RelaunchAppAsync(appExePath);
            }

            // A bare throw rethrows the original exception with its stack trace, so the caller
            // still sees the failure after cleanup.
            throw;
        }
    }

    // ------------------------------------------------------------------
    // Callback of the elevated self-invocation
    // ------------------------------------------------------------------

    // Re-registers the context menu DLL, a stale protocol handler and the uninstall entry.
    // Runs in the elevated self-invocation.
    public async Task<int> RegisterElevatedAsync(string installPath, CancellationToken ct = default)
    {
        // Every exception becomes the InstallFailed exit code instead of propagating.
        // UpdateRegistrationAsync in the unelevated parent reads only this exit code and treats
        // anything other than Success as failure.
        try
        {
            if (_config.ContextMenuDll.Enabled)
            {
                var dllPath = Path.Combine(installPath, _config.ContextMenuDll.RelativePath);
                // A missing DLL is logged and skipped rather than failing, so the protocol and
                // uninstall entries are still written.
                if (File.Exists(dllPath))
                {
                    await _dllRegistration.RegisterAsync(dllPath, ct);
                }
                else
                {
                    _logger.LogWarning("Context menu DLL not found, skipping registration: {DllPath}", dllPath);
                }
            }

            // The protocol handler only needs rewriting when it doesn't already point at this installation.
            var appExePath = _config.ResolveAppExePath(installPath);
            if (_config.Protocol.Enabled && IsProtocolStale(_config.Protocol.Name, appExePath))
            {
                _protocolRegistration.Register(_config.Protocol.Name, appExePath, _config.Protocol.Description);
            }

            // The uninstall entry is rewritten on every elevated call, whether or not anything
            // else changed.
            _registry.CreateUninstallEntry(installPath);

            // Schedule superseded backups that are still locked for removal on reboot.
            ScheduleLeftoverBackups(Path.Combine(installPath, _config.Application.Name));

            return (int)ExitCodes.Success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Elevated registration failed for {InstallPath}.", installPath);
            return (int)ExitCodes.InstallFailed;
        }
    }

    // ------------------------------------------------------------------
    // Steps 3–4 helpers
    // ------------------------------------------------------------------

    private async Task<bool> HasShellExtensionChangedAsync(string stagedAppDir, string appDir, CancellationToken ct)
    {
        // Returns true on the first differing file. Files missing from the payload are skipped, so
        // an empty list, or a payload lacking every listed file, counts as unchanged.
        foreach (var relativePath in _config.Updater.ShellExtensionFiles)
        {
            // For example, with application name App, App/ext/Menu.dll becomes ext\Menu.dll on
            // Windows, which is then joined to both the staged and the live application directory.
            var fileRelative = ToAppRelativePath(relativePath);
            var stagedPath = Path.Combine(stagedAppDir, fileRelative);
            var livePath = Path.Combine(appDir, fileRelative);

            if (!File.Exists(stagedPath))
            {
                _logger.LogWarning("Shell extension file missing from the payload: {Path}", relativePath);
                continue;
            }

            if (await _fileReplacement.HasFileChangedAsync(stagedPath, livePath, ct))
            {
                _logger.LogInformation("Shell extension file differs: {Path}", relativePath);
                return true;
            }
        }

        return false;
    }

    private async Task UpdateRegistrationAsync(string installPath, bool shellExtensionChanged, CancellationToken ct)
    {
        var appExePath = _config.ResolveAppExePath(installPath);

        // Used only in the unelevated branch. The elevated run repeats its own staleness check in
        // RegisterElevatedAsync.
        var needsProtocolRefresh = _config.Protocol.Enabled && IsProtocolStale(_config.Protocol.Name, appExePath);
        if (shellExtensionChanged)
        {
            // HKLM entries can't be written by this (unelevated) process: re-register in an elevated
            // self-invocation. Exit code 0 means the registration succeeded.
            var arguments = $"--register-shell-extension \"{installPath}\"";
            var exitCode = await _processLauncher.RunSelfElevatedAsync(arguments, ct);
            // On success, the elevated run has also written the protocol and uninstall entries, so
            // nothing is left to do here. Any other exit code only logs a warning before the
            // method ends.
            if (exitCode == (int)ExitCodes.Success)
            {
                return;
            }

            _logger.LogWarning(
                "Elevated registration did not complete (exit code {ExitCode}). The shell extension keeps its previous registration until the next restart.",
                exitCode);
        }
        else
        {
            // Shell extension unchanged: refresh what this process is allowed to write.
            if (needsProtocolRefresh)
            {
                TryUnelevated("protocol registration", () => _protocolRegistration.Register(
                    _config.Protocol.Name, appExePath, _config.Protocol.Description));
            }

            TryUnelevated("uninstall registry entry", () => _registry.CreateUninstallEntry(installPath));
        }
    }

    /// <summary>
    /// Access-denied and security errors are expected from an unelevated process and are logged at
    /// Information level. Any other error is logged as a warning. Neither stops the update.
    /// </summary>
    private void TryUnelevated(string description, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            _logger.LogInformation("Skipped refreshing the {Description}: needs elevation.", description);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to refresh the {Description}.", description);
        }
    }

    private bool IsProtocolStale(string protocolName, string appExePath)
    {
        try
        {
            // Reads the default value of HKCR\<name>\shell\open\command and counts the handler as
            // current when that command line contains the executable path, ignoring case. For
            // example, "C:\X\app.exe" "%1" contains C:\X\app.exe and is current. A missing key or
            // value counts as stale.
            using var classesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default);
            using var key = classesRoot.OpenSubKey($@"{protocolName}\shell\open\command");
            var existing = key?.GetValue(string.Empty) as string;
            return existing is null || !existing.Contains(appExePath, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // A read failure counts as stale, so the handler is rewritten rather than left
            // possibly pointing elsewhere.
            _logger.LogWarning(ex, "Could not read the '{Protocol}' handler; assuming it needs a refresh.", protocolName);
            return true;
        }
    }

    private async Task RefreshExplorerAsync(string appDir, bool shellExtensionChanged, CancellationToken ct)
    {
        // Explorer is restarted only when the shell extension changed or .old backups remain after
        // the earlier sweeps.
        var backups = _fileReplacement.FindSupersededFiles(appDir);
        if (!shellExtensionChanged && backups.Count == 0)
        {
            _logger.LogInformation("Shell extension unchanged and no locked backups; Explorer left running.");
            return;
        }

        var reason = shellExtensionChanged
            ? "loading the updated shell extension"
            : $"releasing {backups.Count} superseded file(s)";
        // A failed restart is logged but does not fail the update; the sweep below still runs.
        if (!await _explorer.RestartExplorerAsync(reason, ct))
        {
            _logger.LogError("Windows Explorer could not be restarted after being stopped; the user may need to sign out and back in.");
        }

        // Sweeps again after the restart, when files Explorer held may be unlocked. Whatever
        // remains afterwards is only reported.
        _fileReplacement.SweepSupersededFiles(appDir);

        var remaining = _fileReplacement.FindSupersededFiles(appDir);
        if (remaining.Count > 0)
        {
            _logger.LogInformation(
                "{Count} superseded file(s) still held open by another process; the next update or restart removes them.",
                remaining.Count);
        }
    }

    /// <summary>
    /// Sweeps .old backups and schedules the ones that are still locked for deletion on reboot.
    /// </summary>
    private void ScheduleLeftoverBackups(string appDir)
    {
        try
        {
            // The same sweep-then-find sequence as RefreshExplorerAsync, but leftovers are
            // scheduled for deletion on reboot. Failures are only logged, so registration still
            // returns Success.
            _fileReplacement.SweepSupersededFiles(appDir);
            foreach (var backup in _fileReplacement.FindSupersededFiles(appDir))
            {
                _fileCleanup.ScheduleDeleteOnReboot(backup);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not schedule leftover backups for removal.");
        }
    }

    // ------------------------------------------------------------------
    // Step 7 helpers
    // ------------------------------------------------------------------

    private async Task RelaunchAppAsync(string appExePath)
    {
        // Covers the catch path when the failure came before appExePath was set, and a rollback
        // that left no executable behind.
        if (string.IsNullOrEmpty(appExePath) || !File.Exists(appExePath))
        {
            _logger.LogWarning("Not relaunching: no application executable at '{ExePath}'.", appExePath);
            return;
        }

        _logger.LogInformation("Relaunching application: {ExePath}", appExePath);
        try
        {
            // A launch failure is only logged. When called from the catch block, it cannot replace
            // the original exception that is about to be rethrown.
            await _processLauncher.LaunchAppAsUserAsync(appExePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to relaunch the application after the update.");
        }
    }

    // ------------------------------------------------------------------
    // Shared helpers
    // ------------------------------------------------------------------

    private void DeleteStaging(string stagingRoot)
    {
        // Returns quietly for an empty path (failure before step 2) or an already removed folder,
        // so both the success path and the catch block can call it.
        if (string.IsNullOrEmpty(stagingRoot) || !Directory.Exists(stagingRoot)) return;
        try
        {
            Directory.Delete(stagingRoot, recursive: true);
            _logger.LogDebug("Removed staging directory: {Staging}", stagingRoot);
        }
        catch (System.Exception ex)
        {
            _logger.LogWarning(ex, "Failed to remove staging directory: {Staging}", stagingRoot);
        }
    }

    /// <summary>
    /// The shell-extension path list uses install-root-relative paths; strip the application
    /// directory name to get a path relative to the application directory.
    /// </summary>
    private string ToAppRelativePath(string installRootRelativePath)
    {
        // The prefix match ignores case. Paths that do not start with the application name are
        // returned unchanged, with only their separators normalized.
        var normalized = installRootRelativePath.Replace('/', Path.DirectorySeparatorChar);
        var prefix = _config.Application.Name + Path.DirectorySeparatorChar;
        return normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? normalized[prefix.Length..]
            : normalized;
    }

    private void ReportStep(
        IProgress<InstallProgress> progress,
        int stepIndex,
        List<string> steps,
        double withinStep = 0.0,
        bool indeterminate = false)
    {
        var totalSteps = steps.Count > 0 ? steps.Count : 1;
        // The percent is (stepIndex + clamped fraction) / total * 100, truncated. For example,
        // with 8 captions, step 2 at fraction 0.5 gives 2.5 / 8 * 100 = 31.25, reported as 31.
        // With no captions the total is 1, which avoids dividing by zero.
        var percent = (int)(((stepIndex + Math.Clamp(withinStep, 0.0, 1.0)) / totalSteps) * 100.0);
        // A step index past the caption list gets an empty message instead of an index error.
        var message = stepIndex < steps.Count ? _config.ResolveTemplate(steps[stepIndex]) : string.Empty;
        progress.Report(new InstallProgress(percent, message, stepIndex, IsComplete: false, Indeterminate: indeterminate));
    }

    // Maps a within-step fraction (0..1) from e.g. ExtractToStagingAsync into the overall percent.
    private IProgress<double> StepProgress(
        IProgress<InstallProgress> progress,
        int stepIndex,
        List<string> steps) =>
        new StepProgressReporter(fraction => ReportStep(progress, stepIndex, steps, fraction));
}
