using TorraRix.Cloud.Storage;
using TorraRix.Cloud.Transfer;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Log;
using TorraRix.Security;
using Microsoft.Extensions.Logging; 
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace TorraRix.Cloud.Providers.GoogleDrive
{
    /// <summary>
    /// Holds Options and the account-update callback. Only the first constructor sets the callback,
    /// so instances built through the other constructors refresh tokens without persisting the new
    /// credentials anywhere.
    /// </summary>
    public class GoogleDriveCloudProviderService : 
        CloudProviderService,
        IGoogleDriveCloudProviderService
    {


        /// <summary>
        /// Receives the rebuilt CloudAccount after each token refresh and is passed to every
        /// SendRequestAsync call. It stays null when an options-based constructor is used, and
        /// RefreshAccessTokenAsync then skips persistence.
        /// </summary>
        private readonly Func<TorraRix.Entities.CloudAccount, Task> _updateCloudAccountFunc;
        /// <summary>
        /// Chains to the options constructor first and assigns the callback afterwards. An unset
        /// environment variable leaves the matching option null.
        /// </summary>
        public GoogleDriveCloudProviderService(Func<TorraRix.Entities.CloudAccount, Task> updateCloudAccountFunc, ILoggerFactory loggerFactory) : this(new GoogleDriveCloudProviderServiceOptions
            {
                // The OAuth client comes from the environment.
                ClientId = Environment.GetEnvironmentVariable("GOOGLEDRIVE_CLIENT_ID"),
                ClientSecret = Environment.GetEnvironmentVariable("GOOGLEDRIVE_CLIENT_SECRET"),
            }, loggerFactory)
        {
            _updateCloudAccountFunc = updateCloudAccountFunc;
        }

        /// <summary>
        /// Passes a null IUserProvider to the base constructor and leaves _updateCloudAccountFunc
        /// null.
        /// </summary>
        public GoogleDriveCloudProviderService(GoogleDriveCloudProviderServiceOptions options, ILoggerFactory loggerFactory) : this(options, null, loggerFactory)
        {
        }

        public GoogleDriveCloudProviderService(GoogleDriveCloudProviderServiceOptions options, IUserProvider user, ILoggerFactory loggerFactory) : base(user, loggerFactory)
        {
            // ClientId and ClientSecret from these options are read only by
            // RefreshAccessTokenAsync and are sent with every refresh request, whichever account
            // is being refreshed.
            this.Options = options;     
        }

        public virtual GoogleDriveCloudProviderServiceOptions Options { get; } 

        /// <summary>
        /// Reports false. GetObjectMetadata in this class reads an item by its Drive id and takes
        /// no part of its result from the key path.
        /// </summary>
        public override bool SupportsPathMetadataLookup => false;

        protected override void DisposeProvider()
        {
            // No specific disposal is required for this service.
        }

        // Shared HttpClient instance to avoid socket exhaustion; GOOGLE_APIS_URL points it (and the
        // token refresh) at another host, e.g. a local stand-in.
        private static readonly HttpClient HttpClient = new HttpClient(new ApiBaseAddressHandler("GOOGLE_APIS_URL", "www.googleapis.com", "oauth2.googleapis.com"));

        // Helper class for GoogleDrive API item information
        public class GoogleDriveItem
        {
            /// <summary>
            /// Maps the Drive v3 file resource. Properties absent from a response, because a call's
            /// fields parameter did not ask for them, keep their CLR defaults.
            /// </summary>
            [JsonProperty("id")]
            public string Id { get; set; }
            [JsonProperty("name")]
            public string Name { get; set; }
            /// <summary>
            /// Nullable. Every reader in this class falls back to 0 with ?? 0, so an item without a
            /// size counts as zero bytes in listings, progress and metadata.
            /// </summary>
            [JsonProperty("size")]
            public long? Size { get; set; }
            /// <summary>
            /// Non-nullable, so a response without modifiedTime leaves default(DateTime) here
            /// rather than null.
            /// </summary>
            [JsonProperty("modifiedTime")]
            public DateTime ModifiedTime { get; set; }
            /// <summary>
            /// Feeds removeParents in MoveFileAsync and MoveFolderAsync, where every listed parent
            /// is detached.
            /// </summary>
            [JsonProperty("parents")]
            public List<string> Parents { get; set; }
            /// <summary>
            /// A value equal to "application/vnd.google-apps.folder" is what marks a folder
            /// everywhere in this class: listings, copy, move and the recursive folder copy.
            /// </summary>
            [JsonProperty("mimeType")]
            public string MimeType { get; set; }
        }

        /// <summary>
        /// Returns the access token stored in the account's CredentialsData JSON, or a refreshed
        /// one when that JSON deserializes to null or its ExpiryTime has passed. Refresh is lazy:
        /// it happens at the first request after expiry, since SendRequestAsync and
        /// GetObjectStreamAsync call this before each request. Every failure, including one already
        /// wrapped by RefreshAccessTokenAsync, is wrapped again as "Error getting access token."
        /// </summary>
        private async Task<string> GetAccessTokenAsync(ICloudAccount cloudAccount, Func<TorraRix.Entities.CloudAccount, Task> updateCloudAccountFunc)
        {
            try
            {
                var credentials = JsonConvert.DeserializeObject<GoogleDriveCredentials>(cloudAccount.CredentialsData);

                if (credentials == null || IsTokenExpired(credentials))
                {
                    return await RefreshAccessTokenAsync(cloudAccount, updateCloudAccountFunc);
                }

                return credentials.AccessToken;
            }
            catch (Exception ex)
            {
                throw new TorraRixException("Error getting access token.", ex);
            }
        }

        /// <summary>
        /// Uses &gt;= against UtcNow with no margin. With ExpiryTime 10:00:00 UTC, a call at
        /// 09:59:59 reuses the stored token and one at 10:00:00 refreshes it. ExpiryTime is read as
        /// UTC, which is how RefreshAccessTokenAsync writes it.
        /// </summary>
        private bool IsTokenExpired(GoogleDriveCredentials credentials)
        {
            return DateTime.UtcNow >= credentials.ExpiryTime;
        }

        /// <summary>
        /// Exchanges the stored refresh token for a new access token with a form POST using
        /// grant_type=refresh_token, then rewrites the credentials JSON. The ICloudAccount passed
        /// in is not modified. Only the new CloudAccount handed to the callback carries the new
        /// CredentialsData, so a caller that keeps using the old object will refresh again on its
        /// next request. Any error, including a non-success reply, comes out as "Error refreshing
        /// access token."
        /// </summary>
        private async Task<string> RefreshAccessTokenAsync(ICloudAccount cloudAccount, Func<TorraRix.Entities.CloudAccount, Task> updateCloudAccountFunc)
        {
            try
            {
                var credentials = JsonConvert.DeserializeObject<GoogleDriveCredentials>(cloudAccount.CredentialsData);

                var tokenUrl = "https://oauth2.googleapis.com/token";
                // Client id and secret come from Options and are the same for all accounts. Only
                // the refresh token is per account.
                var parameters = new Dictionary<string, string>
                {
                    { "client_id", Options.ClientId },
                    { "client_secret", Options.ClientSecret },
                    { "grant_type", "refresh_token" },
                    { "refresh_token", credentials.RefreshToken }
                };

                // A separate HttpClient with the same ApiBaseAddressHandler is created and
                // disposed for each refresh, apart from the shared static client used for Drive
                // calls.
                using (var httpClient = new HttpClient(new ApiBaseAddressHandler("GOOGLE_APIS_URL", "www.googleapis.com", "oauth2.googleapis.com")))
                {
                    var tokenResponse = await httpClient.PostAsync(tokenUrl, new FormUrlEncodedContent(parameters));
                    var content = await tokenResponse.Content.ReadAsStringAsync();

                    // The body is read before the status check so that the server's error text can
                    // go into the exception message. That exception then becomes the inner
                    // exception of "Error refreshing access token."
                    if (!tokenResponse.IsSuccessStatusCode)
                    {
                        throw new Exception("Failed to refresh access token: " + content);
                    }

                    var tokenData = JsonConvert.DeserializeObject<GoogleDriveTokenResponse>(content);

                    // Preserve existing refresh token if the new one is not provided
                    if (!string.IsNullOrEmpty(tokenData.RefreshToken))
                    {
                        credentials.RefreshToken = tokenData.RefreshToken;
                    }

                    // Update credentials
                    credentials.AccessToken = tokenData.AccessToken;
                    // ExpiresIn counts seconds from now. For example, ExpiresIn 3599 received at
                    // 12:00:00 UTC gives ExpiryTime 12:59:59 UTC, after which IsTokenExpired
                    // reports true and the next request refreshes again.
                    credentials.ExpiryTime = DateTime.UtcNow.AddSeconds(tokenData.ExpiresIn);

                    // Create updated cloud account
                    var updatedCloudAccount = new CloudAccount
                    {
                        Id = cloudAccount.Id,
                        CloudType = cloudAccount.CloudType,
                        Name = cloudAccount.Name,
                        AccessKey = cloudAccount.AccessKey,
                        SecretKey = cloudAccount.SecretKey,
                        CredentialsData = JsonConvert.SerializeObject(credentials),
                        UserId = cloudAccount.UserId,
                        AccountId = cloudAccount.AccountId,
                        Active = cloudAccount.Active,
                        Deleted = cloudAccount.Deleted,
                        InternalStorage = cloudAccount.InternalStorage,
                        ServiceUrl = cloudAccount.ServiceUrl,
                        Shared = cloudAccount.Shared
                    };

                    // When a callback is set, the updated credentials are persisted before the new
                    // token is returned. The request that triggered the refresh then goes out only
                    // after the callback has completed.
                    if (updateCloudAccountFunc != null)
                        await updateCloudAccountFunc(updatedCloudAccount);

                    // Returned whether or not a callback was set. Without one, the new token
                    // serves only this request, and the stored credentials keep the old expiry.
                    return credentials.AccessToken;
                }
            }
            catch (Exception ex)
            {
                throw new TorraRixException("Error refreshing access token.", ex);
            }
        }

        /// <summary>
        /// Attaches the current or refreshed bearer token and sends on the shared static client. It
        /// never checks the status code, so each caller decides between EnsureSuccessStatusCode and
        /// reading an error body. Every exception, including cancellation and token failures, comes
        /// out wrapped as "Error sending request.", so callers that classify errors by message text
        /// see that outer message.
        /// </summary>
        private async Task<HttpResponseMessage> SendRequestAsync(ICloudAccount cloudAccount, HttpMethod method, string url, Func<TorraRix.Entities.CloudAccount, Task> updateCloudAccountFunc, HttpContent content = null, HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead, CancellationToken cancellationToken = default)
        {
            try
            {
                // The token is looked up per request, so a long chunked upload can refresh partway
                // through and later chunks carry the new token.
                var accessToken = await GetAccessTokenAsync(cloudAccount, updateCloudAccountFunc);

                var request = new HttpRequestMessage(method, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                if (content != null)
                {
                    request.Content = content;
                }

                // The shared static client buffers the whole response body before this returns,
                // unless the caller asks for ResponseHeadersRead to stream it.
                return await HttpClient.SendAsync(request, completionOption, cancellationToken);
            }
            catch (Exception ex)
            {
                throw new TorraRixException("Error sending request.", ex);
            }
        }

        /// <summary>
        /// Streams the file with Drive id id into the caller's stream one chunk at a time,
        /// reporting progress after each chunk, then fetches metadata for the modification time.
        /// The download URL is built from id alone with supportsAllDrives always set; key is only
        /// echoed back as ObjectId.
        /// </summary>
        [return: NotLoggable]
        public async Task<ObjectMetadata> DownloadObjectAsync(ICloudAccount account, string storageName, string key, Stream stream, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null, string name = null)
        {
            try
            {
                var downloadUrl = $"https://www.googleapis.com/drive/v3/files/{id}?alt=media&supportsAllDrives=true";
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is pulled
                // below in ChunkSize pieces instead of being buffered whole in memory.
                var response = await SendRequestAsync(account, HttpMethod.Get, downloadUrl, _updateCloudAccountFunc, completionOption: HttpCompletionOption.ResponseHeadersRead, cancellationToken: cancellationToken);
                response.EnsureSuccessStatusCode();

                var totalBytesRead = 0L;
                // ChunkSize sets the buffer size. A read may return fewer bytes than that, and
                // only bytesRead bytes are written and counted.
                var buffer = new byte[options.ChunkSize];
                // Taken from Content-Length. When that header is absent, Size is 0 in every
                // progress report and in the returned metadata, while Bytes still counts up.
                var fileSize = response.Content.Headers.ContentLength ?? 0;

                // Report download started
                progress?.Report(new TransferProgress
                {
                    Status = TransferProgressStatus.Starting,
                    Size = fileSize,
                    Speed = 0,
                    Duration = TimeSpan.Zero
                });  

                using (var responseStream = await response.Content.ReadAsStreamAsync())
                {

                    int bytesRead;
                    // The loop ends when ReadAsync returns 0 at the end of the body. For example,
                    // a 10,000-byte body read with a 4096-byte buffer, when each read fills the
                    // buffer, reports Bytes of 4096, 8192 and then 10000.
                    while ((bytesRead = await responseStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                    {
                        await stream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                        totalBytesRead += bytesRead;

                        // Report current progress
                        progress?.Report(new TransferProgress
                        {
                            Status = TransferProgressStatus.Transfering,
                            Bytes = totalBytesRead,
                            Size = fileSize,
                            Speed = 0,
                            Duration = TimeSpan.Zero
                        });                             
                    }
                }

                // Report completed download
                progress?.Report(new TransferProgress
                {
                    Status = TransferProgressStatus.Completed,
                    Bytes = totalBytesRead,
                    Size = fileSize,
                    Speed = 0,
                    Duration = TimeSpan.Zero
                }); ;   
            

            // A second request reads size and modifiedTime, and only ModifiedDateUtc is taken from
            // it. A failure here also lands in the catch and is reported as a failed download,
            // even though the bytes were already written to the stream.
            var metadata = await GetObjectMetadata(account, storageName, key, cancellationToken, id);            

            // Process the response and return the metadata
            return new ObjectMetadata
            {
                ObjectId = key,
                Size = fileSize,
                ModifiedDateUtc = metadata.ModifiedDateUtc
            };
        }
            catch (Exception ex)
            {
                // Report download failed
                progress?.Report(new TransferProgress
                {
                    Status = TransferProgressStatus.Failed,
                    Exception = ex,
                    Speed = 0,
                    Duration = TimeSpan.Zero
                });
                
                // Every failure is first reported as Failed, with no Bytes or Size, then wrapped
                // with the original as the inner exception.
                throw new TorraRixException("Error downloading object.", ex);
            }
        }

        /// <summary>
        /// Uploads through a Drive resumable session. A POST carrying the name and parent creates
        /// the session and returns its URI in Location. The stream is then PUT in ChunkSize pieces,
        /// each with a Content-Range, until Drive answers 200 or 201 with the new file's id, size
        /// and modifiedTime. Byte ranges are counted from 0 and the total comes from stream.Length,
        /// while reading starts at the stream's current position.
        /// </summary>
        [return: NotLoggable]
        public override async Task<ObjectMetadata> UploadObjectAsync(ICloudAccount account, string storageName, string key, Stream stream, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null, string name = null)
        {
            try
            {
                options.ValidateProperties();

                // For example, with name null and key "docs/q1/report.pdf", the file is named
                // "report.pdf".
                var fileName = !string.IsNullOrEmpty(name) ? name : Path.GetFileName(key);
                var driveId = ExtractDriveIdFromStorageName(storageName);
                // The parent is id when given, otherwise the drive id from the storage name:
                // "root" for My Drive, or the shared drive's id.
                var folderId = !string.IsNullOrEmpty(id) ? id : driveId;

                // Requires a stream that reports Length. A stream that cannot throws here and ends
                // in the outer catch as a failed upload.
                var fileSize = stream.Length;
                var fileTracker = new UploadProgressTracker(fileSize, progress);

                // Step 1: Initiate the upload session
                var request = $"https://www.googleapis.com/upload/drive/v3/files?uploadType=resumable&fields=id,size,modifiedTime";
                // Only shared drives add supportsAllDrives=true; uploads to My Drive leave it off.
                if (driveId != "root")
                    request += "&supportsAllDrives=true";

                var metadata = new
                {
                    name = fileName,
                    parents = new[] { folderId }
                };

                var content = new StringContent(JsonConvert.SerializeObject(metadata), Encoding.UTF8, "application/json");
                // This POST carries only metadata. Its response body is not read; only the
                // Location header is used.
                var response = await SendRequestAsync(account, HttpMethod.Post, request, _updateCloudAccountFunc, content);
                response.EnsureSuccessStatusCode();

                // Location is the session URI that every chunk below is PUT to. A response without
                // it throws here and is reported through the outer catch.
                var uploadSessionUri = response.Headers.Location.ToString();

                // Starting is reported only once the session exists, so a failed session POST goes
                // straight to a Failed report.
                fileTracker.ReportStarting();

                  
                // Step 2: Upload the file in chunks
                var buffer = new byte[options.ChunkSize];
                // position is the offset of the next byte to send. It advances only after Drive
                // answers 308, so it also marks how many bytes Drive has accepted.
                long position = 0;
                HttpResponseMessage uploadResponse = null;

                // An empty file has no chunk; one empty PUT with "bytes */0" completes its session.
                if (fileSize == 0)
                {
                    var emptyContent = new ByteArrayContent([]);
                    emptyContent.Headers.ContentRange = new ContentRangeHeaderValue(0);
                    uploadResponse = await SendRequestAsync(account, HttpMethod.Put, uploadSessionUri, _updateCloudAccountFunc, emptyContent);
                }

                // Example with ChunkSize 4,194,304 and a 10,000,000-byte stream: ranges
                // 0-4194303/10000000, then 4194304-8388607/10000000, then
                // 8388608-9999999/10000000. On that last range Drive answers 200 or 201, and the
                // loop breaks before position advances.
                while (position < stream.Length)
                {
                    // Each PUT is awaited before the next ReadAsync refills the buffer, because
                    // every ByteArrayContent here wraps that same array.
                    var bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                    // If the stream ends before its reported Length, the loop stops and step 3
                    // decides from whatever the last response was.
                    if (bytesRead == 0) break;

                    var chunkContent = new ByteArrayContent(buffer, 0, bytesRead);
                    var startByte = position;
                    var endByte = position + bytesRead - 1;
                    chunkContent.Headers.ContentRange = new ContentRangeHeaderValue(startByte, endByte, stream.Length);

                    uploadResponse = await SendRequestAsync(account, HttpMethod.Put, uploadSessionUri, _updateCloudAccountFunc, chunkContent);

                    // 200 or 201 means Drive has assembled the file, and that response's body
                    // holds the file resource read in step 3.
                    if (uploadResponse.StatusCode == HttpStatusCode.Created || uploadResponse.StatusCode == HttpStatusCode.OK)
                        break;

                    // 308 Permanent Redirect is the resumable protocol's signal to send the next
                    // range. Any other non-success code throws here.
                    if (uploadResponse.StatusCode != HttpStatusCode.PermanentRedirect)
                        uploadResponse.EnsureSuccessStatusCode();

              
                    position += bytesRead;


                    // Bytes are counted only after Drive accepts the chunk, so a chunk that fails
                    // is never reported as transferred.
                    fileTracker.ReportChunkCompleted((int)bytesRead);

                }

                // Step 3: Finalize and return metadata
                if (uploadResponse != null && (uploadResponse.StatusCode == HttpStatusCode.Created || uploadResponse.StatusCode == HttpStatusCode.OK))
                {
                    var uploadedItem = JsonConvert.DeserializeObject<GoogleDriveItem>(await uploadResponse.Content.ReadAsStringAsync());

                    // The final chunk leaves the loop before ReportChunkCompleted, so completion
                    // is reported with the full fileSize instead.
                    fileTracker.ReportCompleted(fileSize);

                    return new ObjectMetadata
                    {
                        ObjectId = uploadedItem.Id,
                        Size = uploadedItem.Size ?? 0,
                        ModifiedDateUtc = uploadedItem.ModifiedTime
                    };
                }

                // If we reach here, the upload did not complete successfully
                progress?.Report(new TransferProgress
                {
                    Status = TransferProgressStatus.Failed,
                    Exception = new TorraRixException("Upload did not complete successfully.")
                });
                // Reached when the loop ends without a 200 or 201, for example when the stream is
                // shorter than its Length. The catch below reports Failed again and wraps this
                // exception as "Error uploading object."
                throw new TorraRixException("Upload did not complete successfully.");
            }
            catch (Exception ex)
            {
                progress?.Report(new TransferProgress
                {
                    Status = TransferProgressStatus.Failed,
                    Exception = ex
                });
                // All failures, including cancellation and a missing Location header, come out as
                // "Error uploading object." with the original exception inside.
                throw new TorraRixException("Error uploading object.", ex);
            }
        }

        /// <summary>
        /// Creates one folder named folderName under id, or at the top of the drive when id is
        /// empty. Returns the new folder's Drive id as ObjectId with Size 0.
        /// </summary>
        protected override async Task<ObjectMetadata> CreateFolderAsync(ICloudAccount cloudAccount, string storageName, string path, string folderName, CancellationToken cancellationToken = default, string id = null)
        {
            try
            {
                var driveId = ExtractDriveIdFromStorageName(storageName);
                var parentId = !string.IsNullOrEmpty(id) ? id : driveId;

                var url = $"https://www.googleapis.com/drive/v3/files";
                // The URL has no query yet, so supportsAllDrives is added with '?'.
                if (driveId != "root")
                    url += "?supportsAllDrives=true";

                var fileMetadata = new
                {
                    name = folderName,
                    mimeType = "application/vnd.google-apps.folder",
                    parents = new[] { parentId }
                };

                var content = new StringContent(JsonConvert.SerializeObject(fileMetadata), Encoding.UTF8, "application/json");
                var response = await SendRequestAsync(cloudAccount, HttpMethod.Post, url, _updateCloudAccountFunc, content);
                response.EnsureSuccessStatusCode();

                // The returned Id is the new folder's Drive id, which later calls pass back as id.
                var createdItem = JsonConvert.DeserializeObject<GoogleDriveItem>(await response.Content.ReadAsStringAsync());

                return new ObjectMetadata
                {
                    ObjectId = createdItem.Id,
                    Size = 0,
                    ModifiedDateUtc = createdItem.ModifiedTime
                };
            }
            catch (Exception ex)
            {
                throw new TorraRixException("Error creating folder.", ex);
            }
        }

        /// <summary>
        /// Deletes by id, falling back to key when id is empty; in that case key itself must be a
        /// Drive file id. No progress is reported.
        /// </summary>
        protected override async Task DeleteObjectAsync(ICloudAccount cloudAccount, string storageName, string key, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null)
        {
            try
            {
                var driveId = ExtractDriveIdFromStorageName(storageName);
                var fileId = string.IsNullOrEmpty(id) ? key : id;

                var url = $"https://www.googleapis.com/drive/v3/files/{fileId}";
                if (driveId != "root")
                    url += "?supportsAllDrives=true";

                var response = await SendRequestAsync(cloudAccount, HttpMethod.Delete, url, _updateCloudAccountFunc);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                throw new TorraRixException("Error deleting object.", ex);
            }
        }

        /// <summary>
        /// Makes two requests in order. First it posts a reader permission for type anyone on the
        /// file, then it reads the file's webContentLink and returns it as the URI. Nothing here
        /// removes that permission afterwards.
        /// </summary>
        protected override async Task<Uri> GenerateDownloadUri(ICloudAccount cloudAccount, string storageName, string key, int expireHours = 24, bool forceToDownload = false, CancellationToken cancellationToken = default, string id = null)
        {
            try
            {
                // Use the file ID to directly set permissions and get download URL
                var permissionUrl = $"https://www.googleapis.com/drive/v3/files/{id}/permissions";
                var metadataUrl = $"https://www.googleapis.com/drive/v3/files/{id}?fields=webContentLink";
                // A file on a shared drive is found only with supportsAllDrives=true.
                if (ExtractDriveIdFromStorageName(storageName) != "root")
                {
                    // The two URLs need different separators. For a shared drive, the permission
                    // URL has no query yet and takes "?supportsAllDrives=true", while the metadata
                    // URL already has "?fields=webContentLink" and takes
                    // "&supportsAllDrives=true".
                    permissionUrl += "?supportsAllDrives=true";
                    metadataUrl += "&supportsAllDrives=true";
                }
                var permissionBody = new
                {
                    role = "reader",
                    type = "anyone"
                };

                var permissionContent = new StringContent(JsonConvert.SerializeObject(permissionBody), Encoding.UTF8, "application/json");
                var permissionResponse = await SendRequestAsync(cloudAccount, HttpMethod.Post, permissionUrl, _updateCloudAccountFunc, permissionContent);
                permissionResponse.EnsureSuccessStatusCode();

                // Get the download link directly using the file ID
                var response = await SendRequestAsync(cloudAccount, HttpMethod.Get, metadataUrl, _updateCloudAccountFunc);
                response.EnsureSuccessStatusCode();
                // Parsed dynamically rather than into GoogleDriveItem. A response without
                // webContentLink yields null, and the check below throws; the catch then wraps
                // that exception again.
                dynamic metadataResponse = JsonConvert.DeserializeObject(await response.Content.ReadAsStringAsync());

                string downloadLink = metadataResponse.webContentLink;

                if (string.IsNullOrEmpty(downloadLink))
                {
                    throw new TorraRixException("Unable to retrieve the download link for the file.");
                }

                return new Uri(downloadLink);
            }
            catch (Exception ex)
            {
                throw new TorraRixException("Error generating download URI.", ex);
            }
        }

        /// <summary>
        /// Opens a resumable upload session and returns its URI without sending any content; the
        /// caller then PUTs the bytes to it, as UploadObjectAsync does. The name is the last '/'
        /// segment of key: "a/b/c.txt" gives "c.txt", and a key without '/' is used whole. Unlike
        /// UploadObjectAsync, this initiating request asks for no response fields.
        /// </summary>
        protected override async Task<Uri> GenerateUploadUri(ICloudAccount cloudAccount, string storageName, string key, int expireHours = 24, string contentType = null, CancellationToken cancellationToken = default, string id = null)
        {
            try
            {
                var name = key.Split('/').Last();

                // Extract drive ID from storageName
                var driveId = ExtractDriveIdFromStorageName(storageName);

                // Use the provided id as folderId if available, otherwise use driveId
                var folderId = !string.IsNullOrEmpty(id) ? id : driveId;

                var request = $"https://www.googleapis.com/upload/drive/v3/files?uploadType=resumable";
                if (driveId != "root")
                    request += "&supportsAllDrives=true";

                var metadata = new
                {
                    name = name,
                    parents = new[] { folderId }
                };

                var content = new StringContent(JsonConvert.SerializeObject(metadata), Encoding.UTF8, "application/json");
                var response = await SendRequestAsync(cloudAccount, HttpMethod.Post, request, _updateCloudAccountFunc, content);
                response.EnsureSuccessStatusCode();

                var uploadSessionUri = response.Headers.Location;

                if (uploadSessionUri == null)
                {
                    throw new TorraRixException("Failed to create resumable upload session: no Location header returned.");
                }

                return uploadSessionUri;
            }
            catch (Exception ex)
            {
                throw new TorraRixException("Error generating upload URI.", ex);
            }
        }

        /// <summary>
        /// Looks the item up by id only, asking for size and modifiedTime. Size falls back to 0
        /// when absent, and the result is also used by DownloadObjectAsync for its modification
        /// time.
        /// </summary>
        protected override async Task<ObjectMetadata> GetObjectMetadata(ICloudAccount cloudAccount, string storageName, string key, CancellationToken cancellationToken = default, string id = null)
        {
            try
            {
                var driveId = ExtractDriveIdFromStorageName(storageName);
                var url = $"https://www.googleapis.com/drive/v3/files/{id}?fields=size,modifiedTime";
                if (driveId != "root")
                    url += "&supportsAllDrives=true";

                var response = await SendRequestAsync(cloudAccount, HttpMethod.Get, url, _updateCloudAccountFunc);
                response.EnsureSuccessStatusCode();

                var item = JsonConvert.DeserializeObject<GoogleDriveItem>(await response.Content.ReadAsStringAsync());

                return new ObjectMetadata
                {
                    ObjectId = item.Id,
                    Size = item.Size ?? 0,
                    ModifiedDateUtc = item.ModifiedTime
                };
            }
            catch (Exception ex)
            {
                throw new TorraRixException("Error getting object metadata.", ex);
            }
        }

        /// <summary>
        /// Builds its own request instead of going through SendRequestAsync so that it can add a
        /// Range header. It reads with ResponseHeadersRead so the body is not buffered. The
        /// response is handed to ResponseStreamWrapper together with its stream rather than
        /// disposed here.
        /// </summary>
        protected override async Task<Stream> GetObjectStreamAsync(ICloudAccount cloudAccount, string storageName, string key, long start, long end, string id = null, CancellationToken cancellationToken = default)
        {
            try
            {
                var accessToken = await GetAccessTokenAsync(cloudAccount, _updateCloudAccountFunc);

                var url = $"https://www.googleapis.com/drive/v3/files/{id}?alt=media&supportsAllDrives=true";
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                // 0 means "unset" for both bounds. Start 0 and end 0 sends no header and returns
                // the whole file. Start 100 and end 0 gives "bytes=100-", to the end of the file.
                // Start 0 and end 499 gives "bytes=0-499", the first 500 bytes, since HTTP ranges
                // are inclusive. So a request for only byte 0 returns the whole file.
                if (start > 0 || end > 0)
                {
                    var rangeHeader = end > 0 ? $"bytes={start}-{end}" : $"bytes={start}-";
                    request.Headers.Range = System.Net.Http.Headers.RangeHeaderValue.Parse(rangeHeader);
                }

                var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();

                return new ResponseStreamWrapper(await response.Content.ReadAsStreamAsync(cancellationToken), response);
            }
            catch (Exception ex)
            {
                // Logged here in addition to being thrown, so the caller may log the same failure
                // again.
                Logger.LogError("Error in GetObjectStreamAsync. {0}", ex);
                // An TorraRixException is rethrown as is, so it is not wrapped a second time.
                throw ex is TorraRixException ? ex : new TorraRixException("Error in GetObjectStreamAsync.", ex);
            }
        }

        /// <summary>
        /// Every storage reports an empty region, matching the empty Region that GetStorages sets.
        /// </summary>
        protected override Task<string> GetRegion(ICloudAccount account, string storageName)
        {
            // Google Drive does not support region-specific configurations
            // Return a default empty string or a fixed value if required by the app
            return Task.FromResult(String.Empty);
        }

        /// <summary>
        /// Validates options, then copies the item with Drive id id into the folder path taken from
        /// destKey, which is resolved from My Drive root by GetParentFolderIdFromPath, using name
        /// or the last segment of destKey. On success it returns default, a null ObjectMetadata.
        /// The permission and rate-limit filters only ever see exceptions that are not
        /// TorraRixException, such as the OperationCanceledException from a cancelled retry delay,
        /// because those are rethrown first.
        /// </summary>
        public override async Task<ObjectMetadata> CopyObjectAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null, string name = null, string destId = null)
        {
            try
            {
                options.ValidateProperties();

                await CopyWithRetryAsync(account, sourceKey, destKey, options, cancellationToken, progress, id, name);

                return default;
            }
            catch (TorraRixException)
            {
                throw; // Re-throw TorraRixException as-is
            }
            catch (Exception ex) when (IsPermissionError(ex))
            {
                throw new TorraRixException($"Permission denied during copy operation: {sourceKey} to {destKey}", ex);
            }
            catch (Exception ex) when (IsRateLimitError(ex))
            {
                throw new TorraRixException($"Rate limit exceeded during copy operation: {sourceKey} to {destKey}", ex);
            }
            catch (Exception ex)
            {
                throw new TorraRixException($"Error copying object from {sourceKey} to {destKey}", ex);
            }
        }

        /// <summary>
        /// Same validation, retry and error mapping as CopyObjectAsync. The move is a PATCH of the
        /// item's parents and name, so the item keeps its Drive id and nothing is copied.
        /// </summary>
        public override async Task MoveObjectAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null, string name = null, string destId = null)
        {
            try
            {
                options.ValidateProperties();

                await MoveWithRetryAsync(account, sourceKey, destKey, options, cancellationToken, progress, id, name);
            }
            catch (TorraRixException)
            {
                throw; // Re-throw TorraRixException as-is
            }
            catch (Exception ex) when (IsPermissionError(ex))
            {
                throw new TorraRixException($"Permission denied during move operation: {sourceKey} to {destKey}", ex);
            }
            catch (Exception ex) when (IsRateLimitError(ex))
            {
                throw new TorraRixException($"Rate limit exceeded during move operation: {sourceKey} to {destKey}", ex);
            }
            catch (Exception ex)
            {
                throw new TorraRixException($"Error moving object from {sourceKey} to {destKey}", ex);
            }
        }

        /// <summary>
        /// Renames in place with a PATCH that sets only the name and leaves parents unchanged.
        /// Without id, sourceKey is resolved as a path from My Drive root, and that resolution
        /// creates any missing intermediate folders. Completion is reported with zero bytes.
        /// </summary>
        public override async Task RenameObjectAsync(ICloudAccount account, string bucket, string sourceKey, string newName, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null)
        {
            try
            {
                options.ValidateProperties();

                // Resolve id before any GET/PATCH.
                // For root folder, when only path is provided, resolve id by traversing Google Drive.
                var fileId = string.IsNullOrEmpty(id)
                    ? await GetFileIdByPathAsync(account, sourceKey, cancellationToken)
                    : id;
                var requestUrl = $"https://www.googleapis.com/drive/v3/files/{fileId}";

                
                // Prepare request body with new name
                var requestBody = new { name = newName };
                var jsonContent = new StringContent(JsonConvert.SerializeObject(requestBody), Encoding.UTF8, "application/json");
                
                // Send PATCH request to rename the file
                var response = await SendRequestAsync(account, new HttpMethod("PATCH"), requestUrl, _updateCloudAccountFunc, jsonContent);
                
                // A non-success status becomes a TorraRixException carrying the response body,
                // which the first catch rethrows unwrapped.
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    throw new TorraRixException($"Failed to rename object {sourceKey} to {newName}. Status: {response.StatusCode}, Error: {errorContent}");
                }

                // Report completion
                progress?.Report(new TransferProgress
                {
                    Status = TransferProgressStatus.Completed,
                    Bytes = 0,
                    Size = 0,
                    Speed = 0,
                    Duration = TimeSpan.Zero
                });

                Logger.LogDebug("Successfully renamed object " + sourceKey + " to " + newName);
            }
            catch (TorraRixException)
            {
                throw; // Re-throw TorraRixException as-is
            }
            catch (Exception ex) when (IsPermissionError(ex))
            {
                throw new TorraRixException($"Permission denied during rename operation: {sourceKey} to {newName}", ex);
            }
            catch (Exception ex) when (IsRateLimitError(ex))
            {
                throw new TorraRixException($"Rate limit exceeded during rename operation: {sourceKey} to {newName}", ex);
            }
            catch (Exception ex)
            {
                throw new TorraRixException($"Error renaming object from {sourceKey} to {newName}", ex);
            }
        }

        /// <summary>
        /// Resolves a path separated by '/' or '\' from My Drive root. Each folder segment goes
        /// through FindOrCreateFolderAsync, so missing folders are created on the way. The last
        /// segment is then searched by exact name among non-trashed children. For "a/b/c.txt": a is
        /// found under root, b under a, and c.txt is searched under b. When several items match,
        /// the first one returned is used.
        /// </summary>
        private async Task<string> GetFileIdByPathAsync(ICloudAccount account, string path, CancellationToken cancellationToken)
        {
            try
            {
                var pathParts = path?.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();

                if (pathParts.Length == 0)
                    throw new TorraRixException("Cannot resolve file id for empty path.");

                var currentParentId = "root";

                // Traverse all folder segments. The last segment can be either a file or folder.
                for (var i = 0; i < pathParts.Length - 1; i++)
                {
                    currentParentId = await FindOrCreateFolderAsync(account, pathParts[i], currentParentId, cancellationToken);
                }

                var targetName = pathParts[^1];
                // Single quotes are backslash-escaped for the Drive query syntax, so "it's.txt"
                // becomes name='it\'s.txt'. The whole query is then URL-escaped.
                var escapedTargetName = targetName.Replace("'", "\\'");
                var query = $"name='{escapedTargetName}' and '{currentParentId}' in parents and trashed=false";
                var searchUrl = $"https://www.googleapis.com/drive/v3/files?q={Uri.EscapeDataString(query)}&fields=files(id,name)";

                var searchResponse = await SendRequestAsync(account, HttpMethod.Get, searchUrl, _updateCloudAccountFunc, null);
                if (!searchResponse.IsSuccessStatusCode)
                {
                    var errorContent = await searchResponse.Content.ReadAsStringAsync();
                    throw new TorraRixException($"Failed to resolve file id for path {path}. Status: {searchResponse.StatusCode}, Error: {errorContent}");
                }

                var jsonContent = await searchResponse.Content.ReadAsStringAsync();
                var childrenResponse = JsonConvert.DeserializeObject<GoogleDriveChildrenResponse>(jsonContent);

                // A null response or an empty file list both count as not found.
                if (childrenResponse?.Files == null || !childrenResponse.Files.Any())
                    throw new TorraRixException($"File not found at path {path}.");

                return childrenResponse.Files.First().Id;
            }
            catch (TorraRixException)
            {
                // Rethrown unwrapped so that the not-found and status messages above keep their
                // text.
                throw;
            }
            catch (Exception ex)
            {
                throw new TorraRixException($"Error resolving file id for path {path}", ex);
            }
        }

        /// <summary>
        /// Lists one page of the direct, non-trashed children of id, or of the drive's top when id
        /// is empty, and maps each child to a CloudStorageObject whose path is path joined with the
        /// child's name. Drive's nextPageToken is returned as the continuation token and is null on
        /// the last page.
        /// </summary>
        protected override async Task<ICloudStorageObjectCollection> GetStorageObjects(ICloudAccount cloudAccount, string storageName, string path, bool groupKeys = true, string continuationToken = null, int count = 1000, string id = null)
        {
            try
            {
                var driveId = ExtractDriveIdFromStorageName(storageName);
                var folderId = string.IsNullOrEmpty(id) ? driveId : id;

                string query;
                // For shared drives, if no specific folder ID is provided, list the drive root
                if (driveId != "root" && folderId == driveId)
                {
                    // List the root folder of the shared drive
                    query = $"'{driveId}' in parents and trashed=false";
                }
                else
                {
                    // List contents of the specified folder
                    query = $"'{folderId}' in parents and trashed=false";
                }


                // Both branches above produce the same "'X' in parents and trashed=false" form,
                // with X being either the folder id or the drive id. The query is URL-escaped as a
                // whole.
                var url = $"https://www.googleapis.com/drive/v3/files?q={Uri.EscapeDataString(query)}";

                // Add driveId parameter for shared drives
                if (driveId != "root")
                {
                    // For a shared drive, both branches add the same four parameters, which scope
                    // the listing to that drive through corpora=drive and driveId.
                    if (folderId == driveId)
                    {
                        url += $"&driveId={driveId}&includeItemsFromAllDrives=true&supportsAllDrives=true&corpora=drive";
                    }
                    else
                    {
                        url += $"&driveId={driveId}&includeItemsFromAllDrives=true&supportsAllDrives=true&corpora=drive";
                    }
                }

                // Ensure count is not greater than 100 which is the maximum allowed by Google Drive API
                if (count > 100)
                {
                    // For example, the default count of 1000 becomes pageSize=100. A count of 0 or
                    // below adds no pageSize, leaving the page size to Drive.
                    count = 100;
                }
                if (count > 0)
                    url += $"&pageSize={count}";

                // continuationToken is the NextPageToken from an earlier call and is appended
                // without further escaping.
                if (!string.IsNullOrEmpty(continuationToken))
                    url += $"&pageToken={continuationToken}";

                // Limits the response to the page token and the six file properties that
                // GoogleDriveItem maps.
                url += "&fields=nextPageToken, files(id, name, mimeType, size, modifiedTime, parents)";

                var response = await SendRequestAsync(cloudAccount, HttpMethod.Get, url, _updateCloudAccountFunc);

                if (!response.IsSuccessStatusCode)
                {
                    // Only ReasonPhrase is kept, not the body. The exception is thrown inside the
                    // try, so it reaches the caller wrapped as "Error getting storage objects."
                    throw new TorraRixException("Error getting storage objects: " + response.ReasonPhrase);     
                }
                var content = await response.Content.ReadAsStringAsync();
                var listResponse = JsonConvert.DeserializeObject<GoogleDriveChildrenResponse>(content);

                // Path example: path "docs/" with child "a.txt" gives "docs/a.txt", and an empty
                // path gives "a.txt". Folders, identified by MIME type, become Directory entries
                // with size 0.
                var contents = listResponse.Files.Select(entry =>
                {
                    var type = entry.MimeType == "application/vnd.google-apps.folder" ? CloudStorageObjectType.Directory : CloudStorageObjectType.File;
                    return new CloudStorageObject(
                        id: entry.Id,  // Use Google Drive file ID
                        name: entry.Name,
                        path: string.IsNullOrEmpty(path) ? entry.Name : (path.TrimEnd('/') + "/" + entry.Name),  // relativePath
                        size: entry.Size ?? 0,
                        entry.ModifiedTime,
                        type: type
                    );
                }).ToList();

                // Handle continuation token for pagination
                return new CloudStorageObjectCollection(
                    contents.ToList<ICloudStorageObject>(),
                    listResponse.NextPageToken,
                    storageName,
                    path
                );
            }
            catch (Exception ex)
            {
                throw new TorraRixException("Error getting storage objects.", ex);
            }
        }

        /// <summary>
        /// Returns My Drive first with Id "root", then each shared drive the account can see. A
        /// prefix, matched case-insensitively, filters only the shared drives. My Drive's size is
        /// the account's quota usage when includeSize is set; shared drive sizes are always 0.
        /// </summary>
        [return: NotLoggable]
        protected override async Task<ICloudStorageCollection> GetStorages(ICloudAccount cloudAccount, bool includeRegion = true, bool includeSize = true, string prefix = null)
        {
            try
            {
                var storages = new List<ICloudStorage>();
  
                storages.Add(new CloudStorage
                {
                    Name = "My Drive",
                    Size = includeSize ? await GetDriveUsageAsync(cloudAccount, "root") : 0,
                    Region = "",
                    CreationDate = DateTime.Now,
                    Id = "root"
                });

                // Get shared drives (Shared Drives / Team Drives) - these are drives, not buckets
                var sharedDrives = await GetSharedDrivesAsync(cloudAccount, prefix);
                // GetSharedDrivesAsync returns an empty list instead of throwing, so a failure
                // there leaves only My Drive in the result.
                foreach (var sharedDrive in sharedDrives)
                {
                    storages.Add(new CloudStorage
                    {
                        Name = "Shared: " + sharedDrive.Name + "|" + sharedDrive.Id,
                        Size = 0, // Don't recalculate size - would require expensive scanning
                        Region = "",
                        CreationDate = sharedDrive.CreatedTime,
                        Id = sharedDrive.Id
                    });
                }

                return new CloudStorageCollection(storages);
            }
            catch (Exception ex)
            {
                throw new TorraRixException("Error getting storages.", ex);
            }
        }

        private static Exception CreateException(Exception ex)
        {
            return new TorraRixException(ex.Message ?? "", ex);
        }


        /// <summary>
        /// Pages through the drives list until no nextPageToken remains, collecting id, name and
        /// createdTime. A 403 stops paging and keeps the drives gathered so far. Any other failure,
        /// including the TorraRixException thrown below, is caught at the end, logged and turned
        /// into an empty list, which discards the pages already read.
        /// </summary>
        private async Task<List<GoogleDriveInfo>> GetSharedDrivesAsync(ICloudAccount cloudAccount, string prefix = null)
        {
            try
            {
                var sharedDrives = new List<GoogleDriveInfo>();
                string pageToken = null;

                do
                {
                    // Query to list shared drives
                    var url = "https://www.googleapis.com/drive/v3/drives?fields=nextPageToken,drives(id,name,createdTime)";
                    if (!string.IsNullOrEmpty(pageToken))
                        url += $"&pageToken={pageToken}";

                    var response = await SendRequestAsync(cloudAccount, HttpMethod.Get, url, _updateCloudAccountFunc);

                    if (!response.IsSuccessStatusCode)
                    {
                        // If user doesn't have permission or shared drives are not available, return empty list
                        if (response.StatusCode == HttpStatusCode.Forbidden)
                        {
                            Logger.LogInformation("User does not have access to shared drives or shared drives API is not enabled.");
                            break;
                        }

                        var errorContent = await response.Content.ReadAsStringAsync();
                        throw new TorraRixException($"Failed to get shared drives. Status: {response.StatusCode}, Error: {errorContent}");
                    }

                    var content = await response.Content.ReadAsStringAsync();
                    var listResponse = JsonConvert.DeserializeObject<GoogleDrivesResponse>(content);

                    if (listResponse.Drives != null)
                    {
                        var drivesToAdd = listResponse.Drives;

                        if (!string.IsNullOrEmpty(prefix))
                        {
                            // For example, prefix "fin" keeps "Finance" and "FIN-ops" but drops
                            // "Team fin".
                            drivesToAdd = drivesToAdd
                                .Where(d => d.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                                .ToList();
                        }

                        sharedDrives.AddRange(drivesToAdd);
                    }

                    pageToken = listResponse.NextPageToken;
                }
                while (!string.IsNullOrEmpty(pageToken));

                return sharedDrives;
            } 
            catch (Exception ex)
            {
                Logger.LogError("Error getting shared drives: " + ex.Message);
                // If there's an error getting shared drives (e.g., no permission), return empty list
                return new List<GoogleDriveInfo>();
            }
        }

        /// <summary>
        /// For "root", reads storageQuota.usage from the about resource. A non-success reply, a
        /// missing quota or any exception gives 0. Any other drive id gives 0 without making a
        /// request.
        /// </summary>
        private async Task<long> GetDriveUsageAsync(ICloudAccount cloudAccount, string driveId)
        {
            try
            {
                // For "My Drive", we can get user storage quota
                if (driveId == "root")
                {
                    var url = $"https://www.googleapis.com/drive/v3/about?fields=storageQuota";
                    var response = await SendRequestAsync(cloudAccount, HttpMethod.Get, url, _updateCloudAccountFunc);

                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        var aboutResponse = JsonConvert.DeserializeObject<GoogleDriveAbout>(content);
                        return aboutResponse.StorageQuota?.Usage ?? 0;
                    }
                }
                else
                {
                    // For shared drives, return 0 as it's just a bucket
                    return 0;
                }

                return 0;
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"Could not get drive usage for drive {driveId}: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Turns a storage name back into a Drive id, the reverse of the names built in
        /// GetStorages. "My Drive" gives "root"; "Shared: Team|x1" gives "x1"; "Shared: Team"
        /// without '|' gives "root"; any other string, such as a bare drive id, comes back
        /// unchanged. Callers compare the result with "root" to decide whether to add
        /// supportsAllDrives. storageName must not be null.
        /// </summary>
        private string ExtractDriveIdFromStorageName(string storageName)
        {
            // If it's "My Drive", return "root"
            if (storageName == "My Drive")
                return "root";

            // If contains pipe separator (name|id format), extract the ID part
            if (storageName.Contains("|"))
            {
                // Only the second piece is returned, so "a|b|c" gives "b".
                var parts = storageName.Split('|');
                if (parts.Length > 1)
                    return parts[1]; // Return the ID part
            }

            // If it starts with "Shared:" prefix but has no ID, default to root to prevent errors
            if (storageName.StartsWith("Shared:") && storageName != "My Drive")
            {
                // This shouldn't happen with the new format, but return root as fallback
                return "root";
            }

            // If it doesn't start with "Shared:" it might be a raw drive ID itself
            return storageName;
        }

        // Methods for batch copy/move operations integrated within TorraRix

        /// <summary>
        /// Implements copy operation with specific error handling and retry logic
        /// </summary>
        private async Task CopyWithRetryAsync(ICloudAccount account, string sourceKey, string destKey, TransferOptions options, CancellationToken cancellationToken, IProgress<ITransferProgress> progress, string sourceId, string name)
        {
            // Makes at most four attempts: the first plus three retries, waiting 1000, 2000 and
            // 4000 ms before them, so the 10000 ms cap is never reached. The source's metadata is
            // fetched once before the loop, and a failure there is not retried.
            int retryCount = 0;
            Exception lastException = null;
            var sourceMetadata = await GetFileMetadataAsync(account, sourceId, cancellationToken);
            // Fixed for every attempt: a folder is copied as a whole tree, anything else as a
            // single file.
            bool isFolder = sourceMetadata.MimeType == "application/vnd.google-apps.folder";
            

            // retryCount never exceeds 3. The loop therefore ends by the return, by a throw from
            // the catch, or by a cancellation request noticed here between attempts.
            while (retryCount <= 3 && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    if (isFolder)
                    {
                        await CopyFolderAsync(account, sourceKey, destKey, options, cancellationToken, progress, sourceId, name);
                    }
                    else
                    {
                        await CopyFileAsync(account, sourceKey, destKey, options, cancellationToken, progress, sourceId, name);
                    }
                    return; // Success
                }
                catch (Exception ex)
                {
                    lastException = ex;

                    // A retry needs all of these: the message or type looks transient, it does not
                    // look like a permission or rate-limit error, and fewer than three retries
                    // have been made. A 429 matches both the transient and the rate-limit tests,
                    // so it is not retried. Retrying a folder copy runs CopyFolderAsync again from
                    // the start, including creating its destination folder.
                    if (IsRetryableError(ex) && !IsPermissionError(ex) && !IsRateLimitError(ex) && retryCount < 3)
                    {
                        retryCount++;

                        // Exponential backoff for transient errors
                        var delayMs = Math.Min(1000 * (int)Math.Pow(2, retryCount - 1), 10000);
                        Logger.LogWarning($"Retry {retryCount}/{3} for copy operation {sourceKey} to {destKey} after {delayMs}ms delay. Error: {ex.Message}");

                        // If cancellation happens during the delay, an exception leaves the method
                        // from here instead of reaching the throw after the loop.
                        await Task.Delay(delayMs, cancellationToken);
                    }
                    else
                    {
                        Logger.LogError($"Failed to copy {sourceKey} to {destKey} after {3} retries: {ex.Message}");
                        // Rethrown unchanged, so CopyObjectAsync's catch clauses see the original
                        // exception.
                        throw;
                    }
                }
            }

            // Reached only when cancellation ends the loop between attempts. lastException is null
            // if no attempt was made.
            throw new TorraRixException($"Copy operation failed after {3} retries", lastException);
        }

        /// <summary>
        /// Implements move operation with specific error handling and retry logic
        /// </summary>
        private async Task MoveWithRetryAsync(ICloudAccount account, string sourceKey, string destKey, TransferOptions options, CancellationToken cancellationToken, IProgress<ITransferProgress> progress, string sourceId, string name)
        {
            // Same attempt count, backoff and retry tests as CopyWithRetryAsync. Each attempt
            // repeats a single PATCH, whether the source is a file or a folder.
            int retryCount = 0;
            Exception lastException = null;
            
            var sourceMetadata = await GetFileMetadataAsync(account, sourceId, cancellationToken);
            bool isFolder = sourceMetadata.MimeType == "application/vnd.google-apps.folder";

            while (retryCount <= 3 && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    if (isFolder)
                    {
                        await MoveFolderAsync(account, sourceKey, destKey, options, cancellationToken, progress, sourceId, name);
                    }
                    else
                    {
                        await MoveFileAsync(account, sourceKey, destKey, options, cancellationToken, progress, sourceId, name);
                    }
                    return; // Success
                }
                catch (Exception ex)
                {
                    lastException = ex;

                    if (IsRetryableError(ex) && !IsPermissionError(ex) && !IsRateLimitError(ex) && retryCount < 3)
                    {
                        retryCount++;

                        // Exponential backoff for transient errors
                        var delayMs = Math.Min(1000 * (int)Math.Pow(2, retryCount - 1), 10000);
                        Logger.LogWarning($"Retry {retryCount}/{3} for move operation {sourceKey} to {destKey} after {delayMs}ms delay. Error: {ex.Message}");

                        await Task.Delay(delayMs, cancellationToken);
                    }
                    else
                    {
                        Logger.LogError($"Failed to move {sourceKey} to {destKey} after {3} retries: {ex.Message}");
                        throw;
                    }
                }
            }

            // Reached only when cancellation ends the loop between attempts.
            throw new TorraRixException($"Move operation failed after {3} retries", lastException);
        }

        /// <summary>
        /// Copies a single file using Google Drive's copy endpoint
        /// </summary>
        private async Task CopyFileAsync(ICloudAccount account, string sourceKey, string destKey, TransferOptions options, CancellationToken cancellationToken, IProgress<ITransferProgress> progress, string sourceId, string name)
        {
            // This first tracker, with size 0, reports Starting before any request. The second
            // tracker below reports Starting again with the real size, so a listener can see
            // Starting twice for one file.
            var progressTracker = new UploadProgressTracker(0, progress);
            progressTracker.ReportStarting();
            try
            {
                // The metadata is fetched again here, although the retry wrapper already fetched
                // it, to get the size for progress.
                var sourceMetadata = await GetFileMetadataAsync(account, sourceId, cancellationToken);
                var fileSize = sourceMetadata.Size ?? 0;
                // Update tracker with actual file size
                progressTracker = new UploadProgressTracker(fileSize, progress);
                progressTracker.ReportStarting();

                // Get parent folder ID from destination path
                var parentFolderId = await GetParentFolderIdFromPath(account, destKey, cancellationToken);

                // Use Google Drive 'copy' endpoint
                var copyUrl = $"https://www.googleapis.com/drive/v3/files/{sourceId}/copy";

                var copyBody = new
                {
                    name = name ?? Path.GetFileName(destKey),
                    parents = new[] { parentFolderId }
                };

                var requestContent = new StringContent(JsonConvert.SerializeObject(copyBody), Encoding.UTF8, "application/json");

                var response = await SendRequestAsync(account, HttpMethod.Post, copyUrl, _updateCloudAccountFunc, requestContent);

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    throw new TorraRixException($"Failed to copy file. Status: {response.StatusCode}, Error: {errorContent}");
                }

                var copyResult = JsonConvert.DeserializeObject<GoogleDriveItem>(await response.Content.ReadAsStringAsync());

                // Report completion
                progressTracker.ReportCompleted(fileSize);

                Logger.LogDebug($"Successfully copied file {sourceKey} to {destKey} with ID {copyResult.Id}");
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error copying file {sourceKey} to {destKey}: {ex.Message}");
                // Logged and rethrown unchanged, so the retry wrapper can classify the original
                // exception.
                throw;
            }
        }

        /// <summary>
        /// Copies an entire folder and its contents
        /// </summary>
        private async Task CopyFolderAsync(ICloudAccount account, string sourceKey, string destKey, TransferOptions options, CancellationToken cancellationToken, IProgress<ITransferProgress> progress, string sourceId, string name)
        {
            // Creates the destination folder, lists the source folder's direct children, and
            // copies them in parallel. Files go through Drive's copy endpoint straight into the
            // new folder; subfolders recurse with their own destination path and a null progress,
            // so only the top-level items advance the caller's progress. The method throws only if
            // every child failed; partial failures are logged and reported as completed with the
            // size that succeeded.
            try
            {
                // Create destination folder using CreateFolderAsync
                var destParentId = await GetParentFolderIdFromPath(account, destKey, cancellationToken);
                // For example, destKey "backup/photos/" with name null: TrimEnd leaves
                // "backup/photos", so a folder named "photos" is created under "backup", which is
                // found or created from root. A new folder is created even if one with that name
                // already exists there.
                var destFolderId = await CreateFolderAsync(account, name ?? Path.GetFileName(destKey.TrimEnd('/')), destParentId, cancellationToken);

                // Returns direct children only, across all pages; deeper content is reached
                // through the recursion below.
                var items = await GetFolderContentsAsync(account, sourceId, cancellationToken);

                if (items.Count == 0)
                {
                    // Empty folder - already created above
                    progress?.Report(new TransferProgress
                    {
                        Status = TransferProgressStatus.Completed,
                        Bytes = 0,
                        Size = 0,
                        Speed = 0,
                        Duration = TimeSpan.Zero
                    });
                    return;
                }

                // Calculate total size of all items
                long totalSize = 0;
                var itemsToProcess = new List<GoogleDriveItem>();

                foreach (var item in items)
                {
                    itemsToProcess.Add(item);
                    // Items without a size add 0, so a subfolder's own contents are not part of
                    // this total.
                    totalSize += item.Size ?? 0;
                }

                // Initialize progress tracker with correct total size
                var progressTracker = new UploadProgressTracker(totalSize, progress);
                progressTracker.ReportStarting();

                // Track results with parallel support
                var copyResults = new ConcurrentDictionary<string, GoogleDriveCopyResult>();

                // Use semaphore to limit parallel operations for folder copy
                var semaphore = new SemaphoreSlim(Math.Min((int)options.ConcurrentChunks, 5));

                // Process items in parallel
                var tasks = new List<Task>();
                Logger.LogDebug($"Starting folder copy: {itemsToProcess.Count} items, total size: {totalSize} bytes");
                foreach (var item in itemsToProcess)
                {
                    // Waiting before Task.Run caps how many tasks are started at once. The slot is
                    // freed inside the task after its result is stored.
                    await semaphore.WaitAsync(cancellationToken);

                    // Task.Run receives the token, so a task that has not started when
                    // cancellation arrives never runs its body.
                    var task = Task.Run(async () =>
                    {
                        var result = new GoogleDriveCopyResult
                        {
                            SourceId = item.Id,
                            SourceName = item.Name,
                            Size = item.Size ?? 0
                        };

                        try
                        {
                            // Create the destination path for each item
                            var itemDestPath = Path.Combine(destKey.TrimEnd('/'), item.Name).Replace('\\', '/');

                            // The extended sourceKey is used only in log text; the copy itself
                            // follows item.Id.
                            if (item.MimeType == "application/vnd.google-apps.folder")
                            {
                                // If the item is a folder, copy it recursively
                                await CopyFolderAsync(account,
                                    sourceKey.TrimEnd('/') + "/" + item.Name,
                                    itemDestPath,
                                    options, cancellationToken, null, item.Id, item.Name);
                            }
                            else
                            {
                                // If the item is a file, copy it using the specialized method
                                await CopyFileDirectAsync(account, item.Id, item.Name, destFolderId, cancellationToken);
                            }

                            result.MarkCompleted();

                            // Progress advances by the item's listed size once it finishes, which
                            // is 0 for a subfolder.
                            progressTracker.ReportChunkCompleted((int)result.Size);

                            Logger.LogDebug($"Successfully copied {item.Name} to {itemDestPath}");
                        }
                        catch (Exception ex)
                        {
                            result.MarkFailed(ex);
                            Logger.LogError($"Failed to copy {item.Name}: {ex.Message}");
                        }

                        // Tasks write concurrently, hence the ConcurrentDictionary. Keying by
                        // source id gives each child exactly one entry.
                        copyResults[item.Id] = result;
                        // The catch above handles every exception from the copy, so each started
                        // task reaches this release.
                        semaphore.Release();
                    }, cancellationToken);

                    tasks.Add(task);
                }

                // Wait for all tasks to complete
                await Task.WhenAll(tasks);

                var failed = copyResults.Values.Where(r => !r.Success).ToList();
                var succeeded = copyResults.Values.Where(r => r.Success).ToList();

                Logger.LogInformation($"Folder copy completed: {succeeded.Count} successful, {failed.Count} failed out of {itemsToProcess.Count} total items");

                // Handle partial failures - only fail if ALL operations fail
                if (succeeded.Count == 0 && failed.Count > 0)
                {
                    // If no items succeeded, this is a total failure
                    var firstError = failed.First().Error;
                    throw new TorraRixException($"All copy operations failed. Total items: {itemsToProcess.Count}", firstError);
                }
                else if (failed.Any())
                {
                    // If some items failed but some succeeded, report as partial completion with details
                    var statusMessage = $"Partial copy operation completed. Success: {succeeded.Count}, Failed: {failed.Count}";
                    Logger.LogWarning(statusMessage);

                    // Report completion with the actual successful size
                    var actualCompletedSize = succeeded.Sum(r => r.Size);
                    progressTracker.ReportCompleted(actualCompletedSize);
                }
                else
                {
                    // All succeeded, report full completion
                    progressTracker.ReportCompleted(totalSize);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error copying folder {sourceKey} to {destKey}: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Moves a single file using Google Drive's update endpoint
        /// </summary>
        private async Task MoveFileAsync(ICloudAccount account, string sourceKey, string destKey, TransferOptions options, CancellationToken cancellationToken, IProgress<ITransferProgress> progress, string sourceId, string name)
        {
            try
            {
                // Moves with one PATCH that adds destParentId, removes every current parent and
                // sets the new name in its body. The file keeps its id and no bytes move; fileSize
                // is used only for progress.
                var sourceMetadata = await GetFileMetadataAsync(account, sourceId, cancellationToken);
                var fileSize = sourceMetadata.Size ?? 0;
                var progressTracker = new UploadProgressTracker(fileSize, progress);
                progressTracker.ReportStarting();

                // Get destination parent folder ID from destination path
                var destParentId = await GetParentFolderIdFromPath(account, destKey, cancellationToken);

                // Move the file using Google Drive's update endpoint: addParents and removeParents
                var moveUrl = $"https://www.googleapis.com/drive/v3/files/{sourceId}";

                // Remove from all current parents and add to destination
                var currentParents = sourceMetadata.Parents ?? new List<string>();
                var removeParents = string.Join(",", currentParents);
                // For example, parents ["p1","p2"] give removeParents=p1,p2. With no parents,
                // removeParents is left empty.
                var requestUrl = $"{moveUrl}?addParents={destParentId}&removeParents={removeParents}";

                var updateBody = new
                {
                    name = name ?? Path.GetFileName(destKey)
                };

                var requestContent = new StringContent(JsonConvert.SerializeObject(updateBody), Encoding.UTF8, "application/json");

                var response = await SendRequestAsync(account, new HttpMethod("PATCH"), requestUrl, _updateCloudAccountFunc, requestContent);

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    throw new TorraRixException($"Failed to move file. Status: {response.StatusCode}, Error: {errorContent}");
                }

                // Report completion
                progressTracker.ReportCompleted(fileSize);

                Logger.LogDebug("Successfully moved file " + sourceKey + " to " + destKey);
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error moving file {sourceKey} to {destKey}: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Moves an entire folder and its contents to a new location
        /// </summary>
        private async Task MoveFolderAsync(ICloudAccount account, string sourceKey, string destKey, TransferOptions options, CancellationToken cancellationToken, IProgress<ITransferProgress> progress, string sourceId, string name)
        {
            try
            {
                // Uses the same single PATCH as MoveFileAsync, applied to the folder itself. No
                // child item is touched here, and completion is reported with zero bytes.
                var sourceMetadata = await GetFileMetadataAsync(account, sourceId, cancellationToken);

                // Get destination parent folder ID from destination path
                var destParentId = await GetParentFolderIdFromPath(account, destKey, cancellationToken);

                // Move the folder using Google Drive's update endpoint: addParents and removeParents
                var moveUrl = $"https://www.googleapis.com/drive/v3/files/{sourceId}";

                // Remove from all current parents and add to destination
                var currentParents = sourceMetadata.Parents ?? new List<string>();
                var removeParents = string.Join(",", currentParents);
                var requestUrl = $"{moveUrl}?addParents={destParentId}&removeParents={removeParents}";

                // TrimEnd makes "x/new/" name the folder "new" rather than an empty string.
                var updateBody = new
                {
                    name = name ?? Path.GetFileName(destKey.TrimEnd('/'))
                };

                var requestContent = new StringContent(JsonConvert.SerializeObject(updateBody), Encoding.UTF8, "application/json");

                var response = await SendRequestAsync(account, new HttpMethod("PATCH"), requestUrl, _updateCloudAccountFunc, requestContent);

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    throw new TorraRixException($"Failed to move folder. Status: {response.StatusCode}, Error: {errorContent}");
                }

                // Report completion
                progress?.Report(new TransferProgress
                {
                    Status = TransferProgressStatus.Completed,
                    Bytes = 0, // Metadata update only
                    Size = 0,
                    Speed = 0,
                    Duration = TimeSpan.Zero
                });

                Logger.LogDebug("Successfully moved folder " + sourceKey + " to " + destKey);
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error moving folder {sourceKey} to {destKey}: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Gets file metadata in Google Drive
        /// </summary>
        private async Task<GoogleDriveItem> GetFileMetadataAsync(ICloudAccount account, string fileId, CancellationToken cancellationToken)
        {
            try
            {
                // Requests id, name, mimeType, size and parents, which feed the folder test, the
                // size used for progress and the parents removed by moves. modifiedTime is not
                // requested, so ModifiedTime stays at its default.
                var url = $"https://www.googleapis.com/drive/v3/files/{fileId}?fields=id,name,mimeType,size,parents";
                var response = await SendRequestAsync(account, HttpMethod.Get, url, _updateCloudAccountFunc);

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    throw new TorraRixException($"Failed to get file metadata. Status: {response.StatusCode}, Error: {errorContent}");
                }

                var jsonContent = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<GoogleDriveItem>(jsonContent);
            }
            catch (Exception ex)
            {
                throw new TorraRixException($"Error getting metadata for file {fileId}", ex);
            }
        }

        /// <summary>
        /// Gets the contents of a folder in Google Drive
        /// </summary>
        private async Task<List<GoogleDriveItem>> GetFolderContentsAsync(ICloudAccount account, string folderId, CancellationToken cancellationToken)
        {
            // Follows nextPageToken until Drive returns none. No pageSize is sent, so Drive's
            // default page size applies, and trashed items are excluded. For folder id "abc", the
            // query is 'abc' in parents and trashed=false.
            try
            {
                var allItems = new List<GoogleDriveItem>();
                string pageToken = null;

                do
                {
                    var query = $"'{folderId}' in parents and trashed=false";
                    var url = $"https://www.googleapis.com/drive/v3/files?q={Uri.EscapeDataString(query)}&fields=nextPageToken,files(id,name,mimeType,size,parents)";

                    if (!string.IsNullOrEmpty(pageToken))
                        url += $"&pageToken={pageToken}";

                    var response = await SendRequestAsync(account, HttpMethod.Get, url, _updateCloudAccountFunc);

                    if (!response.IsSuccessStatusCode)
                    {
                        var errorContent = await response.Content.ReadAsStringAsync();
                        throw new TorraRixException($"Failed to get folder contents. Status: {response.StatusCode}, Error: {errorContent}");
                    }

                    var jsonContent = await response.Content.ReadAsStringAsync();
                    var listResponse = JsonConvert.DeserializeObject<GoogleDriveChildrenResponse>(jsonContent);

                    if (listResponse.Files != null)
                        allItems.AddRange(listResponse.Files);

                    pageToken = listResponse.NextPageToken;
                }
                while (!string.IsNullOrEmpty(pageToken));

                return allItems;
            }
            catch (Exception ex)
            {
                throw new TorraRixException($"Error getting contents of folder {folderId}", ex);
            }
        }

        /// <summary>
        /// Gets the parent folder ID from path - creates folders if they don't exist
        /// </summary>
        private async Task<string> GetParentFolderIdFromPath(ICloudAccount account, string path, CancellationToken cancellationToken)
        {
            // Always starts at My Drive root, whatever drive the caller works in, and always drops
            // the last segment as the item's own name. "file.txt" and "/file.txt" both give
            // "root". "a/b/file.txt" walks to "a" under root and then "b" under it, creating
            // whichever folders are missing.
            try
            {
                // Assuming the path format is: root/folder1/folder2/filename.ext
                var pathParts = path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);

                if (pathParts.Length <= 1)
                    return "root"; // If it's directly in the root folder

                // Folder segments, excluding the filename
                var folderParts = pathParts.Take(pathParts.Length - 1).ToArray();
                string currentParentId = "root";

                // Walk down the path, finding or creating each folder
                foreach (var folderName in folderParts)
                {
                    currentParentId = await FindOrCreateFolderAsync(account, folderName, currentParentId, cancellationToken);
                }

                return currentParentId;
            }
            catch (Exception ex)
            {
                throw new TorraRixException($"Error resolving parent folder for path {path}", ex);
            }
        }

        /// <summary>
        /// Finds a folder by name within a parent folder, creates it if not found
        /// </summary>
        private async Task<string> FindOrCreateFolderAsync(ICloudAccount account, string folderName, string parentId, CancellationToken cancellationToken)
        {
            // Searches by exact name and folder MIME type under parentId, ignoring trashed items,
            // and uses the first match when several exist. A non-success search response is not
            // raised; it falls through to creating a new folder.
            try
            {
                // First, try to find existing folder
                var escapedFolderName = folderName.Replace("'", "\\'");
                var query = $"name='{escapedFolderName}' and '{parentId}' in parents and mimeType='application/vnd.google-apps.folder' and trashed=false";
                var url = $"https://www.googleapis.com/drive/v3/files?q={Uri.EscapeDataString(query)}&fields=files(id,name)";

                var searchResponse = await SendRequestAsync(account, HttpMethod.Get, url, _updateCloudAccountFunc);

                if (searchResponse.IsSuccessStatusCode)
                {
                    var content = await searchResponse.Content.ReadAsStringAsync();
                    var searchResult = JsonConvert.DeserializeObject<GoogleDriveChildrenResponse>(content);

                    if (searchResult.Files != null && searchResult.Files.Any())
                        return searchResult.Files.First().Id;
                }

                // If folder doesn't exist, create it
                return await CreateFolderAsync(account, folderName, parentId, cancellationToken);
            }
            catch (Exception ex)
            {
                throw new TorraRixException($"Error finding or creating folder {folderName} in parent {parentId}", ex);
            }
        }

        /// <summary>
        /// Creates a folder in Google Drive
        /// </summary>
        private async Task<string> CreateFolderAsync(ICloudAccount account, string folderName, string parentId, CancellationToken cancellationToken)
        {
            // Always creates a new folder, even when one with the same name already exists under
            // parentId, and returns only its id. Unlike the protected CreateFolderAsync, it never
            // adds supportsAllDrives.
            try
            {
                var url = $"https://www.googleapis.com/drive/v3/files";
                var body = new
                {
                    name = folderName,
                    mimeType = "application/vnd.google-apps.folder",
                    parents = new[] { parentId }
                };

                var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                var response = await SendRequestAsync(account, HttpMethod.Post, url, _updateCloudAccountFunc, content);

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    throw new TorraRixException($"Failed to create folder {folderName}. Status: {response.StatusCode}, Error: {errorContent}");
                }

                var jsonContent = await response.Content.ReadAsStringAsync();
                var createdFolder = JsonConvert.DeserializeObject<GoogleDriveItem>(jsonContent);

                return createdFolder.Id;
            }
            catch (Exception ex)
            {
                throw new TorraRixException($"Error creating folder {folderName} in parent {parentId}", ex);
            }
        }

        /// <summary>
        /// Copies a file using Google Drive's copy endpoint
        /// </summary>
        private async Task CopyFileDirectAsync(ICloudAccount account, string sourceId, string fileName, string destParentId, CancellationToken cancellationToken)
        {
            // Copies one file into a known parent without a metadata lookup or progress reporting.
            // The folder copy uses it for child files, whose destination folder id it already
            // holds.
            try
            {
                var copyUrl = $"https://www.googleapis.com/drive/v3/files/{sourceId}/copy";
                var copyBody = new
                {
                    name = fileName,
                    parents = new[] { destParentId }
                };

                var content = new StringContent(JsonConvert.SerializeObject(copyBody), Encoding.UTF8, "application/json");
                var response = await SendRequestAsync(account, HttpMethod.Post, copyUrl, _updateCloudAccountFunc, content);

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    throw new TorraRixException($"Failed to copy file {fileName}. Status: {response.StatusCode}, Error: {errorContent}");
                }
            }
            catch (Exception ex)
            {
                throw new TorraRixException($"Error copying file {fileName} to parent {destParentId}", ex);
            }
        }

        /// <summary>
        /// Helper class to track copy results for each file in parallel operations
        /// </summary>
        private class GoogleDriveCopyResult
        {
            public string SourceId { get; set; }
            public string SourceName { get; set; }
            public string DestinationId { get; set; }
            public long Size { get; set; }
            public bool Success { get; set; }
            public Exception Error { get; set; }
            /// <summary>
            /// Set when the result object is created, just before its copy starts in the task.
            /// Duration stays zero until MarkCompleted or MarkFailed sets EndTime.
            /// </summary>
            public DateTime StartTime { get; set; } = DateTime.UtcNow;
            public DateTime? EndTime { get; set; }

            public TimeSpan Duration => EndTime?.Subtract(StartTime) ?? TimeSpan.Zero;

            public void MarkCompleted()
            {
                Success = true;
                EndTime = DateTime.UtcNow;
            }

            /// <summary>
            /// Success stays false and Error keeps the exception. When every child fails,
            /// CopyFolderAsync uses one of these errors as its inner exception.
            /// </summary>
            public void MarkFailed(Exception exception)
            {
                Success = false;
                Error = exception;
                EndTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Determines if an error is transient and should be retried
        /// </summary>
        private static bool IsRetryableError(Exception ex)
        {
            // Check for HTTP-specific transient errors
            if (ex.Message.Contains("500") || ex.Message.Contains("502") || ex.Message.Contains("503") ||
                ex.Message.Contains("504") || ex.Message.Contains("408") || ex.Message.Contains("429"))
                return true;

            // Check for network-related errors
            var exceptionType = ex.GetType().Name;
            // Looks only at this exception's own message and type name, never at inner exceptions,
            // using plain substring tests. Any message containing "503" or "timeout", or any type
            // whose name contains "Http", such as HttpRequestException, counts as transient.
            if (exceptionType.Contains("Http") ||
                exceptionType.Contains("Network") ||
                exceptionType.Contains("Socket") ||
                exceptionType.Contains("Timeout") ||
                ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("network", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("connection", StringComparison.OrdinalIgnoreCase))
                return true;

            // Everything else, including cancellation exceptions whose type names and messages
            // match none of these words, is not retried.
            return false;
        }

        /// <summary>
        /// Determines if an error is related to permissions
        /// </summary>
        private static bool IsPermissionError(Exception ex)
        {
            // Uses substring tests on the message only. A match stops retries in both retry loops
            // and selects the "Permission denied" message in the public copy, move and rename
            // methods.
            return ex.Message.Contains("403") ||
                   ex.Message.Contains("401") ||
                   ex.Message.Contains("permission", StringComparison.OrdinalIgnoreCase) ||
                   ex.Message.Contains("forbidden", StringComparison.OrdinalIgnoreCase) ||
                   ex.Message.Contains("unauthorized", StringComparison.OrdinalIgnoreCase) ||
                   ex.Message.Contains("access denied", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Determines if an error is related to rate limiting
        /// </summary>
        private static bool IsRateLimitError(Exception ex)
        {
            // Any message containing "429" also passes IsRetryableError, but the retry loops
            // exclude rate-limit matches, so a 429, quota or throttling message ends the operation
            // at once.
            return ex.Message.Contains("429") ||
                   ex.Message.Contains("rate limit", StringComparison.OrdinalIgnoreCase) ||
                   ex.Message.Contains("quota", StringComparison.OrdinalIgnoreCase) ||
                   ex.Message.Contains("throttl", StringComparison.OrdinalIgnoreCase);
        }
    }
}
