using TorraRix.Messaging;
using TorraRix.Security;
using Microsoft.Extensions.Logging;

namespace TorraRix.Services
{
    /// <summary>
    /// Contract of <see cref="CloudServiceBase"/>: logger, current user and the event channel.
    /// </summary>
    public interface ICloudServiceBase : IEventDispatcher, ILoggerProvider, IDisposable
    {
        IUserBase CurrentUser { get; }

        ILogger Logger { get; }
    }
}
