// Stand-in for Dropbox.Api (not served here): shared links, one per file or folder path, served
// by LinkServer from the local folder.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Dropbox.Api.Sharing
{
    public sealed class SharedLinkSettings { }

    public sealed class SharedLinkMetadata
    {
        internal SharedLinkMetadata(string url) => Url = url;
        public string Url { get; }
    }

    public sealed class ListSharedLinksArg
    {
        public ListSharedLinksArg(string path = null) => Path = path;
        internal string Path { get; }
    }

    public sealed class ListSharedLinksResult
    {
        internal ListSharedLinksResult(IList<SharedLinkMetadata> links) => Links = links;
        public IList<SharedLinkMetadata> Links { get; }
    }

    public sealed class SharingUserRoutes
    {
        /// <summary>Local path (lower case) to its shared link, for every client in the process.</summary>
        private static readonly ConcurrentDictionary<string, string> Links = new();
        private readonly LocalStore _store;

        internal SharingUserRoutes(LocalStore store) => _store = store;

        /// <summary>
        /// The settings are ignored here; Dropbox applies their visibility, password and expiry.
        /// </summary>
        public Task<SharedLinkMetadata> CreateSharedLinkWithSettingsAsync(string path, SharedLinkSettings settings = null)
        {
            var local = _store.Resolve(path);
            if (!Path.Exists(local))
                throw new DropboxException("path/not_found/.");
            var key = local.ToLowerInvariant();
            if (Links.TryGetValue(key, out _))
                throw new DropboxException("shared_link_already_exists/.");
            return Task.FromResult(new SharedLinkMetadata(Links.GetOrAdd(key, _ => LinkServer.Instance.AddShared(local))));
        }

        public Task<ListSharedLinksResult> ListSharedLinksAsync(ListSharedLinksArg arg)
        {
            var prefix = arg.Path == null ? null : _store.Resolve(arg.Path).ToLowerInvariant();
            // Only the link for exactly this path is listed; Dropbox also lists links to the
            // path's parent folders.
            var links = Links.Where(p => prefix == null || p.Key == prefix).Select(p => new SharedLinkMetadata(p.Value)).ToList();
            return Task.FromResult(new ListSharedLinksResult(links));
        }
    }
}
