/*
 * Holds one log entry: a level fixed at construction, a settable user and message, and a property
 * bag that starts empty.
 */
using Microsoft.Extensions.Logging;

namespace TorraRix.Log;

public class LogInfo : ILogInfo
{
    public LogInfo(LogLevel level) => this.Level = level;

    public LogLevel Level { get; }
    public IDictionary<object, object> Properties { get; } = new Dictionary<object, object>();
    public string User { get; set; }
    public string Message { get; set; }
}
