/*
 * Class fixture that makes one PostgreSQL database per test class through PostgresTestDatabase and
 * seeds one account and one user linked to it. It hands out contexts and MainRepository instances;
 * repositories act for the seeded user unless given another profile. If seeding fails, the
 * database is dropped before the error is rethrown, since xUnit won't call Dispose on a fixture
 * whose constructor threw.
 */
using System.Security.Principal;
using TorraRix.Data;
using TorraRix.DataAccess.Main;
using TorraRix.Entities;
using TorraRix.Security;
using TorraRix.Tests.Shared;

namespace TorraRix.DataAccess.Tests;

/// <summary>
/// One PostgreSQL database per test class (<see cref="PostgresTestDatabase"/>), with one account
/// and one user in it.
/// </summary>
public sealed class TestDatabase : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the database and schema exist when
    /// seeding starts.
    /// </summary>
    readonly PostgresTestDatabase db = new("torrarix_test");

    public TestDatabase()
    {
        try
        {
            using var ctx = db.Context();
            // The user is tied to the account before either is saved, so both go in one
            // SaveChanges.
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

    public string ConnectionString => db.ConnectionString;

    public Account Account { get; } = new() { Name = "Acme", CreateDate = DateTime.UtcNow, SkipBillingDate = new DateTime(2030, 1, 1), Active = true };

    public User User { get; } = new() { Username = "ann@example.test", Email = "ann@example.test", Firstname = "Ann", Lastname = "Lee", CreateDate = DateTime.UtcNow };

    /// <summary>A context acting for the seeded user, or for nobody when profile is null.</summary>
    public MainContext Context(ISecurityProfile? profile) => new(new ConnectionStringProvider(ConnectionString), profile);

    /// <summary>
    /// Each read makes a new profile, but all of them carry the seeded user's id.
    /// </summary>
    public ISecurityProfile Profile => new TestProfile(User.Id);

    /// <summary>
    /// The same profile goes to the context and to the repository, so audits and the repository act
    /// for one user.
    /// </summary>
    public MainRepository<T> Repository<T>(ISecurityProfile? profile = null) where T : class, IBaseEntity, new()
        => new(new ContextProvider<MainContext>(Context(profile ?? Profile)), profile ?? Profile);

    public void Dispose() => db.Dispose();

    sealed class TestProfile(Guid userId) : ISecurityProfile
    {
        public Guid UserId => userId;
        public IIdentity Identity => new GenericIdentity(userId.ToString());
        /// <summary>
        /// The profile holds no roles.
        /// </summary>
        public bool IsInRole(string role) => false;
    }
}
