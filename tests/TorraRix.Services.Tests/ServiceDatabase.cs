using System.Security.Principal;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TorraRix.Data;
using TorraRix.DataAccess.Main;
using TorraRix.Entities;
using TorraRix.Security;
using TorraRix.Tests.Shared;

namespace TorraRix.Services.Tests;

/// <summary>
/// One PostgreSQL database per test class (<see cref="PostgresTestDatabase"/>), with one account
/// and its admin, who is the current user of the services the tests create.
/// </summary>
public sealed class ServiceDatabase : IDisposable
{
    readonly PostgresTestDatabase db = new("torrarix_services");

    public ServiceDatabase()
    {
        using var ctx = db.Context();
        Admin.AccountId = Account.Id;
        ctx.Accounts.Add(Account);
        ctx.Users.Add(Admin);
        ctx.SaveChanges();
    }

    public string ConnectionString => db.ConnectionString;

    public IConnectionStringProvider Connection => new ConnectionStringProvider(ConnectionString);

    public ILoggerFactory Logs => NullLoggerFactory.Instance;

    public Account Account { get; } = new() { Name = "Acme", CreateDate = DateTime.UtcNow, SkipBillingDate = DateTime.UtcNow, Active = true };

    public User Admin { get; } = new()
    {
        Username = "admin@acme.test", Email = "admin@acme.test", Firstname = "Ada", Lastname = "Admin",
        UserType = UserType.Admin, Status = UserStatus.Verified, CreateDate = DateTime.UtcNow
    };

    /// <summary>The signed-in admin, as the web layer hands it to the services.</summary>
    public IUserProvider AdminUser => new SignedIn(Admin);

    public MainContext Context() => db.Context();

    /// <summary>Adds a user of the account directly in the database.</summary>
    public User AddUser(string username, UserType type = UserType.Editor)
    {
        var user = new User
        {
            AccountId = Account.Id, Username = username, Email = username, Firstname = "U", Lastname = "Ser",
            UserType = type, Status = UserStatus.Verified, CreateDate = DateTime.UtcNow
        };
        using var ctx = Context();
        ctx.Users.Add(user);
        ctx.SaveChanges();
        return user;
    }

    public void Dispose() => db.Dispose();

    /// <summary>A user provider for a user that has signed in.</summary>
    public sealed class SignedIn(User user) : IUserProvider, IUserBase
    {
        public IUserBase CurrentUser => this;
        public Guid UserId => user.Id;
        public Guid SessionId => Guid.Empty;
        public string Username => user.Username;
        public Guid RuntimeId { get; } = Guid.NewGuid();
        public Guid AccountId => user.AccountId;
        public ISessionInfo SessionInfo => null;
        public string Firstname => user.Firstname;
        public string Lastname => user.Lastname;
        public string Email => user.Email;
        public bool MFA => user.MFA;
        public AuthProvider AuthProvider => user.AuthProvider;
        public UserType UserType => user.UserType;
        public string AuthenticationType => "Test";
    }
}
