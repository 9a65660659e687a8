/*
 * Turns the outcome of an intercepted method call into one structured log entry for an ILogger.
 * Log first checks the logger's enabled levels and the NotLoggable attribute on the method.
 * CreateLogEventInfo then picks a level and gathers user, timing, method name, arguments, output
 * and error into properties, with SerializeArguments skipping cancellation tokens and masking
 * parameters marked NotLoggable. Exceptions thrown while building or writing the entry are
 * swallowed.
 */
using Microsoft.Extensions.Logging;
using TorraRix.Common;

namespace TorraRix.Log
{
	/// <summary>
	/// Logs method execution info for specific method using:
	/// <para/><see cref="NLog"/>
	/// </summary>
	public class MethodLogger : IMethodLogger
	{
		private readonly ILogger _logger;
		/// <summary>
		/// Initializes a new instance of the <see cref="MethodLogger"/> class.
		/// </summary>
		/// <param name="logger">The logger.</param>
		public MethodLogger(ILogger logger) : base()
		{
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));
		}

		/// <summary>
		/// Logs the specified result.
		/// </summary>
		/// <param name="result">The result.</param>
		/// <param name="message">Optional addition to <see cref="ILogger"/> message.</param>
		public void Log(TorraRix.Common.Proxy.IMethodInvokeResult result, string message = "")
		{
			if (IsLoggingEnabled(result) && IsLoggable(result.Method))
			{
				try
				{
					var info = CreateLogEventInfo(result, message);
					// The LogInfo itself is passed as state and the formatter just returns its
					// message, so a logger that recognizes ILogInfo state, like the NLog one here,
					// can copy its properties.
					_logger.Log(info.Level, 0, info, result.Exception, (t, e) => info.Message);
				}
				catch { }
			}
		}
		/// <summary>
		/// Creates the log event information.
		/// </summary>
		/// <param name="result">The result.</param>
		/// <param name="message">The optional additional message.</param>
		private ILogInfo CreateLogEventInfo(TorraRix.Common.Proxy.IMethodInvokeResult result, string message = "")
		{
			var method = $"{result.Target.GetType().FullName}.{result.Method.Name}";

			var logEventLevel = LogLevel.Debug;
			if (result.IsFaulted)
			{
				// Validation exceptions, including the security and not-found subclasses, log as
				// Warning; other faults log as Error; successful calls stay at Debug.
				logEventLevel = result.Exception is Error.TorraRixValidationException ? LogLevel.Warning : LogLevel.Error;
			}

			var info = new LogInfo(logEventLevel);
			// The user is read only when the target implements ISecurityProvider, otherwise
			// "UNKNOWN"; a missing profile or identity gives null.
			info.User = result.Target is Security.ISecurityProvider sp ? sp.SecurityProfile?.Identity?.Name : "UNKNOWN";
			info.Message = message;

			info.Properties["user"] = info.User;
			info.Properties["executionTime"] = result.ExecutionTime;
			info.Properties["method"] = method;
			info.Properties["arguments"] = SerializeArguments(result);
			// Return values marked NotLoggable and all Task results are recorded as NOT_LOGGABLE.
			info.Properties["output"] = IsLoggable(result.Method.ReturnTypeCustomAttributes) && result.Result is not Task ? result.Result.JsonSerialize() : "NOT_LOGGABLE";
			info.Properties["error"] = result.Exception?.GetFullMessage(false, " - ") ?? "-";
			info.Properties["stackTrace"] = result.Exception?.StackTrace ?? "-";

			return info;
		}
		/// <summary>
		/// With only Error enabled, successful calls are not logged.
		/// </summary>
		private bool IsLoggingEnabled(TorraRix.Common.Proxy.IMethodInvokeResult res) => _logger.IsEnabled(LogLevel.Debug) || _logger.IsEnabled(LogLevel.Warning) || (_logger.IsEnabled(LogLevel.Error) && res.IsFaulted);
		private bool IsLoggable(System.Reflection.ICustomAttributeProvider info) => !info.GetCustomAttributes(typeof(NotLoggableAttribute), true).Any();
		private string SerializeArguments(TorraRix.Common.Proxy.IMethodInvokeResult data)
		{
			var args = new List<string>();
			// Zip pairs parameters with arguments by position and stops at the shorter sequence.
			var parameterArguments = data.Method.GetParameters().Zip(data.Arguments, (First, Second) => (First, Second));
			foreach (var a in parameterArguments)
			{
				if (a.First.ParameterType == typeof(CancellationToken) || a.Second?.GetType() == typeof(CancellationToken))
				{
					continue;
				}
				if (IsLoggable(a.First))
				{
					// An argument whose serialization throws is left out of the list entirely.
					try
					{
						var jsonStr = a.Second.JsonSerialize();
						args.Add($"{a.First.Name}: {jsonStr}");
					}
					catch { continue; }
				}
				else
				{
					args.Add($"{a.First.Name}: NOT_LOGGABLE");
				}
			}
			// Entries of the form "name: value" are joined by bare commas inside square brackets.
			return $"[{string.Join(',', args)}]";
		}
	}
}
