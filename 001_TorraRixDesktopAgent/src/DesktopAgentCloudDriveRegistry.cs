/*
 * Adapts the desktop agent app to the cloud drive registry interface, reading its
 * CloudDriveServices on each access instead of storing a copy.
 */
using TorraRix.Desktop.Services;
using TorraRix.Desktop.Services.Core;

namespace TorraRix.Desktop.Agent;

public class DesktopAgentCloudDriveRegistry : ICloudDriveRegistry
{
    private readonly IDesktopAgentApp _desktopAgentApp;

    public DesktopAgentCloudDriveRegistry(IDesktopAgentApp desktopAgentApp)
    {
        _desktopAgentApp = desktopAgentApp;
    }

    public IEnumerable<ICloudDriveService> CloudDriveServices => _desktopAgentApp.CloudDriveServices;
}
