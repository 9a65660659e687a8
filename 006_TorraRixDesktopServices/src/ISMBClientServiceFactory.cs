/*
 * Creates an SMB client service from a model alone.
 */
using TorraRix.Entities;
using TorraRix.Desktop.Services.Models;

namespace TorraRix.Desktop.Services;

public interface ISMBClientServiceFactory
{
    ISMBClientService Create(ISMBClientModel model);
}
