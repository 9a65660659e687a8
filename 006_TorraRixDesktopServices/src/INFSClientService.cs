/*
 * Runnable NFS client service that pairs its model with an OS-side service.
 */
using TorraRix.Desktop.Services.Models;
using TorraRix.Servives;

namespace TorraRix.Desktop.Services;

public interface INFSClientService : IRunnableService
{
    INFSClientModel NFSClientModel { get; }
    INFSClientOSService OsService { get; }
}
