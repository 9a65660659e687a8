/*
 * Every API call goes through SendAsync with the account's SecretKey as bearer token. A storage is
 * resolved on each call by listing the user's teams and their projects, then matching a project by
 * name or by root asset id. A key is resolved by walking the children of that root page by page,
 * with exact name matches. Uploads replace any same-named file: they create a new file asset with
 * its size and PUT the content to the part links returned. Copy and move both go through
 * RelocateAsync. Signed download and upload links are fetched directly, without the bearer header.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using TorraRix.Cloud.Storage;
using TorraRix.Cloud.Transfer;
using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Log;
using TorraRix.Security;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TorraRix.Cloud.Providers.Frame
{
    /// <summary>
    /// Frame.io over its REST API (v2) with the account's SecretKey as bearer token. Storages are
    /// the projects of the user's teams (Id = the project's root asset); keys are paths of assets
    /// below that root ("a/b.mov", folders end in "/"). Files go up through the upload_urls Frame
    /// hands out when the asset is created, and come down from the asset's "original" link.
    /// </summary>
    public class FrameCloudProviderService : CloudProviderService, IFrameCloudProviderService
    {
        /// <summary>
        /// Largest page of children asked for; listings clamp the caller's count to this value.
        /// </summary>
        private const int PageSize = 100;
        /// <summary>
        /// One client is shared by every instance and call. It serves both the API and Frame's
        /// signed links; only requests built in SendAsync carry the bearer token.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        public FrameCloudProviderService(ILoggerFactory loggerFactory) : this(new FrameCloudProviderServiceOptions(), loggerFactory)
        {
        }

        public FrameCloudProviderService(FrameCloudProviderServiceOptions options, ILoggerFactory loggerFactory) : this(options, null, loggerFactory)
        {
        }

        public FrameCloudProviderService(FrameCloudProviderServiceOptions options, IUserProvider user, ILoggerFactory loggerFactory) : base(user, loggerFactory)
        {
            FrameOptions = options ?? new FrameCloudProviderServiceOptions();
        }

        public virtual FrameCloudProviderServiceOptions FrameOptions { get; }

        public override bool SupportsPathMetadataLookup => false;

        protected override void DisposeProvider()
        {
        }

        #region API

        private Uri ApiUrl(ICloudAccount account, string relative)
        {
            var baseUrl = !string.IsNullOrEmpty(account.ServiceUrl) ? account.ServiceUrl : FrameOptions.Url.ToString();
            // The added trailing slash keeps the last segment of the base. With a base ending in
            // /v2, "me" resolves to .../v2/me; without the slash, resolution would drop the v2
            // segment.
            return new Uri(new Uri(baseUrl.TrimEnd('/') + "/"), relative);
        }

        private async Task<HttpResponseMessage> SendAsync(ICloudAccount account, HttpMethod method, string relative, object body = null, CancellationToken cancellationToken = default)
        {
            var request = new HttpRequestMessage(method, ApiUrl(account, relative));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", account.SecretKey);
            // The User-Agent header is added only when the option is set.
            if (!string.IsNullOrEmpty(FrameOptions.UserAgent))
                request.Headers.TryAddWithoutValidation("User-Agent", FrameOptions.UserAgent);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

            var response = await HttpClient.SendAsync(request, cancellationToken);
            // On failure the error body is read and the response disposed. 401 and 403 become a
            // security exception, and any other status a TorraRixException with the numeric code.
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                response.Dispose();
                if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                    throw new TorraRixSecurityException($"Frame.io refused {method} {relative}: {response.StatusCode} {error}");
                throw new TorraRixException($"Frame.io {method} {relative} failed: {(int)response.StatusCode} {error}");
            }
            // A successful response is returned open; the caller disposes of it.
            return response;
        }

        private async Task<JToken> CallAsync(ICloudAccount account, HttpMethod method, string relative, object body = null, CancellationToken cancellationToken = default)
        {
            using var response = await SendAsync(account, method, relative, body, cancellationToken);
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            // An empty body, as a DELETE may return, yields null instead of a parse error.
            return string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text);
        }

        private async Task<List<JObject>> ProjectsAsync(ICloudAccount account)
        {
            // Resolving projects takes one call for the user, one for the teams and one more per
            // team. This is repeated on every lookup, because nothing is cached.
            var me = await CallAsync(account, HttpMethod.Get, "me");
            var teams = await CallAsync(account, HttpMethod.Get, $"accounts/{me.Value<string>("account_id")}/teams");
            var projects = new List<JObject>();
            foreach (var team in teams.Children<JObject>())
                projects.AddRange((await CallAsync(account, HttpMethod.Get, $"teams/{team.Value<string>("id")}/projects")).Children<JObject>());
            return projects;
        }

        /// <summary>
        /// The root asset of the project named storageName (or whose root asset id it is).
        /// </summary>
        private async Task<string> RootAsync(ICloudAccount account, string storageName)
        {
            // The first project whose name or root asset id equals storageName wins, so with
            // duplicate project names the first one listed is used.
            var project = (await ProjectsAsync(account)).FirstOrDefault(p => p.Value<string>("name") == storageName || p.Value<string>("root_asset_id") == storageName)
                ?? throw new TorraRixValidationException($"Frame.io project '{storageName}' was not found.", "NOT_FOUND");
            return project.Value<string>("root_asset_id");
        }

        /// <summary>
        /// One page (1-based) of a folder's children and whether more pages follow.
        /// </summary>
        private async Task<(List<JObject> Items, bool More)> ChildrenAsync(ICloudAccount account, string folderId, int page, int pageSize = PageSize)
        {
            // Pages count from 1.
            using var response = await SendAsync(account, HttpMethod.Get, $"assets/{folderId}/children?page={page}&page_size={pageSize}");
            var items = JArray.Parse(await response.Content.ReadAsStringAsync()).Children<JObject>().ToList();
            // When the total-pages header parses, it decides whether more pages follow; page 2 of
            // 3 gives true. Without the header, a full page is taken to mean more, so 100 items at
            // page size 100 lead to one further request.
            var more = response.Headers.TryGetValues("total-pages", out var values) && int.TryParse(values.FirstOrDefault(), out var pages)
                ? page < pages
                : items.Count == pageSize;
            return (items, more);
        }

        private async Task<JObject> FindChildAsync(ICloudAccount account, string folderId, string name)
        {
            for (int page = 1; ; page++)
            {
                var (items, more) = await ChildrenAsync(account, folderId, page);
                // Names are compared ordinally and case-sensitively.
                var hit = items.FirstOrDefault(i => i.Value<string>("name") == name);
                // Stops at the first match or on the last page, returning null when the name was
                // not found.
                if (hit != null || !more) return hit;
            }
        }

        private static string[] Segments(string key) => (key ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);

        private static bool IsFolder(JObject asset) => asset.Value<string>("type") == "folder";

        /// <summary>
        /// The asset for an id, or for a key below the storage's root.
        /// </summary>
        private async Task<JObject> GetAssetAsync(ICloudAccount account, string storageName, string key, string id)
        {
            // With an id, the asset is fetched directly, and the storage and key are not used.
            if (!string.IsNullOrEmpty(id))
                return (JObject)await CallAsync(account, HttpMethod.Get, $"assets/{id}");

            // Starts at the project's root asset, so an empty key returns that root, which
            // GetStorageObjects accepts by its "project" type.
            var asset = (JObject)await CallAsync(account, HttpMethod.Get, $"assets/{await RootAsync(account, storageName)}");
            foreach (var segment in Segments(key))
                asset = await FindChildAsync(account, asset.Value<string>("id"), segment)
                    ?? throw new TorraRixValidationException($"'{key}' was not found.", "NOT_FOUND");
            return asset;
        }

        /// <summary>
        /// The folder at the given segments, created with its missing parents.
        /// </summary>
        private async Task<string> EnsureFolderAsync(ICloudAccount account, string storageName, IEnumerable<string> segments)
        {
            // Starts at the project's root; with no segments the root id itself is returned.
            var folderId = await RootAsync(account, storageName);
            foreach (var segment in segments)
            {
                var child = await FindChildAsync(account, folderId, segment);
                if (child != null && !IsFolder(child))
                    throw new TorraRixValidationException($"'{segment}' is a file, not a folder.", "NOT_A_FOLDER");
                // An existing folder is reused; a missing one is created by a POST of a
                // folder-type child under the current folder.
                folderId = child?.Value<string>("id")
                    ?? (await CallAsync(account, HttpMethod.Post, $"assets/{folderId}/children", new { name = segment, type = "folder" })).Value<string>("id");
            }
            return folderId;
        }

        private static ObjectMetadata ToMetadata(JObject asset) => new ObjectMetadata
        {
            ObjectId = asset.Value<string>("id"),
            Name = asset.Value<string>("name"),
            Size = IsFolder(asset) ? 0 : asset.Value<long?>("filesize") ?? 0,
            ModifiedDateUtc = (asset.Value<DateTime?>("updated_at") ?? asset.Value<DateTime?>("inserted_at") ?? DateTime.MinValue).ToUniversalTime()
        };

        private static Exception CreateException(string message, Exception ex) =>
            ex is TorraRixException ? ex : new TorraRixException(message + " " + ex.Message, ex);

        /// <summary>
        /// The signed link of the file's original upload.
        /// </summary>
        private static string OriginalUrl(JObject asset, string key) =>
            asset.Value<string>("original") ?? throw new TorraRixValidationException($"'{key}' has no downloadable original.", "NOT_A_FILE");

        #endregion

        [return: NotLoggable]
        protected override async Task<ICloudStorageCollection> GetStorages(ICloudAccount cloudAccount, bool includeRegion = true, bool includeSize = true, string prefix = null)
        {
            try
            {
                // With a prefix, only projects whose name starts with it are kept; a project with
                // no name is treated as "".
                var storages = (await ProjectsAsync(cloudAccount))
                    .Where(p => string.IsNullOrEmpty(prefix) || (p.Value<string>("name") ?? "").StartsWith(prefix))
                    .Select(p => (ICloudStorage)new CloudStorage
                    {
                        // The Id is the root asset id, which RootAsync also accepts as a storage
                        // name.
                        Id = p.Value<string>("root_asset_id"),
                        Name = p.Value<string>("name"),
                        Region = "",
                        Size = includeSize ? p.Value<double?>("storage") ?? 0 : 0,
                        CreationDate = p.Value<DateTime?>("inserted_at")
                    });
                return new CloudStorageCollection(storages);
            }
            catch (Exception ex)
            {
                throw CreateException("Error getting storages.", ex);
            }
        }

        [return: NotLoggable]
        protected override async Task<ICloudStorageObjectCollection> GetStorageObjects(ICloudAccount cloudAccount, string storageName, string path, bool groupKeys = true, string continuationToken = null, int count = 1000, string id = null)
        {
            try
            {
                var folder = await GetAssetAsync(cloudAccount, storageName, path, id);
                // Both folders and the project root can be listed; a file throws NOT_A_FOLDER.
                if (!IsFolder(folder) && folder.Value<string>("type") != "project")
                    throw new TorraRixValidationException($"'{path}' is not a folder.", "NOT_A_FOLDER");

                // The continuation token is the next 1-based page number; a null or unparsable
                // token starts at 1.
                var page = int.TryParse(continuationToken, out var p) ? p : 1;
                var (items, more) = await ChildrenAsync(cloudAccount, folder.Value<string>("id"), page, Math.Clamp(count, 1, PageSize));
                var prefix = string.Join("/", Segments(path));
                var objects = items.Select(i =>
                {
                    var meta = ToMetadata(i);
                    var folderItem = IsFolder(i);
                    // For path "a/" and a folder named "b", the item path is "a/b/"; a file
                    // "c.mov" at the root is just "c.mov".
                    var itemPath = (prefix.Length == 0 ? meta.Name : prefix + "/" + meta.Name) + (folderItem ? "/" : "");
                    return (ICloudStorageObject)new CloudStorageObject(meta.ObjectId, meta.Name, itemPath, meta.Size, meta.ModifiedDateUtc,
                        folderItem ? CloudStorageObjectType.Directory : CloudStorageObjectType.File);
                }).ToList();

                // The next token is the following page number, or null when ChildrenAsync reports
                // no more pages.
                return new CloudStorageObjectCollection(objects, more ? (page + 1).ToString() : null, storageName, path);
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
                var asset = await GetAssetAsync(cloudAccount, storageName, key, id);
                var request = new HttpRequestMessage(HttpMethod.Get, OriginalUrl(asset, key));
                // The range covers start through end, both inclusive as HTTP ranges are, and is
                // requested from the signed link without the bearer header.
                request.Headers.Range = new RangeHeaderValue(start, end);
                // Only the headers are awaited, so the body streams to the caller; the wrapper is
                // handed the response along with its stream.
                var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    // A failed response is disposed here, because no wrapper will own it.
                    response.Dispose();
                    throw new TorraRixException($"Error reading '{key}': {(int)response.StatusCode}");
                }
                return new ResponseStreamWrapper(await response.Content.ReadAsStreamAsync(cancellationToken), response);
            }
            catch (Exception ex)
            {
                throw CreateException("Error in get object stream process.", ex);
            }
        }

        protected override Task<string> GetRegion(ICloudAccount account, string storageName) => Task.FromResult(string.Empty);

        protected override async Task<Uri> GenerateDownloadUri(ICloudAccount cloudAccount, string storageName, string key, int expireHours = 24, bool forceToDownload = false, CancellationToken cancellationToken = default, string id = null)
        {
            try
            {
                // Frame.io signs the original's link itself; its lifetime is Frame's, not expireHours.
                return new Uri(OriginalUrl(await GetAssetAsync(cloudAccount, storageName, key, id), key));
            }
            catch (Exception ex)
            {
                throw CreateException("Error in generate download url.", ex);
            }
        }

        protected override Task<Uri> GenerateUploadUri(ICloudAccount cloudAccount, string storageName, string key, int expireHours = 24, string contentType = null, CancellationToken cancellationToken = default, string id = null)
        {
            // Frame.io's upload links belong to an asset created with its final size, which is not known here.
            throw new TorraRixValidationException("Frame.io has no upload link without the file size.", "NOT_SUPPORTED");
        }

        protected override async Task<ObjectMetadata> GetObjectMetadata(ICloudAccount cloudAccount, string storageName, string key, CancellationToken cancellationToken = default, string id = null)
        {
            try
            {
                return ToMetadata(await GetAssetAsync(cloudAccount, storageName, key, id));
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
                var asset = await GetAssetAsync(cloudAccount, storageName, key, id);
                // The delete uses the resolved asset's id, so a call by key and a call by id end
                // the same way.
                await CallAsync(cloudAccount, HttpMethod.Delete, $"assets/{asset.Value<string>("id")}", cancellationToken: cancellationToken);
                // Completion carries no byte counts.
                progress?.Report(new TransferProgress { Status = TransferProgressStatus.Completed });
            }
            catch (Exception ex)
            {
                progress?.Report(new TransferProgress { Status = TransferProgressStatus.Failed, Exception = ex });
                throw CreateException("Error deleting object.", ex);
            }
        }

        protected override async Task<ObjectMetadata> CreateFolderAsync(ICloudAccount cloudAccount, string storageName, string path, string folderName, CancellationToken cancellationToken = default, string id = null)
        {
            try
            {
                // A given id is used directly as the parent; otherwise the path's folders are
                // found or created.
                var parentId = string.IsNullOrEmpty(id) ? await EnsureFolderAsync(cloudAccount, storageName, Segments(path)) : id;
                var existing = await FindChildAsync(cloudAccount, parentId, folderName);
                // An existing folder with that name is returned as it is; otherwise a folder asset
                // is created under the parent.
                if (existing != null && IsFolder(existing))
                    return ToMetadata(existing);
                return ToMetadata((JObject)await CallAsync(cloudAccount, HttpMethod.Post, $"assets/{parentId}/children", new { name = folderName, type = "folder" }));
            }
            catch (Exception ex)
            {
                throw CreateException("Error creating folder.", ex);
            }
        }

        /// <summary>
        /// Creates the file asset with its size, then PUTs the content in as many equal parts as
        /// Frame.io handed out upload_urls (the last part takes the rest).
        /// </summary>
        [return: NotLoggable]
        public override async Task<ObjectMetadata> UploadObjectAsync(ICloudAccount account, string storageName, string key, Stream stream, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null, string name = null)
        {
            // -1 marks a stream whose remaining size cannot be known.
            var size = stream.CanSeek ? stream.Length - stream.Position : -1;
            try
            {
                if (size < 0)
                {
                    // Frame.io needs the size before the first byte: buffer a stream that cannot tell it.
                    var buffered = new MemoryStream();
                    await stream.CopyToAsync(buffered, cancellationToken);
                    buffered.Position = 0;
                    stream = buffered;
                    size = buffered.Length;
                }
                progress?.Report(new TransferProgress { Status = TransferProgressStatus.Starting, Size = size });

                var segments = Segments(key);
                // With no name and an empty key, Last() throws, and the catch wraps that
                // exception.
                var fileName = string.IsNullOrEmpty(name) ? segments.Last() : name;
                var parentId = await EnsureFolderAsync(account, storageName, segments.SkipLast(1));
                // Parent folders are created before the same-named asset is looked up.
                var existing = await FindChildAsync(account, parentId, fileName);
                if (existing != null)
                {
                    if (IsFolder(existing))
                        throw new TorraRixValidationException($"'{key}' is a folder.", "NOT_A_FILE");
                    // Frame.io keeps same-named assets side by side; an upload replaces the key's file.
                    await CallAsync(account, HttpMethod.Delete, $"assets/{existing.Value<string>("id")}", cancellationToken: cancellationToken);
                }

                // Every upload is declared as application/octet-stream, both on the asset and on
                // each part.
                var filetype = "application/octet-stream";
                var asset = (JObject)await CallAsync(account, HttpMethod.Post, $"assets/{parentId}/children",
                    new { name = fileName, type = "file", filetype, filesize = size }, cancellationToken);
                // A missing upload_urls field counts as no links, which is accepted only for an
                // empty file.
                var urls = asset["upload_urls"]?.Values<string>().ToList() ?? new List<string>();
                if (urls.Count == 0 && size > 0)
                    throw new TorraRixException($"Frame.io gave no upload address for '{key}'.");

                long sent = 0;
                // For example, size 10 with 3 links gives a part size of ceil(3.33) = 4.
                var partSize = urls.Count == 0 ? 0 : (long)Math.Ceiling(size / (double)urls.Count);
                for (int i = 0; i < urls.Count; i++)
                {
                    // The parts are then 4, 4 and 2 bytes; the last part always takes what
                    // remains, so the parts add up to size.
                    var length = i == urls.Count - 1 ? size - sent : Math.Min(partSize, size - sent);
                    var buffer = new byte[length];
                    // ReadExactlyAsync throws when the stream ends before the part is full, so a
                    // source shorter than its declared size fails the upload.
                    await stream.ReadExactlyAsync(buffer, cancellationToken);
                    using var request = new HttpRequestMessage(HttpMethod.Put, urls[i]) { Content = new ByteArrayContent(buffer) };
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue(filetype);
                    // Each part PUT carries an x-amz-acl header of private.
                    request.Headers.TryAddWithoutValidation("x-amz-acl", "private");
                    using var response = await HttpClient.SendAsync(request, cancellationToken);
                    if (!response.IsSuccessStatusCode)
                        throw new TorraRixException($"Uploading part {i + 1} of '{key}' failed: {(int)response.StatusCode}");
                    // Progress is reported after each part succeeds, as the cumulative bytes sent.
                    sent += length;
                    progress?.Report(new TransferProgress { Status = TransferProgressStatus.Transfering, Bytes = sent, Size = size });
                }

                progress?.Report(new TransferProgress { Status = TransferProgressStatus.Completed, Bytes = sent, Size = size });
                // The metadata comes from the asset as it was returned at creation, not re-read
                // after the upload.
                return ToMetadata(asset);
            }
            catch (Exception ex)
            {
                progress?.Report(new TransferProgress { Status = TransferProgressStatus.Failed, Exception = ex, Size = size });
                throw CreateException("Error uploading object.", ex);
            }
        }

        [return: NotLoggable]
        public async Task<ObjectMetadata> DownloadObjectAsync(ICloudAccount account, string storageName, string key, Stream stream, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null, string name = null)
        {
            try
            {
                var asset = await GetAssetAsync(account, storageName, key, id);
                var meta = ToMetadata(asset);
                // The starting size comes from the asset's filesize, and is 0 when that is absent.
                progress?.Report(new TransferProgress { Status = TransferProgressStatus.Starting, Size = meta.Size });

                // The original is fetched from its signed link without the bearer header, and only
                // the headers are awaited before streaming.
                using var response = await HttpClient.GetAsync(OriginalUrl(asset, key), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                if (!response.IsSuccessStatusCode)
                    throw new TorraRixException($"Downloading '{key}' failed: {(int)response.StatusCode}");
                using var content = await response.Content.ReadAsStreamAsync(cancellationToken);
                // With no ChunkSize set, the copy buffer holds 81920 bytes.
                var buffer = new byte[options.ChunkSize > 0 ? options.ChunkSize : 81920];
                long total = 0;
                int read;
                while ((read = await content.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                {
                    await stream.WriteAsync(buffer, 0, read, cancellationToken);
                    total += read;
                    progress?.Report(new TransferProgress { Status = TransferProgressStatus.Transfering, Bytes = total, Size = meta.Size });
                }

                // Completion reports the bytes actually copied as both Bytes and Size.
                progress?.Report(new TransferProgress { Status = TransferProgressStatus.Completed, Bytes = total, Size = total });
                return meta;
            }
            catch (Exception ex)
            {
                progress?.Report(new TransferProgress { Status = TransferProgressStatus.Failed, Exception = ex });
                throw CreateException("Error downloading object.", ex);
            }
        }

        /// <summary>
        /// Copies or moves the asset under destKey's folder, then renames it to destKey's last segment.
        /// </summary>
        private async Task<JObject> RelocateAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, string id, string action, CancellationToken cancellationToken)
        {
            // The source is resolved in sourceBucket and the destination folders in destBucket, so
            // a copy or move can cross projects.
            var source = await GetAssetAsync(account, sourceBucket, sourceKey, id);
            var segments = Segments(destKey);
            var parentId = await EnsureFolderAsync(account, destBucket, segments.SkipLast(1));
            // action is "copy" or "move", and the asset lands under parent_id with its name
            // unchanged.
            var result = (JObject)await CallAsync(account, HttpMethod.Post, $"assets/{source.Value<string>("id")}/{action}", new { parent_id = parentId }, cancellationToken);
            var destName = segments.Length > 0 ? segments.Last() : source.Value<string>("name");
            // When the name differs from the destination's last segment, a PUT renames the result.
            // For destKey "x/y/new.mov", the asset goes under x/y and is renamed to new.mov.
            if (result.Value<string>("name") != destName)
                result = (JObject)await CallAsync(account, HttpMethod.Put, $"assets/{result.Value<string>("id")}", new { name = destName }, cancellationToken);
            return result;
        }

        public override async Task<ObjectMetadata> CopyObjectAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null, string name = null, string destId = null)
        {
            try
            {
                // Reports the copy's size as both Bytes and Size; for folders that is 0.
                var copy = ToMetadata(await RelocateAsync(account, sourceBucket, sourceKey, destBucket, destKey, id, "copy", cancellationToken));
                progress?.Report(new TransferProgress { Status = TransferProgressStatus.Completed, Bytes = copy.Size, Size = copy.Size });
                return copy;
            }
            catch (Exception ex)
            {
                progress?.Report(new TransferProgress { Status = TransferProgressStatus.Failed, Exception = ex });
                throw CreateException("Error copying object.", ex);
            }
        }

        public override async Task MoveObjectAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null, string name = null, string destId = null)
        {
            try
            {
                // A move uses the same path as a copy with the "move" action, and reports the
                // moved asset's size.
                var moved = ToMetadata(await RelocateAsync(account, sourceBucket, sourceKey, destBucket, destKey, id, "move", cancellationToken));
                progress?.Report(new TransferProgress { Status = TransferProgressStatus.Completed, Bytes = moved.Size, Size = moved.Size });
            }
            catch (Exception ex)
            {
                progress?.Report(new TransferProgress { Status = TransferProgressStatus.Failed, Exception = ex });
                throw CreateException("Error moving object.", ex);
            }
        }
    }
}
