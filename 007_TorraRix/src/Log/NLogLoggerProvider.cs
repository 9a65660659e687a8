/*
 * Bridges Microsoft.Extensions.Logging to NLog: CreateLogger gives each category an NLogLogger
 * wrapping the NLog logger of the same name. Log filters by level, builds an NLog LogEventInfo
 * from ILogInfo state or from the formatter, adds the event id and exception, maps the level and
 * writes the event. Scopes are wrapped in a StateWrapper whose Dispose does nothing, so scope
 * state never reaches the event. The provider's own Dispose is empty.
 */
namespace TorraRix.Log
{
	/// <seealso cref="Microsoft.Extensions.Logging.ILoggerProvider" />
	public class NLogLoggerProvider : Microsoft.Extensions.Logging.ILoggerProvider
	{
		/// <seealso cref="Microsoft.Extensions.Logging.ILogger" />
		private class NLogLogger : Microsoft.Extensions.Logging.ILogger
		{
			private readonly NLog.ILogger _logger;
			/// <summary>
			/// Initializes a new instance of the <see cref="NLogLogger"/> class.
			/// </summary>
			/// <param name="name">The name.</param>
			public NLogLogger(string name) => _logger = NLog.LogManager.GetLogger(name);

			/// <inheritdoc />
			public IDisposable BeginScope<TState>(TState state) => new StateWrapper<TState>(state);

			/// <inheritdoc />
			public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel)
				=> logLevel switch
				{
					Microsoft.Extensions.Logging.LogLevel.Trace => _logger.IsTraceEnabled,
					Microsoft.Extensions.Logging.LogLevel.Debug => _logger.IsDebugEnabled,
					Microsoft.Extensions.Logging.LogLevel.Information => _logger.IsInfoEnabled,
					Microsoft.Extensions.Logging.LogLevel.Warning => _logger.IsWarnEnabled,
					Microsoft.Extensions.Logging.LogLevel.Error => _logger.IsErrorEnabled,
					Microsoft.Extensions.Logging.LogLevel.Critical => _logger.IsFatalEnabled,
					_ => false
				};

			/// <inheritdoc />
			public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, Microsoft.Extensions.Logging.EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
			{
				// Levels outside the mapped six, such as None, report false and are dropped here.
				if (!IsEnabled(logLevel))
				{
					return;
				}

				var info = new NLog.LogEventInfo();
				if (state is ILogInfo li)
				{
					// For ILogInfo state the properties are copied key by key and the formatter is
					// not called; its message is used as is.
					li.Properties.Keys.ForEach(t => info.Properties[t] = li.Properties[t]);
					info.Message = li.Message;
				}
				else
				{
					info.Message = formatter(state, exception);
					// When the formatter returns an empty message but an exception is present, the
					// exception's message takes its place.
					if (exception != null && string.IsNullOrEmpty(info.Message))
					{
						info.Message = exception.Message;
					}
				}

				// Set after the state properties, so this overwrites any "Id" key the state
				// supplied.
				info.Properties["Id"] = eventId.Id;
				info.Exception = exception;

				// Covers the same six levels IsEnabled accepts, so every event reaching this point
				// gets a level.
				switch (logLevel)
				{
					case Microsoft.Extensions.Logging.LogLevel.Trace:
						info.Level = NLog.LogLevel.Trace;
						break;
					case Microsoft.Extensions.Logging.LogLevel.Debug:
						info.Level = NLog.LogLevel.Debug;
						break;
					case Microsoft.Extensions.Logging.LogLevel.Information:
						info.Level = NLog.LogLevel.Info;
						break;
					case Microsoft.Extensions.Logging.LogLevel.Warning:
						info.Level = NLog.LogLevel.Warn;
						break;
					case Microsoft.Extensions.Logging.LogLevel.Error:
						info.Level = NLog.LogLevel.Error;
						break;
					case Microsoft.Extensions.Logging.LogLevel.Critical:
						info.Level = NLog.LogLevel.Fatal;
						break;
				}

				_logger.Log(info);
			}
		}

		/// <inheritdoc />
		public virtual Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName) => new NLogLogger(categoryName);

		/// <inheritdoc />
		public void Dispose()
		{
		}

		private class StateWrapper<TState> : IDisposable
		{
			public StateWrapper(TState state) => State = state;

			public TState State { get; }

			public void Dispose()
			{
			}
		}
	}
}
