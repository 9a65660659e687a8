// Stand-in for the outside APIs that 005's services call, on one address (their BaseAddress /
// ApiBase setting): the IDrive e2 reseller API (IDriveReseller.cs), the Storj API (StorjApi.cs),
// Stripe (StripeApi.cs) and AdSignal (AdSignalApi.cs). Everything is kept in memory and answered
// from what was sent; S3 behind IDrive and Storj is moto.
// Start: dotnet run --project stubs/ServiceApis --urls http://127.0.0.1:5090
// Settings: IDrive:StorageDomain (host:port of the HTTPS S3 that IDrive storage domains name),
// IDrive:Regions ("KEY=Name;..."), Storj:S3Url (S3 address for Storj buckets),
// AdSignal:UserId / AdSignal:ApiToken (the one AdSignal user that may open sessions).
using System.Text.Json;
using ServiceApis;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

// Requests run one at a time over the in-memory data.
var gate = new SemaphoreSlim(1, 1);
app.Use(async (context, next) =>
{
    await gate.WaitAsync(context.RequestAborted);
    try { await next(context); }
    finally { gate.Release(); }
});

app.MapGet("/", () => "ServiceApis stand-in");
IDriveReseller.Map(app, app.Configuration);
StorjApi.Map(app, app.Configuration);
StripeApi.Map(app);
AdSignalApi.Map(app, app.Configuration);
app.Run();

namespace ServiceApis
{
    static class Json
    {
        /// <summary>The request body as a JSON object; an empty object when it is missing or not JSON.</summary>
        public static async Task<Dictionary<string, JsonElement>> Body(HttpRequest request)
        {
            try
            {
                return await JsonSerializer.DeserializeAsync<Dictionary<string, JsonElement>>(request.Body) ?? new();
            }
            catch (JsonException)
            {
                return new();
            }
        }

        public static string Str(this Dictionary<string, JsonElement> body, string name) =>
            body.TryGetValue(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        public static double? Num(this Dictionary<string, JsonElement> body, string name) =>
            body.TryGetValue(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

        public static string NewId(int length) =>
            Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(length)).ToLowerInvariant()[..length];
    }
}
