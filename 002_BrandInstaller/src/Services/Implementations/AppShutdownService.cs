/*
 * Stops every configured application process whose executable lies under the install directory,
 * escalating until none are left. StopAsync asks the agent to exit over its HTTP management
 * endpoint and waits for the agent process to go. It then gives the remaining processes a short
 * grace period, asks their main windows to close, and finally kills whole process trees, throwing
 * if anything still survives. Each check enumerates fresh Process objects and disposes them after
 * use. Separately, WaitForProcessExitAsync waits, within a bounded time, for one process id to
 * end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BrandInstaller.Configuration;
using BrandInstaller.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace BrandInstaller.Services.Implementations;

public class AppShutdownService : IAppShutdownService
{
    /// <summary>
    /// Caps each HTTP command so an unreachable agent cannot stall the sequence; PostCommandAsync
    /// logs the resulting timeout and carries on.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How long RequestExitAsync polls for the agent to disappear after the first command before it
    /// also sends ExitCommand.
    /// </summary>
    private static readonly TimeSpan DirectExitDelay = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Stage budgets for StopAsync: up to 60s for the agent, 5s of grace, then 10s of killing, so
    /// the worst case is roughly 3 + 60 + 5 + 10 = 78s plus enumeration time.
    /// </summary>
    private static readonly TimeSpan AgentExitBudget = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan ShellExitGrace = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ForcedExitBudget = TimeSpan.FromSeconds(10);

    /// <summary>
    /// When this expires, WaitForProcessExitAsync logs a warning and returns instead of throwing.
    /// </summary>
    private static readonly TimeSpan LaunchingProcessExitBudget = TimeSpan.FromSeconds(45);

    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    private static readonly TimeSpan ProgressLogInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Posted as the last path segment of the management URL; RequestExitCommand always goes first,
    /// and ExitCommand follows only if the agent is still running after DirectExitDelay.
    /// </summary>
    private const int RequestExitCommand = 16;
    private const int ExitCommand = 8;

    private readonly BrandConfig _config;
    private readonly ILogger<AppShutdownService> _logger;

    public AppShutdownService(BrandConfig config, ILogger<AppShutdownService> logger)
    {
        _config = config;
        _logger = logger;
    }

    public async Task StopAsync(string installPath, CancellationToken ct = default)
    {
        // Only processes whose main module sits inside this folder count, so same-named programs
        // installed elsewhere are left alone.
        string appDir = Path.Combine(installPath, _config.Application.Name);

        // Only the count matters here, so the handles are disposed at once; every later stage
        // re-enumerates.
        var initial = FindAppProcesses(appDir);
        DisposeAll(initial);
        if (initial.Count == 0)
        {
            _logger.LogInformation("No application process is running.");
            return;
        }

        await RequestExitAsync(appDir, ct);

        // A false result only changes the logging below; escalation runs the same either way.
        bool agentExited = await WaitForAgentExitAsync(appDir, ct);

        // Gives the remaining processes time to exit on their own after the agent, returning as
        // soon as none are found.
        var grace = DateTime.UtcNow + ShellExitGrace;
        while (DateTime.UtcNow < grace)
        {
            var running = FindAppProcesses(appDir);
            DisposeAll(running);
            if (running.Count == 0)
            {
                _logger.LogInformation("All application processes exited cleanly.");
                return;
            }

            await Task.Delay(PollInterval, ct);
        }

        // These handles stay open through the loop because CloseMainWindow and the logging need
        // them; they are disposed afterwards.
        var stragglers = FindAppProcesses(appDir);
        _logger.LogWarning("{Count} process(es) still running; escalating.", stragglers.Count);

        foreach (var process in stragglers)
        {
            if (!agentExited && IsAgentProcess(process))
            {
                _logger.LogError(
                    "Agent ({Pid}) did not finish shutting down within {Seconds}s; it will be killed and its drives may not have been unmounted.",
                    process.Id, AgentExitBudget.TotalSeconds);
            }

            try
            {
                // CloseMainWindow only posts a close request and does not wait; it returns false
                // when the process has no main window, and that case is logged but not treated as
                // an error.
                if (!process.CloseMainWindow())
                    _logger.LogDebug("Process {Name} ({Pid}) has no main window.", process.ProcessName, process.Id);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "CloseMainWindow failed for pid {Pid}.", process.Id);
            }
        }

        DisposeAll(stragglers);

        // Each pass re-enumerates and kills every match along with its child processes; a kill
        // that throws (for example because the process has already exited) is logged and retried
        // on the next pass.
        var killDeadline = DateTime.UtcNow + ForcedExitBudget;
        while (DateTime.UtcNow < killDeadline)
        {
            var running = FindAppProcesses(appDir);
            if (running.Count == 0)
                return;

            foreach (var process in running)
            {
                try
                {
                    _logger.LogWarning("Killing {Name} ({Pid}).", process.ProcessName, process.Id);
                    process.Kill(entireProcessTree: true);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to kill pid {Pid}.", process.Id);
                }
            }

            DisposeAll(running);
            await Task.Delay(PollInterval, ct);
        }

        // A final lookup after the kill budget decides between returning normally and throwing.
        var survivors = FindAppProcesses(appDir);
        DisposeAll(survivors);
        if (survivors.Count > 0)
        {
            throw new InvalidOperationException(
                $"{_config.Application.DisplayName} could not be stopped. Close it manually and try again.");
        }
    }

    public async Task WaitForProcessExitAsync(int pid, CancellationToken ct = default)
    {
        Process? process;
        try
        {
            // GetProcessById throws ArgumentException when no process has this id, which is
            // treated as already exited.
            process = Process.GetProcessById(pid);
        }
        catch (ArgumentException)
        {
            return;
        }

        using (process)
        {
            _logger.LogInformation("Waiting for launching process {Pid} to exit.", pid);
            // The linked source cancels on either the caller's token or the budget; the filter
            // below swallows only the budget case, so caller cancellation still propagates.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(LaunchingProcessExitBudget);
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning("Process {Pid} did not exit within the wait budget; continuing.", pid);
            }
        }
    }

    private async Task RequestExitAsync(string appDir, CancellationToken ct)
    {
        await PostCommandAsync(RequestExitCommand, ct);

        var deadline = DateTime.UtcNow + DirectExitDelay;
        while (DateTime.UtcNow < deadline)
        {
            // The delay comes before the first check, so the agent gets at least one poll interval
            // to react to the request.
            await Task.Delay(PollInterval, ct);
            if (!IsAgentRunning(appDir))
                return;
        }

        _logger.LogInformation("Sending Exit directly as well (expected while the agent finishes shutting down).");
        await PostCommandAsync(ExitCommand, ct);
    }

    private async Task<bool> WaitForAgentExitAsync(string appDir, CancellationToken ct)
    {
        // Returns true as soon as the agent is gone and false once AgentExitBudget runs out;
        // caller cancellation propagates from the delay.
        var started = DateTime.UtcNow;
        var deadline = started + AgentExitBudget;
        var nextLog = started + ProgressLogInterval;

        while (DateTime.UtcNow < deadline)
        {
            if (!IsAgentRunning(appDir))
            {
                _logger.LogInformation("Agent exited after {Seconds:F1}s.",
                    (DateTime.UtcNow - started).TotalSeconds);
                return true;
            }

            if (DateTime.UtcNow >= nextLog)
            {
                _logger.LogInformation("Still waiting for the agent to shut down ({Seconds:F0}s elapsed).",
                    (DateTime.UtcNow - started).TotalSeconds);
                // Advancing from the previous mark rather than from now keeps the progress
                // messages near 5s, 10s, 15s and so on.
                nextLog += ProgressLogInterval;
            }

            await Task.Delay(PollInterval, ct);
        }

        _logger.LogWarning("Agent did not exit within {Seconds}s.", AgentExitBudget.TotalSeconds);
        return false;
    }

    private async Task PostCommandAsync(int command, CancellationToken ct)
    {
        // Trimming a trailing slash from AgentHostUrl avoids a double slash before the management
        // path.
        string url = $"{_config.Updater.AgentHostUrl.TrimEnd('/')}/management/command/{command}";
        _logger.LogInformation("Posting agent command: {Url}", url);

        try
        {
            using var client = new HttpClient { Timeout = RequestTimeout };
            using var response = await client.PostAsync(url, null, ct);
            // Any status code counts as delivered; it is only logged.
            _logger.LogInformation("Agent command {Command} returned {Status}.", command, (int)response.StatusCode);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogInformation(ex, "Agent command {Command} did not get a reply.", command);
        }
    }

    private bool IsAgentRunning(string appDir)
    {
        // Matching uses the configured agent name together with the same directory test as the
        // full scan.
        var processes = FindProcesses(appDir, [_config.Updater.AgentProcessName]);
        DisposeAll(processes);
        return processes.Count > 0;
    }

    private bool IsAgentProcess(Process process) =>
        string.Equals(process.ProcessName, _config.Updater.AgentProcessName, StringComparison.OrdinalIgnoreCase);

    private List<Process> FindAppProcesses(string appDir) =>
        FindProcesses(appDir, _config.Updater.ProcessNames);

    /// <summary>
    /// A name that cannot be enumerated is skipped, and non-matching Process objects are disposed
    /// at once; the caller owns and must dispose the returned list.
    /// </summary>
    private List<Process> FindProcesses(string appDir, IEnumerable<string> names)
    {
        var result = new List<Process>();

        foreach (var name in names)
        {
            Process[] candidates;
            try
            {
                candidates = Process.GetProcessesByName(name);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not enumerate processes named {Name}.", name);
                continue;
            }

            foreach (var process in candidates)
            {
                if (IsUnderDirectory(process, appDir))
                    result.Add(process);
                else
                    process.Dispose();
            }
        }

        return result;
    }

    private bool IsUnderDirectory(Process process, string directory)
    {
        try
        {
            // Reading MainModule can throw, for example with access denied; such a process is
            // treated as outside the directory and therefore ignored.
            string? modulePath = process.MainModule?.FileName;
            if (string.IsNullOrEmpty(modulePath))
                return false;

            // The trailing separator makes the test a folder-prefix match, so a directory of
            // C:\X\App matches C:\X\App\a.exe but not C:\X\AppData\a.exe.
            string fullDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(modulePath).StartsWith(fullDirectory, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read the main module of pid {Pid}.", process.Id);
            return false;
        }
    }

    private static void DisposeAll(List<Process> processes)
    {
        foreach (var process in processes)
            process.Dispose();
    }
}
