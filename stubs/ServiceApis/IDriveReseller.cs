// Stand-in for the IDrive e2 reseller API (/api/reseller/v1/...), the calls IDriveService makes:
// regions, users, regions enabled per user, access keys, usage and disabling a user's region.
// Each "token" header value is one reseller account with its own users. Every region's storage
// domain is the IDrive:StorageDomain setting (moto over HTTPS), where the issued keys are used.
// Errors answer {"error": {"code", "message"}}: 403 for an email in use, 401 without token, else 400.
using System.Globalization;

namespace ServiceApis;

static class IDriveReseller
{
    sealed class User
    {
        public string Email, FirstName;
        public long Quota;
        public DateTime Created;
        public readonly Dictionary<string, string> Regions = new();      // region key -> storage domain
        public readonly Dictionary<string, (string Secret, string Name, string Domain)> Keys = new();
    }

    static readonly Dictionary<string, Dictionary<string, User>> Resellers = new();

    public static void Map(WebApplication app, IConfiguration config)
    {
        var domain = config["IDrive:StorageDomain"] ?? "127.0.0.1:5001";
        var regions = (config["IDrive:Regions"] ?? "OR=Oregon;LA=Los Angeles;VA=Virginia")
            .Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(r => r.Split('=', 2)).ToDictionary(r => r[0].Trim(), r => r[1].Trim());
        const string Api = "/api/reseller/v1";

        app.MapGet($"{Api}/regions", (HttpRequest req) => Users(req) is null
            ? Error(401, "invalid_token", "Missing token")
            : Results.Json(new { regions = regions.Select(r => new { region_key = r.Key, region_name = r.Value }) }));

        app.MapPut($"{Api}/create_user", async (HttpRequest req) =>
        {
            if (Users(req) is not { } users) return Error(401, "invalid_token", "Missing token");
            var body = await Json.Body(req);
            var email = body.Str("email");
            if (email is null || !email.Contains('@')) return Error(400, "invalid_email", "A valid email is required");
            if (users.ContainsKey(email.ToLowerInvariant())) return Error(403, "email_already_in_use", "Email already in use");
            byte[] password;
            try { password = Convert.FromBase64String(body.Str("password") ?? ""); }
            catch (FormatException) { return Error(400, "invalid_password", "Password must be Base64 encoded"); }
            if (password.Length < 6) return Error(400, "invalid_password", "Password must have at least 6 characters");
            var quota = (long)(body.Num("quota") ?? 0);
            if (quota <= 0) return Error(400, "invalid_quota", "Quota must be positive");
            users[email.ToLowerInvariant()] = new User { Email = email, FirstName = body.Str("first_name"), Quota = quota, Created = DateTime.UtcNow.Date };
            return Results.Json(new { user_created = true });
        });

        app.MapPost($"{Api}/enable_user_region", async (HttpRequest req) => await WithUser(req, (user, body) =>
        {
            var region = body.Str("region");
            if (region is null || !regions.ContainsKey(region)) return Error(400, "invalid_region", $"Unknown region '{region}'");
            if (user.Regions.ContainsKey(region)) return Error(400, "region_already_enabled", "Region already enabled for user");
            user.Regions[region] = domain;
            return Results.Json(new { storage_added = true, storage_dn = domain });
        }));

        app.MapPost($"{Api}/list_user_regions", async (HttpRequest req) => await WithUser(req, (user, _) =>
            Results.Json(new
            {
                user_regions = user.Regions.Select(r => new { region = regions[r.Key], user_dn = r.Value, public_bucket_dn = r.Value, server_active = true })
            })));

        app.MapPost($"{Api}/create_access_key", async (HttpRequest req) => await WithUser(req, (user, body) =>
        {
            var storage = body.Str("storage_dn");
            if (storage is null || !user.Regions.ContainsValue(storage)) return Error(400, "storage_not_enabled", $"No region with storage '{storage}' is enabled for user");
            var name = body.Str("name");
            if (string.IsNullOrWhiteSpace(name)) return Error(400, "invalid_name", "Key name is required");
            if (body.Num("permission") is not (>= 0 and <= 2)) return Error(400, "invalid_permission", "Permission must be 0, 1 or 2");
            var accessKey = Json.NewId(20).ToUpperInvariant();
            var secret = Json.NewId(40);
            user.Keys[accessKey] = (secret, name, storage);
            return Results.Json(new { user_created = true, data = new { access_key = accessKey, secret_key = secret } });
        }));

        app.MapPost($"{Api}/remove_access_key", async (HttpRequest req) => await WithUser(req, (user, body) =>
            body.Str("access_key") is { } key && user.Keys.Remove(key)
                ? Results.Json(new { removed = true })
                : Error(400, "access_key_not_found", "Access key not found")));

        app.MapPost($"{Api}/usage_stats", async (HttpRequest req) => await WithUser(req, (user, body) =>
        {
            if (!DateTime.TryParseExact(body.Str("date_from"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var from)
                || !DateTime.TryParseExact(body.Str("date_to"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var to)
                || from > to)
                return Error(400, "invalid_date", "date_from and date_to must be yyyy-MM-dd, from not after to");
            // One row per day the user existed in the range; nothing is moved through this stand-in.
            var first = from < user.Created ? user.Created : from;
            var last = to > DateTime.UtcNow.Date ? DateTime.UtcNow.Date : to;
            var days = Enumerable.Range(0, Math.Max(0, (last - first).Days + 1)).Select(d => first.AddDays(d));
            return Results.Json(new { usage_stats = days.Select(d => new { downloads = 0.0, uploads = 0.0, disk_used = 0.0, date = d.ToString("yyyy-MM-dd") }) });
        }));

        app.MapPost($"{Api}/disable_user", async (HttpRequest req) => await WithUser(req, (user, body) =>
        {
            var storage = body.Str("storage_dn");
            var enabled = user.Regions.Where(r => r.Value == storage).Select(r => r.Key).ToList();
            if (enabled.Count == 0) return Error(400, "storage_not_enabled", $"No region with storage '{storage}' is enabled for user");
            enabled.ForEach(r => user.Regions.Remove(r));
            foreach (var key in user.Keys.Where(k => k.Value.Domain == storage).Select(k => k.Key).ToList()) user.Keys.Remove(key);
            return Results.Json(new { removed = true });
        }));
    }

    static Dictionary<string, User> Users(HttpRequest req)
    {
        var token = req.Headers["token"].ToString();
        if (string.IsNullOrEmpty(token)) return null;
        // Any non-empty token opens its own empty reseller account on first use, whereas the real
        // API accepts only tokens it issued.
        if (!Resellers.TryGetValue(token, out var users)) Resellers[token] = users = new(StringComparer.OrdinalIgnoreCase);
        return users;
    }

    static async Task<IResult> WithUser(HttpRequest req, Func<User, Dictionary<string, System.Text.Json.JsonElement>, IResult> action)
    {
        if (Users(req) is not { } users) return Error(401, "invalid_token", "Missing token");
        var body = await Json.Body(req);
        return body.Str("email") is { } email && users.TryGetValue(email, out var user)
            ? action(user, body)
            : Error(400, "user_not_found", $"User '{body.Str("email")}' not found");
    }

    static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: status);
}
