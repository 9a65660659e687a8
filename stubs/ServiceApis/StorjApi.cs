// Stand-in for the Storj storage API (/api/v1/Storages, /api/v1/Buckets), the calls StorjService
// makes. Each Authorization header value is one API client; each user email there has one storage
// (a project) whose buckets are real buckets on the S3 at the Storj:S3Url setting (moto), so sizes
// and object counts are read from what was stored. Refusals answer 422 {"message": ...}.
using Amazon.S3;
using Amazon.S3.Model;

namespace ServiceApis;

static class StorjApi
{
    sealed class Storage
    {
        public string Project, AccessKey, SecretKey;
        public readonly Dictionary<string, string> Buckets = new();   // title -> S3 bucket name
    }

    static readonly Dictionary<string, Dictionary<string, Storage>> Clients = new();

    public static void Map(WebApplication app, IConfiguration config)
    {
        var s3Url = config["Storj:S3Url"] ?? "http://127.0.0.1:5000";
        AmazonS3Client S3() => new("storj", "storj", new AmazonS3Config { ServiceURL = s3Url, ForcePathStyle = true });

        app.MapPost("/api/v1/Storages", async (HttpRequest req) =>
        {
            if (Storages(req) is not { } storages) return Results.Unauthorized();
            var body = await Json.Body(req);
            var (email, title) = (body.Str("userEmail"), body.Str("bucketTitle"));
            if (email is null || !email.Contains('@')) return Refuse("A valid userEmail is required");
            if (storages.ContainsKey(email)) return Refuse($"Storage already exists for {email}");
            var storage = new Storage { Project = Json.NewId(8), AccessKey = Json.NewId(28), SecretKey = Json.NewId(40) };
            if (title is not null && await CreateBucket(storage, title) is { } refused) return refused;
            storages[email] = storage;
            return Results.Json(new { accessKey = storage.AccessKey, secretKey = storage.SecretKey, endpoint = s3Url });
        });

        app.MapDelete("/api/v1/Storages", async (HttpRequest req, string userEmail) =>
        {
            if (Storages(req) is not { } storages) return Results.Unauthorized();
            if (userEmail is null || !storages.TryGetValue(userEmail, out var storage)) return Refuse($"No storage for {userEmail}");
            using var s3 = S3();
            foreach (var bucket in storage.Buckets.Values)
            {
                foreach (var obj in await Objects(s3, bucket)) await s3.DeleteObjectAsync(bucket, obj.Key);
                await s3.DeleteBucketAsync(bucket);
            }
            storages.Remove(userEmail);
            return Results.Ok();
        });

        app.MapPost("/api/v1/Buckets", async (HttpRequest req) =>
        {
            if (Storages(req) is not { } storages) return Results.Unauthorized();
            var body = await Json.Body(req);
            var email = body.Str("userEmail");
            if (email is null || !storages.TryGetValue(email, out var storage)) return Refuse($"No storage for {email}");
            return await CreateBucket(storage, body.Str("bucketTitle")) ?? Results.Ok();
        });

        app.MapDelete("/api/v1/Buckets", async (HttpRequest req, string userEmail, string bucketTitle) =>
        {
            if (Storages(req) is not { } storages) return Results.Unauthorized();
            if (userEmail is null || !storages.TryGetValue(userEmail, out var storage)) return Refuse($"No storage for {userEmail}");
            if (bucketTitle is null || !storage.Buckets.TryGetValue(bucketTitle, out var bucket)) return Refuse($"Bucket {bucketTitle} not found");
            using var s3 = S3();
            if ((await Objects(s3, bucket)).Count > 0) return Refuse($"Bucket {bucketTitle} is not empty");
            await s3.DeleteBucketAsync(bucket);
            storage.Buckets.Remove(bucketTitle);
            return Results.Ok();
        });

        app.MapGet("/api/v1/Buckets", (HttpRequest req, string userEmail) =>
        {
            if (Storages(req) is not { } storages) return Results.Unauthorized();
            if (userEmail is null || !storages.TryGetValue(userEmail, out var storage)) return Results.NotFound();
            return Results.Json(storage.Buckets.Select(b => new { bucketTitle = b.Key, s3BucketName = b.Value }));
        });

        app.MapGet("/api/v1/Buckets/Info", async (HttpRequest req, string userEmail, string bucketName) =>
        {
            if (Storages(req) is not { } storages) return Results.Unauthorized();
            if (userEmail is null || !storages.TryGetValue(userEmail, out var storage)
                || bucketName is null || !storage.Buckets.TryGetValue(bucketName, out var bucket)) return Results.NotFound();
            using var s3 = S3();
            var objects = await Objects(s3, bucket);
            return Results.Json(new { bucketName, usedSpaceSize = objects.Sum(o => o.Size ?? 0), objectCount = objects.Count });
        });

        async Task<IResult> CreateBucket(Storage storage, string title)
        {
            if (string.IsNullOrWhiteSpace(title)) return Refuse("bucketTitle is required");
            if (storage.Buckets.ContainsKey(title)) return Refuse($"Bucket {title} already exists");
            var bucket = $"{title}-{storage.Project}".ToLowerInvariant();
            using var s3 = S3();
            try { await s3.PutBucketAsync(bucket); }
            catch (AmazonS3Exception e) { return Refuse(e.Message); }
            storage.Buckets[title] = bucket;
            return null;
        }
    }

    /// <summary>All objects of a bucket, every page.</summary>
    static async Task<List<S3Object>> Objects(AmazonS3Client s3, string bucket)
    {
        var all = new List<S3Object>();
        var request = new ListObjectsV2Request { BucketName = bucket };
        ListObjectsV2Response page;
        do
        {
            page = await s3.ListObjectsV2Async(request);
            all.AddRange(page.S3Objects ?? []);
            request.ContinuationToken = page.NextContinuationToken;
        } while (page.IsTruncated == true);
        return all;
    }

    static Dictionary<string, Storage> Storages(HttpRequest req)
    {
        var key = req.Headers.Authorization.ToString();
        if (string.IsNullOrEmpty(key)) return null;
        // Any non-empty Authorization value becomes a client with its own storages on first use,
        // whereas the real API refuses credentials it did not issue.
        if (!Clients.TryGetValue(key, out var storages)) Clients[key] = storages = new(StringComparer.OrdinalIgnoreCase);
        return storages;
    }

    static IResult Refuse(string message) => Results.Json(new { message }, statusCode: 422);
}
