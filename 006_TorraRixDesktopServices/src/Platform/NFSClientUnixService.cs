/*
 * Mounts and unmounts an NFS share at a local path by passing a shell command to osascript, which
 * runs it with administrator privileges, and tracks the result in Status. StartAsync mounts and
 * sets Running. StopAsync unmounts and sets Stopped. DisposeAsync unmounts only when Running and
 * then sets Disposed, after which start and stop throw ObjectDisposedException. ShellQuote
 * single-quotes every Model value before it enters the command, and any command failure is logged
 * and rethrown as TorraRixValidationException carrying only the inner message.
 */
using System.Diagnostics;
using TorraRix.Desktop.Services.Models;
using TorraRix.Error;
using TorraRix.Log;
using TorraRix.Servives;
using Microsoft.Extensions.Logging;

namespace TorraRix.Desktop.Services.Platform;

public class NFSClientUnixService : INFSClientOSService
{
    public NFSClientUnixService(INFSClientModel model, ILoggerFactory loggerFactory)
    {
        Model = model;
        Status = RunnableServiceStatus.Unknown;
        Logger = loggerFactory.CreateLogger<NFSClientUnixService>();
    }

    public INFSClientModel Model { get; }
    public RunnableServiceStatus Status { get; private set; }
    public ILogger Logger { get; }

    public async Task StartAsync()
    {
        // A second start while Running returns without mounting again.
        if (Status == RunnableServiceStatus.Running)
        {
            await Task.CompletedTask;
            return;
        }

        if (Status == RunnableServiceStatus.Disposed)
            throw new ObjectDisposedException(nameof(NFSClientUnixService));

        try
        {
            // Example: Version 3, share host:/export and path /Volumes/data give mount -t nfs -o
            // 'vers=3,resvport' 'host:/export' '/Volumes/data'. Each value stays one quoted shell
            // word even if it holds spaces or quotes.
            RunCommandWithSudo(
                $"mount -t nfs -o {ShellQuote($"vers={Model.Version},resvport")} {ShellQuote(Model.NFSShare)} {ShellQuote(Model.LocalPath)}");

            // Status changes only after the command succeeds, so on failure it keeps its previous
            // value.
            Status = RunnableServiceStatus.Running;
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to start NFS Client");
            throw new TorraRixValidationException($"Failed to start NFS Client: {ex.Message}");
        }
    }

    public async Task StopAsync()
    {
        // Only Stopped short-circuits; from Unknown or Running, umount is run.
        if (Status == RunnableServiceStatus.Stopped)
        {
            await Task.CompletedTask;
            return;
        }


        if (Status == RunnableServiceStatus.Disposed)
            throw new ObjectDisposedException(nameof(NFSClientUnixService));

        try
        {
            RunCommandWithSudo($"umount {ShellQuote(Model.LocalPath)}");

            Status = RunnableServiceStatus.Stopped;
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to stop NFS Client");
            throw new TorraRixValidationException($"Failed to stop NFS Client: {ex.Message}");
        }
    }

    public Task PauseAsync()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs umount only while running; Status becomes Disposed afterwards.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        // Outside Running no command runs. If umount fails, Status stays Running, so a later
        // dispose call tries again.
        if (Status != RunnableServiceStatus.Running)
        {
            Status = RunnableServiceStatus.Disposed;
            return ValueTask.CompletedTask;
        }

        try
        {
            RunCommandWithSudo($"umount {ShellQuote(Model.LocalPath)}");

            Status = RunnableServiceStatus.Disposed;
            return ValueTask.CompletedTask;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to stop NFS Client");
            throw new TorraRixValidationException($"Failed to stop NFS Client: {ex.Message}");
        }
    }

    private static string ShellQuote(string? value)
    {
        // Wraps the value in single quotes and turns each ' into '\'' (close, escaped quote,
        // reopen). For example, it's becomes 'it'\''s' and null becomes ''.
        return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
    }

    private static void RunCommandWithSudo(string command)
    {
        // The command goes in as a script argument, not spliced into AppleScript text, so its
        // quotes need no AppleScript escaping.
        // Where /usr/bin/osascript is missing (not macOS), osascript is looked up on PATH, e.g. the
        // stand-in in stubs/mount-tools.
        var process = Process.Start(new ProcessStartInfo
        {
            FileName = File.Exists("/usr/bin/osascript") ? "/usr/bin/osascript" : "osascript",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            ArgumentList =
            {
                "-e", "on run argv",
                "-e", "do shell script (item 1 of argv) with administrator privileges",
                "-e", "end run",
                command
            }
        });

        // The 10 second limit covers the whole osascript run, including any administrator password
        // prompt; on timeout the process is killed.
        if (!process.WaitForExit(10000))
        {
            process.Kill();
            throw new Exception("Setup did take too long to complete!");
        }

        var result = process.StandardOutput.ReadToEnd();

        var errorOutput = process.StandardError.ReadToEnd();
        // Any standard error text counts as failure, even with exit code 0.
        if (process.ExitCode != 0 || errorOutput.Length > 0)
            throw new Exception(
                $"Setup failed with exit code {process.ExitCode}. Error output: {errorOutput}"
            );
    }
}
