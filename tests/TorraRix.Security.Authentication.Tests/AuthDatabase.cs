/*
 * Gives each authentication test class a PostgreSQL database holding one active account, and adds
 * verified users to that account on demand. The account is saved in the constructor, so AddUser
 * can take its Id. Options builds authenticator settings that point at the same database.
 */
using TorraRix.DataAccess.Main;
using TorraRix.Entities;
using TorraRix.Security.Authentication;
using TorraRix.Tests.Shared;

namespace TorraRix.Security.Authentication.Tests;

/// <summary>
/// One PostgreSQL database per test class (<see cref="PostgresTestDatabase"/>) with one active account.
/// </summary>
public sealed class AuthDatabase : IDisposable
{
    /// <summary>
    /// Database named torrarix_auth through PostgresTestDatabase; the test database is released in
    /// Dispose.
    /// </summary>
    readonly PostgresTestDatabase db = new("torrarix_auth");
    /// <summary>
    /// SkipBillingDate lies well in the future.
    /// </summary>
    readonly Account account = new() { Name = "Acme", CreateDate = DateTime.UtcNow, SkipBillingDate = new DateTime(2030, 1, 1), Active = true };

    public AuthDatabase()
    {
        // Saving here, before any test runs, sets account.Id, which AddUser copies into each user.
        using var ctx = db.Context();
        ctx.Accounts.Add(account);
        ctx.SaveChanges();
    }

    public string ConnectionString => db.ConnectionString;

    /// <summary>
    /// Custom authentication with a session cap of 5 unless a test asks for another.
    /// </summary>
    public AuthenticatorOptions Options(int maxSessions = 5) => new()
    {
        AuthenticationType = AuthenticationType.Custom,
        MaxUserSessionCount = maxSessions,
        ConnectionString = ConnectionString
    };

    /// <summary>Adds a verified user of the account and returns its username.</summary>
    public string AddUser(AuthProvider provider = AuthProvider.AWSCognito)
    {
        // The Guid in the username keeps each call unique within the shared database, while every
        // user gets the same email.
        var user = new User
        {
            AccountId = account.Id, Username = $"u{Guid.NewGuid():N}@example.test", Email = "u@example.test",
            Firstname = "Ann", Lastname = "Lee", Status = UserStatus.Verified, UserType = UserType.Member,
            CreateDate = DateTime.UtcNow, AuthProvider = provider
        };
        // A short-lived context per call, disposed once the user is saved.
        using var ctx = Context();
        ctx.Users.Add(user);
        ctx.SaveChanges();
        return user.Username;
    }

    public MainContext Context() => db.Context();

    public void Dispose() => db.Dispose();
}
