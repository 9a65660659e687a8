/*
 * Runnable SMB client service that pairs its model with an OS-side service.
 */
using TorraRix.Desktop.Services.Models;
using TorraRix.Servives;

namespace TorraRix.Desktop.Services;

public interface ISMBClientService : IRunnableService
{
    ISMBClientModel SMBClientModel { get; }
    ISMBClientOSService OsService { get; }
}
