// Registers a user through AwsCognitoAuthenticator (on the in-process Cognito stand-in), logs it in
// with a session kept in PostgreSQL, then issues a JWT and reads the user back from it.
// Usage: dotnet run --project examples/AuthExample -- ["<Npgsql connection string>"] [username]
using TorraRix.DataAccess.Main;
using TorraRix.Entities;
using TorraRix.Security.Authentication;

var cs = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("TORRARIX_TEST_DB")
    ?? "Host=127.0.0.1;Port=5432;Database=postgres;Username=postgres;Password=postgres";
var username = args.Length > 1 ? args[1] : "demo@example.test";
const string password = "Demo-Pass-1";

// The schema of the main model, and a verified user of an active account.
using (var ctx = new MainContext(MainContextFactory.CreateContextOptions(cs).Options))
{
    ctx.Database.EnsureCreated();
    if (!ctx.Users.Any(u => u.Username == username))
    {
        var account = new Account { Name = "Demo", Active = true, CreateDate = DateTime.UtcNow, SkipBillingDate = DateTime.UtcNow };
        ctx.Accounts.Add(account);
        ctx.Users.Add(new User
        {
            AccountId = account.Id, Username = username, Email = username, Firstname = "Demo", Lastname = "User",
            Status = UserStatus.Verified, UserType = UserType.Member, CreateDate = DateTime.UtcNow
        });
        ctx.SaveChanges();
    }
}

var auth = new AwsCognitoAuthenticator(
    new AuthenticatorOptions { AuthenticationType = AuthenticationType.AwsCognito, ConnectionString = cs, MaxUserSessionCount = 100 },
    new AwsCognitoOptions { AccessKey = "demo", SecretKey = "demo", Region = "eu-west-1", ClientId = "demo-client", UserPoolId = "eu-west-1_demo" });

var (_, sub) = await auth.EnsureUserExists(username, password, (username, "Demo", "User", false));
Console.WriteLine($"registered {username} in the Cognito pool, sub {sub}");

var user = await auth.InitiateAuthAsync(new AuthRequest(username, password, "127.0.0.1", "AuthExample"));
Console.WriteLine($"logged in: session {user.SessionId}, expires {user.SessionInfo.ExpirationDateTime:u}");

var jwt = new JwtSecurityManager(auth, new JwtOptions { Secret = "demo-secret-of-at-least-32-bytes!", Issuer = "http://127.0.0.1", ExpirationTimeout = 60 });
var token = jwt.GenerateToken(user);
Console.WriteLine($"JWT: {token}");
var back = await jwt.DecodeToken(token);
Console.WriteLine($"read back: {back.Username}, session {back.SessionId}, same session: {back.SessionId == user.SessionId}");
