/*
 * OS-side SMB client service that exposes its model and a runnable lifecycle.
 */
using TorraRix.Desktop.Services.Models;
using TorraRix.Servives;

namespace TorraRix.Desktop.Services;

public interface ISMBClientOSService : IRunnableService
{
    ISMBClientModel Model { get; }
}
