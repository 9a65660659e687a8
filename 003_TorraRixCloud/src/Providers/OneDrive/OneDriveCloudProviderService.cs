/*
 * Maps the generic cloud storage operations onto Microsoft Graph's OneDrive endpoints: listing
 * children with paging, simple uploads, streamed and ranged downloads, copy with progress polling,
 * move, rename, delete, folder creation and issuing upload or download URIs. Nearly every Graph
 * call goes through SendRequestAsync, which asks GetAccessTokenAsync for a bearer token taken from
 * the account's JSON CredentialsData. That token is refreshed whenever it is missing or past its
 * expiry, and a rebuilt CloudAccount is handed to an update callback. Items are addressed either
 * by an escaped path wrapped as root:/path: or, for copy, move and rename, by item id. One static
 * HttpClient carries Graph traffic for all instances, while download URLs read from item metadata
 * are fetched with separate clients and no bearer header. Errors are mostly rethrown as
 * TorraRixException at Medium level, and transfer methods report a Failed progress first when a
 * progress sink is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TorraRix.Cloud.Storage;
using TorraRix.Cloud.Transfer;
using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Log;
using TorraRix.Security;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Net;
using System.Net.Http.Headers;
using System.Web;
using System.Diagnostics.CodeAnalysis;

namespace TorraRix.Cloud.Providers.OneDrive
{
    /// <summary>
    /// Implements the provider hooks of CloudProviderService for OneDrive. Instance state is
    /// limited to Options and the optional account-update callback. The HTTP client is static and
    /// shared.
    /// </summary>
    public class OneDriveCloudProviderService : CloudProviderService, IOneDriveCloudProviderService
    {
        /// <summary>
        /// Callback that receives a CloudAccount rebuilt with refreshed credentials. Every instance
        /// method passes this field down to token handling. It stays null unless the first
        /// constructor is used.
        /// </summary>
        private readonly Func<CloudAccount, Task> _updateCloudAccountFunc;

        /// <summary>
        /// Builds Options from three environment variables and then runs the chain down to the base
        /// constructor with a null user. An unset variable leaves the matching option null, and the
        /// client id and secret are only read when a token refresh posts them.
        /// </summary>
        public OneDriveCloudProviderService(Func<CloudAccount, Task> updateCloudAccountFunc, ILoggerFactory loggerFactory)
            : this
            (
                new OneDriveCloudProviderServiceOptions()
                {
                    // The app registration comes from the environment.
                    ClientId = Environment.GetEnvironmentVariable("ONEDRIVE_CLIENT_ID"),
                    TenantId = Environment.GetEnvironmentVariable("ONEDRIVE_TENANT_ID"),
                    ClientSecret = Environment.GetEnvironmentVariable("ONEDRIVE_CLIENT_SECRET")
                },     
                loggerFactory
            )
        {
            // Assigned after the chained constructors have run, so this constructor is the only
            // one that sets the callback.
            _updateCloudAccountFunc = updateCloudAccountFunc;
        }

        /// <summary>
        /// Passes a null IUserProvider to the base class and leaves the update callback unset.
        /// </summary>
        public OneDriveCloudProviderService(OneDriveCloudProviderServiceOptions options, ILoggerFactory loggerFactory)
            : this(options, null, loggerFactory)
        {
        }
     
        /// <summary>
        /// The user provider and logger factory go to the base class. Only Options is stored here.
        /// </summary>
        public OneDriveCloudProviderService(OneDriveCloudProviderServiceOptions options, IUserProvider user, ILoggerFactory loggerFactory)
            : base(user, loggerFactory)
        {
            this.Options = options;
        }

        /// <summary>
        /// Get-only, so it can only be set in the constructor. The client id and secret it holds
        /// are read again on every token refresh.
        /// </summary>
        public virtual OneDriveCloudProviderServiceOptions Options { get; }

        // MICROSOFT_GRAPH_URL points Graph and token calls at another host, e.g. a local stand-in.
        private static readonly HttpClient HttpClient = new HttpClient(new ApiBaseAddressHandler("MICROSOFT_GRAPH_URL", "graph.microsoft.com", "login.microsoftonline.com"));

        /// <summary>
        /// There is nothing to release per instance. The shared static HttpClient outlives any
        /// single provider and is not disposed here.
        /// </summary>
        protected override void DisposeProvider()
        {
        }

        /// <summary>
        /// The stored credentials are read fresh from the account on every call. A missing payload
        /// or a token whose ExpiryTime has passed triggers a refresh, and any failure, including a
        /// failed refresh, is wrapped as TorraRixException.
        /// </summary>
        private async Task<string> GetAccessTokenAsync(ICloudAccount cloudAccount, Func<CloudAccount, Task> updateCloudAccountFunc)
        {
            try
            {
                // CredentialsData is parsed again on every request, so a token that a previous
                // refresh stored elsewhere is only seen if the account passed in already carries
                // it.
                var credentials = JsonConvert.DeserializeObject<OneDriveCredentials>(cloudAccount.CredentialsData);
                // For example, with ExpiryTime 12:00:00 UTC, a call at 11:59:59 returns the stored
                // token, while a call at exactly 12:00:00 refreshes, because the comparison is
                // greater-or-equal. A payload that deserializes to null also goes down the refresh
                // path.
                if (credentials == null || IsTokenExpired(credentials))
                {
                    return await RefreshAccessTokenAsync(cloudAccount, updateCloudAccountFunc);
                }
                return credentials.AccessToken;
            }
            catch (Exception ex)
            {
                // A failed refresh reaches this point already wrapped once, so callers see it
                // nested two TorraRixException levels deep.
                throw new TorraRixException("Error getting access token.", ex, TorraRixExceptionLevel.Medium);
            }
        }

        /// <summary>
        /// Compares against the current UTC time with no safety margin, so a token is still used in
        /// its final second.
        /// </summary>
        private bool IsTokenExpired(OneDriveCredentials credentials)
        {
            return DateTime.UtcNow >= credentials.ExpiryTime;
        }

        /// <summary>
        /// Trades the stored refresh token for a new access token using the OAuth refresh_token
        /// grant, then hands an updated copy of the account to the callback. Both the new access
        /// token and the new refresh token replace the old ones.
        /// </summary>
        private async Task<string> RefreshAccessTokenAsync(ICloudAccount cloudAccount, Func<CloudAccount, Task> updateCloudAccountFunc)
        {
            try
            {
                // The credentials are read again rather than passed in from GetAccessTokenAsync,
                // so this method can be called on its own with just the account.
                var credentials = JsonConvert.DeserializeObject<OneDriveCredentials>(cloudAccount.CredentialsData);
                var tokenEndpoint = "https://login.microsoftonline.com/common/oauth2/v2.0/token";
                // Form fields for the token request. The client id and secret come from Options,
                // and the offline_access scope asks the identity platform to keep issuing refresh
                // tokens.
                var parameters = new Dictionary<string, string>
                {         
                    { "client_id", this.Options.ClientId },
                    { "client_secret", this.Options.ClientSecret },
                    { "grant_type", "refresh_token" },
                    { "refresh_token", credentials.RefreshToken },
                    { "scope", "Files.ReadWrite.All offline_access" }
                };

                // A short-lived client built with the same handler arguments as the static one, so
                // the token host follows the same override. It is disposed when the refresh
                // finishes.
                using (var httpClient = new HttpClient(new ApiBaseAddressHandler("MICROSOFT_GRAPH_URL", "graph.microsoft.com", "login.microsoftonline.com")))
                {
                    // The form content is sent as application/x-www-form-urlencoded, which the
                    // token endpoint expects.
                    var tokenResponse = await httpClient.PostAsync(tokenEndpoint, new FormUrlEncodedContent(parameters));
                    var tokenResponseContent = await tokenResponse.Content.ReadAsStringAsync();

                    // On a non-success status, the response body is put into the message, then
                    // wrapped at the catch below and again by GetAccessTokenAsync.
                    if (!tokenResponse.IsSuccessStatusCode)
                    {
                        throw new Exception($"Failed to refresh access token: {tokenResponseContent}");
                    }

                    // The expiry is computed from the time the response is processed. For example,
                    // ExpiresIn 3600 read at 10:15:00 UTC stores 11:15:00.
                    var tokenData = JsonConvert.DeserializeObject<OneDriveTokenResponse>(tokenResponseContent);
                    credentials.AccessToken = tokenData.AccessToken;
                    credentials.RefreshToken = tokenData.RefreshToken;
                    credentials.ExpiryTime = DateTime.UtcNow.AddSeconds(tokenData.ExpiresIn);

                    // Every listed property is copied unchanged except CredentialsData, which
                    // carries the re-serialized credentials. The cloudAccount argument itself is
                    // not assigned to, so only this copy holds the new token.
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
                    // This uses the callback passed by the caller, when one is given. Instance methods pass
                    // _updateCloudAccountFunc, which only the constructor taking a callback sets.
                    if (updateCloudAccountFunc != null)
                    {
                        // Awaited inside the try, so an exception from the callback fails the
                        // refresh and is wrapped like a failed HTTP call.
                        await updateCloudAccountFunc(updatedCloudAccount);
                    }

                    // The fresh token is returned even when no callback was given to store it.
                    return credentials.AccessToken;
                }
            }
            catch (Exception ex)
            {
                // Covers HTTP errors, JSON errors, a null credentials payload and callback
                // failures alike.
                throw new TorraRixException("Error refreshing access token.", ex, TorraRixExceptionLevel.Medium);
            }
        }

        /// <summary>
        /// Shared path for authenticated Graph calls. It gets a token, which may refresh it,
        /// attaches a Bearer header and content when given, and sends through the static client.
        /// The response is returned without a status check, so each caller decides how to treat
        /// non-success codes. Only transport and token failures throw here.
        /// </summary>
        private async Task<HttpResponseMessage> SendRequestAsync(ICloudAccount cloudAccount, HttpMethod method, string url, Func<CloudAccount, Task> updateCloudAccountFunc, HttpContent content = null)
        {
            try
            {
                var accessToken = await GetAccessTokenAsync(cloudAccount, updateCloudAccountFunc);
                var request = new HttpRequestMessage(method, url);
                // Each request carries its own Authorization header instead of a default header on
                // the shared client, so concurrent calls for different accounts do not overwrite
                // each other's tokens.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                if (content != null)
                {
                    request.Content = content;
                }

                // No cancellation token is passed, and the default completion option means the
                // whole response body is read before this returns.
                return await HttpClient.SendAsync(request);
            }
            catch (Exception ex)
            {
                throw new TorraRixException("Error sending request.", ex, TorraRixExceptionLevel.Medium);
            }
        }

        /// <summary>
        /// Downloads in two steps. A Graph metadata call authorized with the bearer token yields
        /// the item and its DownloadUrl, and that URL is then read in ChunkSize blocks into the
        /// caller's stream. Progress moves through Starting, one Transfering report per read, and
        /// Completed. Any failure reports Failed and is wrapped.
        /// </summary>
        [return: NotLoggable]
        public async Task<ObjectMetadata> DownloadObjectAsync(ICloudAccount account, string storageName, string key, Stream stream, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null, string name = null)
        {
            // Unlike the other Graph calls, the metadata request is built by hand here so the
            // cancellation token can be passed to SendAsync.
            try
            {
                // 1) Get access token
                string accessToken = await GetAccessTokenAsync(account, this._updateCloudAccountFunc);

                // Build the proper API endpoint to get metadata
                var escapedItemPath = Uri.EscapeDataString(key.TrimEnd('/'));
                // Example: key "docs/a b.txt/" is trimmed to "docs/a b.txt" and escaped to
                // "docs%2Fa%20b.txt", because EscapeDataString also encodes the slash, giving
                // "/root:/docs%2Fa%20b.txt:". An empty key addresses the drive root.
                var itemPath = string.IsNullOrEmpty(key) ? "/root" : $"/root:/{escapedItemPath}:";

                // Path form of the drive item, without the "/items" segment used by some other
                // methods here.
                var metadataUrl = $"https://graph.microsoft.com/v1.0/me/drive{itemPath}";
                var metadataRequest = new HttpRequestMessage(HttpMethod.Get, metadataUrl);
                metadataRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                var metadataResponse = await HttpClient.SendAsync(metadataRequest, cancellationToken);
                // The error body is logged before EnsureSuccessStatusCode throws
                // HttpRequestException, which the outer catch turns into a Failed report and a
                // wrapped exception.
                if (!metadataResponse.IsSuccessStatusCode)
                {
                    var errorContent = await metadataResponse.Content.ReadAsStringAsync();
                    this.Logger.LogError("Error response when getting item metadata: {0}", errorContent); // log the exact issue
                    metadataResponse.EnsureSuccessStatusCode();
                }

                var itemMetadataJson = await metadataResponse.Content.ReadAsStringAsync(cancellationToken);
                var item = JsonConvert.DeserializeObject<OneDriveItem>(itemMetadataJson);

                // Without a DownloadUrl, for example when the item is not a file, there is nothing
                // to stream, so it stops here.
                if (string.IsNullOrEmpty(item.DownloadUrl))
                {
                    throw new TorraRixException("Download URL is missing in item metadata.", TorraRixExceptionLevel.Medium);
                }

                // 3) Send a GET request to the download URL, requesting headers first (no full load yet)
                using (var httpClient = new HttpClient())
                {
                    // A plain client with no bearer header fetches the URL taken from metadata.
                    // ResponseHeadersRead lets the body be streamed rather than buffered whole.
                    var downloadResponse = await httpClient.GetAsync(item.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                    downloadResponse.EnsureSuccessStatusCode();

                    long totalBytesRead = 0;
                    // ChunkSize caps how much each read takes and so how often progress is
                    // reported. options is used here without a prior ValidateProperties call.
                    var buffer = new byte[options.ChunkSize];

                    // Try content length from download response
                    var contentLength = downloadResponse.Content.Headers.ContentLength;
                    // Content-Length of the actual download wins. Item.Size from metadata is used
                    // only when that header is absent.
                    long fileSize = contentLength ?? item.Size;

                    // Report initial starting progress
                    progress?.Report(new TransferProgress
                    {
                        Status = TorraRix.Cloud.Transfer.TransferProgressStatus.Starting,
                        Size = fileSize,
                        Speed = 0,
                        Duration = TimeSpan.Zero
                    });

                    using (var responseStream = await downloadResponse.Content.ReadAsStreamAsync(cancellationToken))
                    {
                        int bytesRead;
                        // Example: ChunkSize 4096 and a 10000-byte body read in full blocks give
                        // three reads of 4096, 4096 and 1808 bytes, reporting totals 4096, 8192
                        // and 10000. Reads may return fewer bytes, which only adds reports. A read
                        // of 0 ends the loop.
                        while ((bytesRead = await responseStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                        {
                            // Data goes straight into the caller's stream. This method neither
                            // rewinds nor disposes that stream.
                            await stream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                            totalBytesRead += bytesRead;

                            progress?.Report(new TransferProgress
                            {
                                Status = TorraRix.Cloud.Transfer.TransferProgressStatus.Transfering,
                                Bytes = totalBytesRead,
                                Size = fileSize,
                                Speed = 0,
                                Duration = TimeSpan.Zero
                            });
                        }
                    }

                    // Bytes holds what was actually copied, while Size stays the header or
                    // metadata value.
                    progress?.Report(new TransferProgress
                    {
                        Status = TorraRix.Cloud.Transfer.TransferProgressStatus.Completed,
                        Bytes = totalBytesRead,
                        Size = fileSize,
                        Speed = 0,
                        Duration = TimeSpan.Zero
                    });

                    // The returned Size is the same fileSize used for progress, not the count of
                    // bytes copied.
                    return new ObjectMetadata
                    {
                        ObjectId = item.Id,
                        Size = fileSize,
                        ModifiedDateUtc = item.LastModifiedDateTime.UtcDateTime
                    };
                }
            }
            catch (Exception ex)
            {
                // Cancellation also ends up here, so it is reported as Failed and rethrown wrapped
                // like any other error.
                progress?.Report(new TransferProgress
                {
                    Status = TorraRix.Cloud.Transfer.TransferProgressStatus.Failed,
                    Exception = ex,
                    Speed = 0,
                    Duration = TimeSpan.Zero
                });
                throw new TorraRixException("Error downloading object.", ex, TorraRixExceptionLevel.Medium);
            }
        }

        /// <summary>
        /// Sends the whole stream in one PUT to the simple upload endpoint, then returns the id,
        /// size and modified time from the item Graph sends back. Progress is reported only at
        /// start and completion, through UploadProgressTracker.
        /// </summary>
        [return: NotLoggable]
        public override async Task<ObjectMetadata> UploadObjectAsync(ICloudAccount account, string storageName, string key, Stream stream, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null, string name = null)
        {
            try
            {
                // Options are validated before any URL work or network call, so invalid options
                // fail before anything is sent.
                options.ValidateProperties();

                // 1) Build the upload URL
                var escapedPath = Uri.EscapeDataString(key.Trim('/'));
                // Trim removes slashes at both ends here. Example: "/docs/a.txt" escapes to
                // "docs%2Fa.txt", giving ".../drive/root:/docs%2Fa.txt:/content".
                var itemPath = string.IsNullOrEmpty(key) ? "root" : $"root:/{escapedPath}";
                var uploadUrl = $"https://graph.microsoft.com/v1.0/me/drive/{itemPath}:/content";

                // Retrieve file size
                var fileSize = stream.Length;

                // Initialize our UploadProgressTracker
                var progressTracker = new UploadProgressTracker(fileSize, progress);

                // 2) Create the streaming content (no full load of file in RAM)
                var content = new StreamContent(stream);
                // Sent as generic binary regardless of the key's extension.
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                // Report start
                progressTracker.ReportStarting();

                // 3) Send PUT request to the Microsoft Graph simple upload endpoint
                var response = await SendRequestAsync(account, HttpMethod.Put, uploadUrl, _updateCloudAccountFunc, content);

                // This TorraRixException is raised inside the try, so it is caught below, reported
                // as Failed and wrapped once more.
                if (!response.IsSuccessStatusCode)
                {
                    var errorResponse = await response.Content.ReadAsStringAsync();
                    throw new TorraRixException($"Upload failed. StatusCode: {response.StatusCode}, Response: {errorResponse}", TorraRixExceptionLevel.Medium);
                }

                // 4) Parse the response
                var respContent = await response.Content.ReadAsStringAsync();
                // The PUT response body describes the stored item, so no extra metadata call is
                // needed.
                var item = JsonConvert.DeserializeObject<OneDriveItem>(respContent);

                // Report completion
                progressTracker.ReportCompleted(fileSize);

                return new ObjectMetadata
                {
                    ObjectId = item.Id,
                    Size = item.Size,
                    ModifiedDateUtc = item.LastModifiedDateTime.UtcDateTime
                };
            }
            catch (HttpRequestException httpEx)
            {
                progress?.Report(new TransferProgress
                {
                    Status = TorraRix.Cloud.Transfer.TransferProgressStatus.Failed,
                    Exception = httpEx,
                    Speed = 0,
                    Duration = TimeSpan.Zero
                });
                throw new TorraRixException("Network error during file upload.", httpEx, TorraRixExceptionLevel.Medium);
            }
            catch (JsonException jsonEx)
            {
                progress?.Report(new TransferProgress
                {
                    Status = TorraRix.Cloud.Transfer.TransferProgressStatus.Failed,
                    Exception = jsonEx,
                    Speed = 0,
                    Duration = TimeSpan.Zero
                });
                throw new TorraRixException("Error parsing upload response.", jsonEx, TorraRixExceptionLevel.Medium);
            }
            catch (Exception ex)
            {
                progress?.Report(new TransferProgress
                {
                    Status = TorraRix.Cloud.Transfer.TransferProgressStatus.Failed,
                    Exception = ex,
                    Speed = 0,
                    Duration = TimeSpan.Zero
                });
                throw new TorraRixException("Unexpected error during file upload.", ex, TorraRixExceptionLevel.Medium);
            }
        }

        /// <summary>
        /// Creates a child folder under path by POSTing a name and an empty folder facet to the
        /// parent's children collection, then returns the new folder's id and timestamp.
        /// </summary>
        protected override async Task<ObjectMetadata> CreateFolderAsync(ICloudAccount cloudAccount, string storageName, string path, string folderName, CancellationToken cancellationToken = default, string id = null)
        {
            try
            {
                var containerId = Uri.EscapeDataString(path.TrimEnd('/'));
                // Example: path "a/b/" becomes "/root:/a%2Fb:", giving
                // ".../drive/items/root:/a%2Fb:/children". An empty path posts to the root's
                // children.
                var itemPath = string.IsNullOrEmpty(path) ? "/root" : $"/root:/{containerId}:";
                var createFolderUrl = $"https://graph.microsoft.com/v1.0/me/drive/items{itemPath}/children";
        
                // Serializes to {"name":"...","folder":{}}. The empty folder object is what marks
                // the new item as a folder rather than a file.
                var folderData = new
                {
                    name = folderName,
                    folder = new { }
                };
                var folderContent = new StringContent(JsonConvert.SerializeObject(folderData), Encoding.UTF8, "application/json");
        
                var response = await SendRequestAsync(cloudAccount, HttpMethod.Post, createFolderUrl, _updateCloudAccountFunc, folderContent);
                // A non-success status throws HttpRequestException here, and the catch below wraps
                // it.
                response.EnsureSuccessStatusCode();
        
                var createdFolderJson = await response.Content.ReadAsStringAsync();
                var folderItem = JsonConvert.DeserializeObject<OneDriveItem>(createdFolderJson);
                return new ObjectMetadata
                {
                    ObjectId = folderItem.Id,
                    Size = 0, // Folders have no size
                    ModifiedDateUtc = folderItem.LastModifiedDateTime.UtcDateTime
                };
            }
            catch (Exception ex)
            {
                throw new TorraRixException("Error creating folder.", ex, TorraRixExceptionLevel.Medium);
            }
        }

        /// <summary>
        /// Deletes the item at key with a single DELETE and treats any non-success status as an
        /// error. An empty key addresses the root item.
        /// </summary>
        protected override async Task DeleteObjectAsync(ICloudAccount cloudAccount, string storageName, string key, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null)
        {
            try
            {
                var escapedItemPath = Uri.EscapeDataString(key.TrimEnd('/'));
                var itemPath = string.IsNullOrEmpty(key) ? "/root" : $"/root:/{escapedItemPath}:";
                var deleteUrl = $"https://graph.microsoft.com/v1.0/me/drive/items{itemPath}";
                var response = await SendRequestAsync(cloudAccount, HttpMethod.Delete, deleteUrl, _updateCloudAccountFunc);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                throw new TorraRixException("Error deleting object.", ex, TorraRixExceptionLevel.Medium);
            }
        }

        /// <summary>
        /// Returns a URL for downloading key. It first asks for the item's metadata and uses its
        /// DownloadUrl. If that call fails or no URL is present, it falls back to the content
        /// endpoint. forceToDownload adds filename and download query parameters on either route.
        /// </summary>
        protected override async Task<Uri> GenerateDownloadUri(ICloudAccount cloudAccount, string storageName, string key, int expireHours = 24, bool forceToDownload = false, CancellationToken cancellationToken = default, string id = null)
        {
            try
            {
                // The last path segment names the file. Example: "docs/report.pdf" gives
                // "report.pdf", while a trailing slash gives an empty name.
                var fileName = key.Split('/').Last();
                var escapedItemPath = Uri.EscapeDataString(key.TrimEnd('/'));
                var itemPath = string.IsNullOrEmpty(key) ? "/root" : $"/root:/{escapedItemPath}:";

                // First try to get the pre-authenticated download URL
                var urlEndpoint = $"https://graph.microsoft.com/v1.0/me/drive/items{itemPath}";
                var urlResponse = await SendRequestAsync(cloudAccount, HttpMethod.Get, urlEndpoint, _updateCloudAccountFunc);

                // A failed metadata call does not throw. It falls through to the content-endpoint
                // route below.
                if (urlResponse.IsSuccessStatusCode)
                {
                    var content = await urlResponse.Content.ReadAsStringAsync();
                    var oneDriveItem = JsonConvert.DeserializeObject<OneDriveItem>(content);
                    
                    if (!string.IsNullOrEmpty(oneDriveItem.DownloadUrl))
                    {
                        var downloadUrl = oneDriveItem.DownloadUrl;

                        if (forceToDownload)
                        {
                            // ParseQueryString keeps existing parameters. Example: "...?a=1"
                            // becomes "...?a=1&filename=report.pdf&download=true", with values
                            // URL-encoded by ToString.
                            var uriBuilder = new UriBuilder(downloadUrl);
                            var query = HttpUtility.ParseQueryString(uriBuilder.Query);
                            query["filename"] = fileName;
                            query["download"] = "true";
                            uriBuilder.Query = query.ToString();

                            return uriBuilder.Uri;
                        }

                        return new Uri(downloadUrl);
                    }
                }
                
                // Fall back to the content URL approach if pre-authenticated URL isn't available
                var fallbackEndpoint = $"https://graph.microsoft.com/v1.0/me/drive/items{itemPath}/content";
                // The content endpoint is requested with the bearer token, and the default
                // completion option means its body is read in full before the response comes back.
                var fallbackResponse = await SendRequestAsync(cloudAccount, HttpMethod.Get, fallbackEndpoint, _updateCloudAccountFunc);

                if (fallbackResponse.IsSuccessStatusCode)
                {
                    // The returned URL is whatever RequestUri the response's request message holds
                    // afterwards. If no redirect changed it, that is the /content endpoint itself.
                    var requestUri = fallbackResponse.RequestMessage?.RequestUri?.ToString();
                    
                    if (!string.IsNullOrEmpty(requestUri))
                    {
                        var uriBuilder = new UriBuilder(requestUri);
                        
                        if (forceToDownload)
                        {
                            var query = HttpUtility.ParseQueryString(uriBuilder.Query);
                            query["filename"] = fileName;
                            query["download"] = "true";
                            uriBuilder.Query = query.ToString();
                        }

                        return uriBuilder.Uri;
                    }
                }
                
                // Reached when both routes fail or yield no URL. Being inside the try, it is
                // wrapped again below.
                throw new TorraRixException("Unable to generate download URL", TorraRixExceptionLevel.Medium);
            }
            catch (Exception ex)
            {
                throw new TorraRixException("Error generating download URI.", ex, TorraRixExceptionLevel.Medium);
            }
        }

        /// <summary>
        /// Opens a Graph upload session for key and returns the session's uploadUrl. The session is
        /// only created here, and no bytes are sent.
        /// </summary>
        protected override async Task<Uri> GenerateUploadUri(ICloudAccount cloudAccount, string storageName, string key, int expireHours = 24, string contentType = null, CancellationToken cancellationToken = default, string id = null)
        {
            try
            {
                // Build endpoint to create an upload session
                var escapedPath = Uri.EscapeDataString(key.Trim('/'));
                // Example: "/docs/big.iso" becomes "root:/docs%2Fbig.iso:", giving
                // ".../drive/root:/docs%2Fbig.iso:/createUploadSession".
                var itemPath = string.IsNullOrEmpty(key) ? "root" : $"root:/{escapedPath}:";
                var createSessionEndpoint = $"https://graph.microsoft.com/v1.0/me/drive/{itemPath}/createUploadSession";

                // Request upload session with file info
                var data = new
                {
                    item = new
                    {
                        name = key.Split('/').Last()
                    }
                };
                // The body names the item by the last path segment, for example
                // {"item":{"name":"big.iso"}}.
                var jsonData = JsonConvert.SerializeObject(data);
                var session = new StringContent(jsonData, Encoding.UTF8, "application/json");

                var sessionResponse = await SendRequestAsync(cloudAccount, HttpMethod.Post, createSessionEndpoint, _updateCloudAccountFunc, session);
                sessionResponse.EnsureSuccessStatusCode();

                var sessionContent = await sessionResponse.Content.ReadAsStringAsync();
                // Deserializing to object gives a Newtonsoft JObject, so the dynamic access below
                // reads the uploadUrl property. A missing property yields null, which the check
                // below rejects.
                dynamic sessionData = JsonConvert.DeserializeObject<object>(sessionContent);

                var uploadUrl = (string)sessionData?.uploadUrl;
                if (string.IsNullOrEmpty(uploadUrl))
                {
                    throw new TorraRixException("Failed to create upload session: no uploadUrl returned.", TorraRixExceptionLevel.Medium);
                }
    
                // Return a Uri to the upload session
                return new Uri(uploadUrl);
            }
            catch (Exception ex)
            {
                throw new TorraRixException("Error generating upload URI.", ex, TorraRixExceptionLevel.Medium);
            }
        }

        /// <summary>
        /// Resolves key through GetItemByPathAsync and maps id, size and modified time.
        /// TorraRixException passes through unchanged so its message stays on top, while anything
        /// else is wrapped.
        /// </summary>
        protected override async Task<ObjectMetadata> GetObjectMetadata(ICloudAccount cloudAccount, string storageName, string key, CancellationToken cancellationToken = default, string id = null)
        {
            try
            {
                var item = await GetItemByPathAsync(cloudAccount, key, cancellationToken);
                return new ObjectMetadata
                {
                    ObjectId = item.Id,
                    Size = item.Size,
                    ModifiedDateUtc = item.LastModifiedDateTime.UtcDateTime
                };
            }
            catch (TorraRixException)
            {
                throw;
            }
            catch (Exception ex) 
            {
                throw new TorraRixException("Error getting object metadata.", ex, TorraRixExceptionLevel.Medium);
            }
        }

        /// <summary>
        /// Fetches the Graph item at a path from the drive root. It throws TorraRixException with
        /// status and body on a non-success response, and when the reply holds no item or no id, so
        /// callers can rely on a non-null item with an Id.
        /// </summary>
        private async Task<OneDriveItem> GetItemByPathAsync(ICloudAccount cloudAccount, string path, CancellationToken cancellationToken)
        {
            // Slashes are trimmed at both ends, and null counts as empty. Example: "/a/b/" becomes
            // "a/b" and then "a%2Fb", giving ".../drive/root:/a%2Fb:". An input of "///" trims to
            // empty and resolves the root.
            var normalizedPath = string.IsNullOrEmpty(path) ? string.Empty : path.Trim('/');

            string getItemUrl;
            if (string.IsNullOrEmpty(normalizedPath))
            {
                getItemUrl = "https://graph.microsoft.com/v1.0/me/drive/root";
            }
            else
            {
                var escapedSourcePath = Uri.EscapeDataString(normalizedPath);
                getItemUrl = $"https://graph.microsoft.com/v1.0/me/drive/root:/{escapedSourcePath}:";
            }

            var response = await SendRequestAsync(cloudAccount, HttpMethod.Get, getItemUrl, _updateCloudAccountFunc);
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();

                throw new TorraRixException(
                    $"Failed to resolve OneDrive item at '{path ?? string.Empty}'. Status: {response.StatusCode}, Response: {errorContent}",
                    TorraRixExceptionLevel.Medium);
            }

            var sourceItemJson = await response.Content.ReadAsStringAsync();
            var sourceItem = JsonConvert.DeserializeObject<OneDriveItem>(sourceItemJson);
            if (sourceItem == null || string.IsNullOrEmpty(sourceItem.Id))
            {
                throw new TorraRixException(
                    $"OneDrive returned an empty item for path '{path ?? string.Empty}'.",
                    TorraRixExceptionLevel.Medium);
            }

            return sourceItem;
        }

        /// <summary>
        /// Used by copy, move and rename to resolve the source item and the destination parent when
        /// no id is supplied.
        /// </summary>
        private async Task<string> GetItemIdByPathAsync(ICloudAccount account, string path, CancellationToken cancellationToken)
        {
            var item = await GetItemByPathAsync(account, path, cancellationToken);
            return item.Id;
        }

        /// <summary>
        /// Polls a copy's monitor URL until its status is completed or failed. It reports progress
        /// as a percentage, with Size fixed at 100 and Bytes as the clamped percent, and waits
        /// between polls with a doubling delay capped at five seconds.
        /// </summary>
        private async Task WaitForCopyCompletionAsync(Uri monitorUri, CancellationToken cancellationToken, IProgress<ITransferProgress> progress)
        {
            var copyStartUtc = DateTime.UtcNow;
            var pollDelay = TimeSpan.FromMilliseconds(500);
            var maxPollDelay = TimeSpan.FromSeconds(5);

            while (true)
            {
                // Checked before each poll, so cancellation between polls is noticed before the
                // next request goes out.
                cancellationToken.ThrowIfCancellationRequested();

                // The monitor request carries no Authorization header. It is disposed after each
                // poll.
                using (var monitorRequest = new HttpRequestMessage(HttpMethod.Get, monitorUri))
                {
                    var monitorResponse = await HttpClient.SendAsync(monitorRequest, cancellationToken);
                    // The body is read before the status check so that the error message can
                    // include it.
                    var monitorJson = await monitorResponse.Content.ReadAsStringAsync(cancellationToken);
                    if (!monitorResponse.IsSuccessStatusCode)
                    {
                        throw new TorraRixException(
                            $"OneDrive copy monitor returned {monitorResponse.StatusCode}: {monitorJson}",
                            TorraRixExceptionLevel.Medium);
                    }

                    var monitorStatus = JsonConvert.DeserializeObject<OneDriveCopyMonitorStatus>(monitorJson);
                    if (monitorStatus == null)
                    {
                        throw new TorraRixException(
                            "OneDrive copy monitor returned an empty payload.",
                            TorraRixExceptionLevel.Medium);
                    }

                    var statusText = monitorStatus.Status ?? string.Empty;
                    // Values above 100 become 100 and negatives become 0, and the cast to long
                    // drops any fraction.
                    var bytesInPercent = (long)Math.Clamp(monitorStatus.PercentageComplete, 0, 100);

                    // Status text matches case-insensitively. A null status counts as empty, which
                    // matches neither terminal state and keeps polling.
                    if (string.Equals(statusText, "completed", StringComparison.OrdinalIgnoreCase))
                    {                           
                        // A completed copy reports 100 of 100 regardless of the last percentage
                        // the monitor sent.
                        progress?.Report(new TransferProgress
                        {
                            Status = TorraRix.Cloud.Transfer.TransferProgressStatus.Completed,
                            Bytes = 100,
                            Size = 100,
                            Speed = 0,
                            Duration = DateTime.UtcNow - copyStartUtc,
                            StartTimeUtc = copyStartUtc,
                            ProgressTimeUtc = DateTime.UtcNow
                        });
                        break;
                    }

                    // Ends the wait with the monitor's error message when it sends one, and a
                    // generic message otherwise.
                    if (string.Equals(statusText, "failed", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new TorraRixException(
                            string.IsNullOrEmpty(monitorStatus.ErrorMessage)
                                ? "OneDrive copy operation failed."
                                : $"OneDrive copy operation failed: {monitorStatus.ErrorMessage}",
                            TorraRixExceptionLevel.Medium);
                    }

                    // Any non-terminal status, including empty, is reported as Transfering and the
                    // loop continues.
                    progress?.Report(new TransferProgress
                    {
                        Status = TorraRix.Cloud.Transfer.TransferProgressStatus.Transfering,
                        Bytes = bytesInPercent,
                        Size = 100,
                        Speed = 0,
                        Duration = DateTime.UtcNow - copyStartUtc,
                        StartTimeUtc = copyStartUtc,
                        ProgressTimeUtc = DateTime.UtcNow
                    });
                }

                try
                {
                    // A cancelled delay throws TaskCanceledException, which is rethrown as an
                    // OperationCanceledException carrying the caller's token.
                    await Task.Delay(pollDelay, cancellationToken);
                }
                catch (TaskCanceledException)
                {
                    throw new OperationCanceledException(cancellationToken);
                }

                // Delays run 500 ms, 1 s, 2 s, 4 s, then 5 s for every later poll, since the
                // doubled 8 s is capped.
                var nextDelayMilliseconds = pollDelay.TotalMilliseconds * 2;
                var nextDelay = TimeSpan.FromMilliseconds(nextDelayMilliseconds);
                pollDelay = nextDelay > maxPollDelay ? maxPollDelay : nextDelay;
            }
        }

        /// <summary>
        /// Returns a stream over the inclusive byte range start to end of key. It looks up the
        /// item's DownloadUrl with an authorized Graph call, then issues an unauthenticated ranged
        /// GET to that URL. The stream is returned with its response so the reader owns both.
        /// </summary>
        protected override async Task<Stream> GetObjectStreamAsync(
            ICloudAccount cloudAccount,
            string storageName,
            string key,
            long start,
            long end,
            string id = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // 1) Get a valid access token.
                var accessToken = await GetAccessTokenAsync(cloudAccount, _updateCloudAccountFunc);

                // 2) Construct the OneDrive path that identifies the file/folder.
                //    - The "key" is the relative path to the file from the drive root, for example 
                //      "documents/myfile.txt" (or an empty string for the root folder).
                var escapedItemPath = Uri.EscapeDataString(key.TrimEnd('/'));

                // If the key is empty, we're working at the root. Otherwise, specify the path after "root:".
                // Example for a file: /root:/documents/myfile.txt:
                string itemPath;
                if (string.IsNullOrEmpty(key))
                {
                    itemPath = "/root";
                }
                else
                {
                    itemPath = $"/root:/{escapedItemPath}:";
                }

                // Build the URL to fetch metadata for the item, so we can get its downloadUrl.
                var metadataUrl = $"https://graph.microsoft.com/v1.0/me/drive{itemPath}";
                // Built by hand rather than through SendRequestAsync so the cancellation token
                // reaches SendAsync.
                var metadataRequest = new HttpRequestMessage(HttpMethod.Get, metadataUrl);
                metadataRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                // 3) Send request for item metadata to retrieve the download URL.
                var metadataResponse = await HttpClient.SendAsync(metadataRequest, cancellationToken);

                if (!metadataResponse.IsSuccessStatusCode)
                {
                    var errorContent = await metadataResponse.Content.ReadAsStringAsync();
                    this.Logger.LogError("Error response when getting item metadata: {0}", errorContent);
                    // Logs the error body, then EnsureSuccessStatusCode throws
                    // HttpRequestException, which the catch below logs and wraps.
                    metadataResponse.EnsureSuccessStatusCode();
                }

                var itemMetadataJson = await metadataResponse.Content.ReadAsStringAsync(cancellationToken);
                var item = JsonConvert.DeserializeObject<OneDriveItem>(itemMetadataJson);

                // No DownloadUrl means no ranged fetch is possible. This TorraRixException is
                // logged and rethrown unchanged below.
                if (string.IsNullOrEmpty(item.DownloadUrl))
                {
                    throw new TorraRixException("Download URL is missing in item metadata.", TorraRixExceptionLevel.Medium);
                }

                // 4) Issue an HTTP GET with a Range header so we download only the chunk from "start" to "end".
                var httpClient = new HttpClient();
                var downloadRequest = new HttpRequestMessage(HttpMethod.Get, item.DownloadUrl);
                // HTTP ranges include both ends. Example: start 0 and end 1023 send
                // "bytes=0-1023", asking for 1024 bytes.
                downloadRequest.Headers.Range = new RangeHeaderValue(start, end);

                // ResponseHeadersRead returns once the headers arrive, so the body is read lazily
                // through the returned stream.
                var response = await httpClient.SendAsync(downloadRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                // Any 2xx passes, so both a 206 partial response and a 200 response are accepted.
                response.EnsureSuccessStatusCode();

                // 5) Return the response stream wrapped together with its response.
                return new ResponseStreamWrapper(await response.Content.ReadAsStreamAsync(), response);
            }
            catch (Exception ex)
            {
                // Every failure is logged with its exception before being rethrown.
                Logger.LogError("Error in GetObjectStreamAsync: {0}", ex);
                // An TorraRixException is rethrown as the same object and anything else is wrapped.
                // Both are logged first.
                throw ex is TorraRixException ? ex : new TorraRixException("Error in GetObjectStreamAsync.", ex, TorraRixExceptionLevel.Medium);
            }
        }

        /// <summary>
        /// OneDrive has no region here, so callers always get an empty string without a network
        /// call.
        /// </summary>
        protected override Task<string> GetRegion(ICloudAccount account, string storageName)
        {
            return Task.FromResult(string.Empty);
        }

        /// <summary>
        /// Copies a OneDrive item from one folder to another using Microsoft Graph copy API.
        /// </summary>
        public override async Task<ObjectMetadata> CopyObjectAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null, string name = null, string destId = null)
        {
            // Captured outside the try so that every catch block can report the elapsed time.
            var copyStartUtc = DateTime.UtcNow;

            try
            {
                // Options are validated and cancellation is checked before any lookup or request
                // is made.
                options.ValidateProperties();
                cancellationToken.ThrowIfCancellationRequested();

                // A non-empty id skips the path lookup. Otherwise sourceKey is resolved to an id,
                // which fails with TorraRixException if the path does not exist.
                var sourceId = string.IsNullOrEmpty(id)
                    ? await GetItemIdByPathAsync(account, sourceKey, cancellationToken)
                    : id;

                // Example: "/backup/docs/report.pdf/" trims to "backup/docs/report.pdf", splitting
                // into folder "backup/docs" and name "report.pdf". "report.pdf" gives an empty
                // folder, meaning the root. A null or "/" destKey gives an empty name.
                var normalizedDestPath = (destKey ?? string.Empty).Trim('/');
                var destSlashIndex = normalizedDestPath.LastIndexOf('/');
                string destFolderPath;
                string destName;
                if (destSlashIndex < 0)
                {
                    destFolderPath = string.Empty;
                    destName = normalizedDestPath; // under root drive
                }
                else
                {
                    destFolderPath = normalizedDestPath.Substring(0, destSlashIndex);
                    destName = normalizedDestPath.Substring(destSlashIndex + 1);
                }

                // A non-empty name replaces only the target name. The folder still comes from
                // destKey.
                if (!string.IsNullOrEmpty(name))
                {
                    destName = name;
                }

                // Rejects a destination that names a folder only, unless name was supplied.
                if (string.IsNullOrEmpty(destName))
                {
                    throw new TorraRixException($"Destination key '{destKey}' does not contain a target name.", TorraRixExceptionLevel.Medium);
                }

                // An empty folder path resolves to the drive root's id, so root-level targets get
                // a real parent id.
                var destParentId = await GetItemIdByPathAsync(account, destFolderPath, cancellationToken);

                // The source id goes straight into the path without escaping.
                var copyEndpoint = $"https://graph.microsoft.com/v1.0/me/drive/items/{sourceId}/copy";
                // Serializes to {"parentReference":{"id":"..."},"name":"..."}, which tells Graph
                // where the copy goes and what to call it.
                var copyRequestBody = new
                {
                    parentReference = new
                    {
                        id = destParentId
                    },
                    name = destName
                };

                var copyContent = new StringContent(JsonConvert.SerializeObject(copyRequestBody), Encoding.UTF8, "application/json");

                // Size is 0 at start because the copy is measured in percent only once polling
                // begins.
                progress?.Report(new TransferProgress
                {
                    Status = TorraRix.Cloud.Transfer.TransferProgressStatus.Starting,
                    Bytes = 0,
                    Size = 0,
                    Speed = 0,
                    Duration = TimeSpan.Zero,
                    StartTimeUtc = copyStartUtc,
                    ProgressTimeUtc = copyStartUtc
                });

                var response = await SendRequestAsync(account, HttpMethod.Post, copyEndpoint, _updateCloudAccountFunc, copyContent);

                // Microsoft Graph copy API commonly returns 202 with a monitor URL in the Location header.
                if (response.StatusCode != System.Net.HttpStatusCode.Accepted)
                {
                    // A 202 skips this block. Any other success status also continues to the
                    // Location check, while a non-success status throws with its body.
                    var errorResponse = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new TorraRixException(
                            $"OneDrive copy request failed. Status: {response.StatusCode}, Response: {errorResponse}",
                            TorraRixExceptionLevel.Medium);
                    }
                }

                // The Location header is the monitor URL that WaitForCopyCompletionAsync polls.
                // Without it, completion cannot be tracked.
                var monitorUri = response.Headers.Location;
                if (monitorUri == null)
                {
                    throw new TorraRixException(
                        "OneDrive copy response did not include a Location monitor URL.",
                        TorraRixExceptionLevel.Medium);
                }

                // Returns only when the monitor reports completed. A failed status, an HTTP error
                // or cancellation ends up in the catch blocks below.
                await WaitForCopyCompletionAsync(monitorUri, cancellationToken, progress);

                return default(ObjectMetadata); // CopyObjectAsync API currently returns no metadata.
            }
            catch (TorraRixException)
            {
                // TorraRixException is rethrown as is, after a Failed report that carries no
                // Exception.
                progress?.Report(new TransferProgress
                {
                    Status = TorraRix.Cloud.Transfer.TransferProgressStatus.Failed,
                    Speed = 0,
                    Duration = DateTime.UtcNow - copyStartUtc,
                    StartTimeUtc = copyStartUtc,
                    ProgressTimeUtc = DateTime.UtcNow
                });
                throw;
            }
            catch (OperationCanceledException)
            {
                // Cancellation also reports Failed and is then rethrown unchanged, so callers can
                // still tell it apart from errors.
                progress?.Report(new TransferProgress
                {
                    Status = TorraRix.Cloud.Transfer.TransferProgressStatus.Failed,
                    Speed = 0,
                    Duration = DateTime.UtcNow - copyStartUtc,
                    StartTimeUtc = copyStartUtc,
                    ProgressTimeUtc = DateTime.UtcNow
                });
                throw;
            }
            catch (Exception ex)
            {
                // Only unexpected exceptions are attached to the report and wrapped with both keys
                // in the message.
                progress?.Report(new TransferProgress
                {
                    Status = TorraRix.Cloud.Transfer.TransferProgressStatus.Failed,
                    Exception = ex,
                    Speed = 0,
                    Duration = DateTime.UtcNow - copyStartUtc,
                    StartTimeUtc = copyStartUtc,
                    ProgressTimeUtc = DateTime.UtcNow
                });
                throw new TorraRixException(
                    $"Error copying OneDrive object from '{sourceKey}' to '{destKey}'.",
                    ex,
                    TorraRixExceptionLevel.Medium);
            }
        }

        /// <summary>
        /// Moves a OneDrive item by updating parent/name in a single metadata patch request.
        /// </summary>
        public override async Task MoveObjectAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null, string name = null, string destId = null)
        {
            // Moves and renames in one PATCH on the source item, setting a new parent and name.
            // The destination is parsed from destKey in the same way as in CopyObjectAsync, with
            // name overriding the last segment.
            try
            {
                // Options are validated and cancellation is checked before any lookup or request
                // is made.
                options.ValidateProperties();
                cancellationToken.ThrowIfCancellationRequested();

                // A supplied id avoids one Graph lookup. Otherwise the source path must resolve.
                var sourceId = string.IsNullOrEmpty(id)
                    ? await GetItemIdByPathAsync(account, sourceKey, cancellationToken)
                    : id;

                // Example: "docs/old/a.txt" gives folder "docs/old" and name "a.txt". A key with
                // no slash moves the item to the root.
                var normalizedDestPath = (destKey ?? string.Empty).Trim('/');
                var destSlashIndex = normalizedDestPath.LastIndexOf('/');
                string destFolderPath;
                string destName;
                if (destSlashIndex < 0)
                {
                    destFolderPath = string.Empty;
                    destName = normalizedDestPath;
                }
                else
                {
                    destFolderPath = normalizedDestPath.Substring(0, destSlashIndex);
                    destName = normalizedDestPath.Substring(destSlashIndex + 1);
                }

                if (!string.IsNullOrEmpty(name))
                {
                    destName = name;
                }

                if (string.IsNullOrEmpty(destName))
                {
                    throw new TorraRixException($"Destination key '{destKey}' does not contain a target name.", TorraRixExceptionLevel.Medium);
                }

                // The destination folder must already exist, since its id is looked up rather than
                // created.
                var destParentId = await GetItemIdByPathAsync(account, destFolderPath, cancellationToken);

                // Same endpoint as RenameObjectAsync. The body decides whether the item changes
                // parent as well as name.
                var moveEndpoint = $"https://graph.microsoft.com/v1.0/me/drive/items/{sourceId}";
                var moveRequestBody = new
                {
                    parentReference = new
                    {
                        id = destParentId
                    },
                    name = destName
                };

                var moveContent = new StringContent(JsonConvert.SerializeObject(moveRequestBody), Encoding.UTF8, "application/json");
                // PATCH is built from its method name and sent with a JSON body through the same
                // authorized path as other calls.
                var response = await SendRequestAsync(account, new HttpMethod("PATCH"), moveEndpoint, _updateCloudAccountFunc, moveContent);

                // Any non-success status throws with the response body. Success returns with no
                // result.
                if (!response.IsSuccessStatusCode)
                {
                    var errorResponse = await response.Content.ReadAsStringAsync();
                    throw new TorraRixException(
                        $"OneDrive move failed. Status: {response.StatusCode}, Response: {errorResponse}",
                        TorraRixExceptionLevel.Medium);
                }
            }
            catch (TorraRixException)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new TorraRixException(
                    $"Error moving OneDrive object from '{sourceKey}' to '{destKey}'.",
                    ex,
                    TorraRixExceptionLevel.Medium);
            }
        }

        /// <summary>
        /// Renames a OneDrive item in place. When possible, callers should pass object ID to avoid path lookup.
        /// </summary>
        public override async Task RenameObjectAsync(ICloudAccount account, string bucket, string sourceKey, string newName, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string id = null)
        {
            // Changes only the item's name with a PATCH. Its parent stays the same, and the item
            // is found by id when one is given, or by sourceKey otherwise.
            try
            {
                options.ValidateProperties();
                cancellationToken.ThrowIfCancellationRequested();

                // Checked before the lookup, so a blank name never costs a Graph call.
                if (string.IsNullOrWhiteSpace(newName))
                {
                    throw new TorraRixException("Rename requires a non-empty newName.", TorraRixExceptionLevel.Medium);
                }

                var sourceId = string.IsNullOrEmpty(id)
                    ? await GetItemIdByPathAsync(account, sourceKey, cancellationToken)
                    : id;

                var renameEndpoint = $"https://graph.microsoft.com/v1.0/me/drive/items/{sourceId}";
                // Serializes to {"name":"..."}. Leaving out parentReference keeps the item in its
                // current folder.
                var renameRequestBody = new
                {
                    name = newName
                };

                var renameContent = new StringContent(JsonConvert.SerializeObject(renameRequestBody), Encoding.UTF8, "application/json");
                var response = await SendRequestAsync(account, new HttpMethod("PATCH"), renameEndpoint, _updateCloudAccountFunc, renameContent);

                if (!response.IsSuccessStatusCode)
                {
                    var errorResponse = await response.Content.ReadAsStringAsync();
                    throw new TorraRixException(
                        $"OneDrive rename failed. Status: {response.StatusCode}, Response: {errorResponse}",
                        TorraRixExceptionLevel.Medium);
                }
            }
            catch (TorraRixException)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new TorraRixException(
                    $"Error renaming OneDrive object '{sourceKey}' to '{newName}'.",
                    ex,
                    TorraRixExceptionLevel.Medium);
            }
        }

        /// <summary>
        /// Lists one page of a folder's children. count becomes $top, continuationToken becomes
        /// $skipToken, and the next token is parsed out of the reply's next link. Each child is
        /// mapped to a CloudStorageObject whose key is the folder path joined with the child's
        /// name.
        /// </summary>
        protected override async Task<ICloudStorageObjectCollection> GetStorageObjects(ICloudAccount cloudAccount, string storageName, string path, bool groupKeys = true, string continuationToken = null, int count = 1000, string id = null)
        {
            try
            {
                var containerId = Uri.EscapeDataString(path.TrimEnd('/'));
                // An empty path lists the root. Any other path is trimmed of trailing slashes and
                // placed between "root:/" and ":".
                var itemPath = path == "" ? "root" : $"root:/{containerId}:";
                // Example: path "docs/" becomes "root:/docs:", giving
                // ".../drive/items/root:/docs:/children". An empty path lists
                // ".../drive/items/root/children".
                var getItemsUrl = $"https://graph.microsoft.com/v1.0/me/drive/items/{itemPath}/children";

                // Add pagination parameters
                var queryParams = new List<string>();
                // A count of 0 or less omits $top, leaving the page size to the server.
                if (count > 0)
                {
                    queryParams.Add($"$top={count}");
                }
                if (!string.IsNullOrEmpty(continuationToken))
                {
                    // The token is appended as given, without escaping.
                    queryParams.Add($"$skipToken={continuationToken}");
                }

                if (queryParams.Any())
                {
                    // Example: count 1000 and token T give "?$top=1000&$skipToken=T". With
                    // neither, no query string is added.
                    getItemsUrl += "?" + string.Join("&", queryParams);
                }

                var response = await SendRequestAsync(cloudAccount, HttpMethod.Get, getItemsUrl, _updateCloudAccountFunc);
                response.EnsureSuccessStatusCode();

                var content = await response.Content.ReadAsStringAsync();
                var itemsResult = JsonConvert.DeserializeObject<OneDriveChildrenResponse>(content);

                // The Select is lazy and only runs when ToList is called at the return. A present
                // folder facet marks a directory, and anything else is treated as a file.
                var cloudStorageObjects = itemsResult.Value.Select(entry =>
                {
                    var type = entry.Folder != null
                        ? CloudStorageObjectType.Directory
                        : CloudStorageObjectType.File;
                    // The key joins the trimmed path and the name. Example: "docs/" and "a.txt"
                    // give "docs/a.txt", while an empty path gives "/a.txt".
                    return new CloudStorageObject(
                        entry.Id,
                        entry.Name,
                        $"{path.TrimEnd('/')}/{entry.Name}",
                        entry.Size,
                        entry.LastModifiedDateTime.UtcDateTime,
                        type);
                });

                // Extract next page token if available
                string nextPageToken = null;
                // With no next link, the token stays null, which marks the last page.
                if (!string.IsNullOrEmpty(itemsResult.OdataNextLink))
                {
                    // Extract skipToken from @odata.nextLink
                    var nextLinkUri = new Uri(itemsResult.OdataNextLink);
                    // ParseQueryString decodes the value, so the token is stored unescaped.
                    var queryStr = HttpUtility.ParseQueryString(nextLinkUri.Query);
                    nextPageToken = queryStr["$skipToken"];
                }

                return new CloudStorageObjectCollection(
                    cloudStorageObjects.ToList<ICloudStorageObject>(),
                    nextPageToken,
                    storageName,
                    path);
            }
            catch (Exception ex)
            {
                throw new TorraRixException("Error getting storage objects.", ex, TorraRixExceptionLevel.Medium);
            }
        }

        /// <summary>
        /// Returns one fixed storage entry for the whole drive without any network call. Size and
        /// Region are empty values, and CreationDate is the local time of the call.
        /// </summary>
        [return: NotLoggable]
        protected override async Task<ICloudStorageCollection> GetStorages(ICloudAccount cloudAccount, bool includeRegion = true, bool includeSize = true, string prefix = null)
        {
            var storages = new List<ICloudStorage>
            {
                new CloudStorage()
                {
                    Name = "OneDrive",
                    Size = 0,
                    Region = "",
                    CreationDate = DateTime.Now
                }
            };
            // Gives the async method an await. It completes at once, so the method finishes
            // synchronously.
            await Task.CompletedTask;
            return new CloudStorageCollection(storages);
        }

        private static Exception CreateException(Exception ex)
        {
            return new TorraRixException(ex.Message ?? "", ex, TorraRixExceptionLevel.Medium);
        }
    }
}
