/*
 * Creates an NFS client service from a model alone.
 */
using TorraRix.Entities;
using TorraRix.Desktop.Services.Models;

namespace TorraRix.Desktop.Services;

public interface INFSClientServiceFactory
{
    INFSClientService Create(INFSClientModel model);
}
