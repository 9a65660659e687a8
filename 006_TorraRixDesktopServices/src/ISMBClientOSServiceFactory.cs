/*
 * Builds an OS-side SMB client service from a model and a logger factory.
 */
using TorraRix.Desktop.Services.Models;
using Microsoft.Extensions.Logging;

namespace TorraRix.Desktop.Services;

public interface ISMBClientOSServiceFactory
{
    ISMBClientOSService Create(ISMBClientModel model, ILoggerFactory loggerFactory);
}
