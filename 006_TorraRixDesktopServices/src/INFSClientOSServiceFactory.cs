/*
 * Builds an OS-side NFS client service from a model and a logger factory.
 */
using TorraRix.Desktop.Services.Models;
using Microsoft.Extensions.Logging;

namespace TorraRix.Desktop.Services;

public interface INFSClientOSServiceFactory
{
    INFSClientOSService Create(INFSClientModel model, ILoggerFactory loggerFactory);
}
