// Stand-in for Box.V2 (not served here): the client and its managers. Every call works on the
// local folder behind BoxStore instead of the Box API; the OAuth session must carry an access token.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Box.V2.Auth;
using Box.V2.Config;
using Box.V2.Exceptions;
using Box.V2.Managers;
using Box.V2.Models;
using Box.V2.Request;

namespace Box.V2
{
    /// <summary>
    /// Each manager call goes through AuthRepository.Call, which needs an access token in the
    /// session and runs under the BoxStore lock, so calls are served one at a time from local files
    /// rather than over HTTP as in the Box SDK.
    /// </summary>
    public class BoxClient
    {
        public BoxClient(IBoxConfig boxConfig, OAuthSession authSession = null)
        {
            Config = boxConfig ?? throw new ArgumentNullException(nameof(boxConfig));
            Auth = new AuthRepository(authSession);
            FoldersManager = new BoxFoldersManager(Auth);
            FilesManager = new BoxFilesManager(Auth);
        }

        public IBoxConfig Config { get; }
        public AuthRepository Auth { get; }
        public BoxFoldersManager FoldersManager { get; }
        public BoxFilesManager FilesManager { get; }
    }
}

namespace Box.V2.Auth
{
    public class AuthRepository
    {
        internal AuthRepository(OAuthSession session) => Session = session;

        public OAuthSession Session { get; private set; }

        /// <summary>Trades the session's refresh token for new tokens (one hour), as Box's token endpoint does.</summary>
        public Task<OAuthSession> RefreshAccessTokenAsync(string accessToken)
        {
            // accessToken is ignored here, whereas the Box SDK compares it with the current
            // session's token before refreshing.
            if (string.IsNullOrEmpty(Session?.RefreshToken))
                throw BoxStore.Error(HttpStatusCode.BadRequest, "invalid_grant", "Refresh token has expired or is missing");
            static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            Session = new OAuthSession(NewToken(), NewToken(), 3600, "bearer");
            return Task.FromResult(Session);
        }

        internal T Call<T>(Func<T> work)
        {
            if (string.IsNullOrEmpty(Session?.AccessToken))
                throw BoxStore.Error(HttpStatusCode.Unauthorized, "unauthorized", "No access token");
            lock (BoxStore.Sync)
                return work();
        }
    }
}

namespace Box.V2.Managers
{
    public class BoxFoldersManager
    {
        private readonly AuthRepository _auth;

        internal BoxFoldersManager(AuthRepository auth) => _auth = auth;

        /// <summary>One page of a folder's items, folders first, then by name.</summary>
        public Task<BoxCollection<BoxItem>> GetFolderItemsAsync(string id, int limit, int offset = 0, IEnumerable<string> fields = null) => Task.FromResult(_auth.Call(() =>
        {
            // fields is ignored here, unlike the Box SDK, which asks the API for just those
            // fields.
            if (limit < 1 || limit > 1000 || offset < 0)
                throw BoxStore.Error(HttpStatusCode.BadRequest, "bad_request", "limit must be 1..1000 and offset not negative");
            var all = BoxStore.Children(BoxStore.Local(id, folder: true))
                .OrderBy(e => File.Exists(e)).ThenBy(e => Path.GetFileName(e), StringComparer.OrdinalIgnoreCase).ToList();
            return new BoxCollection<BoxItem>
            {
                TotalCount = all.Count,
                Entries = all.Skip(offset).Take(limit).Select(BoxStore.DescribeAny).ToList(),
                Offset = offset,
                Limit = limit,
            };
        }));

        public Task<BoxFolder> GetInformationAsync(string id, IEnumerable<string> fields = null) =>
            Task.FromResult(_auth.Call(() => BoxStore.Describe<BoxFolder>(BoxStore.Local(id, folder: true))));

        public Task<BoxFolder> CreateAsync(BoxFolderRequest folderRequest, IEnumerable<string> fields = null) => Task.FromResult(_auth.Call(() =>
        {
            var target = BoxStore.Target(BoxStore.Local(folderRequest.Parent?.Id, folder: true), folderRequest.Name);
            Directory.CreateDirectory(target);
            return BoxStore.Describe<BoxFolder>(target);
        }));

        /// <summary>Renames (Name) and/or moves (Parent) the folder given by Id.</summary>
        public Task<BoxFolder> UpdateInformationAsync(BoxFolderRequest folderRequest, IEnumerable<string> fields = null, string etag = null) => Task.FromResult(_auth.Call(() =>
        {
            // etag is ignored here; with the Box SDK, a stale etag makes the API refuse the change
            // with HTTP 412.
            var local = BoxStore.Local(folderRequest.Id, folder: true);
            if (folderRequest.Id == BoxStore.RootId)
                throw BoxStore.Error(HttpStatusCode.Forbidden, "access_denied_insufficient_permissions", "The root folder cannot be changed");
            var parent = folderRequest.Parent == null ? Path.GetDirectoryName(local) : BoxStore.Local(folderRequest.Parent.Id, folder: true);
            if ((parent + Path.DirectorySeparatorChar).StartsWith(local + Path.DirectorySeparatorChar))
                throw BoxStore.Error(HttpStatusCode.BadRequest, "bad_request", "A folder cannot be moved into itself");
            var target = BoxStore.Target(parent, folderRequest.Name ?? Path.GetFileName(local), except: local);
            if (target != local)
            {
                Directory.Move(local, target);
                BoxStore.Moved(local, target);
            }
            return BoxStore.Describe<BoxFolder>(target);
        }));

        public Task<BoxFolder> CopyAsync(BoxFolderRequest folderRequest, IEnumerable<string> fields = null) => Task.FromResult(_auth.Call(() =>
        {
            var local = BoxStore.Local(folderRequest.Id, folder: true);
            var parent = BoxStore.Local(folderRequest.Parent?.Id, folder: true);
            if ((parent + Path.DirectorySeparatorChar).StartsWith(local + Path.DirectorySeparatorChar))
                throw BoxStore.Error(HttpStatusCode.BadRequest, "bad_request", "A folder cannot be copied into itself");
            var target = BoxStore.Target(parent, folderRequest.Name ?? Path.GetFileName(local));
            CopyTree(local, target);
            return BoxStore.Describe<BoxFolder>(target);
        }));

        private static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var entry in BoxStore.Children(from))
                if (Directory.Exists(entry)) CopyTree(entry, Path.Combine(to, Path.GetFileName(entry)));
                else File.Copy(entry, Path.Combine(to, Path.GetFileName(entry)));
        }

        /// <summary>A folder with items in it is deleted only with recursive.</summary>
        public Task<bool> DeleteAsync(string id, bool recursive = false, string etag = null) => Task.FromResult(_auth.Call(() =>
        {
            // Box moves a deleted folder to the trash, but here it is removed from disk at once;
            // etag is ignored as well.
            var local = BoxStore.Local(id, folder: true);
            if (id == BoxStore.RootId)
                throw BoxStore.Error(HttpStatusCode.Forbidden, "access_denied_insufficient_permissions", "The root folder cannot be deleted");
            if (!recursive && BoxStore.Children(local).Any())
                throw BoxStore.Error(HttpStatusCode.BadRequest, "folder_not_empty", "Cannot delete - folder not empty");
            Directory.Delete(local, recursive: true);
            BoxStore.Deleted(local);
            return true;
        }));
    }

    public class BoxFilesManager
    {
        private readonly AuthRepository _auth;

        internal BoxFilesManager(AuthRepository auth) => _auth = auth;

        /// <summary>Uploads a new file; a name already used in the folder is a conflict (use UploadNewVersionAsync).</summary>
        public Task<BoxFile> UploadAsync(BoxFileRequest fileRequest, Stream stream, IEnumerable<string> fields = null) => Task.FromResult(_auth.Call(() =>
        {
            var target = BoxStore.Target(BoxStore.Local(fileRequest.Parent?.Id, folder: true), fileRequest.Name);
            Write(target, stream);
            return BoxStore.Describe<BoxFile>(target);
        }));

        /// <summary>Replaces the content of an existing file, keeping its id; fileName renames it when given.</summary>
        public Task<BoxFile> UploadNewVersionAsync(string fileName, string fileId, Stream stream, string etag = null) => Task.FromResult(_auth.Call(() =>
        {
            // The Box API keeps the earlier content as a file version, but here the file is simply
            // overwritten; etag is ignored.
            var local = BoxStore.Local(fileId, folder: false);
            var target = fileName == null ? local : BoxStore.Target(Path.GetDirectoryName(local), fileName, except: local);
            Write(local, stream);
            if (target != local)
            {
                File.Move(local, target);
                BoxStore.Moved(local, target);
            }
            return BoxStore.Describe<BoxFile>(target);
        }));

        private static void Write(string target, Stream stream)
        {
            var temp = target + ".upload-" + Guid.NewGuid().ToString("N");
            using (var file = File.Create(temp))
                stream.CopyTo(file);
            File.Move(temp, target, overwrite: true);
        }

        /// <summary>The file's content; with offsets, only that byte range (both ends inclusive).</summary>
        public Task<Stream> DownloadAsync(string id, string versionId = null, TimeSpan? timeout = null, long? startOffsetInBytes = null, long? endOffsetInBytes = null) => Task.FromResult(_auth.Call<Stream>(() =>
        {
            // versionId and timeout are ignored here, so the current content is returned whichever
            // version is asked for.
            var file = new FileStream(BoxStore.Local(id, folder: false), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (startOffsetInBytes == null && endOffsetInBytes == null)
                return file;
            using (file)
            {
                long start = startOffsetInBytes ?? 0, end = Math.Min(endOffsetInBytes ?? file.Length - 1, file.Length - 1);
                if (start > end)
                    throw BoxStore.Error(HttpStatusCode.RequestedRangeNotSatisfiable, "requested_range_not_satisfiable", "Range not satisfiable");
                var buffer = new byte[end - start + 1];
                file.Position = start;
                file.ReadExactly(buffer);
                return new MemoryStream(buffer, writable: false);
            }
        }));

        public Task<BoxFile> GetInformationAsync(string id, IEnumerable<string> fields = null) =>
            Task.FromResult(_auth.Call(() => BoxStore.Describe<BoxFile>(BoxStore.Local(id, folder: false))));

        /// <summary>A short-lived (15 minutes) address that serves the file's content without a token.</summary>
        public Task<Uri> GetDownloadUriAsync(string id, string versionId = null) =>
            Task.FromResult(_auth.Call(() => BoxLinkServer.Instance.Add(BoxStore.Local(id, folder: false), TimeSpan.FromMinutes(15))));

        public Task<BoxFile> CopyAsync(BoxFileRequest fileRequest, IEnumerable<string> fields = null) => Task.FromResult(_auth.Call(() =>
        {
            var local = BoxStore.Local(fileRequest.Id, folder: false);
            var target = BoxStore.Target(BoxStore.Local(fileRequest.Parent?.Id, folder: true), fileRequest.Name ?? Path.GetFileName(local));
            File.Copy(local, target);
            return BoxStore.Describe<BoxFile>(target);
        }));

        /// <summary>Renames (Name) and/or moves (Parent) the file given by Id.</summary>
        public Task<BoxFile> UpdateInformationAsync(BoxFileRequest fileRequest, string etag = null, IEnumerable<string> fields = null) => Task.FromResult(_auth.Call(() =>
        {
            var local = BoxStore.Local(fileRequest.Id, folder: false);
            var parent = fileRequest.Parent == null ? Path.GetDirectoryName(local) : BoxStore.Local(fileRequest.Parent.Id, folder: true);
            var target = BoxStore.Target(parent, fileRequest.Name ?? Path.GetFileName(local), except: local);
            if (target != local)
            {
                File.Move(local, target);
                BoxStore.Moved(local, target);
            }
            return BoxStore.Describe<BoxFile>(target);
        }));

        public Task<bool> DeleteAsync(string id, string etag = null) => Task.FromResult(_auth.Call(() =>
        {
            // Box moves a deleted file to the trash, but here it is removed from disk at once;
            // etag is ignored as well.
            var local = BoxStore.Local(id, folder: false);
            File.Delete(local);
            BoxStore.Deleted(local);
            return true;
        }));
    }
}
