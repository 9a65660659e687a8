// Part of the cloud API stand-in: Microsoft Graph OneDrive routes under /v1.0/me/drive (items by id,
// by "root:/path:" and "items/root:/path:", children, content with ranges, simple and session
// uploads, folders, copy with a monitor URL, move/rename, delete). Each user (refresh token) has a
// folder <root>/<user>; item ids are handed out per path and follow renames.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace CloudApis;

internal sealed class GraphApi(string root)
{
    private readonly ConcurrentDictionary<string, string> _paths = new();   // id -> "user/relative path"
    private readonly ConcurrentDictionary<string, string> _sessions = new(); // upload session -> target
    private string _base;

    public async Task<bool> TryHandle(HttpContext ctx, string path)
    {
        _base ??= $"{ctx.Request.Scheme}://{ctx.Request.Host}";
        var m = ctx.Request.Method;
        if (path.StartsWith("/onedrive-links/") && _paths.TryGetValue(path[16..], out var linked) && File.Exists(Local(linked)))
        {
            await Http.SendFile(ctx, Local(linked));
            return true;
        }
        if (path.StartsWith("/onedrive-monitor/"))
        {
            // This always reports completed because the copy already finished before the 202; a
            // Graph monitor can report inProgress first.
            await Http.Send(ctx, new { status = "completed", percentageComplete = 100.0, resourceId = path[18..] });
            return true;
        }
        if (path.StartsWith("/onedrive-upload/") && _sessions.TryGetValue(path[17..], out var target))
        {
            await SessionPut(ctx, path[17..], target);
            return true;
        }
        const string prefix = "/v1.0/me/drive";
        if (!path.StartsWith(prefix)) return false;
        var user = await Http.UserAsync(ctx);
        if (user == null) return true;

        // The reference: "root", "root:/a%2Fb.txt:", "items/<id>", "items/root:/x:"; then an action.
        var rest = path[prefix.Length..].TrimStart('/');
        if (rest.StartsWith("items/")) rest = rest[6..];
        string rel, action;
        if (rest.StartsWith("root:"))
        {
            if (!rest.StartsWith("root:/")) { await Http.Error(ctx, 400, "invalidRequest: a path reference starts with root:/"); return true; }
            var close = rest.IndexOf(':', 5);
            rel = Uri.UnescapeDataString(rest[5..(close < 0 ? rest.Length : close)]).Trim('/');
            action = close < 0 ? "" : rest[(close + 1)..].Trim('/');
        }
        else
        {
            var slash = rest.IndexOf('/');
            var id = slash < 0 ? rest : rest[..slash];
            action = slash < 0 ? "" : rest[(slash + 1)..];
            if (id == "root") rel = "";
            else if (_paths.TryGetValue(id, out var known) && known.StartsWith(user + "/")) rel = known[(user.Length + 1)..];
            else { await Http.Error(ctx, 404, "itemNotFound: " + id); return true; }
        }
        var full = Path.Combine(root, user, rel);
        Directory.CreateDirectory(Path.Combine(root, user));

        if (m == "PUT" && action == "content")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            await using (var fs = File.Create(full)) await ctx.Request.Body.CopyToAsync(fs);
            await Http.Send(ctx, Item(user, rel), 201);
        }
        else if (m == "POST" && action == "createUploadSession")
        {
            var session = Guid.NewGuid().ToString("N");
            _sessions[session] = $"{user}/{rel}";
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllBytes(full + ".upload-" + session, []);
            await Http.Send(ctx, new { uploadUrl = $"{_base}/onedrive-upload/{session}", expirationDateTime = Http.Time(DateTime.UtcNow.AddDays(1)) });
        }
        else if (!File.Exists(full) && !Directory.Exists(full))
            await Http.Error(ctx, 404, "itemNotFound: " + rel);
        else if (m == "GET" && action == "")
            await Http.Send(ctx, Item(user, rel));
        else if (m == "GET" && action == "children")
            await Http.Send(ctx, new { value = Directory.EnumerateFileSystemEntries(full).Where(e => !e.Contains(".upload-")).OrderBy(e => e, StringComparer.Ordinal)
                .Select(e => Item(user, Path.GetRelativePath(Path.Combine(root, user), e))).ToArray() });
        else if (m == "GET" && action == "content")
            await Http.SendFile(ctx, full);
        else if (m == "POST" && action == "children")
        {
            var body = await Http.BodyAsync(ctx);
            var child = Path.Combine(rel, body["name"]?.ToString() ?? "");
            Directory.CreateDirectory(Path.Combine(root, user, child));
            await Http.Send(ctx, Item(user, child), 201);
        }
        else if (m == "DELETE")
        {
            // Deletion is permanent here, while OneDrive moves a deleted item to its recycle bin.
            if (Directory.Exists(full)) Directory.Delete(full, true); else File.Delete(full);
            ctx.Response.StatusCode = 204;
        }
        else if (m == "POST" && action == "copy" || m == "PATCH")
        {
            var body = await Http.BodyAsync(ctx);
            var parent = Parent(user, body["parentReference"]) ?? Path.GetDirectoryName(rel) ?? "";
            var dest = Path.Combine(parent, body["name"]?.ToString() ?? Path.GetFileName(rel));
            var destFull = Path.Combine(root, user, dest);
            if (m == "PATCH")
            {
                if (Directory.Exists(full)) Directory.Move(full, destFull); else File.Move(full, destFull, true);
                var id = Id(user, rel);
                _paths[id] = $"{user}/{dest}";
                await Http.Send(ctx, Item(user, dest));
            }
            else
            {
                if (Directory.Exists(full)) CopyDir(full, destFull); else File.Copy(full, destFull, true);
                ctx.Response.Headers.Location = $"{_base}/onedrive-monitor/{Id(user, dest)}";
                ctx.Response.StatusCode = 202;
            }
        }
        else await Http.Error(ctx, 400, "Unsupported Graph request.");
        return true;
    }

    private string Local(string userPath) => Path.Combine(root, userPath);

    private string Parent(string user, JsonNode reference)
    {
        var id = reference?["id"]?.ToString();
        if (id == null) return null;
        if (_paths.TryGetValue(id, out var known)) return known[(user.Length + 1)..];
        return ""; // the root's id
    }

    private string Id(string user, string rel)
    {
        rel = rel.Replace('\\', '/').Trim('/');
        if (rel.Length == 0) return "root-" + user;
        var key = $"{user}/{rel}";
        var found = _paths.FirstOrDefault(p => p.Value == key).Key;
        if (found != null) return found;
        var id = Guid.NewGuid().ToString("N");
        _paths[id] = key;
        return id;
    }

    private object Item(string user, string rel)
    {
        rel = rel.Replace('\\', '/').Trim('/');
        var full = Path.Combine(root, user, rel);
        var isDir = Directory.Exists(full);
        var parentRel = Path.GetDirectoryName(rel)?.Replace('\\', '/') ?? "";
        var id = Id(user, rel);
        var json = new Dictionary<string, object>
        {
            ["id"] = id, ["name"] = rel.Length == 0 ? "root" : Path.GetFileName(rel),
            ["size"] = isDir ? 0 : new FileInfo(full).Length,
            ["createdDateTime"] = Http.Time(isDir ? Directory.GetCreationTimeUtc(full) : File.GetCreationTimeUtc(full)),
            ["lastModifiedDateTime"] = Http.Time(isDir ? Directory.GetLastWriteTimeUtc(full) : File.GetLastWriteTimeUtc(full)),
            ["parentReference"] = new { id = Id(user, parentRel), path = "/drive/root:" + (parentRel.Length == 0 ? "" : "/" + parentRel) },
        };
        if (isDir) json["folder"] = new { childCount = Directory.EnumerateFileSystemEntries(full).Count() };
        else
        {
            json["file"] = new { mimeType = "application/octet-stream" };
            // This link needs no token and works as long as the file exists; a Graph downloadUrl
            // expires after a short time.
            json["@microsoft.graph.downloadUrl"] = $"{_base}/onedrive-links/{id}";
        }
        return json;
    }

    private async Task SessionPut(HttpContext ctx, string session, string target)
    {
        var temp = Local(target) + ".upload-" + session;
        var length = await Http.AppendBody(ctx, temp);
        var total = ctx.Request.Headers.ContentRange.ToString().Split('/').LastOrDefault();
        if (long.TryParse(total, out var t) && length < t)
        {
            await Http.Send(ctx, new { nextExpectedRanges = new[] { $"{length}-" } }, 202);
            return;
        }
        File.Move(temp, Local(target), true);
        _sessions.TryRemove(session, out _);
        var user = target[..target.IndexOf('/')];
        await Http.Send(ctx, Item(user, target[(user.Length + 1)..]), 201);
    }

    private static void CopyDir(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
        foreach (var d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
    }
}
