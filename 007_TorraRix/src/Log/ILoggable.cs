/*
 * Exposes a Microsoft.Extensions.Logging logger, marked not loggable and not interceptable.
 */
using TorraRix.Common.Proxy;

namespace TorraRix.Log
{
  public interface ILoggable
  {
    [NotLoggable, NotInterceptable]
    Microsoft.Extensions.Logging.ILogger Logger { get; }
  }
}
