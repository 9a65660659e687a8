using Npgsql;
using TorraRix.DataAccess.Main;

namespace TorraRix.Tests.Shared;

/// <summary>
/// One PostgreSQL database for a test class (TORRARIX_TEST_DB points at the server, see
/// .ci/start-postgres.sh), its schema made from the main model; dropped on Dispose.
/// </summary>
public sealed class PostgresTestDatabase : IDisposable
{
    static readonly string Server = Environment.GetEnvironmentVariable("TORRARIX_TEST_DB")
        ?? "Host=127.0.0.1;Port=5432;Database=postgres;Username=postgres;Password=postgres";

    readonly string name;

    public PostgresTestDatabase(string prefix)
    {
        name = $"{prefix}_{Guid.NewGuid():N}";
        ConnectionString = new NpgsqlConnectionStringBuilder(Server) { Database = name }.ConnectionString;
        // The options come first: they turn on Npgsql's legacy timestamps, which must happen before
        // the process opens its first Npgsql connection.
        var options = MainContextFactory.CreateContextOptions(ConnectionString).Options;
        Execute($"CREATE DATABASE {name}");
        try
        {
            using var ctx = new MainContext(options);
            ctx.Database.EnsureCreated();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public string ConnectionString { get; }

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
