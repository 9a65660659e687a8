using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using System;
using System.Data.Common;

namespace TorraRix.DataAccess.Main
{
	public class MainContextFactory : IDesignTimeDbContextFactory<MainContext>
	{
		MainContext IDesignTimeDbContextFactory<MainContext>.CreateDbContext(string[] args)
		{
			// Design-time tools pass the connection string as the first argument after "--".
			if (args.Length == 0)
				throw new ArgumentException("Database connection string is missing. Run the following command: dotnet ef database update --project TorraRix.DataAccess -- \"[your connection string]\")");

			return new MainContext(CreateContextOptions(args[0]).Options);
		}

		public static DbContextOptionsBuilder<MainContext> CreateContextOptions(string connectionString)
		{

			var builder = new DbContextOptionsBuilder<MainContext>();
			// A null connection string throws here, before a provider is configured.
			UseDatabase(builder, connectionString ?? throw new ArgumentNullException(nameof(connectionString)));
			return builder;
		}

		/// <summary>
		/// True for a connection string in Npgsql form (a Host or Username key); every other one is
		/// taken as SQL Server's.
		/// </summary>
		public static bool IsPostgreSql(string connectionString)
		{
			var csb = new DbConnectionStringBuilder { ConnectionString = connectionString };
			return csb.ContainsKey("Host") || csb.ContainsKey("Username");
		}

		/// <summary>
		/// The one switch point between the servers, for any context: PostgreSQL through Npgsql for
		/// an Npgsql connection string, SQL Server otherwise.
		/// </summary>
		public static DbContextOptionsBuilder UseDatabase(DbContextOptionsBuilder builder, string connectionString)
		{
			if (!IsPostgreSql(connectionString))
				return builder.UseSqlServer(connectionString);

			// DateTime values of any Kind (the code writes Unspecified ones too) go to timestamp
			// columns without time zone; the switch must be set before Npgsql first maps a type.
			AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
			// Snake-case names need no quoting, so raw SQL written with the model's names runs as is.
			return builder.UseNpgsql(connectionString).UseSnakeCaseNamingConvention();
		}
	}
}
