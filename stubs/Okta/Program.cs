// Stand-in for Okta, on the routes OktaAuthenticator (009) calls: OpenID discovery, authorize (a
// plain sign-in form), token and userinfo under an authorization server /oauth2/{server}, and the
// management API /api/v1/users, /api/v1/groups, /api/v1/users/{id}/groups. Clients, users and
// groups come from the JSON file in setting Okta:DataFile (env Okta__DataFile; default: the
// okta-data.json beside the program). Serve it over HTTPS (see .ci/start-okta.sh).
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.WebUtilities;
using OktaStandIn;

var builder = WebApplication.CreateBuilder(args);
var dataFile = builder.Configuration["Okta:DataFile"];
var directory = new OktaDirectory(string.IsNullOrWhiteSpace(dataFile) ? Path.Combine(AppContext.BaseDirectory, "okta-data.json") : dataFile);
builder.Services.AddSingleton(directory);
var app = builder.Build();

static string Issuer(HttpRequest request, string server) => $"{request.Scheme}://{request.Host}/oauth2/{server}";

app.MapGet("/oauth2/{server}/.well-known/openid-configuration", (HttpRequest request, string server) =>
{
    var issuer = Issuer(request, server);
    // The document has no jwks_uri and names only client_secret_post, unlike Okta, whose discovery
    // document carries a jwks_uri and also lists client_secret_basic among other client
    // authentication methods.
    return Results.Json(new Dictionary<string, object>
    {
        ["issuer"] = issuer,
        ["authorization_endpoint"] = $"{issuer}/v1/authorize",
        ["token_endpoint"] = $"{issuer}/v1/token",
        ["userinfo_endpoint"] = $"{issuer}/v1/userinfo",
        ["response_types_supported"] = new[] { "code" },
        ["grant_types_supported"] = new[] { "authorization_code" },
        ["subject_types_supported"] = new[] { "public" },
        ["scopes_supported"] = new[] { "openid", "email", "profile", "okta.users.read", "okta.groups.read" },
        ["token_endpoint_auth_methods_supported"] = new[] { "client_secret_post" },
    });
});

// GET shows the sign-in form (username prefilled from login_hint); the form posts back to the same
// URL, and a right password redirects to redirect_uri with a one-time code and the state.
app.MapMethods("/oauth2/{server}/v1/authorize", ["GET", "POST"], async (HttpContext context, OktaDirectory dir) =>
{
    var query = context.Request.Query;
    var client = dir.Client(query["client_id"]);
    string? redirectUri = query["redirect_uri"], state = query["state"];
    // Like Okta, an unknown client or unregistered redirect URI gets an error page, not a redirect.
    if (client == null || redirectUri == null || !client.RedirectUris.Contains(redirectUri))
        return Results.BadRequest("Unknown client_id or redirect_uri not registered for it.");
    if (query["response_type"] != "code")
        return Results.Redirect(WithQuery(redirectUri, ("error", "unsupported_response_type"), ("state", state)));
    var scopes = query["scope"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (!scopes.Contains("openid"))
        return Results.Redirect(WithQuery(redirectUri, ("error", "invalid_scope"), ("state", state)));

    if (HttpMethods.IsGet(context.Request.Method))
        return LoginForm(query["login_hint"], null, 200);
    var form = await context.Request.ReadFormAsync();
    var user = dir.CheckPassword(form["username"].ToString(), form["password"].ToString());
    if (user == null)
        return LoginForm(form["username"], "Sign-in failed: unknown user or wrong password.", 401);
    var code = dir.IssueCode(client.ClientId, redirectUri, user, scopes);
    return Results.Redirect(WithQuery(redirectUri, ("code", code), ("state", state)));
});

app.MapPost("/oauth2/{server}/v1/token", async (HttpContext context, OktaDirectory dir) =>
{
    var form = await context.Request.ReadFormAsync();
    var client = dir.Client(form["client_id"]);
    // Client credentials are read only from the form body, so a client_secret_basic Authorization
    // header is ignored here, whereas Okta accepts it.
    if (client == null || client.ClientSecret != form["client_secret"])
        return OAuthError(401, "invalid_client", "Client authentication failed.");
    if (form["grant_type"] != "authorization_code")
        return OAuthError(400, "unsupported_grant_type", "The authorization grant type is not supported.");
    var grant = dir.Redeem(form["code"], client.ClientId, form["redirect_uri"]);
    if (grant == null)
        return OAuthError(400, "invalid_grant", "The authorization code is invalid or has expired.");
    // No id_token is returned even when the openid scope was granted, unlike Okta, which includes
    // one in the authorization code response.
    return Results.Json(new
    {
        token_type = "Bearer",
        expires_in = dir.TokenSeconds,
        access_token = dir.IssueAccessToken(grant),
        scope = string.Join(' ', grant.Scopes),
    });
});

app.MapGet("/oauth2/{server}/v1/userinfo", (HttpContext context, OktaDirectory dir) =>
{
    var grant = dir.FromBearer(context.Request);
    if (grant == null)
    {
        context.Response.Headers.WWWAuthenticate = "Bearer error=\"invalid_token\"";
        return Results.Unauthorized();
    }
    var user = grant.User;
    var claims = new Dictionary<string, object> { ["sub"] = user.Id };
    if (grant.Scopes.Contains("profile"))
    {
        claims["name"] = $"{user.FirstName} {user.LastName}";
        claims["preferred_username"] = user.Login;
        claims["given_name"] = user.FirstName;
        claims["family_name"] = user.LastName;
    }
    if (grant.Scopes.Contains("email"))
    {
        claims["email"] = user.Email;
        // Email is always reported verified in this stub, whereas Okta reports the user's actual
        // state.
        claims["email_verified"] = true;
    }
    return Results.Json(claims);
});

// Every user comes back in one response with no limit or Link header, unlike Okta, which pages
// this list.
app.MapGet("/api/v1/users", (HttpContext context, OktaDirectory dir) =>
    Denied(dir.FromBearer(context.Request), "okta.users.read") ?? Results.Json(dir.Data.Users.Select(u => UserJson(dir, u))));

app.MapGet("/api/v1/groups", (HttpContext context, OktaDirectory dir) =>
    Denied(dir.FromBearer(context.Request), "okta.groups.read") ?? Results.Json(dir.Data.Groups.Select(g => GroupJson(dir, g))));

app.MapGet("/api/v1/users/{id}/groups", (string id, HttpContext context, OktaDirectory dir) =>
    Denied(dir.FromBearer(context.Request), "okta.users.read")
    ?? (dir.User(id) is { } user
        ? Results.Json(dir.Data.Groups.Where(g => user.Groups.Contains(g.Id)).Select(g => GroupJson(dir, g)))
        : OktaError(404, "E0000007", $"Not found: Resource not found: {id} (User)")));

app.Run();

static string WithQuery(string uri, params (string Name, string? Value)[] values) =>
    QueryHelpers.AddQueryString(uri, values.Where(v => v.Value != null).Select(v => new KeyValuePair<string, string?>(v.Name, v.Value)));

static IResult LoginForm(string? username, string? error, int status)
{
    var html = HtmlEncoder.Default;
    var body = "<!DOCTYPE html><html><head><title>Sign in (Okta stand-in)</title></head><body>" +
        (error == null ? "" : $"<p role=\"alert\">{html.Encode(error)}</p>") +
        "<form method=\"post\">" +
        $"<label>Username <input name=\"username\" value=\"{html.Encode(username ?? "")}\"></label>" +
        "<label>Password <input name=\"password\" type=\"password\"></label>" +
        "<button type=\"submit\">Sign in</button></form></body></html>";
    return Results.Content(body, "text/html", statusCode: status);
}

static IResult OAuthError(int status, string error, string description) =>
    Results.Json(new { error, error_description = description }, statusCode: status);

static IResult OktaError(int status, string code, string summary) =>
    Results.Json(new { errorCode = code, errorSummary = summary, errorId = Guid.NewGuid().ToString("N"), errorCauses = Array.Empty<object>() }, statusCode: status);

// The management API takes the access token of a sign-in that was granted the scope it needs.
static IResult? Denied(Grant? grant, string scope) =>
    grant == null ? OktaError(401, "E0000011", "Invalid token provided")
    : !grant.Scopes.Contains(scope) ? OktaError(403, "E0000006", "You do not have permission to perform the requested action")
    : null;

// Every user is ACTIVE here, and every timestamp but lastLogin is the time the data was loaded,
// not the user's own history as Okta reports it.
static object UserJson(OktaDirectory dir, OktaUserData u) => new
{
    id = u.Id,
    status = "ACTIVE",
    created = dir.Loaded,
    activated = dir.Loaded,
    statusChanged = dir.Loaded,
    lastLogin = dir.LastLogin(u),
    lastUpdated = dir.Loaded,
    passwordChanged = dir.Loaded,
    type = new { id = "oty-default" },
    profile = new { firstName = u.FirstName, lastName = u.LastName, email = u.Email, login = u.Login },
};

static object GroupJson(OktaDirectory dir, OktaGroupData g) => new
{
    id = g.Id,
    created = dir.Loaded,
    lastUpdated = dir.Loaded,
    type = "OKTA_GROUP",
    profile = new { name = g.Name, description = g.Description },
};
