/*
 * Drives a cloud drive on Unix-like systems by handing command URLs to an external opener process.
 * Each lifecycle call builds a URL from the model through RunCommand, launches it without waiting,
 * then updates Status. Only VirtualDrive models produce a URL, so for other drive types every
 * command is a no-op. The static Finalize sends a quit URL that does not depend on any instance.
 */
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Log;
using TorraRix.Security;
using TorraRix.Servives;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Web;
using static System.Net.WebRequestMethods;

namespace TorraRix.Desktop.Services.Platform
{
    public class CloudDriveUnixService : ICloudDriveOsService
    {
        public CloudDriveUnixService(ICloudDriveModel model, ILoggerFactory loggerFactory)
        {
            Model = model;            
            Status = RunnableServiceStatus.New;
            Logger = loggerFactory.CreateLogger<CloudDriveUnixService>();
        }

        public ILogger Logger { get; }
        public ICloudDriveModel Model { get; }

        public string DatabaseGeneration { get; set; }

        public bool AdoptedExistingRecords { get; set; }

        public RunnableServiceStatus Status { get; private set; }

        /// <summary>
        /// Launch failures are rethrown as TorraRixValidationException carrying only the original
        /// message.
        /// </summary>
        public static Task Finalize()
        {
            try
            {
                RunDriveProcess("groundcontroldrive://?param1=quit");
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                throw new TorraRixValidationException("Failed to finalize cloud drive: " + ex.Message);
            }
        }

        /// <summary>
        /// Does no work; the try block cannot throw, so it always returns a completed task.
        /// </summary>
        public static Task Initialize()
        {
            try
            {
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                throw new TorraRixValidationException("Failed to initialize cloud drive: " + ex.Message);
            }
        }

        public Task RegisterAsync()
        {
            RunCommand("Register");
            return Task.CompletedTask;
        }

        /// <summary>
        /// The local folder is deleted even when the drive type sent no command, and
        /// Directory.Delete throws DirectoryNotFoundException if LocalPath is already gone.
        /// </summary>
        public Task UnregisterAsync()
        {
            RunCommand("Unregister");
            System.IO.Directory.Delete(Model.LocalPath, true);
            return Task.CompletedTask;
        }

        public Task StartAsync()
        {
            if (Status == RunnableServiceStatus.Running)
            {
                return Task.CompletedTask;
            }
            if (Status == RunnableServiceStatus.Disposed)
            {
                throw new ObjectDisposedException(nameof(CloudDriveUnixService));
            }
            RunCommand("Start");
            Status = RunnableServiceStatus.Running;
            return Task.CompletedTask;
        }

        /// <summary>
        /// A stop from New or Paused still sends the Stop command.
        /// </summary>
        public Task StopAsync()
        {
            if (Status == RunnableServiceStatus.Stopped)
            {
                return Task.CompletedTask;
            }
            if (Status == RunnableServiceStatus.Disposed)
            {
                throw new ObjectDisposedException(nameof(CloudDriveUnixService));
            }
            RunCommand("Stop");
            Status = RunnableServiceStatus.Stopped;
            return Task.CompletedTask;
        }

        public Task OpenAsync()
        {
            RunCommand("Open");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only Status changes; no command is sent to the drive process.
        /// </summary>
        public Task PauseAsync()
        {
            if (Status == RunnableServiceStatus.Disposed)
            {
                throw new ObjectDisposedException(nameof(CloudDriveUnixService));
            }
            Status = RunnableServiceStatus.Paused;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends Stop whatever the Status, even on a repeated dispose. If the command throws,
        /// Status stays unchanged.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            RunCommand("Stop");           
            Status = RunnableServiceStatus.Disposed;
            return ValueTask.CompletedTask;
        }

        private void RunCommand(string cmd)
        {
            try
            {

                if (Model.DriveType == CloudDriveType.VirtualDrive)
                { 
                    // Name and LocalPath are URL-encoded and quoted, Id is inserted as it is,
                    // booleans print as True or False, and PermissionType prints as its integer.
                    // Example: cmd Start with Name My Drive gives param1=Start&param2="My+Drive".
                    RunDriveProcess($"groundcontroldrive://?param1={cmd}&param2=\"{HttpUtility.UrlEncode(Model.Name)}\"&param3=\"{HttpUtility.UrlEncode(Model.LocalPath)}\"&param4=\"{Model.Id}\"&param5={Model.LocalCacheEncrypted}&param6={(int)Model.PermissionType}&param7={Model.KeepFileAfterUpload}&param8={Model.AllowDelete}");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Failed to {cmd} cloud drive");
                throw new TorraRixValidationException($"Failed to {cmd} cloud drive: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Starts the opener with the URL as its argument and returns once the process is launched;
        /// the exit code and the redirected output are not read.
        /// </summary>
        private static void RunDriveProcess(string arguments)
        {
            

            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "/usr/bin/open",
                    Arguments = arguments,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            // A missing executable makes Start throw, and RunCommand logs that error and rethrows
            // it.
            process.Start();
        }
    }
}
