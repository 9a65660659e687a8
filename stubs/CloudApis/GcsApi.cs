// Part of the cloud API stand-in: Google Cloud Storage JSON API v1 (buckets, objects, resumable and
// media uploads, media downloads with ranges, copy/rewrite, delete). A bucket is a folder under the
// root; an object is a file in it named by the escaped object name.
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace CloudApis;

internal sealed class GcsApi(string root)
{
    private readonly ConcurrentDictionary<string, (string Bucket, string Name, string File)> _uploads = new();

    public async Task<bool> TryHandle(HttpContext ctx, string path)
    {
        var s = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        var q = ctx.Request.Query;
        var m = ctx.Request.Method;
        if (s.Length >= 3 && s[0] == "upload" && s[1] == "storage" && s[2] == "v1" && s.Length == 6 && s[3] == "b" && s[5] == "o")
        {
            if (await Http.UserAsync(ctx) == null) return true;
            await Upload(ctx, s[4]);
            return true;
        }
        var offset = s.Length >= 3 && s[0] == "download" ? 1 : 0;
        if (s.Length < 3 + offset || s[offset] != "storage" || s[offset + 1] != "v1" || s[offset + 2] != "b") return false;
        if (await Http.UserAsync(ctx) == null) return true;
        s = s[(offset + 3)..];
        Directory.CreateDirectory(root);

        // The project parameter that GCS requires for a bucket list is not read; every bucket
        // folder under the root is listed.
        if (s.Length == 0 && m == "GET")
            await Http.Send(ctx, new { kind = "storage#buckets", items = Directory.GetDirectories(root).Select(d => Bucket(Path.GetFileName(d))).ToArray() });
        else if (s.Length == 0 && m == "POST")
        {
            var name = (await Http.BodyAsync(ctx))["name"]?.ToString();
            if (string.IsNullOrEmpty(name) || Directory.Exists(Path.Combine(root, Http.Safe(name)))) await Http.Error(ctx, 409, "Bucket exists or has no name.");
            else { Directory.CreateDirectory(Path.Combine(root, Http.Safe(name))); await Http.Send(ctx, Bucket(name)); }
        }
        else if (!Directory.Exists(BucketDir(s[0])))
            await Http.Error(ctx, 404, $"The specified bucket does not exist: {s[0]}");
        else if (s.Length == 1)
            await Http.Send(ctx, Bucket(s[0]));
        else if (s.Length == 2 && s[1] == "o" && m == "GET")
            await List(ctx, s[0]);
        else if (s.Length == 3 && s[1] == "o")
        {
            var file = ObjectFile(s[0], s[2]);
            if (!File.Exists(file)) await Http.Error(ctx, 404, $"No such object: {s[0]}/{s[2]}");
            else if (m == "DELETE") { File.Delete(file); ctx.Response.StatusCode = 204; }
            else if (q["alt"] == "media") await Http.SendFile(ctx, file);
            else await Http.Send(ctx, Object(s[0], s[2]));
        }
        else if (s.Length == 8 && s[1] == "o" && s[3] is "copyTo" or "rewriteTo" && m == "POST")
        {
            var source = ObjectFile(s[0], s[2]);
            if (!File.Exists(source) || !Directory.Exists(BucketDir(s[5]))) { await Http.Error(ctx, 404, "No such object or bucket."); return true; }
            File.Copy(source, ObjectFile(s[5], s[7]), true);
            var result = Object(s[5], s[7]);
            if (s[3] == "copyTo") await Http.Send(ctx, result);
            else await Http.Send(ctx, new { kind = "storage#rewriteResponse", totalBytesRewritten = result["size"], objectSize = result["size"], done = true, resource = result });
        }
        else await Http.Error(ctx, 400, "Unsupported storage request.");
        return true;
    }

    private string BucketDir(string bucket) => Path.Combine(root, Http.Safe(bucket));
    private string ObjectFile(string bucket, string name) => Path.Combine(BucketDir(bucket), Uri.EscapeDataString(name));

    private object Bucket(string name) => new
    {
        kind = "storage#bucket", id = name, name, location = "US", storageClass = "STANDARD",
        timeCreated = Http.Time(Directory.GetCreationTimeUtc(BucketDir(name))), updated = Http.Time(Directory.GetLastWriteTimeUtc(BucketDir(name)))
    };

    private Dictionary<string, object> Object(string bucket, string name)
    {
        var info = new FileInfo(ObjectFile(bucket, name));
        using var fs = info.OpenRead();
        // contentType is always application/octet-stream and metageneration always 1; GCS keeps
        // the content type given at upload and raises metageneration on metadata changes.
        return new()
        {
            ["kind"] = "storage#object", ["id"] = $"{bucket}/{name}/1", ["name"] = name, ["bucket"] = bucket,
            ["generation"] = info.LastWriteTimeUtc.Ticks.ToString(), ["metageneration"] = "1",
            ["size"] = info.Length.ToString(), ["contentType"] = "application/octet-stream",
            ["md5Hash"] = Convert.ToBase64String(MD5.HashData(fs)),
            ["timeCreated"] = Http.Time(info.CreationTimeUtc), ["updated"] = Http.Time(info.LastWriteTimeUtc),
        };
    }

    private async Task List(HttpContext ctx, string bucket)
    {
        var prefix = ctx.Request.Query["prefix"].ToString();
        var delimiter = ctx.Request.Query["delimiter"].ToString();
        // maxResults and pageToken are ignored and all matches come in one response, where GCS
        // pages the result.
        var names = Directory.GetFiles(BucketDir(bucket)).Select(f => Uri.UnescapeDataString(Path.GetFileName(f)))
            .Where(n => n.StartsWith(prefix, StringComparison.Ordinal)).OrderBy(n => n, StringComparer.Ordinal).ToList();
        var prefixes = new SortedSet<string>(StringComparer.Ordinal);
        var items = new List<object>();
        foreach (var name in names)
        {
            var cut = string.IsNullOrEmpty(delimiter) ? -1 : name.IndexOf(delimiter, prefix.Length, StringComparison.Ordinal);
            if (cut >= 0) prefixes.Add(name[..(cut + delimiter.Length)]);
            else items.Add(Object(bucket, name));
        }
        await Http.Send(ctx, new { kind = "storage#objects", items, prefixes });
    }

    private async Task Upload(HttpContext ctx, string bucket)
    {
        var q = ctx.Request.Query;
        if (!Directory.Exists(BucketDir(bucket))) { await Http.Error(ctx, 404, $"The specified bucket does not exist: {bucket}"); return; }
        if (ctx.Request.Method == "POST" && q["uploadType"] == "resumable")
        {
            var name = q["name"].ToString();
            if (string.IsNullOrEmpty(name)) name = (await Http.BodyAsync(ctx))["name"]?.ToString();
            var id = Guid.NewGuid().ToString("N");
            var temp = Path.Combine(root, ".upload-" + id);
            File.WriteAllBytes(temp, []);
            _uploads[id] = (bucket, name, temp);
            ctx.Response.Headers.Location = $"{ctx.Request.Scheme}://{ctx.Request.Host}/upload/storage/v1/b/{Uri.EscapeDataString(bucket)}/o?uploadType=resumable&upload_id={id}";
            ctx.Response.StatusCode = 200;
        }
        else if (ctx.Request.Method == "PUT" && _uploads.TryGetValue(q["upload_id"].ToString(), out var upload))
        {
            // Content-Range "bytes a-b/total" (total "*" while more follows) or "bytes */total".
            var range = ctx.Request.Headers.ContentRange.ToString();
            var length = await Http.AppendBody(ctx, upload.File);
            var total = range.Split('/').LastOrDefault();
            if (total == "*" || (long.TryParse(total, out var t) && length < t))
            {
                if (length > 0) ctx.Response.Headers.Range = $"bytes=0-{length - 1}";
                ctx.Response.StatusCode = 308;
                return;
            }
            File.Move(upload.File, ObjectFile(upload.Bucket, upload.Name), true);
            _uploads.TryRemove(q["upload_id"].ToString(), out _);
            await Http.Send(ctx, Object(upload.Bucket, upload.Name));
        }
        else if (ctx.Request.Method == "POST" && q["uploadType"] == "media")
        {
            var name = q["name"].ToString();
            var file = ObjectFile(bucket, name);
            if (File.Exists(file)) File.Delete(file);
            await Http.AppendBody(ctx, file);
            await Http.Send(ctx, Object(bucket, name));
        }
        else await Http.Error(ctx, 400, "Unsupported upload request.");
    }
}
