using Npgsql;
using TorraRix.DataAccess.Main;
using TorraRix.Entities;
using TorraRix.Security.Authentication;

namespace TorraRix.Security.Authentication.Tests;

/// <summary>
/// One PostgreSQL database per test class (TORRARIX_TEST_DB points at the server, see
/// .ci/start-postgres.sh), its schema made from the main model, with one active account.
/// </summary>
public sealed class AuthDatabase : IDisposable
{
    static readonly string Server = Environment.GetEnvironmentVariable("TORRARIX_TEST_DB")
        ?? "Host=127.0.0.1;Port=5432;Database=postgres;Username=postgres;Password=postgres";

    readonly string name = $"torrarix_auth_{Guid.NewGuid():N}";
    readonly Account account = new() { Name = "Acme", CreateDate = DateTime.UtcNow, SkipBillingDate = new DateTime(2030, 1, 1), Active = true };

    public AuthDatabase()
    {
        ConnectionString = new NpgsqlConnectionStringBuilder(Server) { Database = name }.ConnectionString;
        // Made before Npgsql's first use: the switch sets Npgsql's timestamp mapping for the process.
        var options = MainContextFactory.CreateContextOptions(ConnectionString).Options;
        Execute($"CREATE DATABASE {name}");
        using var ctx = new MainContext(options);
        ctx.Database.EnsureCreated();
        ctx.Accounts.Add(account);
        ctx.SaveChanges();
    }

    public string ConnectionString { get; }

    public AuthenticatorOptions Options(int maxSessions = 5) => new()
    {
        AuthenticationType = AuthenticationType.Custom,
        MaxUserSessionCount = maxSessions,
        ConnectionString = ConnectionString
    };

    /// <summary>Adds a verified user of the account and returns its username.</summary>
    public string AddUser(AuthProvider provider = AuthProvider.AWSCognito)
    {
        var user = new User
        {
            AccountId = account.Id, Username = $"u{Guid.NewGuid():N}@example.test", Email = "u@example.test",
            Firstname = "Ann", Lastname = "Lee", Status = UserStatus.Verified, UserType = UserType.Member,
            CreateDate = DateTime.UtcNow, AuthProvider = provider
        };
        using var ctx = Context();
        ctx.Users.Add(user);
        ctx.SaveChanges();
        return user.Username;
    }

    public MainContext Context() => new(MainContextFactory.CreateContextOptions(ConnectionString).Options);

    public void Dispose()
    {
        NpgsqlConnection.ClearAllPools();
        Execute($"DROP DATABASE IF EXISTS {name} WITH (FORCE)");
    }

    static void Execute(string sql)
    {
        using var conn = new NpgsqlConnection(Server);
        conn.Open();
        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.ExecuteNonQuery();
    }
}
