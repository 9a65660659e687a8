// Stand-in for the AdSignal API (/api/v1/...), the calls AdSignalService makes: sessions, materials
// (create, list with filters, get one) and material comparison. Only the user of the settings
// AdSignal:UserId / AdSignal:ApiToken may open a session (credentials as a snake_case JSON body or as
// user_id / api_token headers); its JWT is a bearer token valid for an hour. The stand-in does no
// media analysis: a comparison measures two materials by their expected durations (the relative
// difference), and materials with the same media URL are at distance 0.
using System.Text.Json;

namespace ServiceApis;

static class AdSignalApi
{
    sealed class Material
    {
        public int Id;
        public string Identifier, Title, CountryCode, MediaUrl;
        public float ExpectedDuration;
        public bool Match;
        public DateTime CreatedAt;
    }

    static readonly Dictionary<string, DateTime> Sessions = new();
    static readonly List<Material> Materials = new();
    const int PageSize = 25;

    public static void Map(WebApplication app, IConfiguration config)
    {
        var userId = int.TryParse(config["AdSignal:UserId"], out var id) ? id : 1;
        var apiToken = config["AdSignal:ApiToken"] ?? "adsignal-test-token";

        app.MapPost("/api/v1/sessions", async (HttpRequest req) =>
        {
            var body = await Json.Body(req);
            var user = body.Num("user_id")?.ToString() ?? req.Headers["user_id"].ToString();
            var token = body.Str("api_token") ?? req.Headers["api_token"].ToString();
            if (user != userId.ToString() || token != apiToken)
                return Results.Json(new { error = "user_id and api_token do not match an active user" }, statusCode: 400);
            var jwt = Json.NewId(48);
            var expires = DateTime.UtcNow.AddHours(1);
            Sessions[jwt] = expires;
            return Results.Json(new { jwt, expires_at = new DateTimeOffset(expires).ToUnixTimeSeconds() }, statusCode: 201);
        });

        app.MapPost("/api/v1/materials", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Results.Unauthorized();
            var body = await Json.Body(req);
            var m = body.TryGetValue("material", out var e) && e.ValueKind == JsonValueKind.Object
                ? e.Deserialize<Dictionary<string, JsonElement>>() : new();
            var errors = new Dictionary<string, string>();
            foreach (var field in new[] { "identifier", "title", "media_url" })
                if (string.IsNullOrWhiteSpace(m.Str(field))) errors[field] = "can't be blank";
            if (m.Str("media_url") is { } url && !(Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme is "http" or "https"))
                errors["media_url"] = "is not a valid URL";
            if (m.Num("expected_duration") is not > 0) errors["expected_duration"] = "must be greater than 0";
            if (errors.Count > 0) return Results.Json(new { errors }, statusCode: 422);
            var material = new Material
            {
                Id = Materials.Count + 1, Identifier = m.Str("identifier"), Title = m.Str("title"), CountryCode = m.Str("country_code"),
                MediaUrl = m.Str("media_url"), ExpectedDuration = (float)m.Num("expected_duration"),
                Match = m.TryGetValue("match", out var match) && match.ValueKind == JsonValueKind.True, CreatedAt = DateTime.UtcNow
            };
            Materials.Add(material);
            return Results.Json(new { material = Render(material) }, statusCode: 201);
        });

        // Filters: any of identifier, title, country_code; pages of 25, newest first.
        app.MapGet("/api/v1/materials", (HttpRequest req) =>
        {
            if (!Authorized(req)) return Results.Unauthorized();
            var page = int.TryParse(req.Query["page"], out var p) && p > 0 ? p : 1;
            IEnumerable<Material> found = Enumerable.Reverse(Materials);
            foreach (var (key, value) in req.Query)
            {
                Func<Material, string> field = key switch { "identifier" => x => x.Identifier, "title" => x => x.Title, "country_code" => x => x.CountryCode, _ => null };
                if (field is not null) found = found.Where(x => field(x) == value.ToString());
            }
            var list = found.ToList();
            return Results.Json(new
            {
                materials = list.Skip((page - 1) * PageSize).Take(PageSize).Select(Render),
                meta = new { page, per_page = PageSize, total = list.Count }
            });
        });

        app.MapGet("/api/v1/materials/{id:int}", (HttpRequest req, int id) =>
        {
            if (!Authorized(req)) return Results.Unauthorized();
            return Materials.FirstOrDefault(x => x.Id == id) is { } material ? Results.Json(Render(material)) : Results.NotFound();
        });

        app.MapPost("/api/v1/compare_materials", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Results.Unauthorized();
            var body = await Json.Body(req);
            var ids = body.TryGetValue("material_ids", out var e) && e.ValueKind == JsonValueKind.Array
                ? e.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number).Select(x => x.GetInt32()).Distinct().ToList() : [];
            var materials = ids.Select(i => Materials.FirstOrDefault(x => x.Id == i)).ToList();
            if (materials.Count < 2) return Results.Json(new { errors = new { material_ids = "must name at least two materials" } }, statusCode: 422);
            if (materials.Contains(null)) return Results.Json(new { errors = new { material_ids = "names an unknown material" } }, statusCode: 422);
            var pairs = materials.SelectMany((a, i) => materials.Skip(i + 1).Select(b => new
            {
                material_a_id = a.Id, material_b_id = b.Id,
                distance = a.MediaUrl == b.MediaUrl ? 0f : Math.Abs(a.ExpectedDuration - b.ExpectedDuration) / Math.Max(a.ExpectedDuration, b.ExpectedDuration)
            })).ToList();
            return Results.Json(new
            {
                comparison_results = new
                {
                    frame_comparisons = pairs, audio_comparisons = pairs, materials = materials.Select(Render),
                    max_frame_distance = pairs.Max(x => x.distance), max_audio_distance = pairs.Max(x => x.distance)
                }
            }, statusCode: 201);
        });
    }

    static bool Authorized(HttpRequest req)
    {
        var auth = req.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ") && Sessions.TryGetValue(auth[7..], out var expires) && expires > DateTime.UtcNow;
    }

    static object Render(Material m) => new
    {
        id = m.Id, identifier = m.Identifier, title = m.Title, country_code = m.CountryCode, url = m.MediaUrl,
        expected_duration = m.ExpectedDuration, match = m.Match, created_at = m.CreatedAt, updated_at = m.CreatedAt
    };
}
