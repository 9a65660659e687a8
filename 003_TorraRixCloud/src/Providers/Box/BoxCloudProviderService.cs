/*
 * Every operation first builds a new client through CreateClient, which may renew the token and
 * pass the renewed account to the update callback. The operation then finds its item, either
 * directly by id or by walking the key's segments down from the root folder with paged,
 * case-insensitive name lookups, and makes the matching SDK call. Writes create any missing parent
 * folders along the way, as S3-style keys imply they exist. Failures are reported to the progress
 * sink where there is one, and then rethrown through CreateException.
 */
using Box.V2;
using Box.V2.Auth;
using Box.V2.Config;
using Box.V2.Exceptions;
using Box.V2.Models;
using TorraRix.Cloud.Storage;
using TorraRix.Cloud.Transfer;
using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Log;
using TorraRix.Security;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace TorraRix.Cloud.Providers.Box;

/// <summary>
/// Box through the Box.V2 SDK. The account's CredentialsData holds <see cref="BoxCredentials"/>;
/// an expired access token is renewed with the refresh token and the account handed to the
/// update callback. Box has no buckets: one storage stands for "All Files" (folder "0"), and keys
/// are paths from there ("a/b.txt", folders end in "/"); an id, when given, wins over the key.
/// </summary>
public class BoxCloudProviderService : CloudProviderService, IBoxCloudProviderService
{
    /// <summary>
    /// Serves both as the Id of the one storage and as the folder where every path walk and every
    /// folder creation starts.
    /// </summary>
    private const string RootId = "0";
    /// <summary>
    /// Page size for folder listings; GetStorageObjects also clamps the caller's count to this
    /// value.
    /// </summary>
    private const int PageSize = 1000;

    /// <summary>
    /// Only the first constructor sets this callback. When it is null, a renewed token serves the
    /// current client but is not handed anywhere to be kept.
    /// </summary>
    private readonly Func<CloudAccount, Task> _updateCloudAccountFunc;

    /// <summary>
    /// The client id and secret come from the BOX_CLIENT_ID and BOX_CLIENT_SECRET environment
    /// variables, and are null when those are unset.
    /// </summary>
    public BoxCloudProviderService(Func<CloudAccount, Task> updateCloudAccountFunc, ILoggerFactory loggerFactory)
        : this(new BoxCloudProviderServiceOptions
        {
            ClientId = Environment.GetEnvironmentVariable("BOX_CLIENT_ID"),
            ClientSecret = Environment.GetEnvironmentVariable("BOX_CLIENT_SECRET"),
        }, loggerFactory)
    {
        // Assigned after the chained constructors have run, because they do not take the callback.
        _updateCloudAccountFunc = updateCloudAccountFunc;
    }

    public BoxCloudProviderService(BoxCloudProviderServiceOptions options, ILoggerFactory loggerFactory) : this(options, null, loggerFactory)
    {
    }

    public BoxCloudProviderService(BoxCloudProviderServiceOptions options, IUserProvider user, ILoggerFactory loggerFactory) : base(user, loggerFactory)
    {
        Options = options ?? new BoxCloudProviderServiceOptions();
    }

    public virtual BoxCloudProviderServiceOptions Options { get; }

    public override bool SupportsPathMetadataLookup => false;

    protected override void DisposeProvider()
    {
    }

    #region Client and paths

    private async Task<BoxClient> CreateClient(ICloudAccount account)
    {
        var credentials = string.IsNullOrEmpty(account.CredentialsData) ? null : JsonConvert.DeserializeObject<BoxCredentials>(account.CredentialsData);
        // && binds tighter than ||, so this throws when the data is missing or when both tokens
        // are empty; a refresh token alone is enough to go on.
        if (credentials == null || string.IsNullOrEmpty(credentials.AccessToken) && string.IsNullOrEmpty(credentials.RefreshToken))
            throw new TorraRixValidationException("The Box account has no credentials.", "BOX_CREDENTIALS");

        var builder = new BoxConfigBuilder(Options.ClientId, Options.ClientSecret, null);
        if (Options.Url != null) builder.SetBoxApiUri(Options.Url);
        // The seconds left before expiry, floored at zero; an expiry 90 seconds ahead gives 90,
        // and one already past gives 0.
        var expiresIn = (int)Math.Max(0, (credentials.ExpiryTime - DateTime.UtcNow).TotalSeconds);
        var client = new BoxClient(builder.Build(), new OAuthSession(credentials.AccessToken, credentials.RefreshToken, expiresIn, "bearer"));

        // The token is renewed before the client is returned, so every call made with the client
        // uses a live token.
        if (DateTime.UtcNow >= credentials.ExpiryTime)
        {
            var session = await client.Auth.RefreshAccessTokenAsync(credentials.AccessToken);
            credentials.AccessToken = session.AccessToken;
            // Box hands out a new refresh token with every refresh; the old one is spent.
            credentials.RefreshToken = session.RefreshToken ?? credentials.RefreshToken;
            // The new expiry counts from the moment of renewal. For example, ExpiresIn 3600 means
            // one hour from now.
            credentials.ExpiryTime = DateTime.UtcNow.AddSeconds(session.ExpiresIn);

            if (_updateCloudAccountFunc != null)
            {
                // Copies the listed fields of the account and replaces only CredentialsData with
                // the renewed tokens.
                await _updateCloudAccountFunc(new CloudAccount
                {
                    Id = account.Id,
                    CloudType = account.CloudType,
                    Name = account.Name,
                    AccessKey = account.AccessKey,
                    SecretKey = account.SecretKey,
                    CredentialsData = JsonConvert.SerializeObject(credentials),
                    UserId = account.UserId,
                    AccountId = account.AccountId,
                    Active = account.Active,
                    Deleted = account.Deleted,
                    InternalStorage = account.InternalStorage,
                    ServiceUrl = account.ServiceUrl,
                    Shared = account.Shared,
                    StorageTier = account.StorageTier
                });
            }
        }

        return client;
    }

    /// <summary>
    /// Empty entries are dropped, so "/a//b/" gives ["a","b"], and both null and "" give an empty
    /// array.
    /// </summary>
    private static string[] Segments(string key) => (key ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);

    private static string JoinPath(string parentPath, string name, bool folder)
    {
        var p = string.Join("/", Segments(parentPath));
        // For example, ("a/b/", "c", true) gives "a/b/c/", and ("", "x.txt", false) gives "x.txt".
        return (p.Length == 0 ? name : p + "/" + name) + (folder ? "/" : "");
    }

    private static async Task<BoxItem> FindChildAsync(BoxClient client, string folderId, string name)
    {
        // Pages through the folder until a name matches, ignoring case. A folder whose TotalCount
        // is 2500 is read at offsets 0, 1000 and 2000 at most.
        for (int offset = 0; ; offset += PageSize)
        {
            var page = await client.FoldersManager.GetFolderItemsAsync(folderId, PageSize, offset);
            var hit = page.Entries.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
            if (hit != null) return hit;
            // The empty-page test stops the loop if Box reports a TotalCount larger than the
            // entries it actually returns.
            if (offset + page.Entries.Count >= page.TotalCount || page.Entries.Count == 0) return null;
        }
    }

    /// <summary>
    /// The item at a path (the root folder for an empty path), or null.
    /// </summary>
    private static async Task<BoxItem> FindAsync(BoxClient client, string key)
    {
        // The walk starts at the root folder, so an empty or all-slash key returns the root folder
        // itself.
        BoxItem item = await client.FoldersManager.GetInformationAsync(RootId);
        foreach (var segment in Segments(key))
        {
            // A file met before the last segment ends the walk with null, the same result as a
            // missing name.
            if (item.Type != "folder") return null;
            item = await FindChildAsync(client, item.Id, segment);
            if (item == null) return null;
        }
        return item;
    }

    private static async Task<BoxItem> GetAsync(BoxClient client, string key, string id)
    {
        if (!string.IsNullOrEmpty(id))
        {
            // An id is tried as a file first; a 404 means it is looked up as a folder. Any other
            // Box error propagates.
            try { return await client.FilesManager.GetInformationAsync(id); }
            catch (BoxException e) when (e.StatusCode == System.Net.HttpStatusCode.NotFound) { return await client.FoldersManager.GetInformationAsync(id); }
        }
        // The key is used only when no id is given, and a path that does not resolve becomes a
        // NOT_FOUND validation error.
        return await FindAsync(client, key) ?? throw new TorraRixValidationException($"'{key}' was not found.", "NOT_FOUND");
    }

    /// <summary>
    /// The folder at a path, created with its missing parents, as S3-style keys imply them.
    /// </summary>
    private static async Task<string> EnsureFolderAsync(BoxClient client, IEnumerable<string> segments)
    {
        // With no segments the root id is returned; each segment reuses an existing folder or
        // creates it under the folder found so far.
        var folderId = RootId;
        foreach (var segment in segments)
        {
            var child = await FindChildAsync(client, folderId, segment);
            // A file standing where a folder is needed stops the walk rather than creating a
            // folder beside it.
            if (child != null && child.Type != "folder")
                throw new TorraRixValidationException($"'{segment}' is a file, not a folder.", "NOT_A_FOLDER");
            folderId = child?.Id ?? (await client.FoldersManager.CreateAsync(new BoxFolderRequest { Name = segment, Parent = new BoxRequestEntity { Id = folderId } })).Id;
        }
        return folderId;
    }

    /// <summary>
    /// Folders report size 0; an item with no modification time gets DateTime.MinValue.
    /// </summary>
    private static ObjectMetadata ToMetadata(BoxItem item) => new ObjectMetadata
    {
        ObjectId = item.Id,
        Name = item.Name,
        Size = item.Type == "folder" ? 0 : item.Size ?? 0,
        ModifiedDateUtc = item.ModifiedAt?.UtcDateTime ?? DateTime.MinValue
    };

    /// <summary>
    /// An exception that is already a TorraRixException is rethrown unchanged; anything else is
    /// wrapped, with its message appended to the given one.
    /// </summary>
    private static Exception CreateException(string message, Exception ex) =>
        ex is TorraRixException ? ex : new TorraRixException(message + " " + ex.Message, ex);

    #endregion

    [return: NotLoggable]
    protected override Task<ICloudStorageCollection> GetStorages(ICloudAccount cloudAccount, bool includeRegion = true, bool includeSize = true, string prefix = null)
    {
        // Returns the same single entry whatever the account or the prefix and include flags.
        ICloudStorageCollection storages = new CloudStorageCollection(new List<ICloudStorage>
        {
            new CloudStorage { Id = RootId, Name = "Box", Region = "", Size = 0, CreationDate = null }
        });
        return Task.FromResult(storages);
    }

    [return: NotLoggable]
    protected override async Task<ICloudStorageObjectCollection> GetStorageObjects(ICloudAccount cloudAccount, string storageName, string path, bool groupKeys = true, string continuationToken = null, int count = 1000, string id = null)
    {
        try
        {
            var client = await CreateClient(cloudAccount);
            var folder = await GetAsync(client, path, id);
            if (folder.Type != "folder")
                throw new TorraRixValidationException($"'{path}' is not a folder.", "NOT_A_FOLDER");

            // The continuation token is the numeric offset of the next page; a null or unparsable
            // token starts at 0.
            var offset = int.TryParse(continuationToken, out var o) ? o : 0;
            var page = await client.FoldersManager.GetFolderItemsAsync(folder.Id, Math.Clamp(count, 1, PageSize), offset);
            // Paths are built from the requested path, so a listing asked for by id with an empty
            // path gives paths relative to that folder.
            var items = page.Entries.Select(e => (ICloudStorageObject)new CloudStorageObject(e.Id, e.Name, JoinPath(path, e.Name, e.Type == "folder"),
                e.Type == "folder" ? 0 : e.Size ?? 0, e.ModifiedAt?.UtcDateTime ?? DateTime.MinValue,
                e.Type == "folder" ? CloudStorageObjectType.Directory : CloudStorageObjectType.File)).ToList();
            // At offset 0 with 1000 entries out of 2500 the next token is "1000"; at offset 2000
            // with 500 entries, 2500 is not below 2500, so the token is null.
            var next = offset + page.Entries.Count < page.TotalCount && page.Entries.Count > 0 ? (offset + page.Entries.Count).ToString() : null;

            return new CloudStorageObjectCollection(items, next, storageName, path);
        }
        catch (Exception ex)
        {
            throw CreateException("Error getting storage objects.", ex);
        }
    }

    protected override async Task<Stream> GetObjectStreamAsync(ICloudAccount cloudAccount, string storageName, string key, long start, long end, string id = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var client = await CreateClient(cloudAccount);
            var file = await GetAsync(client, key, id);
            // The start and end offsets go to the SDK as the byte range of the download.
            return await client.FilesManager.DownloadAsync(file.Id, startOffsetInBytes: start, endOffsetInBytes: end);
        }
        catch (Exception ex)
        {
            throw CreateException("Error in get object stream process.", ex);
        }
    }

    /// <summary>
    /// Box has no regions, so every storage reports an empty region.
    /// </summary>
    protected override Task<string> GetRegion(ICloudAccount account, string storageName) => Task.FromResult(string.Empty);

    protected override async Task<Uri> GenerateDownloadUri(ICloudAccount cloudAccount, string storageName, string key, int expireHours = 24, bool forceToDownload = false, CancellationToken cancellationToken = default, string id = null)
    {
        try
        {
            var client = await CreateClient(cloudAccount);
            var file = await GetAsync(client, key, id);
            // Box decides the lifetime of its download links (minutes, not expireHours).
            return await client.FilesManager.GetDownloadUriAsync(file.Id);
        }
        catch (Exception ex)
        {
            throw CreateException("Error in generate download url.", ex);
        }
    }

    protected override Task<Uri> GenerateUploadUri(ICloudAccount cloudAccount, string storageName, string key, int expireHours = 24, string contentType = null, CancellationToken cancellationToken = default, string id = null)
    {
        // Box uploads always carry the account's token; there is no pre-signed upload address.
        throw new TorraRixValidationException("Box has no pre-signed upload links.", "NOT_SUPPORTED");
    }

    protected override async Task<ObjectMetadata> GetObjectMetadata(ICloudAccount cloudAccount, string storageName, string key, CancellationToken cancellationToken = default, string id = null)
    {
        try
        {
            var client = await CreateClient(cloudAccount);
            return ToMetadata(await GetAsync(client, key, id));
        }
        catch (Exception ex)
        {
            throw CreateException("Error get object metadata.", ex);
        }
    }

    protected override async Task DeleteObjectAsync(ICloudAccount cloudAccount, string storageName, string key, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null)
    {
        try
        {
            var client = await CreateClient(cloudAccount);
            var item = await GetAsync(client, key, id);
            // Folders are deleted with their contents.
            if (item.Type == "folder")
                await client.FoldersManager.DeleteAsync(item.Id, recursive: true);
            else
                await client.FilesManager.DeleteAsync(item.Id);
            // Bytes and Size both report the deleted item's size, which is 0 for folders.
            progress?.Report(new TransferProgress { Status = TransferProgressStatus.Completed, Bytes = item.Size ?? 0, Size = item.Size ?? 0 });
        }
        catch (Exception ex)
        {
            // The failure is reported before the exception is wrapped, so the progress sink sees
            // the original exception.
            progress?.Report(new TransferProgress { Status = TransferProgressStatus.Failed, Exception = ex });
            throw CreateException("Error deleting object.", ex);
        }
    }

    protected override async Task<ObjectMetadata> CreateFolderAsync(ICloudAccount cloudAccount, string storageName, string path, string folderName, CancellationToken cancellationToken = default, string id = null)
    {
        try
        {
            var client = await CreateClient(cloudAccount);
            // A given id is used directly as the parent; otherwise the path is walked and missing
            // folders are created.
            var parentId = string.IsNullOrEmpty(id) ? await EnsureFolderAsync(client, Segments(path)) : id;
            var existing = await FindChildAsync(client, parentId, folderName);
            // An existing folder with that name is returned as it is, so repeating the call
            // creates no duplicate.
            if (existing != null && existing.Type == "folder")
                return ToMetadata(existing);
            return ToMetadata(await client.FoldersManager.CreateAsync(new BoxFolderRequest { Name = folderName, Parent = new BoxRequestEntity { Id = parentId } }));
        }
        catch (Exception ex)
        {
            throw CreateException("Error creating folder.", ex);
        }
    }

    [return: NotLoggable]
    public override async Task<ObjectMetadata> UploadObjectAsync(ICloudAccount account, string storageName, string key, Stream stream, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null, string name = null)
    {
        // The expected size is what remains of a seekable stream from its current position; for a
        // stream that cannot seek it is 0.
        var tracker = new TransferProgressTracker(stream.CanSeek ? stream.Length - stream.Position : 0, progress);
        try
        {
            tracker.ReportStarting();
            var client = await CreateClient(account);
            var segments = Segments(key);
            // With no name and an empty key, Last() throws, and the catch wraps that exception.
            var fileName = string.IsNullOrEmpty(name) ? segments.Last() : name;
            BoxFile file;
            if (!string.IsNullOrEmpty(id))
            {
                // With an id, the content becomes a new version of that file, and the key's
                // folders are neither walked nor created.
                file = await client.FilesManager.UploadNewVersionAsync(null, id, stream);
            }
            else
            {
                var parentId = await EnsureFolderAsync(client, segments.SkipLast(1));
                var existing = await FindChildAsync(client, parentId, fileName);
                if (existing != null && existing.Type == "folder")
                    throw new TorraRixValidationException($"'{key}' is a folder.", "NOT_A_FILE");
                // An existing file gets a new version and keeps its id; otherwise a new file is
                // uploaded into the parent.
                file = existing != null
                    ? await client.FilesManager.UploadNewVersionAsync(null, existing.Id, stream)
                    : await client.FilesManager.UploadAsync(new BoxFileRequest { Name = fileName, Parent = new BoxRequestEntity { Id = parentId } }, stream);
            }

            // Progress is reported only once the upload has returned, as a single jump to the
            // stored file's size.
            tracker.ReportProgress(file.Size ?? 0);
            tracker.ReportCompleted(file.Size ?? 0);
            return ToMetadata(file);
        }
        catch (Exception ex)
        {
            // Size carries the size expected at the start, so the sink can tell how large the
            // failed transfer was.
            progress?.Report(new TransferProgress { Status = TransferProgressStatus.Failed, Exception = ex, Size = tracker.TotalSize });
            throw CreateException("Error uploading object.", ex);
        }
    }

    [return: NotLoggable]
    public async Task<ObjectMetadata> DownloadObjectAsync(ICloudAccount account, string storageName, string key, Stream stream, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null, string name = null)
    {
        try
        {
            var client = await CreateClient(account);
            var file = await GetAsync(client, key, id);
            if (file.Type == "folder")
                throw new TorraRixValidationException($"'{key}' is a folder.", "NOT_A_FILE");

            // Progress is measured against the size Box reports for the file, which is 0 when that
            // is unknown.
            var tracker = new TransferProgressTracker(file.Size ?? 0, progress);
            tracker.ReportStarting();
            long total = 0;
            // With no ChunkSize set, the copy buffer holds 81920 bytes.
            var buffer = new byte[options.ChunkSize > 0 ? options.ChunkSize : 81920];
            using (var content = await client.FilesManager.DownloadAsync(file.Id))
            {
                int read;
                // Copies until the download stream ends, reporting the cumulative byte count after
                // each chunk written.
                while ((read = await content.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                {
                    await stream.WriteAsync(buffer, 0, read, cancellationToken);
                    total += read;
                    tracker.ReportProgress(total);
                }
            }
            // Completion carries the bytes actually copied, which can differ from the reported
            // size.
            tracker.ReportCompleted(total);
            return ToMetadata(file);
        }
        catch (Exception ex)
        {
            progress?.Report(new TransferProgress { Status = TransferProgressStatus.Failed, Exception = ex });
            throw CreateException("Error downloading object.", ex);
        }
    }

    /// <summary>
    /// Copies a file or folder to destKey (its last segment is the new name); copying onto an
    /// existing file replaces that file's content.
    /// </summary>
    public override async Task<ObjectMetadata> CopyObjectAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null, string name = null, string destId = null)
    {
        try
        {
            var client = await CreateClient(account);
            var source = await GetAsync(client, sourceKey, id);
            var segments = Segments(destKey);
            // The destination's parent folders are created as needed, in the same single storage
            // as the source.
            var parentId = await EnsureFolderAsync(client, segments.SkipLast(1));
            // An empty destKey keeps the source's name and copies into the root folder.
            var destName = segments.Length > 0 ? segments.Last() : source.Name;
            var request = new BoxItemRequest { Id = source.Id, Name = destName, Parent = new BoxRequestEntity { Id = parentId } };

            BoxItem copy;
            if (source.Type == "folder")
            {
                // A folder is copied with its contents through a single call.
                copy = await client.FoldersManager.CopyAsync(new BoxFolderRequest { Id = request.Id, Name = request.Name, Parent = request.Parent });
            }
            else
            {
                var existing = await FindChildAsync(client, parentId, destName);
                // When a file already holds the destination name, the source is downloaded and
                // uploaded as a new version of it, so the destination keeps its id.
                if (existing != null && existing.Type == "file")
                {
                    using var content = await client.FilesManager.DownloadAsync(source.Id);
                    copy = await client.FilesManager.UploadNewVersionAsync(null, existing.Id, content);
                }
                else
                {
                    // Otherwise the SDK copies the file under the new name; a folder that holds
                    // that name does not stop the request.
                    copy = await client.FilesManager.CopyAsync(new BoxFileRequest { Id = request.Id, Name = request.Name, Parent = request.Parent });
                }
            }

            progress?.Report(new TransferProgress { Status = TransferProgressStatus.Completed, Bytes = copy.Size ?? 0, Size = copy.Size ?? 0 });
            return ToMetadata(copy);
        }
        catch (Exception ex)
        {
            progress?.Report(new TransferProgress { Status = TransferProgressStatus.Failed, Exception = ex });
            throw CreateException("Error copying object.", ex);
        }
    }

    /// <summary>
    /// Moves (and renames) a file or folder to destKey in one call, keeping its id.
    /// </summary>
    public override async Task MoveObjectAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null, string name = null, string destId = null)
    {
        try
        {
            var client = await CreateClient(account);
            var source = await GetAsync(client, sourceKey, id);
            var segments = Segments(destKey);
            // The destination's parent folders are created before the move.
            var parentId = await EnsureFolderAsync(client, segments.SkipLast(1));
            var destName = segments.Length > 0 ? segments.Last() : source.Name;
            var parent = new BoxRequestEntity { Id = parentId };

            // Setting a new parent and name moves and renames the item in one request; folders and
            // files go through their own managers.
            BoxItem moved = source.Type == "folder"
                ? await client.FoldersManager.UpdateInformationAsync(new BoxFolderRequest { Id = source.Id, Name = destName, Parent = parent })
                : await client.FilesManager.UpdateInformationAsync(new BoxFileRequest { Id = source.Id, Name = destName, Parent = parent });

            // Reports the moved item's size, which is 0 or unset for folders.
            progress?.Report(new TransferProgress { Status = TransferProgressStatus.Completed, Bytes = moved.Size ?? 0, Size = moved.Size ?? 0 });
        }
        catch (Exception ex)
        {
            progress?.Report(new TransferProgress { Status = TransferProgressStatus.Failed, Exception = ex });
            throw CreateException("Error moving object.", ex);
        }
    }
}
