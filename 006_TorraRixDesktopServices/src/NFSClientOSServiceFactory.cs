/*
 * Picks the NFS client implementation for the operating system the process runs on and passes it
 * the model and logger factory; each call creates a new instance and nothing is cached.
 */
using TorraRix.Desktop.Services.Models;
using TorraRix.Desktop.Services.Platform;
using Microsoft.Extensions.Logging;

namespace TorraRix.Desktop.Services
{
    public class NFSClientOSServiceFactory : INFSClientOSServiceFactory
    {
        public INFSClientOSService Create(INFSClientModel model, ILoggerFactory loggerFactory)
        {
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                case PlatformID.Win32NT:
                case PlatformID.WinCE:
                    {
                        return new NFSClientWindowsService(model, loggerFactory);
                    }
                case PlatformID.Unix:
                case PlatformID.MacOSX:
                    {
                        return new NFSClientUnixService(model, loggerFactory);
                    }
            }
            // Platforms outside both case groups, such as Xbox or Other, end here and get no
            // service.
            throw new NotImplementedException();
        }
    }
}
