// Stand-in for the Fastr server's storage: a local folder whose subfolders are the buckets.
// Request paths are read from the raw request target (each segment URL-decoded, '+' as space,
// as the LocalHttp provider encodes them with WebUtility.UrlEncode); a trailing '/' names a folder.
using System.Net;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http.Features;

namespace FastrServer;

public sealed record StorageTarget(string Bucket, string Key, bool IsFolder, string FullPath);

public sealed record StorageEntry(string Path, string Type, long Size, DateTime LastModifiedUtc);

public sealed class FolderStore
{
    public string Root { get; }

    public FolderStore(string root)
    {
        Root = System.IO.Path.GetFullPath(root);
        Directory.CreateDirectory(Root);
    }

    /// <summary>Buckets: the root's subfolders.</summary>
    public IEnumerable<object> Storages() =>
        Directory.GetDirectories(Root).OrderBy(d => d, StringComparer.Ordinal)
            .Select(d => new { name = System.IO.Path.GetFileName(d), path = d });

    /// <summary>Reads bucket and key from the raw target after <paramref name="prefix"/>; null when
    /// the target has no bucket or a segment would leave the bucket ("." / ".." / encoded slashes).</summary>
    public StorageTarget? Parse(HttpContext context, string prefix)
    {
        var raw = context.Features.Get<IHttpRequestFeature>()?.RawTarget ?? context.Request.Path.Value ?? "";
        var query = raw.IndexOf('?');
        if (query >= 0) raw = raw[..query];
        if (!raw.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
        var segments = raw[prefix.Length..].Split('/').Select(s => WebUtility.UrlDecode(s)).ToList();
        if (segments.Any(s => s is "." or ".." || s.Contains('/') || s.Contains('\\'))) return null;
        var bucket = segments[0];
        if (bucket.Length == 0) return null;
        var keyParts = segments.Skip(1).Where(s => s.Length > 0).ToArray();
        var key = string.Join('/', keyParts);
        var isFolder = key.Length == 0 || raw.EndsWith('/');
        var full = System.IO.Path.Combine(new[] { Root, bucket }.Concat(keyParts).ToArray());
        return new StorageTarget(bucket, key, isFolder, full);
    }

    /// <summary>One level of a folder: subfolders as "key/" (Type Directory), files as "key" (Type File).</summary>
    public List<StorageEntry>? List(StorageTarget target)
    {
        if (!Directory.Exists(target.FullPath)) return null;
        var prefix = target.Key.Length == 0 ? "" : target.Key + "/";
        var dir = new DirectoryInfo(target.FullPath);
        var folders = dir.EnumerateDirectories().OrderBy(d => d.Name, StringComparer.Ordinal)
            .Select(d => new StorageEntry(prefix + d.Name + "/", "Directory", 0, d.LastWriteTimeUtc));
        var files = dir.EnumerateFiles().OrderBy(f => f.Name, StringComparer.Ordinal)
            .Select(f => new StorageEntry(prefix + f.Name, "File", f.Length, f.LastWriteTimeUtc));
        return folders.Concat(files).ToList();
    }

    public static async Task<string> Sha256Async(string fullPath, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken));
    }

    /// <summary>Writes a request body. With "Content-Range: bytes s-e/total" the bytes land at offset s
    /// (chunks may come in parallel and out of order; a longer old file is cut to total); without it the
    /// body replaces the file. Returns the status code.</summary>
    public static async Task<int> WriteAsync(string fullPath, HttpRequest request, CancellationToken cancellationToken)
    {
        if (Directory.Exists(fullPath)) return StatusCodes.Status409Conflict;
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fullPath)!);
        var existed = File.Exists(fullPath);
        var range = request.Headers["Content-Range"].ToString();
        if (string.IsNullOrEmpty(range))
        {
            await using var whole = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            await request.Body.CopyToAsync(whole, cancellationToken);
            return existed ? StatusCodes.Status200OK : StatusCodes.Status201Created;
        }

        if (!TryParseContentRange(range, out var start, out var end, out var total)) return StatusCodes.Status400BadRequest;
        await using var file = new FileStream(fullPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
        if (total.HasValue && file.Length > total.Value) file.SetLength(total.Value);
        file.Position = start;
        var buffer = new byte[81920];
        long written = 0;
        int read;
        while ((read = await request.Body.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            written += read;
        }
        return written == end - start + 1 ? (existed ? StatusCodes.Status200OK : StatusCodes.Status201Created) : StatusCodes.Status400BadRequest;
    }

    private static bool TryParseContentRange(string value, out long start, out long end, out long? total)
    {
        start = end = 0;
        total = null;
        if (!value.StartsWith("bytes ", StringComparison.OrdinalIgnoreCase)) return false;
        var parts = value[6..].Split('/');
        var span = parts[0].Split('-');
        if (parts.Length != 2 || span.Length != 2 || !long.TryParse(span[0], out start) || !long.TryParse(span[1], out end) || end < start)
            return false;
        if (parts[1] != "*")
        {
            if (!long.TryParse(parts[1], out var t)) return false;
            total = t;
        }
        return true;
    }
}
