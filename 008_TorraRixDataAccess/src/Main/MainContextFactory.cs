using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using System;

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
			// A null connection string throws here, before SQL Server is configured.
			builder.UseSqlServer(connectionString ?? throw new ArgumentNullException(nameof(connectionString)));
			return builder;
		}
	}
}
