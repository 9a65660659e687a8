/*
 * Wraps a platform-specific SMB service behind the runnable-service lifecycle with its own Status.
 * Start and stop forward to the OS service and set Status once the call completes. Pause forwards
 * without touching Status, and dispose reaches the OS service only from Running.
 */
using TorraRix.Desktop.Services.Models;
using TorraRix.Log;
using TorraRix.Security;
using TorraRix.Servives;
using Microsoft.Extensions.Logging;

namespace TorraRix.Desktop.Services
{
    public class SMBClientService: ISMBClientService
    {
        public SMBClientService(ISMBClientOSService osService, ISMBClientModel model, ILoggerFactory loggerFactory)
        {
            SMBClientModel = model ?? throw new ArgumentNullException(nameof(model));
            OsService = osService ?? throw new ArgumentNullException(nameof(osService));
            Status = RunnableServiceStatus.New;
            Logger = loggerFactory.CreateLogger<SMBClientService>();
        }

        public RunnableServiceStatus Status { get; private set; }
        public ISMBClientModel SMBClientModel { get; }
        public ISMBClientOSService OsService { get; }
        public ILogger Logger { get; }

        #region IRunnableService implementation

        public async Task StartAsync()
        {
            if (Status == RunnableServiceStatus.Running)
            {
                return;
            }

            if(Status == RunnableServiceStatus.Disposed)
            {
                throw new ObjectDisposedException(nameof(SMBClientService));
            }

            // A failing OS start leaves Status as it was, so a retry calls the OS service again.
            await this.OsService.StartAsync();

            Status = RunnableServiceStatus.Running;
        }

        public async Task StopAsync()
        {
            if (Status != RunnableServiceStatus.Disposed)
            {
                await this.OsService.StopAsync();
                Status = RunnableServiceStatus.Stopped;
            }
        }

        /// <summary>
        /// Status stays Running after a pause, so a later StartAsync returns without resuming the
        /// OS service.
        /// </summary>
        public Task PauseAsync()
        {
            // A mount has nothing to pause; the OS service decides.
            return OsService.PauseAsync();
        }

        public async ValueTask DisposeAsync()
        {            
            if (Status != RunnableServiceStatus.Disposed)
            {
                // After StopAsync, or if the service was never started, Status is not Running, so
                // the OS service is not disposed and the wrapper is only marked Disposed.
                if (Status == RunnableServiceStatus.Running)
                    await OsService.DisposeAsync();
                Status = RunnableServiceStatus.Disposed;
            }
        }
        #endregion
    }
}
