/*
 * Builds one NFS client service per model: the injected OS factory supplies the platform part, and
 * the wrapper gets the same model and logger factory.
 */
using Microsoft.Extensions.Logging;

namespace TorraRix.Desktop.Services
{
    public class NFSClientServiceFactory : INFSClientServiceFactory
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly INFSClientOSServiceFactory _nfsClientOSServiceFactory;

        public NFSClientServiceFactory(ILoggerFactory loggerFactory, INFSClientOSServiceFactory nfsClientOSServiceFactory)
        {
            _loggerFactory = loggerFactory;
            _nfsClientOSServiceFactory = nfsClientOSServiceFactory;
        }

        public INFSClientService Create(Models.INFSClientModel model)
        {
            // The OS service is created first, so an unsupported platform throws from the OS
            // factory before any wrapper exists.
            return new NFSClientService(_nfsClientOSServiceFactory.Create(model, _loggerFactory), model, _loggerFactory);
        }
    }
}
