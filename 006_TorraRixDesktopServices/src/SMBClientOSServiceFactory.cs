/*
 * Picks the SMB client implementation for the current operating system and hands it the model and
 * logger factory; each call creates a new instance.
 */
using TorraRix.Desktop.Services.Models;
using TorraRix.Desktop.Services.Platform;
using Microsoft.Extensions.Logging;
using static System.Environment;

namespace TorraRix.Desktop.Services
{
    public class SMBClientOSServiceFactory : ISMBClientOSServiceFactory
    {
        public ISMBClientOSService Create(ISMBClientModel model, ILoggerFactory loggerFactory)
        {
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                case PlatformID.Win32NT:
                case PlatformID.WinCE:
                    {
                        return new SMBClientWindowsService(model, loggerFactory);
                    }
                case PlatformID.Unix:
                case PlatformID.MacOSX:
                    {
                        return new SMBClientUnixService(model, loggerFactory);
                    }
            }
            // Any platform outside the Windows and Unix groups, such as Xbox or Other, throws
            // instead of getting a service.
            throw new NotImplementedException();
        }
    }
}
