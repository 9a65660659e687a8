// Stand-in for Dropbox.Api (not served here): the client, its configuration and its error type.
// Instead of calling Dropbox, every route works on a local folder: DROPBOX_STUB_ROOT, or
// <temp>/dropbox-stub when that is unset. Temporary and shared links are served by a small HTTP
// listener on 127.0.0.1 started on first use (see LinkServer.cs).
using System;
using Dropbox.Api.Common;
using Dropbox.Api.Files;
using Dropbox.Api.Sharing;
using Dropbox.Api.Users;

namespace Dropbox.Api
{
    public sealed class DropboxClientConfig
    {
        public DropboxClientConfig(string userAgent) => UserAgent = userAgent;

        internal string UserAgent { get; }
    }

    /// <summary>
    /// A Dropbox API failure. As in the SDK, the message is the error summary ("path/not_found/...")
    /// that callers classify.
    /// </summary>
    public class DropboxException : Exception
    {
        internal DropboxException(string errorSummary) : base(errorSummary) { }
    }

    public sealed class DropboxClient : IDisposable
    {
        /// <param name="oauth2RefreshToken">Must be non-empty; no token service exists here to check it further.</param>
        public DropboxClient(string oauth2RefreshToken, string appKey, string appSecret, DropboxClientConfig config)
        {
            var store = new LocalStore(oauth2RefreshToken);
            Files = new FilesUserRoutes(store);
            Sharing = new SharingUserRoutes(store);
            Users = new UsersUserRoutes(store);
        }

        private DropboxClient(DropboxClient other)
        {
            Files = other.Files;
            Sharing = other.Sharing;
            Users = other.Users;
        }

        public FilesUserRoutes Files { get; }

        public SharingUserRoutes Sharing { get; }

        public UsersUserRoutes Users { get; }

        /// <summary>
        /// A client acting in another namespace. The local folder is the account's only namespace,
        /// so the copy works on the same files.
        /// </summary>
        public DropboxClient WithPathRoot(PathRoot pathRoot)
        {
            if (pathRoot is PathRoot.Root root && root.Value != LocalStore.NamespaceId)
                throw new DropboxException("invalid_root/.");
            return new DropboxClient(this);
        }

        public void Dispose() { }
    }
}
