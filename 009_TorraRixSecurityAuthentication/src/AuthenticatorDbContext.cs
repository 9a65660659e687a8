using TorraRix.Data;
using TorraRix.Entities;
using Microsoft.EntityFrameworkCore;

namespace TorraRix.Security.Authentication;

/// <summary>
/// Uses the data-access switch: PostgreSQL for an Npgsql connection string, SQL Server otherwise;
/// options are built inside the constructor, so no external options can be injected.
/// </summary>
internal class AuthenticatorDbContext : DbContext
{
	public AuthenticatorDbContext(IConnectionStringProvider connectionStringProvider)
		: base(CreateDefaultOptions(connectionStringProvider))
	{
	}

	public DbSet<User> Users { get; set; }
	public DbSet<Account> Accounts { get; set; }
	public DbSet<UserSession> UserSessions { get; set; }

	private static DbContextOptions CreateDefaultOptions(IConnectionStringProvider connectionStringProvider)
	{
		// Fails at construction when the provider is null or its connection string is empty, not
		// later on the first query.
		if (string.IsNullOrEmpty(connectionStringProvider?.ConnectionString))
			throw new System.InvalidOperationException(
				$"Connection string is not defined. " +
				$"Use '{nameof(TorraRix)}.{nameof(Security)}.Configuration' " +
				$"to define default connection string.");

		var builder = new DbContextOptionsBuilder<AuthenticatorDbContext>();
#pragma warning disable EF1001 // Internal EF Core API usage.
		TorraRix.DataAccess.Main.MainContextFactory.UseDatabase(builder, connectionStringProvider.ConnectionString);
#pragma warning restore EF1001 // Internal EF Core API usage.
		return builder.Options;
	}
}
