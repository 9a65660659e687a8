// Stand-in for the TorraRix backend's storage: everything the agent posts is kept here, in memory,
// for the life of the process (no database). Also holds what a real backend keeps elsewhere:
// password hashes, sessions, request tokens, MFA secrets, and an outbox of the mails it would send.
using System.Reflection;
using System.Security.Cryptography;
using TorraRix.Desktop.Services.Backend;
using TorraRix.Entities;
using TorraRix.Services;

namespace TorraRix.Backend.Stub;

/// <summary>Ends a request with this status and plain-text message.</summary>
public sealed class HttpError(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

public sealed record Mail(string To, string Subject, string Body, DateTime Date);

public sealed class Bucket
{
    public Guid CloudAccountId { get; set; }
    public string Name { get; set; }
    public BucketStatus Status { get; set; } = new();
}

public sealed class OAuthGrant
{
    public CloudProvider Provider { get; set; }
    public Guid UserId { get; set; }
    public string State { get; set; }
    public string Code { get; set; }
    public string CloudName { get; set; }
    public bool Shared { get; set; }
    public string RedirectURL { get; set; }
}

public sealed class Subscription
{
    public Guid AccountId { get; set; }
    public int Quantity { get; set; } = 1;
    public UserSubscription Value { get; set; }
}

public sealed class StoredMaterial
{
    public Guid AccountId { get; set; }
    public Material Material { get; set; }
}

public sealed class Store
{
    /// <summary>One request at a time: the lists below are plain collections.</summary>
    public readonly SemaphoreSlim Gate = new(1, 1);

    public readonly List<Account> Accounts = [];
    public readonly List<User> Users = [];
    public readonly Dictionary<Guid, (byte[] Salt, byte[] Hash)> Passwords = [];
    public readonly Dictionary<Guid, string> MfaSecrets = [];
    public readonly Dictionary<Guid, string> PendingMfaSecrets = [];
    public readonly Dictionary<string, Guid> Sessions = [];
    public readonly Dictionary<string, Guid> MfaSessions = [];
    public readonly Dictionary<string, Guid> Confirmations = [];
    public readonly Dictionary<string, DateTime> RequestTokens = [];
    /// <summary>One-time identifiers (the state of an SSO sign-in link) and the account each was made for.</summary>
    public readonly Dictionary<string, Guid> SsoIdentifiers = [];
    public readonly List<Mail> Outbox = [];

    public readonly List<CloudAccount> CloudAccounts = [];
    public readonly List<Bucket> Buckets = [];
    public readonly List<OAuthGrant> OAuthGrants = [];
    public readonly List<StorageApiKey> StorageKeys = [];
    public readonly List<Project> Projects = [];
    public readonly List<SharedCloudDrive> Drives = [];
    public readonly List<ProjectSharedCloudDrive> ProjectDrives = [];
    public readonly List<UserGroup> Groups = [];
    public readonly List<UserUserGroup> GroupMembers = [];
    public readonly List<UserProjectPermission> UserProjectPermissions = [];
    public readonly List<UserSharedCloudDrivePermission> UserDrivePermissions = [];
    public readonly List<UserGroupProjectPermission> GroupProjectPermissions = [];
    public readonly List<UserGroupSharedCloudDrivePermission> GroupDrivePermissions = [];
    public readonly List<OktaSSO> Okta = [];
    public readonly List<SamlSSO> Saml = [];
    public readonly List<EntraIDSSO> EntraId = [];
    public readonly Dictionary<Guid, Guid> ApiTokenAccounts = [];
    public readonly List<ApiToken> ApiTokens = [];
    public readonly List<AccountLogSetting> LogSettings = [];
    public readonly List<FastrServer> FastrServers = [];
    public readonly List<FastrSettings> FastrSettings = [];
    public readonly List<Transfer> Transfers = [];
    public readonly List<TransferHistory> Histories = [];
    public readonly List<StoredMaterial> Materials = [];
    public readonly List<Subscription> Subscriptions = [];

    public static string NewSecret(int bytes = 32) =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public void SetPassword(Guid userId, string password)
    {
        if (string.IsNullOrEmpty(password)) throw new HttpError(400, "A password is required.");
        var salt = RandomNumberGenerator.GetBytes(16);
        Passwords[userId] = (salt, Hash(password, salt));
    }

    public bool CheckPassword(Guid userId, string password) =>
        password != null && Passwords.TryGetValue(userId, out var p) &&
        CryptographicOperations.FixedTimeEquals(p.Hash, Hash(password, p.Salt));

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    public string IssueRequestToken()
    {
        var now = DateTime.UtcNow;
        foreach (var old in RequestTokens.Where(t => t.Value < now).Select(t => t.Key).ToList()) RequestTokens.Remove(old);
        var token = NewSecret();
        RequestTokens[token] = now.AddMinutes(10);
        return token;
    }

    /// <summary>Pre-login calls carry a request token issued by request_token; each is used once.</summary>
    public void UseRequestToken(string token)
    {
        if (token == null || !RequestTokens.Remove(token, out var expires) || expires < DateTime.UtcNow)
            throw new HttpError(400, "The request token is missing, used or expired.");
    }

    /// <summary>Whether a user whose password or SSO sign-in was accepted may sign in: an invited user's first sign-in activates it.</summary>
    public void Admit(User user)
    {
        if (user.Status == UserStatus.Pending)
        {
            if (Confirmations.ContainsValue(user.Id)) throw new HttpError(400, "The sign-up is not confirmed yet.");
            user.Status = UserStatus.Active; // an invited user's first login
        }
        if (user.Status != UserStatus.Active) throw new HttpError(401, "The user is not active.");
    }

    public string StartSession(User user)
    {
        var token = NewSecret();
        Sessions[token] = user.Id;
        return token;
    }

    /// <summary>The signed-in user of a call (Authorization: Bearer token from login); 401 otherwise.</summary>
    public User Me(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
        if (token != null && Sessions.TryGetValue(token, out var id))
        {
            var user = Users.FirstOrDefault(u => u.Id == id && !u.Deleted && u.Status == UserStatus.Active);
            if (user != null) return user;
        }
        throw new HttpError(401, "Not signed in.");
    }

    public Account AccountOf(User user) => Accounts.First(a => a.Id == user.AccountId);

    public User FindUser(string name) => Users.FirstOrDefault(u => !u.Deleted &&
        (string.Equals(u.Username, name, StringComparison.OrdinalIgnoreCase) || string.Equals(u.Email, name, StringComparison.OrdinalIgnoreCase)));

    public void Send(string to, string subject, string body) => Outbox.Add(new Mail(to, subject, body, DateTime.UtcNow));

    public (Account, User) CreateOwner(string accountName, string email, string firstname, string lastname, UserStatus status, AuthProvider provider)
    {
        if (string.IsNullOrWhiteSpace(email)) throw new HttpError(400, "An email is required.");
        if (FindUser(email) != null) throw new HttpError(400, "A user with this email already exists.");
        var now = DateTime.UtcNow;
        var account = new Account { Name = accountName ?? email, SubscriptionType = AccountSubscriptionType.Yearly, Active = true, CreateDate = now, SkipBillingDate = now };
        var user = new User
        {
            AccountId = account.Id, UserType = UserType.DesktopAdmin, Firstname = firstname ?? "", Lastname = lastname ?? "",
            Username = email, Email = email, Status = status, Owner = true, CreateDate = now, SignupDate = now, AuthProvider = provider,
        };
        Accounts.Add(account);
        Users.Add(user);
        return (account, user);
    }

    /// <summary>Sorts by a property path such as "Name" or "SharedCloudDrive.Name" (any case; an unknown path keeps the order), then takes one 1-based page.</summary>
    public static DTOResDesktopObject<T> Page<T>(IEnumerable<T> items, int page, int pageSize, string sortField, bool descending)
    {
        var list = Sort(items, sortField, descending).ToList();
        page = Math.Max(page, 1);
        var data = pageSize > 0 ? list.Skip((page - 1) * pageSize).Take(pageSize).ToList() : list;
        return new DTOResDesktopObject<T> { Data = data, Total = list.Count, Options = new DTOResOption { Page = page, PageSize = pageSize } };
    }

    public static IEnumerable<T> Sort<T>(IEnumerable<T> items, string sortField, bool descending)
    {
        if (string.IsNullOrWhiteSpace(sortField) || !HasPath(typeof(T), sortField)) return items;
        return descending
            ? items.OrderByDescending(t => Value(t, sortField), ValueComparer.Instance)
            : items.OrderBy(t => Value(t, sortField), ValueComparer.Instance);
    }

    private static bool HasPath(Type type, string path)
    {
        foreach (var part in path.Split('.'))
        {
            var property = type.GetProperty(part, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null) return false;
            type = property.PropertyType;
        }
        return true;
    }

    private static object Value(object item, string path)
    {
        foreach (var part in path.Split('.'))
        {
            if (item == null) return null;
            item = item.GetType().GetProperty(part, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)!.GetValue(item);
        }
        return item;
    }

    private sealed class ValueComparer : IComparer<object>
    {
        public static readonly ValueComparer Instance = new();
        public int Compare(object x, object y) =>
            x is string a && y is string b ? StringComparer.OrdinalIgnoreCase.Compare(a, b) : Comparer<object>.Default.Compare(x, y);
    }

    public static bool Contains(string value, string filter) =>
        string.IsNullOrEmpty(filter) || (value ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase);

    /// <summary>A filter of 0 matches all; otherwise any shared flag bit matches.</summary>
    public static bool Flags(int value, int filter) => filter == 0 || (value & filter) != 0;

    public static T Found<T>(T item, string what) where T : class =>
        item ?? throw new HttpError(404, $"{what} not found.");
}
