/*
 * Checks an update manifest chosen for the current OS and architecture, downloads a newer package
 * through SparkleUpdater, and hands it to the platform installer. CheckForUpdates must run first:
 * it stores the resolved update info under a lock, and Update reads it, records the exit callbacks
 * and starts the download in the background. Download events become AppUpdateProgress
 * notifications on a web socket group; progress reports are thinned out, and failures carry the
 * last reported counts. When the download finishes, Windows runs the downloaded .exe and calls the
 * exit callback once the updater has shown a window. macOS opens the .pkg and polls with pgrep so
 * that a cancelled install can be reported.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using TorraRix.Desktop.Services.Models;
using TorraRix.Web;
using Microsoft.Extensions.Logging;
using NetSparkleUpdater;
using NetSparkleUpdater.Configurations;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.SignatureVerifiers;

namespace TorraRix.Desktop.Services;

public class AppUpdaterService : IAppUpdaterService
{
    private const string ProductName = "Galdavio Ground Control";
    /// <summary>
    /// Stays null when no manifest URL resolves for this platform; CheckForUpdates and Update both
    /// test for that and do nothing.
    /// </summary>
    private SparkleUpdater _sparkleUpdater;
    /// <summary>
    /// Set by CheckForUpdates when the first listed update is newer than the installed version, and
    /// read by Update, so a check must come before an update. It is guarded by _updateInfoLock
    /// because the two may run on different threads.
    /// </summary>
    private UpdateInfo _updateInfo;
    /// <summary>
    /// Supplied by Update and invoked once the platform updater has taken over, so the application
    /// can exit. While it is null, exit requests are ignored.
    /// </summary>
    private Func<Task> _appExit;
    /// <summary>
    /// Lets the macOS installer watcher tell an Installer closed because the application itself is
    /// exiting from one the user dismissed.
    /// </summary>
    private Func<bool> _appExiting;
    private readonly IWebSocketGroup<Notification> _notificationWebSocketGroup;
    private readonly string _appVersion;
    private readonly ILogger _logger;
    private readonly object _updateInfoLock = new();
    /// <summary>
    /// Guards the four progress fields, which download events, failure reporting and resets touch
    /// from different threads.
    /// </summary>
    private readonly object _progressLock = new();

    // A progress report is forwarded only when its percentage changed or the
    // heartbeat interval has elapsed since the last one was sent.
    private long _lastReportedBytes;
    private long _lastReportedTotalBytes;
    /// <summary>
    /// -1 means nothing has been reported since the last reset, so a first percentage of 0 or more
    /// counts as a change.
    /// </summary>
    private int _lastReportedProgress = -1;
    /// <summary>
    /// Environment.TickCount64 milliseconds at the last forwarded report. After a reset it is 0, so
    /// the heartbeat is due at once on any machine that has been up for more than five seconds.
    /// </summary>
    private long _lastProgressSentAt;
    private static readonly TimeSpan ProgressHeartbeat = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Upper bound on waiting for the Windows updater to become idle with a window before handing
    /// over anyway.
    /// </summary>
    private static readonly TimeSpan UpdaterWindowBudget = TimeSpan.FromSeconds(90);
    /// <summary>
    /// The macOS watcher polls every MacInstallerPollInterval. It reports a cancellation if
    /// Installer is not seen within MacInstallerAppearBudget, and it stops watching once
    /// MacInstallerSessionBudget has passed.
    /// </summary>
    private static readonly TimeSpan MacInstallerAppearBudget = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan MacInstallerSessionBudget = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan MacInstallerPollInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// A regular expression for pgrep -f, which matches it against full command lines to spot a
    /// running updater bundle after Installer closes.
    /// </summary>
    private const string MacUpdaterProcessPattern = @"Updater\.app/Contents/MacOS/";
    /// <summary>
    /// Exposes the underlying updater, which is null when updates are disabled.
    /// </summary>
    public SparkleUpdater _Updater => _sparkleUpdater;

    public AppUpdaterService(
        IWebSocketGroup<Notification> notificationWebSocketGroup,
        string appVersion,
        string windowsAppcastUrl,
        string macAppcastUrl,
        string macArm64AppcastUrl,
        string macX64AppcastUrl,
        ILoggerFactory loggerFactory = null)
    {
        _appVersion = appVersion;
        _logger = loggerFactory?.CreateLogger<AppUpdaterService>();
        _notificationWebSocketGroup = notificationWebSocketGroup;

        // With no URL the constructor returns before building the updater or attaching handlers,
        // which leaves the service inert.
        var appcastUrl = ResolveAppcastUrl(windowsAppcastUrl, macAppcastUrl, macArm64AppcastUrl, macX64AppcastUrl);
        if (string.IsNullOrWhiteSpace(appcastUrl))
        {
            _logger?.LogInformation("No update manifest URL is configured for this platform; application updates are disabled");
            return;
        }

        // Signatures are checked in strict mode against the DSA public key file named here. With
        // DownloadNoInstall, the download-finished handler below is what starts the platform
        // installer, and the configuration reports appVersion as the installed version.
        _sparkleUpdater = new SparkleUpdater(
            appcastUrl,
            new DSAChecker(SecurityMode.Strict, null, "NetSparkle_DSA.pub"))
        {
            RelaunchAfterUpdate = true,
            UserInteractionMode = UserInteractionMode.DownloadNoInstall,
            Configuration = new DefaultConfiguration(new ConfiguredVersionAssemblyAccessor(appVersion, ProductName))
        };

        // Every handler is attached here, so none of them fire when updates are disabled.
        _sparkleUpdater.DownloadStarted += new DownloadEvent(_sparkleUpdater_DownloadStarted);
        _sparkleUpdater.DownloadFinished += new DownloadEvent(_sparkleUpdater_DownloadFinished);
        _sparkleUpdater.DownloadMadeProgress += new ItemDownloadProgressEvent(_sparkleUpdater_DownloadMadeProgress);
        _sparkleUpdater.DownloadHadError += new DownloadErrorEvent(_sparkleUpdater_DownloadHadError);
        _sparkleUpdater.DownloadCanceled += new DownloadEvent(_sparkleUpdater_DownloadCanceled);
        _sparkleUpdater.DownloadedFileIsCorrupt += new DownloadEvent(_sparkleUpdater_DownloadedFileIsCorrupt);
        _sparkleUpdater.InstallUpdateFailed += new InstallUpdateFailure(_sparkleUpdater_InstallUpdateFailed);
        _sparkleUpdater.PreparingToExit += new CancelEventHandler(_sparkleUpdater_PreparingToExit);
        _sparkleUpdater.UpdateCheckFinished += new UpdateCheckFinished(_sparkleUpdater_UpdateCheckFinished);
        _sparkleUpdater.UpdateDetected += new UpdateDetected(_sparkleUpdater_UpdateDetected);
        _sparkleUpdater.CloseApplication += new CloseApplication(_sparkleUpdater_CloseApplication);
    }

    // Each platform has its own manifest; macOS has one per architecture. An
    // unset architecture-specific URL falls back to the general macOS manifest.
    private static string ResolveAppcastUrl(
        string windowsAppcastUrl,
        string macAppcastUrl,
        string macArm64AppcastUrl,
        string macX64AppcastUrl)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return windowsAppcastUrl;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // Example: on an Arm64 Mac with an empty macArm64AppcastUrl, the whitespace test fails
            // and macAppcastUrl is returned. Any architecture other than X64 and Arm64 goes
            // straight to macAppcastUrl.
            var architectureSpecificUrl = RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.X64 => macX64AppcastUrl,
                Architecture.Arm64 => macArm64AppcastUrl,
                _ => null,
            };

            if (!string.IsNullOrWhiteSpace(architectureSpecificUrl))
            {
                return architectureSpecificUrl;
            }

            return macAppcastUrl;
        }

        // Linux and every other OS get null, which disables updates.
        return null;
    }

    /// <summary>
    /// Declared async void because it is an event handler; SendUpdateNotification catches its own
    /// exceptions, so none escape to the raising thread.
    /// </summary>
    private async void _sparkleUpdater_DownloadMadeProgress(object sender, AppCastItem item, ItemDownloadProgressEventArgs args)
    {
        // Drops reports whose percentage has not moved unless five seconds have passed. The socket
        // therefore sees one message per percentage step, plus a heartbeat every five seconds
        // while the download stalls.
        if (!TryRecordProgress(args.ProgressPercentage, args.BytesReceived, args.TotalBytesToReceive))
        {
            return;
        }

        await SendUpdateNotification(new
        {
            ProgressPercentage = args.ProgressPercentage,
            BytesReceived = args.BytesReceived,
            TotalBytesToReceive = args.TotalBytesToReceive
        });
    }

    /// <summary>
    /// The check and the update happen under one lock, so two concurrent reports cannot both pass
    /// for the same step. Example: 42% was last sent at tick 10000; another 42% report at tick
    /// 12000 returns false, while one at 15000 returns true and moves the timestamp.
    /// </summary>
    private bool TryRecordProgress(int progress, long bytesReceived, long totalBytesToReceive)
    {
        var now = Environment.TickCount64;

        lock (_progressLock)
        {
            var advanced = progress != _lastReportedProgress;
            var heartbeatDue = now - _lastProgressSentAt >= (long)ProgressHeartbeat.TotalMilliseconds;
            if (!advanced && !heartbeatDue)
            {
                return false;
            }

            // Bytes are stored even though only the percentage is compared, so a later failure can
            // report the last counts that were sent.
            _lastReportedProgress = progress;
            _lastReportedBytes = bytesReceived;
            _lastReportedTotalBytes = totalBytesToReceive;
            _lastProgressSentAt = now;
        }

        return true;
    }

    /// <summary>
    /// Called when a download starts and from each failure, so the next download's first report is
    /// forwarded and stale counts are not reused.
    /// </summary>
    private void ResetProgress()
    {
        lock (_progressLock)
        {
            _lastReportedProgress = -1;
            _lastReportedBytes = 0;
            _lastReportedTotalBytes = 0;
            _lastProgressSentAt = 0;
        }
    }

    // A failure notification carries the counts of the last progress report
    // along with the reason and error text.
    private async Task PublishUpdateFailure(string reason, string error)
    {
        int progressPercentage;
        long bytesReceived, totalBytesToReceive;

        lock (_progressLock)
        {
            // Clamps the -1 marker to 0, so a failure before any progress report sends 0% with
            // zero bytes.
            progressPercentage = Math.Max(_lastReportedProgress, 0);
            bytesReceived = _lastReportedBytes;
            totalBytesToReceive = _lastReportedTotalBytes;
        }

        // The reset comes after the snapshot: the notification still carries the counts, while a
        // retry starts fresh.
        ResetProgress();

        await SendUpdateNotification(new
        {
            ProgressPercentage = progressPercentage,
            BytesReceived = bytesReceived,
            TotalBytesToReceive = totalBytesToReceive,
            Failed = true,
            Reason = reason,
            Error = error
        });
    }

    /// <summary>
    /// Every update notification goes out with the AppUpdateProgress type, and consumers tell
    /// failures apart by the Failed flag in the payload. Send errors are logged and swallowed, so
    /// callers never see them.
    /// </summary>
    private async Task SendUpdateNotification(object data)
    {
        try
        {
            await _notificationWebSocketGroup.SendAsync(new Notification
            {
                Type = NotificationType.AppUpdateProgress,
                Data = data
            });
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to send the application update notification");
        }
    }

    /// <summary>
    /// Each failure handler passes a fixed reason code and a message text to the shared failure
    /// publisher.
    /// </summary>
    private async void _sparkleUpdater_DownloadHadError(AppCastItem item, string path, Exception exception)
    {
        _logger?.LogError(exception, "Downloading update {Version} failed", item?.Version);
        await PublishUpdateFailure("DownloadFailed", exception?.Message ?? "The update download failed");
    }

    private async void _sparkleUpdater_DownloadCanceled(AppCastItem item, string path)
    {
        _logger?.LogInformation("Downloading update {Version} was canceled", item?.Version);
        await PublishUpdateFailure("DownloadCanceled", "The update download was canceled");
    }

    private async void _sparkleUpdater_DownloadedFileIsCorrupt(AppCastItem item, string path)
    {
        _logger?.LogError("The downloaded update {Version} at {Path} is corrupt", item?.Version, path);
        await PublishUpdateFailure("DownloadCorrupt", "The downloaded update is corrupt");
    }

    private bool _sparkleUpdater_InstallUpdateFailed(InstallUpdateFailureReason reason, string path)
    {
        _logger?.LogError("Installing the update at {Path} failed: {Reason}", path, reason);
        // The handler is synchronous, so the notification is sent without awaiting;
        // PublishUpdateFailure's send already swallows its own errors.
        _ = PublishUpdateFailure("InstallFailed", $"The update could not be installed ({reason})");
        return true;
    }

    private void _sparkleUpdater_CloseApplication()
    {
        NotifyApplicationExit();
    }

    private void NotifyApplicationExit()
    {
        // Reads the callback once into a local, so a concurrent Update cannot swap it between the
        // null test and the call.
        var exit = _appExit;
        if (exit is null)
        {
            return;
        }

        try
        {
            // Blocks on the async callback and logs any failure instead of rethrowing it, so both
            // the library's close event and the Windows handoff return normally.
            exit().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "The application exit callback failed while installing an update");
        }
    }

    private void _sparkleUpdater_UpdateDetected(object sender, UpdateDetectedEventArgs e)
    {
        _logger?.LogInformation("Update manifest reported version {Version}", e?.LatestVersion?.Version);
    }

    private void _sparkleUpdater_UpdateCheckFinished(object sender, UpdateStatus status)
    {
        _logger?.LogInformation("Update check finished with status {Status}", status);
    }

    private void _sparkleUpdater_PreparingToExit(object sender, CancelEventArgs e)
    {
    }

    private void _sparkleUpdater_DownloadStarted(AppCastItem item, string path)
    {
        _logger?.LogInformation("Started downloading update {Version}", item?.Version);
        // Clears the thinning state so the new download's first percentage is sent.
        ResetProgress();
    }

    private void _sparkleUpdater_DownloadFinished(AppCastItem item, string path)
    {
        _logger?.LogInformation("Finished downloading update {Version} to {Path}", item?.Version, path);
        // Runs the handoff off the library's thread. Any exception from starting the updater
        // becomes an InstallFailed notification instead of escaping the task.
        _ = Task.Run(async () =>
        {
            bool updaterHasCommitted;
            try
            {
                updaterHasCommitted = await StartPlatformUpdater(path);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to hand update {Version} at {Path} to the platform updater", item?.Version, path);
                await PublishUpdateFailure("InstallFailed", $"The update could not be started ({ex.Message})");
                return;
            }

            // StartPlatformUpdater returns false on macOS, so this path never asks the application
            // to exit there.
            if (updaterHasCommitted)
            {
                NotifyApplicationExit();
            }
        });
    }

    // Hands the downloaded package to the platform updater. Returns true when
    // the application should exit so the updater can install.
    private async Task<bool> StartPlatformUpdater(string downloadedPath)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // A Windows updater that exits before showing a window is reported with its exit code,
            // and the application keeps running.
            if (!StartWindowsUpdater(downloadedPath, out var exitCode))
            {
                await PublishUpdateFailure("InstallFailed", $"The updater exited with code {exitCode}");
                return false;
            }

            return true;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            await StartMacUpdater(downloadedPath);
            return false;
        }

        // This surfaces through DownloadFinished's catch as an InstallFailed notification.
        throw new PlatformNotSupportedException("Application updates are only supported on Windows and macOS");
    }

    // Starts the updater executable, passing this process's id so it can wait
    // for it, and returns once it shows a window or has exited.
    private bool StartWindowsUpdater(string downloadedPath, out int exitCode)
    {
        exitCode = 0;

        // Only an .exe is run; any other downloaded file throws, and DownloadFinished reports that
        // as InstallFailed.
        if (!string.Equals(Path.GetExtension(downloadedPath), ".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"The update manifest points at '{Path.GetFileName(downloadedPath)}', which is not an updater executable");
        }

        // UseShellExecute is set, and under it Process.Start can return null when no new process
        // handle is obtained.
        var process = Process.Start(new ProcessStartInfo
        {
            FileName = downloadedPath,
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(downloadedPath),
            ArgumentList = { "--wait-pid", Environment.ProcessId.ToString() }
        });

        try
        {
            _logger?.LogInformation("Started the updater: \"{Path}\" --wait-pid {Pid}", downloadedPath, Environment.ProcessId);

            // Without a handle nothing can be observed, so the update is treated as handed over
            // and the application will be asked to exit.
            if (process is null)
            {
                return true;
            }

            return WaitForUpdaterWindow(process, out exitCode);
        }
        finally
        {
            // The handle is disposed on every path, while the updater process itself keeps
            // running.
            process?.Dispose();
        }
    }

    // Returns true when the updater has a window to show for itself, false
    // when it has already exited.
    private bool WaitForUpdaterWindow(Process process, out int exitCode)
    {
        // One stopwatch covers the whole wait. Each pass first checks for an exit, then waits up
        // to one second for idle input, so the loop runs about 90 times before the budget ends.
        var handoff = Stopwatch.StartNew();
        exitCode = 0;

        try
        {
            while (handoff.Elapsed < UpdaterWindowBudget)
            {
                if (process.HasExited)
                {
                    exitCode = process.ExitCode;
                    _logger?.LogError(
                        "The updater exited with code {ExitCode} after {Seconds:F1}s without showing a window",
                        exitCode,
                        handoff.Elapsed.TotalSeconds);
                    return false;
                }

                // WaitForInputIdle returns true once the process's GUI is waiting for input. It
                // throws InvalidOperationException when the process has no graphical interface or
                // has exited, and the catch below sorts those cases out.
                if (process.WaitForInputIdle(1000))
                {
                    _logger?.LogInformation(
                        "The updater showed its window after {Seconds:F1}s",
                        handoff.Elapsed.TotalSeconds);
                    return true;
                }
            }

            // Not proven, not disproven: hand over rather than abandoning an
            // update the machine may be able to complete.
            _logger?.LogWarning(
                "The updater has not shown a window after {Seconds:F0}s; handing over anyway",
                handoff.Elapsed.TotalSeconds);
            return true;
        }
        catch (InvalidOperationException ex)
        {
            // The exception may mean the updater exited between the HasExited check and the wait,
            // so the exit is tested again before handing over.
            if (process.HasExited)
            {
                exitCode = process.ExitCode;
                _logger?.LogError(
                    "The updater exited with code {ExitCode} after {Seconds:F1}s without showing a window",
                    exitCode,
                    handoff.Elapsed.TotalSeconds);
                return false;
            }

            _logger?.LogWarning(ex,
                "Could not wait for the updater's window after {Seconds:F1}s; handing over anyway",
                handoff.Elapsed.TotalSeconds);
            return true;
        }
    }

    // Opens the installer package with `open` and then watches the Installer
    // application to report a cancelled update.
    private async Task StartMacUpdater(string downloadedPath)
    {
        // Only a .pkg is opened; any other extension throws, and DownloadFinished reports that as
        // InstallFailed.
        if (!string.Equals(Path.GetExtension(downloadedPath), ".pkg", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"The update manifest points at '{Path.GetFileName(downloadedPath)}', which is not an update package");
        }

        // A non-zero exit from open throws with its error text, so the watcher is never started.
        await RunToCompletion("/usr/bin/open", new[] { downloadedPath });
        _logger?.LogInformation("Started the updater: open \"{Package}\"", downloadedPath);

        // Not awaited: the watcher runs in the background, so StartMacUpdater returns and
        // DownloadFinished finishes without asking the application to exit.
        WatchMacInstaller();
    }

    private void WatchMacInstaller()
    {
        // An exception here, such as a pgrep failure, is logged as a warning and no cancellation
        // is reported.
        _ = Task.Run(async () =>
        {
            try
            {
                await WatchMacInstallerAsync();
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Could not watch the macOS installer; a cancelled update will not be reported");
            }
        });
    }

    // Waits for Installer to appear and then to close, and reports the update
    // as cancelled when it never appears or closes without the updater running
    // while the application is not exiting.
    private async Task WatchMacInstallerAsync()
    {
        // The same stopwatch spans both phases, so the 30-minute budget counts from the package
        // being opened, not from Installer appearing.
        var watch = Stopwatch.StartNew();

        // -x requires an exact process name, and -U limits the match to the current user's
        // processes.
        while (!await MacProcessExists("-x", "-U", Environment.UserName, "Installer"))
        {
            if (watch.Elapsed >= MacInstallerAppearBudget)
            {
                _logger?.LogWarning(
                    "The macOS installer did not appear within {Seconds:F0}s of opening the package; reporting the update as cancelled",
                    watch.Elapsed.TotalSeconds);
                await ReportMacUpdateCancelled();
                return;
            }

            await Task.Delay(MacInstallerPollInterval);
        }

        _logger?.LogInformation("The macOS installer is open; waiting for it to close");

        while (await MacProcessExists("-x", "-U", Environment.UserName, "Installer"))
        {
            if (watch.Elapsed >= MacInstallerSessionBudget)
            {
                _logger?.LogWarning(
                    "The macOS installer has been open for {Minutes:F0} minutes; no longer watching it",
                    watch.Elapsed.TotalMinutes);
                // Giving up here reports nothing, since a long session is neither a success nor a
                // cancellation.
                return;
            }

            await Task.Delay(MacInstallerPollInterval);
        }

        // Installer has closed; a running updater bundle means the install went ahead, so nothing
        // is reported.
        if (await MacProcessExists("-f", MacUpdaterProcessPattern))
        {
            _logger?.LogInformation("The macOS installer has closed and the updater is running");
            return;
        }

        // Read once into a local. When no callback was supplied, the close is treated as a
        // cancellation.
        var exiting = _appExiting;
        if (exiting is not null && exiting())
        {
            _logger?.LogInformation("The macOS installer has closed while the agent is exiting for the update");
            return;
        }

        _logger?.LogInformation("The macOS installer has closed without starting the updater");
        await ReportMacUpdateCancelled();
    }

    private Task ReportMacUpdateCancelled()
    {
        // Uses the shared failure path, so the notification carries the last download counts and
        // progress is reset.
        return PublishUpdateFailure("Cancelled", "The update was cancelled.");
    }

    // pgrep exits with 0 when any process matches.
    private static async Task<bool> MacProcessExists(params string[] pgrepArguments)
    {
        // Output is redirected and read but discarded; only the exit code matters.
        var pgrep = new ProcessStartInfo
        {
            FileName = "/usr/bin/pgrep",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };

        foreach (var argument in pgrepArguments)
        {
            pgrep.ArgumentList.Add(argument);
        }

        using var process = Process.Start(pgrep);
        Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
        Task<string> errorTask = process.StandardError.ReadToEndAsync();
        // Both streams are drained concurrently so neither pipe can fill up.
        await Task.WhenAll(outputTask, errorTask);
        // Waits for the exit after the streams have closed, so ExitCode is available.
        await process.WaitForExitAsync();
        return process.ExitCode == 0;
    }

    /// <summary>
    /// Follows the same pattern as MacProcessExists, but a non-zero exit throws with the trimmed
    /// standard error, so callers see a failure as an exception.
    /// </summary>
    private static async Task RunToCompletion(string fileName, IEnumerable<string> arguments)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };

        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo);
        Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
        Task<string> errorTask = process.StandardError.ReadToEndAsync();
        await Task.WhenAll(outputTask, errorTask);
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
        {
            // errorTask has already completed after WhenAll, so reading Result does not block.
            throw new InvalidOperationException($"'{fileName}' exited with code {process.ExitCode}: {errorTask.Result.Trim()}");
        }
    }

    /// <summary>
    /// Every failure path returns an empty version with UpdateAvailable false, including a disabled
    /// updater and any exception from the check, so callers never see an exception.
    /// </summary>
    public async Task<CheckUpdateResult> CheckForUpdates()
    {
        var noUpdate = new CheckUpdateResult { UpdateAvailable = false, UpdateVersion = "" };

        if (_sparkleUpdater is null)
        {
            return noUpdate;
        }

        try
        {
            var updateInfo = await _sparkleUpdater.CheckForUpdatesAtUserRequest(false);

            if (updateInfo is null || updateInfo.Status != UpdateStatus.UpdateAvailable || updateInfo.Updates is null || updateInfo.Updates.Count == 0)
            {
                return noUpdate;
            }

            // Only the first update in the returned list is considered.
            var candidateVersion = updateInfo.Updates.First()?.Version;
            // The library's status is checked again against the configured app version, so an
            // equal, older or unparsable manifest version yields no update.
            if (!IsNewerThanInstalled(candidateVersion))
            {
                return noUpdate;
            }

            lock (_updateInfoLock)
            {
                _updateInfo = updateInfo;
            }

            return new CheckUpdateResult { UpdateAvailable = true, UpdateVersion = candidateVersion };
        }
        catch (Exception e)
        {
            _logger?.LogWarning(e, "The application update check failed");
            return noUpdate;
        }
    }

    /// <summary>
    /// Needs an earlier CheckForUpdates that found a newer version; otherwise it logs and returns.
    /// The callbacks are stored before the download starts because the download-finished handler
    /// and the macOS watcher read them later.
    /// </summary>
    public void Update(Func<Task> appExit, Func<bool> appExiting)
    {
        UpdateInfo updateInfo;
        lock (_updateInfoLock)
        {
            updateInfo = _updateInfo;
        }

        if (_sparkleUpdater is null || updateInfo?.Updates is null || updateInfo.Updates.Count == 0)
        {
            _logger?.LogWarning("An update was requested before a check resolved one; nothing to install");
            return;
        }

        _appExit = appExit;
        _appExiting = appExiting;

        // The same first item that CheckForUpdates compared.
        var item = updateInfo.Updates.First();
        // The download starts in the background so Update returns at once; a failure to start is
        // only logged, and no notification is sent.
        _ = Task.Run(async () =>
        {
            try
            {
                await _sparkleUpdater.InitAndBeginDownload(item);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to start downloading update {Version}", item?.Version);
            }
        });
    }

    private bool IsNewerThanInstalled(string candidateVersion)
    {
        if (string.IsNullOrWhiteSpace(candidateVersion))
        {
            _logger?.LogWarning("The update manifest carries no version; ignoring it");
            return false;
        }

        if (!TryParseVersion(candidateVersion, out var candidate))
        {
            _logger?.LogWarning("Update manifest version '{Version}' is not a version number; ignoring it", candidateVersion);
            return false;
        }

        if (!TryParseVersion(_appVersion, out var installed))
        {
            _logger?.LogError("The configured AppVersion '{Version}' is not a version number; update checks cannot run", _appVersion);
            return false;
        }

        return candidate > installed;
    }

    // Drops a prerelease suffix after a dash or plus and fills missing build
    // and revision parts with zero, so 1.4.1 and 1.4.1.0 compare as equal.
    private static bool TryParseVersion(string value, out Version version)
    {
        version = null;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var suffix = value.IndexOfAny(new[] { '-', '+' });
        // Example: '2.0+build7' is cut at '+' to '2.0'. A lone '2' fails Version.TryParse, which
        // needs at least a major and a minor part.
        var core = (suffix >= 0 ? value.Substring(0, suffix) : value).Trim();

        if (!Version.TryParse(core, out var parsed))
        {
            return false;
        }

        // Version uses -1 for an absent build or revision; clamping to 0 turns 2.0 into 2.0.0.0.
        version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
        return true;
    }
}
