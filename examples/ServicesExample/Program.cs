// Creates a few 005 services on PostgreSQL and runs account -> user -> project -> shared drive.
// Usage: dotnet run --project examples/ServicesExample [npgsql-connection-string]
// (default: TORRARIX_DB, else a local server; the database is made if missing).
using Microsoft.Extensions.Logging;
using TorraRix.Cloud;
using TorraRix.Data;
using TorraRix.DataAccess.Main;
using TorraRix.Entities;
using TorraRix.Security;
using TorraRix.Security.Authentication;
using TorraRix.Security.Cryptography;
using TorraRix.Services;
using TorraRix.Services.CloudDrive;
using TorraRix.Services.Management;

// The connection string comes from the first argument, else the TORRARIX_DB variable, else the
// local default; FirstOrDefault gives null on an empty args array, which lets the chain fall
// through.
var connectionString = args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("TORRARIX_DB")
    ?? "Host=127.0.0.1;Port=5432;Database=torrarix_example;Username=postgres;Password=postgres";
// Only warnings and errors reach the console, so the output is mostly the example's own lines. The
// factory is disposed when the program ends.
using var loggerFactory = LoggerFactory.Create(b => b.AddSimpleConsole().SetMinimumLevel(LogLevel.Warning));
// This single provider is handed to every service below, while MainContext and CustomAuthenticator
// take the raw string instead.
var connection = new ConnectionStringProvider(connectionString);

// The schema, and the first account with its admin: they exist before anyone can sign in.
var admin = new User { Username = $"admin-{Guid.NewGuid():N}@example.test", Firstname = "Ada", Lastname = "Admin", UserType = UserType.Admin, Status = UserStatus.Verified, CreateDate = DateTime.UtcNow };
// The first rows are written straight through MainContext, since every service below is built with
// the signed-in admin as its IUserProvider.
using (var ctx = new MainContext(MainContextFactory.CreateContextOptions(connectionString).Options))
{
    // EnsureCreated makes the database and its tables when they are missing and leaves an existing
    // database as it is; it applies no migrations.
    ctx.Database.EnsureCreated();
    // Six hex characters from a fresh Guid keep the name new on each run against the same
    // database.
    var home = new Account { Name = "Home " + Guid.NewGuid().ToString("N")[..6], Active = true, CreateDate = DateTime.UtcNow, SkipBillingDate = DateTime.UtcNow };
    ctx.Accounts.Add(home);
    admin.AccountId = home.Id;
    // The username is an email-shaped string, so it doubles as the address.
    admin.Email = admin.Username;
    ctx.Users.Add(admin);
    ctx.SaveChanges();
}
// SignedIn reads the admin object on each call, so UserId gives whatever Id the admin holds after
// SaveChanges.
IUserProvider signedIn = new SignedIn(admin);

// Account
IAccountService accounts = new AccountService(connection, signedIn, loggerFactory);
// Only Name is set. The next line prints Active as this same object holds it after Insert.
var studio = new Account { Name = "Studio " + Guid.NewGuid().ToString("N")[..6] };
accounts.Insert(studio);
Console.WriteLine($"account  {studio.Name} active={studio.Active}");

// User
IUserService users = new UserService(new CustomAuthenticator(new AuthenticatorOptions { ConnectionString = connectionString }), null, signedIn, loggerFactory);
// Status and TokenExpirationTime are left unset. The print after the sign-up shows what
// AdminUserSignup wrote onto this object.
var editor = new User { Username = $"eve-{Guid.NewGuid():N}@example.test", Email = "eve@example.test", Firstname = "Eve", Lastname = "Editor", AccountId = studio.Id, UserType = UserType.Editor };
await users.AdminUserSignup(editor);
Console.WriteLine($"user     {editor.Username} status={editor.Status} sign-up token expires {editor.TokenExpirationTime:u}");

// Project
IProjectService projects = new ProjectService(connection, signedIn, loggerFactory);
// Description is an empty string rather than null.
var project = new Project { AccountId = studio.Id, Name = "Feature film", Description = "", Active = true };
projects.Insert(project);
((IUserProjectPermissionService)new UserProjectPermissionService(connection, signedIn, loggerFactory)).Insert(new UserProjectPermission { UserId = editor.Id, ProjectId = project.Id, PermissionType = ResourcePermissionType.ReadWrite });
Console.WriteLine($"project  {project.Name}");

// Shared drive on a cloud account (a Google account is stored without asking the provider)
var cloudAccounts = new CloudAccountService(new CloudProviderFactory(), new EncryptionKeyProvider("example-key"), connection, signedIn, loggerFactory);
// The cloud account belongs to the studio account but is owned by the admin user, not by the
// editor who later sees the drive.
var cloud = new CloudAccount { AccountId = studio.Id, UserId = admin.Id, CloudType = CloudProvider.Google, Name = "footage", AccessKey = "key", SecretKey = "secret" };
((ICloudAccountService)cloudAccounts).Insert(cloud);
// This is the same CloudAccountService instance that stored the cloud account above.
ISharedCloudDriveService drives = new SharedCloudDriveService(connection, signedIn, loggerFactory, cloudAccounts);
// The drive points at the cloud account by its Id and is active from the start.
var drive = new SharedCloudDrive { AccountId = studio.Id, CreatorUserId = admin.Id, CloudAccountId = cloud.Id, Name = "Dailies", Prefix = "dailies", PrefixId = "dailies", StorageId = "footage", StorageName = "footage", Active = true };
drives.Insert(drive);
((IProjectSharedCloudDriveService)new ProjectSharedCloudDriveService(connection, signedIn, loggerFactory)).Insert(new ProjectSharedCloudDrive { ProjectId = project.Id, SharedCloudDriveId = drive.Id });
Console.WriteLine($"drive    {drive.Name} on {cloud.Name}");

// Who sees which drive: the editor, through the project
foreach (var p in drives.GetSharedCloudDriveAssignedToUser(editor.Id))
    Console.WriteLine($"{editor.Firstname} sees {p.SharedCloudDrive.Name} ({p.PermissionType}) via key {p.SharedCloudDrive.CloudAccount.AccessKey}");

/// <summary>The signed-in user, as a web layer would hand it to the services.</summary>
sealed class SignedIn(User user) : IUserProvider, IUserBase
{
    /// <summary>
    /// The provider hands itself out as the current user, so one object plays both roles.
    /// </summary>
    public IUserBase CurrentUser => this;
    public Guid UserId => user.Id;
    /// <summary>
    /// There is no session behind this user, so SessionId is the empty Guid and SessionInfo is
    /// null.
    /// </summary>
    public Guid SessionId => Guid.Empty;
    public string Username => user.Username;
    /// <summary>
    /// Set once per instance, so every read returns the same value for the life of the object.
    /// </summary>
    public Guid RuntimeId { get; } = Guid.NewGuid();
    public Guid AccountId => user.AccountId;
    public ISessionInfo SessionInfo => null;
    public string Firstname => user.Firstname;
    public string Lastname => user.Lastname;
    public string Email => user.Email;
    public bool MFA => user.MFA;
    public AuthProvider AuthProvider => user.AuthProvider;
    public UserType UserType => user.UserType;
    /// <summary>
    /// A fixed label rather than an AuthenticationType enum value.
    /// </summary>
    public string AuthenticationType => "Example";
}
