/*
 * Wraps Process.Start for four cases: a URL through the shell, an executable started directly in
 * its own folder, an executable started as the signed-in user, and an elevated second run of this
 * installer whose exit code is awaited. Each Process object is disposed right after start, which
 * releases only the handle; the started program keeps running. RunSelfElevatedAsync returns null
 * when no process started or the UAC prompt was declined, and the exit code otherwise.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using BrandInstaller.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace BrandInstaller.Services.Implementations;

/// <summary>
/// Starts URLs and executables: directly, as the interactive (unelevated) user, or this installer
/// again elevated through the UAC prompt.
/// </summary>
public class ProcessLauncherService : IProcessLauncherService
{
    // ERROR_CANCELLED: the user declined the UAC prompt.
    private const int ErrorCancelled = 1223;

    private readonly ILogger<ProcessLauncherService> _logger;

    public ProcessLauncherService(ILogger<ProcessLauncherService> logger)
    {
        _logger = logger;
    }

    public void OpenUrl(string url)
    {
        _logger.LogInformation("Opening URL: {Url}", url);
        // UseShellExecute must be true so that the URL goes to its registered handler rather than
        // being treated as a file to execute.
        using var _ = Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
    }

    public void LaunchApp(string exePath)
    {
        _logger.LogInformation("Launching: {ExePath}", exePath);
        // Started without the shell, so the child inherits this process's token and environment;
        // the working directory lets relative paths resolve next to the exe.
        using var _ = Process.Start(new ProcessStartInfo
        {
            FileName = exePath,
            WorkingDirectory = Path.GetDirectoryName(exePath) ?? string.Empty,
            UseShellExecute = false
        });
    }

    /// <summary>
    /// An unelevated installer already runs as the user. An elevated one hands the exe to the
    /// running shell (explorer.exe), which starts it with the interactive user's own token.
    /// </summary>
    public Task LaunchAppAsUserAsync(string exePath)
    {
        // True for an elevated or administrator process; otherwise the plain start already runs as
        // the user.
        if (!Environment.IsPrivilegedProcess)
        {
            LaunchApp(exePath);
            return Task.CompletedTask;
        }

        var explorerPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
        _logger.LogInformation("Launching through the shell as the interactive user: {ExePath}", exePath);
        // The quotes keep a path that contains spaces as a single argument.
        using var _ = Process.Start(new ProcessStartInfo
        {
            FileName = explorerPath,
            Arguments = $"\"{exePath}\"",
            UseShellExecute = false
        });
        return Task.CompletedTask;
    }

    public async Task<int?> RunSelfElevatedAsync(string arguments, CancellationToken ct = default)
    {
        var self = Environment.ProcessPath
            ?? throw new InvalidOperationException("The path of the running installer is unknown.");
        _logger.LogInformation("Running elevated: {Exe} {Arguments}", self, arguments);

        try
        {
            // The "runas" verb works only with UseShellExecute set, and it raises the UAC prompt.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = self,
                Arguments = arguments,
                Verb = "runas",
                UseShellExecute = true
            });
            if (process is null)
            {
                return null;
            }

            // Cancelling ct ends the wait with OperationCanceledException, but the elevated
            // process is not stopped.
            await process.WaitForExitAsync(ct);
            _logger.LogInformation("Elevated run exited with code {ExitCode}.", process.ExitCode);
            return process.ExitCode;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            _logger.LogWarning("The elevation prompt was declined.");
            return null;
        }
    }
}
