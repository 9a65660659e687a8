/*
 * Mounts an SMB share with embedded credentials at a local path by running mount_smbfs through
 * /bin/bash, and removes it with umount. StartAsync builds the share URL with ModifySmbPath and
 * sets Status to Running. StopAsync and DisposeAsync both run umount and set Stopped. No path here
 * sets Disposed, so a disposed instance can be started again. Commands run through RunCommand with
 * a 10 second limit, and failures are logged and rethrown as TorraRixValidationException.
 */
using System.Diagnostics;
using TorraRix.Desktop.Services.Models;
using TorraRix.Error;
using TorraRix.Log;
using TorraRix.Servives;
using Microsoft.Extensions.Logging;

namespace TorraRix.Desktop.Services.Platform;

public class SMBClientUnixService : ISMBClientOSService
{
    public SMBClientUnixService(ISMBClientModel model, ILoggerFactory loggerFactory)
    {
        Model = model;
        Status = RunnableServiceStatus.Unknown;
        Logger = loggerFactory.CreateLogger<SMBClientUnixService>();
    }

    public ISMBClientModel Model { get; }
    public RunnableServiceStatus Status { get; private set; }
    public ILogger Logger { get; }

    public async Task StartAsync()
    {
        if (Status == RunnableServiceStatus.Running)
            return;

        try
        {
            // ModifySmbPath throws ArgumentException for a blank share, username or password,
            // which the catch below rewraps, so a mount without credentials is rejected.
            var formattedPath = ModifySmbPath(Model.SMBShare, Model.Username, Model.Password);

            // formattedPath arrives already quoted, so only LocalPath is quoted here.
            RunCommand($"mount_smbfs {formattedPath} {ShellQuote(Model.LocalPath)}");
            Status = RunnableServiceStatus.Running;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to start SMB Client");
            throw new TorraRixValidationException($"Failed to start SMB Client: {ex.Message}");
        }

        await Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        // Only Stopped short-circuits; from Unknown, umount is still run.
        if (Status == RunnableServiceStatus.Stopped)
            return;

        try
        {
            RunCommand($"umount {ShellQuote(Model.LocalPath)}");
            Status = RunnableServiceStatus.Stopped;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to stop SMB Client");
            throw new TorraRixValidationException($"Failed to stop SMB Client: {ex.Message}");
        }

        await Task.CompletedTask;
    }

    public Task PauseAsync()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs umount whatever the Status, including after StopAsync has already unmounted; a failing
    /// umount is thrown from dispose as TorraRixValidationException.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        try
        {
            RunCommand($"umount {ShellQuote(Model.LocalPath)}");
            Status = RunnableServiceStatus.Stopped;
            return ValueTask.CompletedTask;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to stop SMB Client");
            throw new TorraRixValidationException($"Failed to stop SMB Client: {ex.Message}");
        }
    }

    /// <summary>
    /// Wraps the value in single quotes, turning each ' into '\''; a'b becomes 'a'\''b' and null
    /// becomes ''.
    /// </summary>
    private static string ShellQuote(string? value)
    {
        return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
    }

    private static void RunCommandWithSudo(string command)
    {
        var process = Process.Start(new ProcessStartInfo
        {
            FileName = "/usr/bin/osascript",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            Arguments = $"-e \"do shell script \\\"{command}\\\" with administrator privileges\""
        });

        if (!process.WaitForExit(10000))
        {
            process.Kill();
            throw new Exception("Setup did take too long to complete!");
        }

        var result = process.StandardOutput.ReadToEnd();

        var errorOutput = process.StandardError.ReadToEnd();
        if (process.ExitCode != 0 || errorOutput.Length > 0)
            throw new Exception(
                $"Setup failed with exit code {process.ExitCode}. Error output: {errorOutput}"
            );
    }

    /// <summary>
    /// Passes the whole string to bash -c as one argument, so bash undoes the quoting added by
    /// ShellQuote and ModifySmbPath. On timeout the process is killed, and a nonzero exit or any
    /// standard error text throws.
    /// </summary>
    private static void RunCommand(string command)
    {
        var process = Process.Start(new ProcessStartInfo
        {
            FileName = "/bin/bash",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            ArgumentList = { "-c", command }
        });

        if (!process.WaitForExit(10000))
        {
            process.Kill();
            throw new Exception("Command did take too long to complete!");
        }

        var result = process.StandardOutput.ReadToEnd();

        var errorOutput = process.StandardError.ReadToEnd();
        if (process.ExitCode != 0 || errorOutput.Length > 0)
            throw new Exception(
                $"Command failed with exit code {process.ExitCode}. Error output: {errorOutput}"
            );
    }

    public static string ModifySmbPath(string originalPath, string username, string password)
    {
        if (string.IsNullOrWhiteSpace(originalPath))
            throw new ArgumentException("Original path cannot be null or whitespace.", nameof(originalPath));

        if (string.IsNullOrWhiteSpace(username))
            throw new ArgumentException("Username cannot be null or whitespace.", nameof(username));

        if (string.IsNullOrWhiteSpace(password))
            throw new ArgumentException("Password cannot be null or whitespace.", nameof(password));

        // The credentials are quoted separately, so the : and @ between them stay outside the
        // quotes yet still join the same shell word.
        username = "'" + username.Replace("'", "'\\''") + "'";
        password = "'" + password.Replace("'", "'\\''") + "'";

        var protocolIndex = originalPath.IndexOf("//") + 2;

        var prefix = ShellQuote(originalPath.Substring(0, protocolIndex));
        var remainder = ShellQuote(originalPath.Substring(protocolIndex));

        return $"{prefix}{username}:{password}@{remainder}";
    }
}
