// Part of the cloud API stand-in: Google Drive v3 (files list with the q forms the provider sends,
// get/metadata/media with ranges, resumable upload, folders, copy, move/rename, delete, public
// permission and webContentLink, drives, about). Each user (refresh token) has its own "root";
// item records live in memory, file content in <root>/<id>.
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace CloudApis;

internal sealed class DriveApi(string root)
{
    private const string FolderType = "application/vnd.google-apps.folder";
    private sealed record Item(string Id, string User)
    {
        public string Name { get; set; }
        public string Parent { get; set; }
        public string MimeType { get; set; }
        public DateTime Modified { get; set; } = DateTime.UtcNow;
    }
    private readonly ConcurrentDictionary<string, Item> _items = new();
    private readonly ConcurrentDictionary<string, Item> _uploads = new();
    private readonly ConcurrentDictionary<string, string> _uploadFields = new(); // session -> fields mask of the request that opened it

    public async Task<bool> TryHandle(HttpContext ctx, string path)
    {
        var s = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        // These links need no token and no sharing call. On Drive, a webContentLink only works for
        // someone the file is shared with.
        if (s.Length == 2 && s[0] == "drive-links" && _items.TryGetValue(s[1], out var linked))
        {
            await Http.SendFile(ctx, Content(linked.Id));
            return true;
        }
        var upload = s.Length == 4 && s[0] == "upload" && s[1] == "drive" && s[2] == "v3" && s[3] == "files";
        if (!upload && (s.Length < 3 || s[0] != "drive" || s[1] != "v3")) return false;
        // A resumable session's address is its own authority (as on Google): its PUTs carry no token.
        var user = upload && ctx.Request.Method == "PUT" ? "" : await Http.UserAsync(ctx);
        if (user == null) return true;
        Directory.CreateDirectory(root);
        BaseUrl ??= $"{ctx.Request.Scheme}://{ctx.Request.Host}";
        var m = ctx.Request.Method;
        var q = ctx.Request.Query;

        if (upload) await Upload(ctx, user);
        else if (s[2] == "drives") await Http.Send(ctx, new { drives = Array.Empty<object>() });
        else if (s[2] == "about") await Http.Send(ctx, new { storageQuota = new { usage = _items.Values.Where(i => i.User == user && i.MimeType != FolderType).Sum(i => new FileInfo(Content(i.Id)).Length).ToString() } });
        else if (s[2] != "files") return false;
        else if (s.Length == 3 && m == "GET") await List(ctx, user);
        else if (s.Length == 3 && m == "POST")
        {
            var body = await Http.BodyAsync(ctx);
            var item = Add(user, body["name"]?.ToString(), body["parents"]?[0]?.ToString() ?? "root", body["mimeType"]?.ToString() ?? "application/octet-stream");
            if (item.MimeType != FolderType) File.WriteAllBytes(Content(item.Id), []);
            await Http.Send(ctx, Json(item));
        }
        else if (!_items.TryGetValue(s[3], out var item) || item.User != user)
            await Http.Error(ctx, 404, "File not found: " + s[3]);
        else if (s.Length == 4 && m == "GET" && q["alt"] == "media") await Http.SendFile(ctx, Content(item.Id));
        else if (s.Length == 4 && m == "GET") await Http.Send(ctx, Json(item));
        else if (s.Length == 4 && m == "DELETE")
        {
            foreach (var gone in Subtree(item)) { _items.TryRemove(gone.Id, out _); File.Delete(Content(gone.Id)); }
            ctx.Response.StatusCode = 204;
        }
        else if (s.Length == 4 && m == "PATCH")
        {
            var body = await Http.BodyAsync(ctx);
            if (body["name"] != null) item.Name = body["name"].ToString();
            if (!string.IsNullOrEmpty(q["addParents"])) item.Parent = q["addParents"].ToString().Split(',')[0];
            item.Modified = DateTime.UtcNow;
            await Http.Send(ctx, Json(item));
        }
        else if (s.Length == 5 && s[4] == "copy" && m == "POST")
        {
            var body = await Http.BodyAsync(ctx);
            var copy = Add(user, body["name"]?.ToString() ?? item.Name, body["parents"]?[0]?.ToString() ?? item.Parent, item.MimeType);
            File.Copy(Content(item.Id), Content(copy.Id), true);
            await Http.Send(ctx, Json(copy));
        }
        else if (s.Length == 5 && s[4] == "permissions" && m == "POST")
            await Http.Send(ctx, new { kind = "drive#permission", id = "anyoneWithLink", type = "anyone", role = "reader" });
        else await Http.Error(ctx, 400, "Unsupported Drive request.");
        return true;
    }

    private string Content(string id) => Path.Combine(root, id);

    private Item Add(string user, string name, string parent, string mimeType)
    {
        var item = new Item(Guid.NewGuid().ToString("N"), user) { Name = name, Parent = parent, MimeType = mimeType };
        _items[item.Id] = item;
        return item;
    }

    private IEnumerable<Item> Subtree(Item item) =>
        new[] { item }.Concat(_items.Values.Where(i => i.User == item.User && i.Parent == item.Id).SelectMany(Subtree));

    /// <summary>
    /// Every get, list, create, rename and copy answer carries this whole record, whatever fields
    /// asks for. Drive sends only kind, id, name and mimeType unless fields names more. createdTime
    /// here repeats modifiedTime, so it moves on every rename, while Drive's stays fixed.
    /// </summary>
    private Dictionary<string, object> Json(Item item)
    {
        var json = new Dictionary<string, object>
        {
            ["kind"] = "drive#file", ["id"] = item.Id, ["name"] = item.Name, ["mimeType"] = item.MimeType,
            ["parents"] = new[] { item.Parent }, ["modifiedTime"] = Http.Time(item.Modified), ["createdTime"] = Http.Time(item.Modified)
        };
        if (item.MimeType != FolderType && File.Exists(Content(item.Id)))
        {
            json["size"] = new FileInfo(Content(item.Id)).Length.ToString();
            json["webContentLink"] = $"{BaseUrl}/drive-links/{item.Id}";
        }
        return json;
    }

    private string BaseUrl { get; set; }

    private async Task List(HttpContext ctx, string user)
    {
        // q holds "'<parent>' in parents", optionally "name='<n>'" and "mimeType='<t>'", and trashed=false.
        var query = ctx.Request.Query["q"].ToString();
        string Term(string pattern) { var m = Regex.Match(query, pattern); return m.Success ? m.Groups[1].Value.Replace("\\'", "'") : null; }
        var parent = Term(@"'((?:[^'\\]|\\.)*)' in parents");
        var name = Term(@"name\s*=\s*'((?:[^'\\]|\\.)*)'");
        var mimeType = Term(@"mimeType\s*=\s*'((?:[^'\\]|\\.)*)'");
        // Other terms in q, trashed=false included, are ignored, as are pageSize and pageToken.
        // Every match comes back in one response with no nextPageToken, where Drive pages its
        // results.
        var files = _items.Values.Where(i => i.User == user && (parent == null || i.Parent == parent) && (name == null || i.Name == name)
            && (mimeType == null || i.MimeType == mimeType)).OrderBy(i => i.Name, StringComparer.Ordinal).Select(Json).ToArray();
        await Http.Send(ctx, new { kind = "drive#fileList", files });
    }

    private async Task Upload(HttpContext ctx, string user)
    {
        var q = ctx.Request.Query;
        if (ctx.Request.Method == "POST" && q["uploadType"] == "resumable")
        {
            var body = await Http.BodyAsync(ctx);
            var item = new Item(Guid.NewGuid().ToString("N"), user) { Name = body["name"]?.ToString(), Parent = body["parents"]?[0]?.ToString() ?? "root", MimeType = "application/octet-stream" };
            var session = Guid.NewGuid().ToString("N");
            File.WriteAllBytes(Content(item.Id), []);
            _uploads[session] = item;
            _uploadFields[session] = q["fields"].ToString();
            ctx.Response.Headers.Location = $"{BaseUrl}/upload/drive/v3/files?uploadType=resumable&upload_id={session}";
        }
        else if (ctx.Request.Method == "PUT" && _uploads.TryGetValue(q["upload_id"].ToString(), out var item))
        {
            var length = await Http.AppendBody(ctx, Content(item.Id));
            var total = ctx.Request.Headers.ContentRange.ToString().Split('/').LastOrDefault();
            if (long.TryParse(total, out var t) && length < t)
            {
                ctx.Response.Headers.Range = $"bytes=0-{length - 1}";
                ctx.Response.StatusCode = 308;
                return;
            }
            _uploads.TryRemove(q["upload_id"].ToString(), out _);
            item.Modified = DateTime.UtcNow;
            _items[item.Id] = item;
            // Without a fields mask Drive answers with kind, id, name and mimeType only.
            _uploadFields.TryRemove(q["upload_id"].ToString(), out var fields);
            var mask = string.IsNullOrEmpty(fields) ? new[] { "kind", "id", "name", "mimeType" } : fields.Split(',');
            await Http.Send(ctx, Json(item).Where(p => mask.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value));
        }
        else await Http.Error(ctx, 400, "Unsupported Drive upload.");
    }
}
