// Stand-in for Okta's org directory and authorization state: the app clients, users and groups
// read from the data file (setting Okta:DataFile), the one-time authorization codes and the
// opaque access tokens issued for them.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace OktaStandIn;

public record OktaClient(string ClientId, string ClientSecret, string[] RedirectUris);
public record OktaGroupData(string Id, string Name, string Description);
public record OktaUserData(string Id, string Login, string Email, string FirstName, string LastName, string Password, string[] Groups);
public record OktaData(OktaClient[] Clients, OktaGroupData[] Groups, OktaUserData[] Users);

public record Grant(string ClientId, string RedirectUri, OktaUserData User, string[] Scopes, DateTime Expires);

public class OktaDirectory
{
    static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5), TokenLifetime = TimeSpan.FromHours(1);

    readonly ConcurrentDictionary<string, Grant> codes = new(), tokens = new();
    readonly ConcurrentDictionary<string, DateTime> lastLogins = new();

    public OktaDirectory(string dataFile)
    {
        Data = JsonSerializer.Deserialize<OktaData>(File.ReadAllText(dataFile), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException($"No Okta data in {dataFile}");
        Loaded = DateTime.UtcNow;
    }

    public OktaData Data { get; }
    public DateTime Loaded { get; }

    public OktaClient? Client(string? clientId) => Data.Clients.FirstOrDefault(c => c.ClientId == clientId);

    /// <summary>A user by id or login, as Okta's /api/v1/users/{id} accepts either.</summary>
    public OktaUserData? User(string idOrLogin) =>
        Data.Users.FirstOrDefault(u => u.Id == idOrLogin || string.Equals(u.Login, idOrLogin, StringComparison.OrdinalIgnoreCase));

    public OktaUserData? CheckPassword(string username, string password)
    {
        var user = User(username);
        if (user == null || !CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(user.Password), System.Text.Encoding.UTF8.GetBytes(password ?? "")))
            return null;
        lastLogins[user.Id] = DateTime.UtcNow;
        return user;
    }

    public DateTime? LastLogin(OktaUserData user) => lastLogins.TryGetValue(user.Id, out var t) ? t : null;

    public string IssueCode(string clientId, string redirectUri, OktaUserData user, string[] scopes)
    {
        var code = NewSecret();
        codes[code] = new Grant(clientId, redirectUri, user, scopes, DateTime.UtcNow + CodeLifetime);
        return code;
    }

    /// <summary>
    /// Redeems a code once: it is removed whether or not the exchange succeeds, and it must come
    /// from the same client and redirect URI it was issued for.
    /// </summary>
    public Grant? Redeem(string? code, string clientId, string? redirectUri)
    {
        if (code == null || !codes.TryRemove(code, out var grant)) return null;
        if (grant.Expires < DateTime.UtcNow || grant.ClientId != clientId || grant.RedirectUri != redirectUri) return null;
        return grant;
    }

    public string IssueAccessToken(Grant grant)
    {
        var token = NewSecret();
        tokens[token] = grant with { Expires = DateTime.UtcNow + TokenLifetime };
        return token;
    }

    public int TokenSeconds => (int)TokenLifetime.TotalSeconds;

    /// <summary>The grant behind an "Authorization: Bearer" header, or null when absent, unknown or expired.</summary>
    public Grant? FromBearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        return tokens.TryGetValue(header[7..].Trim(), out var grant) && grant.Expires > DateTime.UtcNow ? grant : null;
    }

    static string NewSecret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
