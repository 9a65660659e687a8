using TorraRix.Common.Proxy;

namespace TorraRix.Data
{
	/// <summary>
	/// Class that provides just connection string
	/// </summary>
	public class ConnectionStringProvider : IConnectionStringProvider
	{
		private string? cs;
		/// <summary>
		/// Exister l'objet ConnectionStringProvider.
		/// </summary>
		public ConnectionStringProvider()
		{
		}
		/// <summary>
		/// Exister l'objet ConnectionStringProvider.
		/// </summary>
		public ConnectionStringProvider(string connectionString)
		{
			ConnectionString = connectionString;
		}

		/// <summary>
		/// Gets the connection string.
		/// </summary>
		public string? ConnectionString
		{
			// Both accessors are NotLoggable so the connection string, which may hold credentials,
			// never reaches the log.
			[Log.NotLoggable, TorraRix.Common.Proxy.NotInterceptable]
			get => cs;
			[Log.NotLoggable, TorraRix.Common.Proxy.NotInterceptable]
			set => cs = value;
		}
		/// <summary>
		/// Implicit conversion operator string -> ConnectionStringProvider
		/// </summary>
		public static implicit operator ConnectionStringProvider(string? val) => new ConnectionStringProvider(val!);

		/// <summary>
		/// Implicit conversion operator ConnectionStringProvider -> string
		/// </summary>
		public static implicit operator string(ConnectionStringProvider val) => val.ConnectionString!;

		public override string ToString()
		{
			return ConnectionString == null ? "[NONE]" : "[REDACTED]";
		}
	}
}
