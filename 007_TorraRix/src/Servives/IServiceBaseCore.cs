using Microsoft.Extensions.Logging;
using TorraRix.Common.Proxy;
using TorraRix.Data;
using TorraRix.Log;
using TorraRix.Messaging;
using TorraRix.Security;

namespace TorraRix.Servives
{
    /// <summary>
    /// Common contract of every service: it raises events, knows the caller's security profile,
    /// creates loggers and reads its connection string.
    /// </summary>
    public interface IServiceBase : IEventDispatcher, ISecurityProvider, ILoggerProvider, IConnectionStringProvider, IDisposable
    {
        /// <summary>
        /// The logger of the service.
        /// </summary>
        ILogger Logger { [NotLoggable, NotInterceptable] get; }
    }
}
