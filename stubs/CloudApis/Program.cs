// Stand-in for the Google Cloud Storage JSON API, Google Drive v3, Microsoft Graph's OneDrive routes
// (with the Google and Microsoft OAuth token endpoints) and the Frame.io API v2 on one local
// address; file content lives under Storage:Root (default <temp>/cloudapis-stub). Providers reach it
// through their base-address settings (GOOGLE_STORAGE_URL, GOOGLE_APIS_URL, MICROSOFT_GRAPH_URL)
// and, for Frame.io, the account's ServiceUrl (<address>/frame/v2).
using CloudApis;

var builder = WebApplication.CreateBuilder(args);
var root = builder.Configuration["Storage:Root"];
root = Path.GetFullPath(string.IsNullOrWhiteSpace(root) ? Path.Combine(Path.GetTempPath(), "cloudapis-stub") : root);
Directory.CreateDirectory(root);
builder.Services.AddRequestDecompression(); // Google's clients gzip their request bodies
var app = builder.Build();
app.UseRequestDecompression();

var gcs = new GcsApi(Path.Combine(root, "gcs"));
var drive = new DriveApi(Path.Combine(root, "drive"));
var graph = new GraphApi(Path.Combine(root, "onedrive"));
var frame = new FrameApi(Path.Combine(root, "frame"));

app.MapGet("/", () => "cloud api stand-in");
// Google (refresh token or service-account assertion) and Microsoft token endpoints: the access
// token carries the refresh token, so each refresh token is one user with its own files.
app.MapPost("/token", (HttpRequest r) => Token(r));
app.MapPost("/{tenant}/oauth2/v2.0/token", (HttpRequest r) => Token(r));
app.MapFallback("{**path}", async (HttpContext ctx) =>
{
    var path = ctx.Request.Path.Value ?? "";
    if (await gcs.TryHandle(ctx, path) || await drive.TryHandle(ctx, path) || await graph.TryHandle(ctx, path) || await frame.TryHandle(ctx, path)) return;
    await Http.Error(ctx, 404, "No such route: " + ctx.Request.Method + " " + path);
});
app.Run();

static async Task<IResult> Token(HttpRequest request)
{
    var form = await request.ReadFormAsync();
    var grant = form["grant_type"].ToString();
    string user = grant switch
    {
        "refresh_token" => form["refresh_token"].ToString(),
        "urn:ietf:params:oauth:grant-type:jwt-bearer" => "service-account",
        _ => null
    };
    if (string.IsNullOrEmpty(user))
        return Results.Json(new { error = "invalid_grant", error_description = "unsupported grant " + grant }, statusCode: 400);
    return Results.Json(new { access_token = "at." + user, refresh_token = user, expires_in = 3600, token_type = "Bearer" });
}
