/*
 * Maps an SMB share to a Windows drive letter with net.exe USE, optionally under a username and
 * password, and removes the mapping with USE /DELETE. StartAsync and StopAsync share RunCommand.
 * RunCommand adds each argument separately to ArgumentList, waits up to 10 seconds and fails on a
 * nonzero exit or any standard error text. It also sets Status to Stopped on success, so
 * StartAsync sets Running only after it returns. DisposeAsync runs its own unmap whatever the
 * Status and leaves Stopped, and failures are logged and rethrown as TorraRixValidationException.
 */
using System.Diagnostics;
using TorraRix.Desktop.Services.Models;
using TorraRix.Error;
using TorraRix.Log;
using TorraRix.Servives;
using Microsoft.Extensions.Logging;

namespace TorraRix.Desktop.Services.Platform;

public class SMBClientWindowsService : ISMBClientOSService
{
    public SMBClientWindowsService(ISMBClientModel model, ILoggerFactory loggerFactory)
    {
        Model = model;
        Status = RunnableServiceStatus.Unknown;
        Logger = loggerFactory.CreateLogger<SMBClientWindowsService>();
    }

    public ISMBClientModel Model { get; }
    public RunnableServiceStatus Status { get; private set; }
    public ILogger Logger { get; }

    public async Task StartAsync()
    {
        // If already Running this returns; there is no disposal check here.
        if (Status == RunnableServiceStatus.Running)
            return;

        try
        {
            string[] arguments;
            // Example: LocalPath Z, share \\host\data, user bob and password pw give net.exe USE
            // Z: \\host\data /user:bob pw, with the password as its own argument.
            if (Model.IsAuthenticated)
                arguments = new[]
                {
                    "USE", $"{Model.LocalPath}:", Model.SMBShare, $"/user:{Model.Username}", Model.Password
                };
            else
                arguments = new[] { "USE", $"{Model.LocalPath}:", Model.SMBShare };

            await RunCommand(arguments);

            // This must follow RunCommand, which sets Stopped on success.
            Status = RunnableServiceStatus.Running;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to start SMB Client");
            throw new TorraRixValidationException($"Failed to start SMB Client: {ex.Message}");
        }

    }



    public async Task StopAsync()
    {
        // Only Stopped short-circuits; from Unknown or Running, the unmap runs.
        if (Status == RunnableServiceStatus.Stopped)
            return;


        if (Status == RunnableServiceStatus.Disposed)
            throw new ObjectDisposedException(nameof(SMBClientWindowsService));

        try
        {
            var arguments = new[] { "USE", $"{Model.LocalPath}:", "/DELETE" };

            await RunCommand(arguments);

            Status = RunnableServiceStatus.Stopped;

        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to stop SMB Client");
            throw new TorraRixValidationException($"Failed to stop SMB Client: {ex.Message}");
        }
    }

    private async Task RunCommand(params string[] arguments)
    {
        var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "net.exe",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };
        // Each entry becomes one process argument without quoting, and a null entry is added as an
        // empty string.
        foreach (var argument in arguments)
            process.StartInfo.ArgumentList.Add(argument ?? string.Empty);
        process.Start();
        if (!process.WaitForExit(10000))
            throw new Exception("The command took too long to complete.");

        var result = process.StandardOutput.ReadToEnd();

        var errorOutput = process.StandardError.ReadToEnd();
        if (process.ExitCode != 0 || errorOutput.Length > 0)
            throw new Exception(
                $"Could not unmount NFS! Exit code: {process.ExitCode}. Error: {errorOutput}"
            );

        // Runs after both map and unmap calls.
        Status = RunnableServiceStatus.Stopped;
        await Task.CompletedTask;
    }

    /// <summary>
    /// Runs the unmap whatever the Status and leaves Stopped; a failure is thrown from dispose.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        try
        {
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
                throw new Exception("The SMB setup took too long to complete.");

            var result = process.StandardOutput.ReadToEnd();

            var errorOutput = process.StandardError.ReadToEnd();
            if (process.ExitCode != 0 || errorOutput.Length > 0)
                throw new Exception(
                    $"Could not unmount SMB! Exit code: {process.ExitCode}. Error: {errorOutput}"
                );

            Status = RunnableServiceStatus.Stopped;
            return ValueTask.CompletedTask;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to dispose SMB Client");
            throw new TorraRixValidationException($"Failed to dispose SMB Client: {ex.Message}");
        }
    }

    /// <summary>
    /// Does nothing, and Status is unchanged.
    /// </summary>
    public Task PauseAsync()
    {
        return Task.CompletedTask;
    }
}
