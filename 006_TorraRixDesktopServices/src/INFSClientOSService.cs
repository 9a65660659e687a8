/*
 * OS-side NFS client service that exposes its model and a runnable lifecycle.
 */
using TorraRix.Desktop.Services.Models;
using TorraRix.Servives;

namespace TorraRix.Desktop.Services;

public interface INFSClientOSService : IRunnableService
{
    INFSClientModel Model { get; }
}
