// Stand-in for Box.V2 (not served here): what the SDK's request layer would send to Box is done
// here on a local folder: BOX_STUB_ROOT, or <temp>/box-stub when unset. Folder "0" is that folder.
// Item ids are handed out on first sight and kept in <root>/.box-stub-ids.json, so they stay the
// same across clients and runs and follow an item through renames and moves.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using Box.V2.Exceptions;
using Box.V2.Models;

namespace Box.V2.Request
{
    internal static class BoxStore
    {
        internal const string RootId = "0";
        private const string IdFile = ".box-stub-ids.json";
        internal static readonly object Sync = new();
        private static string _root;
        private static Dictionary<string, string> _paths;   // id -> path relative to the root ("" for "0")

        internal static string Root
        {
            get
            {
                var setting = Environment.GetEnvironmentVariable("BOX_STUB_ROOT");
                var root = Path.GetFullPath(string.IsNullOrWhiteSpace(setting) ? Path.Combine(Path.GetTempPath(), "box-stub") : setting);
                if (root != _root)
                {
                    Directory.CreateDirectory(root);
                    var file = Path.Combine(root, IdFile);
                    _paths = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new();
                    _paths[RootId] = "";
                    _root = root;
                }
                return _root;
            }
        }

        private static void Save() => File.WriteAllText(Path.Combine(Root, IdFile), JsonSerializer.Serialize(_paths));

        internal static BoxException Error(HttpStatusCode status, string code, string message) => new(status, code, message);

        /// <summary>The local path of an existing item of the given kind (null: either).</summary>
        internal static string Local(string id, bool? folder)
        {
            var root = Root;
            if (id != null && _paths.TryGetValue(id, out var relative))
            {
                var local = Path.Combine(root, relative);
                if (folder != false && Directory.Exists(local) || folder != true && File.Exists(local))
                    return local;
            }
            throw Error(HttpStatusCode.NotFound, "not_found", $"Could not find the specified resource ({id}).");
        }

        internal static string IdOf(string local)
        {
            var relative = Path.GetRelativePath(Root, local);
            if (relative == ".") return RootId;
            var id = _paths.FirstOrDefault(p => p.Value == relative).Key;
            if (id == null)
            {
                // Ids are one more than the highest number in use, so an id that Deleted has freed
                // can be handed out again. Box never reuses an item id.
                id = (_paths.Keys.Select(k => long.TryParse(k, out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1).ToString();
                _paths[id] = relative;
                Save();
            }
            return id;
        }

        /// <summary>Checks a new name and that no item in the folder has it (Box compares without case).</summary>
        internal static string Target(string parentLocal, string name, string except = null)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 255 || name is "." or ".." || name.IndexOfAny(['/', '\\']) >= 0
                || name != name.Trim() || name == IdFile)
                throw Error(HttpStatusCode.BadRequest, "item_name_invalid", "Item name invalid");
            var clash = Directory.EnumerateFileSystemEntries(parentLocal)
                .FirstOrDefault(e => e != except && string.Equals(Path.GetFileName(e), name, StringComparison.OrdinalIgnoreCase));
            if (clash != null)
                throw Error(HttpStatusCode.Conflict, "item_name_in_use", "Item with the same name already exists");
            return Path.Combine(parentLocal, name);
        }

        /// <summary>Records that an item (and everything under it) now lives at another path.</summary>
        internal static void Moved(string fromLocal, string toLocal)
        {
            string from = Path.GetRelativePath(Root, fromLocal), to = Path.GetRelativePath(Root, toLocal);
            foreach (var (id, path) in _paths.ToList())
                if (path == from || path.StartsWith(from + Path.DirectorySeparatorChar))
                    _paths[id] = to + path[from.Length..];
            Save();
        }

        internal static void Deleted(string local)
        {
            var relative = Path.GetRelativePath(Root, local);
            foreach (var (id, path) in _paths.ToList())
                if (path == relative || path.StartsWith(relative + Path.DirectorySeparatorChar))
                    _paths.Remove(id);
            Save();
        }

        /// <summary>
        /// Any entry whose name contains ".upload-" is left out of listings, so a file with that
        /// text in its name is hidden here. Box lists it.
        /// </summary>
        internal static IEnumerable<string> Children(string folderLocal) =>
            Directory.EnumerateFileSystemEntries(folderLocal)
                .Where(e => Path.GetFileName(e) != IdFile && !Path.GetFileName(e).Contains(".upload-"));

        internal static T Describe<T>(string local, bool withParent = true) where T : BoxItem, new()
        {
            var isFolder = Directory.Exists(local);
            FileSystemInfo info = isFolder ? new DirectoryInfo(local) : new FileInfo(local);
            var id = IdOf(local);
            return new T
            {
                Id = id,
                Type = isFolder ? "folder" : "file",
                Name = id == RootId ? "All Files" : info.Name,
                Size = isFolder ? Directory.EnumerateFiles(local, "*", SearchOption.AllDirectories).Where(f => Path.GetFileName(f) != IdFile).Sum(f => new FileInfo(f).Length) : ((FileInfo)info).Length,
                CreatedAt = new DateTimeOffset(info.CreationTimeUtc),
                ModifiedAt = new DateTimeOffset(info.LastWriteTimeUtc),
                Parent = withParent && id != RootId ? Describe<BoxFolder>(Path.GetDirectoryName(local), withParent: false) : null,
            };
        }

        internal static BoxItem DescribeAny(string local) =>
            Directory.Exists(local) ? Describe<BoxFolder>(local, withParent: false) : Describe<BoxFile>(local, withParent: false);
    }
}
