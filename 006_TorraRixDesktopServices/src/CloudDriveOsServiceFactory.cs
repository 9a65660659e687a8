/*
 * Picks the cloud-drive OS service for the platform the process runs on. Windows platform IDs get
 * the Windows shell service, and Unix or MacOSX get the Unix service. Any other platform throws
 * NotImplementedException, so callers get no fallback.
 */
using TorraRix.Desktop.Services.Models;
using TorraRix.Desktop.Services.Platform;
using Microsoft.Extensions.Logging;
using System;

namespace TorraRix.Desktop.Services
{
    public class CloudDriveOsServiceFactory : ICloudDriveOsServiceFactory
    {
        public ICloudDriveOsService Create(ICloudDriveModel model, ILoggerFactory loggerFactory)
        {
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                case PlatformID.Win32NT:
                case PlatformID.WinCE:
                    {
                        return new CloudDriveWindowsShellService(model, loggerFactory);
                    }
                // On .NET Core, macOS reports PlatformID.Unix, so the MacOSX case is seldom
                // reached.
                case PlatformID.Unix:
                case PlatformID.MacOSX:
                    {
                        return new CloudDriveUnixService(model, loggerFactory);
                    }
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
