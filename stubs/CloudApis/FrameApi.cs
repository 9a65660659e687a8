// Part of the cloud API stand-in: Frame.io API v2 under /frame/v2 (me, teams, projects, assets with
// paged children, files created with their size and uploaded through upload_urls, "original"
// download links with ranges, copy, move, rename, delete). Each bearer token is a user whose
// account has one team with one project, "Project". Asset records live in memory, file content
// in <root>/<asset id>.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace CloudApis;

internal sealed class FrameApi(string root)
{
    private const long PartSize = 5 * 1024 * 1024;
    private sealed class Asset
    {
        public string Id = Guid.NewGuid().ToString("N"), User, Name, Type, Parent;
        public long Size;
        public DateTime Inserted = DateTime.UtcNow, Updated = DateTime.UtcNow;
    }
    private readonly ConcurrentDictionary<string, Asset> _assets = new();
    private readonly ConcurrentDictionary<string, Asset> _roots = new(); // user -> project root
    private string _base;

    public async Task<bool> TryHandle(HttpContext ctx, string path)
    {
        _base ??= $"{ctx.Request.Scheme}://{ctx.Request.Host}";
        var s = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var m = ctx.Request.Method;
        if (s.Length == 2 && s[0] == "frame-original" && _assets.TryGetValue(s[1], out var file))
        {
            await Http.SendFile(ctx, Content(file.Id));
            return true;
        }
        if (s.Length == 3 && s[0] == "frame-upload" && m == "PUT" && _assets.TryGetValue(s[1], out file))
        {
            var parts = (long)Math.Max(1, Math.Ceiling(file.Size / (double)PartSize));
            await using (var fs = new FileStream(Content(file.Id), FileMode.OpenOrCreate))
            {
                fs.Position = int.Parse(s[2]) * (long)Math.Ceiling(file.Size / (double)parts);
                await ctx.Request.Body.CopyToAsync(fs);
            }
            file.Updated = DateTime.UtcNow;
            return true;
        }
        if (s.Length < 3 || s[0] != "frame" || s[1] != "v2") return false;
        var auth = ctx.Request.Headers.Authorization.ToString();
        // Any non-empty bearer string is accepted and becomes its own user without a check;
        // Frame.io answers 401 for a token it did not issue.
        if (!auth.StartsWith("Bearer ") || auth.Length < 8) { await Http.Error(ctx, 401, "Missing token."); return true; }
        var user = Http.Safe(auth[7..]);
        Directory.CreateDirectory(root);
        var project = _roots.GetOrAdd(user, u => Add(new Asset { User = u, Name = "Project", Type = "project" }));
        s = s[2..];

        if (s is ["me"]) await Http.Send(ctx, new { id = user, account_id = "account-" + user });
        else if (s is ["accounts", _, "teams"]) await Http.Send(ctx, new[] { new { id = "team-" + user, name = "Team" } });
        else if (s is ["teams", _, "projects"])
            await Http.Send(ctx, new[] { new { id = "project-" + user, name = project.Name, root_asset_id = project.Id, inserted_at = Http.Time(project.Inserted), storage = 0 } });
        else if (s.Length < 2 || s[0] != "assets" || !_assets.TryGetValue(s[1], out var asset) || asset.User != user)
            await Http.Error(ctx, 404, "Asset not found.");
        else if (s.Length == 2 && m == "GET") await Http.Send(ctx, Json(asset));
        else if (s.Length == 2 && m == "DELETE") { Remove(asset); ctx.Response.StatusCode = 204; }
        else if (s.Length == 2 && m == "PUT")
        {
            var body = await Http.BodyAsync(ctx);
            asset.Name = body["name"]?.ToString() ?? asset.Name;
            asset.Updated = DateTime.UtcNow;
            await Http.Send(ctx, Json(asset));
        }
        else if (s is [_, _, "children"] && m == "GET")
        {
            var page = int.TryParse(ctx.Request.Query["page"], out var p) ? p : 1;
            var size = int.TryParse(ctx.Request.Query["page_size"], out var z) ? z : 50;
            var children = _assets.Values.Where(a => a.Parent == asset.Id).OrderBy(a => a.Name, StringComparer.Ordinal).ToList();
            ctx.Response.Headers["total-pages"] = Math.Max(1, (int)Math.Ceiling(children.Count / (double)size)).ToString();
            await Http.Send(ctx, children.Skip((page - 1) * size).Take(size).Select(Json).ToArray());
        }
        else if (s is [_, _, "children"] && m == "POST")
        {
            var body = await Http.BodyAsync(ctx);
            var child = Add(new Asset { User = user, Name = body["name"]?.ToString(), Type = body["type"]?.ToString() ?? "file", Parent = asset.Id, Size = body["filesize"]?.GetValue<long>() ?? 0 });
            if (child.Type == "file") File.WriteAllBytes(Content(child.Id), []);
            var json = Json(child);
            if (child.Type == "file")
                json["upload_urls"] = Enumerable.Range(0, (int)Math.Max(1, Math.Ceiling(child.Size / (double)PartSize))).Select(i => $"{_base}/frame-upload/{child.Id}/{i}").ToArray();
            await Http.Send(ctx, json);
        }
        else if (s is [_, _, "copy" or "move"] && m == "POST")
        {
            var parent = (await Http.BodyAsync(ctx))["parent_id"]?.ToString();
            if (parent == null || !_assets.ContainsKey(parent)) { await Http.Error(ctx, 404, "Parent not found."); return true; }
            if (s[2] == "move") { asset.Parent = parent; await Http.Send(ctx, Json(asset)); }
            else await Http.Send(ctx, Json(Copy(asset, parent)));
        }
        else await Http.Error(ctx, 400, "Unsupported Frame.io request.");
        return true;
    }

    private string Content(string id) => Path.Combine(root, id);

    private Asset Add(Asset asset) { _assets[asset.Id] = asset; return asset; }

    private void Remove(Asset asset)
    {
        foreach (var child in _assets.Values.Where(a => a.Parent == asset.Id).ToList()) Remove(child);
        _assets.TryRemove(asset.Id, out _);
        File.Delete(Content(asset.Id));
    }

    private Asset Copy(Asset asset, string parent)
    {
        var copy = Add(new Asset { User = asset.User, Name = asset.Name, Type = asset.Type, Parent = parent, Size = asset.Size });
        if (asset.Type == "file") File.Copy(Content(asset.Id), Content(copy.Id), true);
        foreach (var child in _assets.Values.Where(a => a.Parent == asset.Id).ToList()) Copy(child, copy.Id);
        return copy;
    }

    private Dictionary<string, object> Json(Asset asset)
    {
        var json = new Dictionary<string, object>
        {
            ["id"] = asset.Id, ["name"] = asset.Name, ["type"] = asset.Type, ["parent_id"] = asset.Parent,
            ["inserted_at"] = Http.Time(asset.Inserted), ["updated_at"] = Http.Time(asset.Updated)
        };
        if (asset.Type == "file")
        {
            json["filesize"] = asset.Size;
            json["original"] = $"{_base}/frame-original/{asset.Id}";
        }
        return json;
    }
}
