/*
 * Builds one SMB client service per model: the injected OS factory supplies the platform part, and
 * the wrapper shares the same model and logger factory.
 */
using Microsoft.Extensions.Logging;

namespace TorraRix.Desktop.Services
{
    public class SMBClientServiceFactory : ISMBClientServiceFactory
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly ISMBClientOSServiceFactory _SMBClientOSServiceFactory;

        public SMBClientServiceFactory(ILoggerFactory loggerFactory, ISMBClientOSServiceFactory SMBClientOSServiceFactory)
        {
            _loggerFactory = loggerFactory;
            _SMBClientOSServiceFactory = SMBClientOSServiceFactory;
        }

        public ISMBClientService Create(Models.ISMBClientModel model)
        {
            // The OS service is created first, so an unsupported platform throws before the
            // wrapper exists.
            return new SMBClientService(_SMBClientOSServiceFactory.Create(model, _loggerFactory), model, _loggerFactory);
        }
    }
}
