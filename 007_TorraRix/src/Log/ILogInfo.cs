/*
 * Log entry with level, user, message and arbitrary keyed properties.
 */
using Microsoft.Extensions.Logging;

namespace TorraRix.Log
{
  public interface ILogInfo
  {
    LogLevel Level { get; }
    string User { get; }
    string Message { get; }
    IDictionary<object, object> Properties { get; }
  }
}
