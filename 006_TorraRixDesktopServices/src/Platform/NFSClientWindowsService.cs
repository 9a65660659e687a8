/*
 * Maps and unmaps an NFS share to a Windows drive letter by running net.exe USE, and tracks the
 * outcome in Status. StartAsync maps and sets Running, StopAsync runs USE /DELETE and sets
 * Stopped, and DisposeAsync unmaps only when Running before setting Disposed, after which start
 * and stop throw ObjectDisposedException. Each call builds its own Process with ArgumentList, so
 * values pass as separate arguments with no quoting. Each call waits up to 10 seconds and treats a
 * nonzero exit code or any standard error text as failure, which is logged and rethrown as
 * TorraRixValidationException.
 */
using System.Diagnostics;
using TorraRix.Desktop.Services.Models;
using TorraRix.Error;
using TorraRix.Log;
using TorraRix.Servives;
using Microsoft.Extensions.Logging;

namespace TorraRix.Desktop.Services.Platform;

public class NFSClientWindowsService : INFSClientOSService
{
    public NFSClientWindowsService(INFSClientModel model, ILoggerFactory loggerFactory)
    {
        Model = model;
        Status = RunnableServiceStatus.Unknown;
        Logger = loggerFactory.CreateLogger<NFSClientWindowsService>();
    }

    public INFSClientModel Model { get; }
    public RunnableServiceStatus Status { get; private set; }
    public ILogger Logger { get; }

    public async Task StartAsync()
    {
        // If the share is already mapped, this returns without running net.exe again.
        if (Status == RunnableServiceStatus.Running)
            return;


        if (Status == RunnableServiceStatus.Disposed)
            throw new ObjectDisposedException(nameof(NFSClientWindowsService));

        try
        {
            // Example: LocalPath Z and NFSShare \\server\export run net.exe USE Z:
            // \\server\export. The colon is appended here, so LocalPath holds the bare letter; a
            // value of Z: would become Z::.
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "net.exe",
                    ArgumentList = { "USE", $"{Model.LocalPath}:", Model.NFSShare },
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            process.Start();
            if (!process.WaitForExit(10000))
                throw new Exception("The NFS setup took too long to complete.");

            var result = process.StandardOutput.ReadToEnd();

            var errorOutput = process.StandardError.ReadToEnd();
            // The thrown message is the standard error text alone, which is empty when only the
            // exit code was nonzero.
            if (process.ExitCode != 0 || errorOutput.Length > 0)
                throw new Exception(errorOutput);

            Status = RunnableServiceStatus.Running;
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to start NFS Client");
            // Wraps the inner message; the full exception goes only to the log.
            throw new TorraRixValidationException($"Failed to start NFS Client: {ex.Message}");
        }
    }

    public async Task StopAsync()
    {
        // Only Stopped short-circuits; from Unknown the unmap is still attempted.
        if (Status == RunnableServiceStatus.Stopped)
            return;


        if (Status == RunnableServiceStatus.Disposed)
            throw new ObjectDisposedException(nameof(NFSClientWindowsService));

        try
        {
            // net.exe USE Z: /DELETE removes the mapping held by that drive letter.
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "net.exe",
                    ArgumentList = { "USE", $"{Model.LocalPath}:", "/DELETE" },
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            process.Start();
            if (!process.WaitForExit(10000))
                throw new Exception("The NFS setup took too long to complete.");

            var result = process.StandardOutput.ReadToEnd();

            var errorOutput = process.StandardError.ReadToEnd();
            if (process.ExitCode != 0 || errorOutput.Length > 0)
                throw new Exception(
                    $"Could not unmount NFS! Exit code: {process.ExitCode}. Error: {errorOutput}"
                );

            // Status is set only after a clean exit, so a failed unmap leaves it as it was.
            Status = RunnableServiceStatus.Stopped;
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to stop NFS Client");
            throw new TorraRixValidationException($"Failed to stop NFS Client: {ex.Message}");
        }
    }

    /// <summary>
    /// Does nothing and leaves Status unchanged.
    /// </summary>
    public Task PauseAsync()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unmaps only when the share is mapped, then sets Status to Disposed.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        // Outside Running nothing is unmapped. A failed unmap keeps Status at Running, so dispose
        // can be called again.
        if (Status != RunnableServiceStatus.Running)
        {
            Status = RunnableServiceStatus.Disposed;
            return ValueTask.CompletedTask;
        }

        try
        {
            // Makes the same net.exe USE /DELETE call as StopAsync.
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "net.exe",
                    ArgumentList = { "USE", $"{Model.LocalPath}:", "/DELETE" },
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            process.Start();
            if (!process.WaitForExit(10000))
                throw new Exception("The NFS setup took too long to complete.");

            var result = process.StandardOutput.ReadToEnd();

            var errorOutput = process.StandardError.ReadToEnd();
            if (process.ExitCode != 0 || errorOutput.Length > 0)
                throw new Exception(
                    $"Could not unmount NFS! Exit code: {process.ExitCode}. Error: {errorOutput}"
                );

            Status = RunnableServiceStatus.Disposed;
            return ValueTask.CompletedTask;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to dispose NFS Client");
            throw new TorraRixValidationException($"Failed to dispose NFS Client: {ex.Message}");
        }
    }
}
