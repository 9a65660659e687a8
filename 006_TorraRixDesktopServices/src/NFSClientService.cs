/*
 * Wraps a platform-specific NFS service behind the runnable-service lifecycle, keeping its own
 * Status beside the one the OS service holds. Start, stop and dispose forward to the OS service
 * and update Status only after the forwarded call completes, while pause forwards without touching
 * Status.
 */
using TorraRix.Desktop.Services.Models;
using TorraRix.Log;
using TorraRix.Security;
using TorraRix.Servives;
using Microsoft.Extensions.Logging;

namespace TorraRix.Desktop.Services
{
    public class NFSClientService: INFSClientService
    {
        public NFSClientService(INFSClientOSService osService, INFSClientModel model, ILoggerFactory loggerFactory)
        {
            NFSClientModel = model ?? throw new ArgumentNullException(nameof(model));
            OsService = osService ?? throw new ArgumentNullException(nameof(osService));
            Status = RunnableServiceStatus.New;
            Logger = loggerFactory.CreateLogger<NFSClientService>();
        }

        public RunnableServiceStatus Status { get; private set; }
        public INFSClientModel NFSClientModel { get; }
        public INFSClientOSService OsService { get; }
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
                throw new ObjectDisposedException(nameof(NFSClientService));
            }

            // If the OS start throws, Status keeps its previous value, so a later call tries the
            // OS start again.
            await this.OsService.StartAsync();

            Status = RunnableServiceStatus.Running;
        }

        public async Task StopAsync()
        {
            // A stop from New or Stopped still reaches the OS service; only Disposed skips it.
            if (Status != RunnableServiceStatus.Disposed)
            {
                await this.OsService.StopAsync();
                Status = RunnableServiceStatus.Stopped;
            }
        }

        /// <summary>
        /// Status stays Running after a pause, so a following StartAsync returns early without
        /// resuming the OS service.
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
                await OsService.DisposeAsync();
                Status = RunnableServiceStatus.Disposed;
            }
        }
        #endregion
    }
}
