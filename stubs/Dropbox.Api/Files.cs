// Stand-in for Dropbox.Api (not served here): the Files namespace. Each route really reads or
// changes the local folder behind LocalStore.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Dropbox.Api.Files
{
    public abstract class Metadata
    {
        internal Metadata(string pathDisplay)
        {
            PathDisplay = pathDisplay;
            PathLower = pathDisplay.ToLowerInvariant();
        }

        public string PathDisplay { get; }
        public string PathLower { get; }
        public bool IsFile => this is FileMetadata;
        public bool IsFolder => this is FolderMetadata;
        /// <summary>Deleted entries are not kept here, so no entry is ever a deleted one.</summary>
        public bool IsDeleted => false;
        public FileMetadata AsFile => this as FileMetadata;
        public FolderMetadata AsFolder => this as FolderMetadata;
    }

    public sealed class FileMetadata : Metadata
    {
        internal FileMetadata(string pathDisplay, ulong size, DateTime clientModified) : base(pathDisplay)
        {
            Size = size;
            ClientModified = clientModified;
        }

        public ulong Size { get; }
        /// <summary>UTC, whole seconds, as Dropbox stores it.</summary>
        public DateTime ClientModified { get; }
    }

    public sealed class FolderMetadata : Metadata
    {
        internal FolderMetadata(string pathDisplay) : base(pathDisplay) { }
    }

    public sealed class ListFolderResult
    {
        internal ListFolderResult(IList<Metadata> entries, string cursor, bool hasMore)
        {
            Entries = entries;
            Cursor = cursor;
            HasMore = hasMore;
        }

        public IList<Metadata> Entries { get; }
        public string Cursor { get; }
        public bool HasMore { get; }
    }

    public class WriteMode
    {
        private WriteMode() { }

        /// <summary>Replaces an existing file. Without a mode, an existing file is a conflict.</summary>
        public sealed class Overwrite : WriteMode
        {
            public static readonly Overwrite Instance = new();
        }
    }

    public sealed class CommitInfo
    {
        public CommitInfo(string path, WriteMode mode = null)
        {
            Path = path;
            Mode = mode;
        }

        internal string Path { get; }
        internal WriteMode Mode { get; }
    }

    public interface IDownloadResponse<out T> : IDisposable
    {
        Task<Stream> GetContentAsStreamAsync();
    }

    public sealed class RelocationResult { }
    public sealed class CreateFolderResult { }
    public sealed class DeleteResult { }

    public sealed class GetTemporaryLinkResult
    {
        internal GetTemporaryLinkResult(string link) => Link = link;
        public string Link { get; }
    }

    public sealed class GetTemporaryUploadLinkResult
    {
        internal GetTemporaryUploadLinkResult(string link) => Link = link;
        public string Link { get; }
    }

    internal sealed class DownloadResponse(string local) : IDownloadResponse<FileMetadata>
    {
        private Stream _stream;

        public Task<Stream> GetContentAsStreamAsync() =>
            Task.FromResult(_stream ??= new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));

        public void Dispose() => _stream?.Dispose();
    }

    public sealed class FilesUserRoutes
    {
        private readonly LocalStore _store;

        internal FilesUserRoutes(LocalStore store) => _store = store;

        public Task<Metadata> GetMetadataAsync(string path) => Task.FromResult(_store.Lookup(path, "path"));

        public Task<IDownloadResponse<FileMetadata>> DownloadAsync(string path)
        {
            var local = _store.Resolve(path);
            if (Directory.Exists(local))
                throw new DropboxException("path/not_file/.");
            if (!File.Exists(local))
                throw new DropboxException("path/not_found/.");
            return Task.FromResult<IDownloadResponse<FileMetadata>>(new DownloadResponse(local));
        }

        public async Task<FileMetadata> UploadAsync(string path, WriteMode mode = null, Stream body = null)
        {
            var local = _store.Resolve(path);
            WriteFile(local, mode);
            var temp = local + ".upload-" + Guid.NewGuid().ToString("N");
            await using (var target = File.Create(temp))
                if (body != null)
                    await body.CopyToAsync(target);
            File.Move(temp, local, overwrite: true);
            return (FileMetadata)_store.Describe(local);
        }

        /// <summary>Checks the write mode against what is at the path and makes the parent folders.</summary>
        internal static void WriteFile(string local, WriteMode mode)
        {
            if (Directory.Exists(local))
                throw new DropboxException("path/conflict/folder/.");
            if (File.Exists(local) && mode is not WriteMode.Overwrite)
                throw new DropboxException("path/conflict/file/.");
            Directory.CreateDirectory(Path.GetDirectoryName(local));
        }

        public Task<ListFolderResult> ListFolderAsync(string path, bool recursive = false, bool includeMediaInfo = false,
            bool includeDeleted = false, bool includeHasExplicitSharedMembers = false, bool includeMountedFolders = true,
            uint? limit = null)
        {
            var local = _store.Resolve(path, rootAllowed: true);
            if (File.Exists(local))
                throw new DropboxException("path/not_folder/.");
            if (!Directory.Exists(local))
                throw new DropboxException("path/not_found/.");
            return Task.FromResult(Page(_store.DisplayPath(local), recursive, 0, (int)(limit ?? 2000)));
        }

        public Task<ListFolderResult> ListFolderContinueAsync(string cursor)
        {
            string[] parts;
            try
            {
                parts = Encoding.UTF8.GetString(Convert.FromBase64String(cursor)).Split('\n');
            }
            catch (FormatException)
            {
                throw new DropboxException("reset/.");
            }
            if (parts.Length != 4)
                throw new DropboxException("reset/.");
            return Task.FromResult(Page(parts[0], bool.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3])));
        }

        /// <summary>One page of a folder listing, in a stable order; the cursor carries the position.</summary>
        private ListFolderResult Page(string folder, bool recursive, int offset, int limit)
        {
            var local = _store.Resolve(folder == "/" ? "" : folder, rootAllowed: true);
            if (!Directory.Exists(local))
                throw new DropboxException("path/not_found/.");
            var all = Directory.EnumerateFileSystemEntries(local, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Where(e => !Path.GetFileName(e).Contains(".upload-"))
                .OrderBy(e => e, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var entries = all.Skip(offset).Take(limit).Select(_store.Describe).Where(m => m != null).ToList();
            var next = offset + limit;
            var cursor = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{folder}\n{recursive}\n{next}\n{limit}"));
            return new ListFolderResult(entries, cursor, next < all.Count);
        }

        public Task<RelocationResult> MoveV2Async(string fromPath, string toPath, bool autorename = false)
        {
            var (from, to) = Relocation(fromPath, toPath);
            if (Directory.Exists(from))
                Directory.Move(from, to);
            else
                File.Move(from, to);
            return Task.FromResult(new RelocationResult());
        }

        public Task<RelocationResult> CopyV2Async(string fromPath, string toPath, bool autorename = false)
        {
            var (from, to) = Relocation(fromPath, toPath);
            if (File.Exists(from))
                File.Copy(from, to);
            else
                CopyFolder(from, to);
            return Task.FromResult(new RelocationResult());
        }

        private (string From, string To) Relocation(string fromPath, string toPath)
        {
            var from = _store.Resolve(fromPath, "from_lookup");
            if (!Path.Exists(from))
                throw new DropboxException("from_lookup/not_found/.");
            var to = _store.Resolve(toPath, "to");
            var sameEntry = string.Equals(from, to, StringComparison.OrdinalIgnoreCase);
            if (sameEntry && !toPath.EndsWith(Path.GetFileName(to), StringComparison.Ordinal))
                // A rename that changes only the letter case.
                to = Path.Combine(Path.GetDirectoryName(to), toPath[(toPath.LastIndexOf('/') + 1)..]);
            else if (sameEntry || Path.Exists(to))
                throw new DropboxException(Directory.Exists(to) ? "to/conflict/folder/." : "to/conflict/file/.");
            if (Directory.Exists(from) && to.StartsWith(from + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new DropboxException("cant_move_folder_into_itself/.");
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            return (from, to);
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.EnumerateFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var dir in Directory.EnumerateDirectories(from))
                CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        public Task<CreateFolderResult> CreateFolderV2Async(string path)
        {
            var local = _store.Resolve(path);
            if (Path.Exists(local))
                throw new DropboxException(Directory.Exists(local) ? "path/conflict/folder/." : "path/conflict/file/.");
            Directory.CreateDirectory(local);
            return Task.FromResult(new CreateFolderResult());
        }

        /// <summary>Deletes a file, or a folder with everything in it.</summary>
        public Task<DeleteResult> DeleteV2Async(string path)
        {
            var local = _store.Resolve(path, "path_lookup");
            if (Directory.Exists(local))
                Directory.Delete(local, recursive: true);
            else if (File.Exists(local))
                File.Delete(local);
            else
                throw new DropboxException("path_lookup/not_found/.");
            return Task.FromResult(new DeleteResult());
        }

        /// <summary>A link, valid for four hours, that serves the file (with Range support) without the client.</summary>
        public Task<GetTemporaryLinkResult> GetTemporaryLinkAsync(string path)
        {
            var local = _store.Resolve(path);
            if (!File.Exists(local))
                throw new DropboxException(Directory.Exists(local) ? "path/not_file/." : "path/not_found/.");
            return Task.FromResult(new GetTemporaryLinkResult(LinkServer.Instance.AddDownload(local, TimeSpan.FromHours(4))));
        }

        /// <summary>A link that takes one POST of the file content for the committed path.</summary>
        public Task<GetTemporaryUploadLinkResult> GetTemporaryUploadLinkAsync(CommitInfo commitInfo, double duration = 14400)
        {
            // The SDK refuses durations outside 60..14400 seconds before sending anything.
            if (duration < 60 || duration > 14400)
                throw new ArgumentOutOfRangeException(nameof(duration), "Value should be between 60 and 14400");
            var local = _store.Resolve(commitInfo.Path, "commit_info");
            return Task.FromResult(new GetTemporaryUploadLinkResult(
                LinkServer.Instance.AddUpload(local, commitInfo.Mode, TimeSpan.FromSeconds(duration))));
        }
    }
}
