using System.Security.Principal;
using Npgsql;
using TorraRix.Data;
using TorraRix.DataAccess.Main;
using TorraRix.Entities;
using TorraRix.Security;

namespace TorraRix.DataAccess.Tests;

/// <summary>
/// One PostgreSQL database per test class (TORRARIX_TEST_DB points at the server, see
/// .ci/start-postgres.sh), its schema made from the model, with one account and one user in it.
/// </summary>
public sealed class TestDatabase : IDisposable
{
    static readonly string Server = Environment.GetEnvironmentVariable("TORRARIX_TEST_DB")
        ?? "Host=127.0.0.1;Port=5432;Database=postgres;Username=postgres;Password=postgres";

    readonly string name = $"torrarix_test_{Guid.NewGuid():N}";

    public TestDatabase()
    {
        ConnectionString = new NpgsqlConnectionStringBuilder(Server) { Database = name }.ConnectionString;
        // The options come first: they turn on Npgsql's legacy timestamps, which must happen before
        // the process opens its first Npgsql connection.
        var options = MainContextFactory.CreateContextOptions(ConnectionString).Options;
        Execute($"CREATE DATABASE {name}");
        try
        {
            using var ctx = new MainContext(options);
            ctx.Database.EnsureCreated();
            User.AccountId = Account.Id;
            ctx.Accounts.Add(Account);
            ctx.Users.Add(User);
            ctx.SaveChanges();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public string ConnectionString { get; }

    public Account Account { get; } = new() { Name = "Acme", CreateDate = DateTime.UtcNow, SkipBillingDate = new DateTime(2030, 1, 1), Active = true };

    public User User { get; } = new() { Username = "ann@example.test", Email = "ann@example.test", Firstname = "Ann", Lastname = "Lee", CreateDate = DateTime.UtcNow };

    /// <summary>A context acting for the seeded user, or for nobody when profile is null.</summary>
    public MainContext Context(ISecurityProfile? profile) => new(new ConnectionStringProvider(ConnectionString), profile);

    public ISecurityProfile Profile => new TestProfile(User.Id);

    public MainRepository<T> Repository<T>(ISecurityProfile? profile = null) where T : class, IBaseEntity, new()
        => new(new ContextProvider<MainContext>(Context(profile ?? Profile)), profile ?? Profile);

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

    sealed class TestProfile(Guid userId) : ISecurityProfile
    {
        public Guid UserId => userId;
        public IIdentity Identity => new GenericIdentity(userId.ToString());
        public bool IsInRole(string role) => false;
    }
}
