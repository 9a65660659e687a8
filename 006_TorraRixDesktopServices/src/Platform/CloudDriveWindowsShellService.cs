/*
 * Drives a cloud drive on Windows by calling a native extension entry point with an argv-style
 * string array built from the model. Lifecycle calls queue that native call on the thread pool
 * without waiting for it. Dispose is the exception: it awaits a Stop call under a time limit.
 * Start also sets up the native web socket and directory watcher after queueing its command, and
 * Status tracks the managed view of the drive.
 */
using TorraRix.Desktop.Services.Models;
using TorraRix.Error;
using TorraRix.Log;
using TorraRix.Security;
using TorraRix.Servives;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Web;

namespace TorraRix.Desktop.Services.Platform
{
    public class CloudDriveWindowsShellService : ICloudDriveOsService
    {
        /// <summary>
        /// This is the longest DisposeAsync waits for the native Stop; when it expires the wait
        /// ends, but the native call keeps running.
        /// </summary>
        private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// argc must equal argv.Length, and each string is marshalled as a UTF-16 pointer.
        /// </summary>
        [DllImport("BelneniaWindowsExtension.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int winExtension(int argc, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] argv);

        [DllImport("BelneniaWindowsExtension.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void InitializeWebSocket();

        [DllImport("BelneniaWindowsExtension.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void InitializeDirectoryWatcher();

        private readonly object _lock = new object();

        public CloudDriveWindowsShellService(ICloudDriveModel model, ILoggerFactory loggerFactory)
        {
            Model = model;            
            Status = RunnableServiceStatus.New;
            Logger = loggerFactory.CreateLogger<CloudDriveWindowsShellService>();
        }

        public ILogger Logger { get; }
        public ICloudDriveModel Model { get; }

        public string DatabaseGeneration { get; set; }

        public bool AdoptedExistingRecords { get; set; }

        public RunnableServiceStatus Status { get; private set; }

        public static Task Initialize()
        {
            return Task.CompletedTask;
        }

        public static Task Finalize()
        {
            return Task.CompletedTask;
        }

        public Task RegisterAsync()
        {
            RunCommand("Register");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Deletes LocalPath recursively even for drive types that send no command, and possibly
        /// before the queued Unregister call has finished.
        /// </summary>
        public Task UnregisterAsync()
        {
            RunCommand("Unregister");
            System.IO.Directory.Delete(Model.LocalPath, true);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The two native initializers run synchronously after the Start command has only been
        /// queued, and they run for every drive type.
        /// </summary>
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

            // Init Websocket and Watchers
            InitializeWebSocket();
            InitializeDirectoryWatcher();

            Status = RunnableServiceStatus.Running;
            return Task.CompletedTask;
        }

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
        /// Only Status changes; the native extension is not told.
        /// </summary>
        public Task PauseAsync()
        {
            if (Status == RunnableServiceStatus.Disposed)
            {
                throw new ObjectDisposedException(nameof(CloudDriveWindowsShellService));
            }
            Status = RunnableServiceStatus.Paused;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends Stop only for a running or paused virtual drive and waits up to StopTimeout.
        /// Errors and timeouts are logged, not thrown, so Status always ends as Disposed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            try
            {
                if ((Status == RunnableServiceStatus.Running || Status == RunnableServiceStatus.Paused)
                    && Model.DriveType == CloudDriveType.VirtualDrive)
                {
                    var arguments = BuildArguments("Stop");

                    // Unlike RunDriveProcess, this awaits the native call, so its exception
                    // surfaces here and is caught below.
                    await Task.Run(() => winExtension(arguments.Length, arguments)).WaitAsync(StopTimeout);
                }
            }
            catch (TimeoutException)
            {
                Logger.LogWarning("Stopping cloud drive '{DriveName}' did not finish within {Seconds}s", Model.Name, StopTimeout.TotalSeconds);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to Stop cloud drive '{DriveName}'", Model.Name);
            }

            Status = RunnableServiceStatus.Disposed;
        }

        private void RunCommand(string cmd)
        {
            try
            {
                if (Model.DriveType == CloudDriveType.VirtualDrive)
                {
                    RunDriveProcess(BuildArguments(cmd));
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Failed to {cmd} cloud drive");
                throw new TorraRixValidationException($"Failed to {cmd} cloud drive: {ex.Message}");
            }
        }

        /// <summary>
        /// Index 0 is left empty and the command sits at index 1, giving argc 10. Example: Stop
        /// with PermissionType 2, an encrypted cache and a null DatabaseGeneration gives { "",
        /// "Stop", Id, Name, "2", LocalPath, "True", KeepFileAfterUpload, "",
        /// AdoptedExistingRecords }. The order differs from the Unix URL.
        /// </summary>
        private string[] BuildArguments(string cmd)
        {
            return new[]
            {
                "",
                cmd,
                Model.Id,
                Model.Name,
                ((int)Model.PermissionType).ToString(),
                Model.LocalPath,
                Model.LocalCacheEncrypted.ToString(),
                Model.KeepFileAfterUpload.ToString(),
                DatabaseGeneration ?? string.Empty,
                AdoptedExistingRecords.ToString()
            };
        }

        /// <summary>
        /// The task from Task.Run is discarded, so the caller returns before the native call ends.
        /// An exception inside that call reaches neither this catch nor RunCommand.
        /// </summary>
        private void RunDriveProcess(string[] arguments)
        {
            try
            {
                _ = Task.Run(() => winExtension(arguments.Length, arguments));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to start the drive extension process for drive '{DriveName}'", Model.Name);
            }
        }
    }
}
