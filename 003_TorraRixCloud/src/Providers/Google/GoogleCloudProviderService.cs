using System.Net;
using TorraRix.Cloud.Storage;
using TorraRix.Cloud.Transfer;
using TorraRix.Error;
using TorraRix.Entities;
using TorraRix.Log;
using TorraRix.Messaging;
using TorraRix.Security;
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Download;
using Google.Apis.Storage.v1;
using Google.Cloud.Storage.V1;
using Microsoft.Extensions.Logging;
using Object = Google.Apis.Storage.v1.Data.Object;

namespace TorraRix.Cloud.Providers.Google;

/// <summary>
/// Service providing high-level cloud service operations, including bucket and object management, transfer, and access
/// to Google Cloud Storage resources.
/// </summary>
/// <remarks>Use this class to manage Google Cloud Storage buckets and objects, upload or download files, and
/// copy or move objects between buckets or folders. It extends CloudProviderService to provide consistent cloud
/// operations across supported providers. All operations that interact with Google Cloud APIs require valid
/// credentials configured in the ICloudAccount instance. Methods are asynchronous and support cancellation and
/// progress reporting for long-running transfers. This class is thread-safe for sequential operations but not
/// guaranteed for concurrent use on the same instance.</remarks>
public class GoogleCloudProviderService: CloudProviderService, IGoogleCloudProviderService
{
    private StorageClient _cachedClient;
    private ICloudAccount _cachedAccount;
    private readonly SemaphoreSlim _clientLock = new SemaphoreSlim(1, 1);

    public GoogleCloudProviderService(ILoggerFactory loggerFactory)
        : this(new GoogleCloudProviderServiceOptions(), loggerFactory)
    {
    }

    public GoogleCloudProviderService(GoogleCloudProviderServiceOptions options, ILoggerFactory loggerFactory)
        : this(options, null, loggerFactory)
    {
    }

    public GoogleCloudProviderService(
        GoogleCloudProviderServiceOptions options,
        IUserProvider user,
        ILoggerFactory loggerFactory
    ) : base(user, loggerFactory)
    {
        GoogleOptions = options ?? new GoogleCloudProviderServiceOptions();
    }

    /// <summary>
    /// Google specific service options
    /// </summary>
    public virtual GoogleCloudProviderServiceOptions GoogleOptions { get; }

    #region GoogleServices

    /// <summary>
    /// Retrieves the collection of storage buckets asynchronously that are available under the specified Google Cloud
    /// account.
    /// </summary>
    /// <remarks>This method returns basic metadata for each Google Storage bucket, such as name,
    /// creation date and location. The returned information does not include the size of the
    /// buckets.</remarks>
    /// <param name="account">The Google Cloud account from which to list storage buckets. Must not be null.</param>
    /// <param name="includeRegion">Include storage region, not used for Google</param>
    /// <param name="includeSize">Include storage size, not used for Google, size is always 0</param>
    /// <param name="prefix">Filter buckets by prefix, not used for Google</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains a collection of cloud storage
    /// objects, each representing a bucket available under the Google account.</returns>
    [return: NotLoggable]
    protected override async Task<ICloudStorageCollection> GetStorages(
        ICloudAccount account, 
        bool includeRegion = true, 
        bool includeSize = true,
        string prefix = ""
    )
    {
        try
        {
            // The credential is parsed here only to read the project id for ListBucketsAsync. When
            // the credential is not a service-account credential, the project id passed is null.
            GoogleCredential credential = GoogleCredential.FromJson(account.CredentialsData);

            // Create Google Cloud Storage client
            StorageClient client = await CreateClient(account);

            // List all buckets for the project
            List<global::Google.Apis.Storage.v1.Data.Bucket> buckets = await client
                .ListBucketsAsync((credential.UnderlyingCredential as ServiceAccountCredential)?.ProjectId)
                .ToListAsync();

            // Google bucket listing carries no size, so Size is always 0. A bucket without a
            // creation time gets default(DateTime) instead of null.
            return new CloudStorageCollection(
                buckets.Select(t => new CloudStorage
                    {
                        Name = t.Name,
                        CreationDate = t.TimeCreatedDateTimeOffset.HasValue
                            ? t.TimeCreatedDateTimeOffset.Value.UtcDateTime
                            : new DateTime(),
                        Region = t.Location,
                        Size = 0
                    }
                )
            );
        }
        catch (GoogleApiException e)
        {
            throw CreateException(e);
        }
    }

    /// <summary>
    /// Retrieves a collection of objects and folders stored in a specified Google Cloud Storage bucket, optionally filtered by prefix.
    /// </summary>
    /// <remarks>Use this method to list all files and folders under a given prefix in a Google Cloud Storage bucket. The result may include subfolders when <paramref name="groupKeys"/> is true. For buckets with many objects, results are paginated; check the returned collection's NextPageToken to retrieve additional pages if needed.</remarks>
    /// <param name="account">The cloud account containing credentials and configuration required to access Google Cloud Storage.</param>
    /// <param name="storageName">The name of the Google Cloud Storage bucket to query. Cannot be null or empty.</param>
    /// <param name="path">The prefix used to filter objects and folders within the bucket. To list all items, use an empty string or '/'.</param>
    /// <param name="groupKeys">true to group objects by top-level folder using the specified prefix; otherwise, false to return all objects recursively.</param>
    /// <param name="continuationToken">An optional pagination token to retrieve the next set of results. Use this to continue listing items from a previous request.</param>
    /// <param name="count">The maximum number of objects and folders to retrieve in a single call. Defaults to 1000.</param>
    /// <returns>An ICloudStorageObjectCollection instance containing objects and folders found in the specified bucket and prefix. Includes pagination information for retrieving additional results if available.</returns>
    [return: NotLoggable]
    protected override async Task<ICloudStorageObjectCollection> GetStorageObjects(
        ICloudAccount account,
        string storageName,
        string path,
        bool groupKeys = true,
        string continuationToken = null,
        int count = 1000,
        string id = null
    )
    {
        try
        {
            // Create Google Cloud Storage client
            StorageClient client = await CreateClient(account);

            // A "/" delimiter gives one folder level, with subfolders returned as prefixes. A null
            // delimiter lists every object under the prefix recursively.
            ListObjectsOptions listOptions = new ListObjectsOptions
            {
                Delimiter = groupKeys ? "/" : null,
                PageSize = count,
                PageToken = String.IsNullOrEmpty(continuationToken) ? null : continuationToken
            };

            // Only the first raw page is read, and it is read synchronously. Further pages are
            // reached by the caller passing NextPageToken back in as continuationToken.
            global::Google.Apis.Storage.v1.Data.Objects response =
                client.ListObjects(storageName, path, listOptions).AsRawResponses().FirstOrDefault();

            // Prefixes and Items are null when the page has none. Replacing them with empty
            // collections lets the projections below run without null checks.
            if (response.Prefixes == null)
            {
                response.Prefixes = new string[] { };
            }

            if (response.Items == null)
            {
                response.Items = new List<Object>();
            }

            // An object without a Size becomes 0, and one without an update time becomes
            // default(DateTime).
            IEnumerable<CloudStorageObject> f = response.Items
                .Select(t => new CloudStorageObject(
                        t.Name,
                        (long) (t.Size.HasValue ? (long?) t.Size.Value : null).GetValueOrDefault(),
                        t.UpdatedDateTimeOffset.HasValue ? t.UpdatedDateTimeOffset.Value.UtcDateTime : new DateTime(),
                        CloudStorageObjectType.File
                    )
                );
            // Prefixes are only returned when a delimiter is set, so with groupKeys false this
            // sequence is empty. Directories carry size 0 and default(DateTime).
            IEnumerable<CloudStorageObject> d = response.Prefixes?.Select(t =>
                new CloudStorageObject(t, 0, new DateTime(), CloudStorageObjectType.Directory)
            );

            // Union removes entries that are equal to each other, and the Where drops the entry
            // whose Path equals the requested prefix. For example, listing "a/" does not return
            // the "a/" folder marker object itself.
            return new CloudStorageObjectCollection(
                f
                    .Union(d)
                    .Where(t => t.Path != path)
                    .ToList()
                    .ToList<ICloudStorageObject>(),
                response.NextPageToken,
                storageName,
                path
            );
        }
        catch (GoogleApiException ex)
        {
            throw CreateException(ex);
        }

    }

    #endregion

    #region GoogleTransfer

    /// <summary>
    /// Uploads the contents of a stream as an object to the specified storage bucket and key using the provided account
    /// and transfer options, with optional progress reporting and cancellation support.
    /// </summary>
    /// <remarks>If a progress argument is provided, progress updates are reported at a recommended interval
    /// to avoid performance overhead. The method asynchronously uploads the object and returns its metadata upon
    /// completion.</remarks>
    /// <param name="account">The cloud account credentials and configuration used to perform the upload operation. Cannot be null.</param>
    /// <param name="storageName">The name of the storage bucket to which the object will be uploaded. Cannot be null or empty.</param>
    /// <param name="key">The key (path or name) under which the object will be stored in the specified bucket. Cannot be null or empty.</param>
    /// <param name="stream">The stream containing the data to upload. Must be readable and positioned at the start of the data to upload.</param>
    /// <param name="options">Options that specify transfer behavior, such as the chunk size. Cannot be null.</param>
    /// <param name="cancellationToken">A token that can be used to cancel the upload operation. The operation will be cancelled if the token is triggered.</param>
    /// <param name="progress">An optional callback that receives progress updates about the upload operation. Can be null if progress reporting is not required.</param>
    /// <returns>A task that represents the asynchronous upload operation. The task result contains metadata about the uploaded object, including size and last-modified information.</returns>
    /// <exception cref="TorraRixException">Thrown if the upload fails due to an error response from the cloud provider.</exception>
    [return: NotLoggable]
    public override async Task<ObjectMetadata> UploadObjectAsync(
        ICloudAccount account,
        string storageName,
        string key,
        Stream stream,
        TransferOptions options,
        CancellationToken cancellationToken = default,
        IProgress<ITransferProgress> progress = null,
        string id = null,
        string name = null
    )
    {
        try
        {
            options.ValidateProperties();

            // Create Google Cloud Storage client
            StorageClient client = await CreateClient(account);

            // Length is read before the upload begins, so the stream must be seekable. This value
            // becomes the Size in every progress report, because the upload progress does not
            // supply a total.
            long size = stream.Length;

            UploadObjectOptions uploadOptions = new UploadObjectOptions
            {
                ChunkSize = options.ChunkSize
            };

            DateTime startTime = DateTime.UtcNow;

            // Progress<T> runs its callback on the SynchronizationContext captured here, or on the
            // thread pool when there is none. Reports can therefore arrive after the await below
            // has already returned.
            IProgress<global::Google.Apis.Upload.IUploadProgress> uploadProgress = progress == null
                ? null
                : new Progress<global::Google.Apis.Upload.IUploadProgress>(t =>
                    {
                        TimeSpan duration = DateTime.UtcNow - startTime;
                        double speed = 0;

                        if (duration.TotalSeconds > 0 && t.BytesSent > 0)
                        {
                            // Speed is the average in bytes per second since the start, not an
                            // instantaneous rate. For example, 10,485,760 bytes sent after 4 s
                            // gives 2,621,440 B/s.
                            speed = t.BytesSent / duration.TotalSeconds;
                        }

                        progress.Report(
                            new TransferProgress
                            {
                                Bytes = t.BytesSent,
                                Size = size,
                                Status = t.Status switch
                                {
                                    global::Google.Apis.Upload.UploadStatus.Starting => TransferProgressStatus.Starting,
                                    global::Google.Apis.Upload.UploadStatus.Uploading => TransferProgressStatus.Transfering,
                                    global::Google.Apis.Upload.UploadStatus.Completed => TransferProgressStatus.Completed,
                                    global::Google.Apis.Upload.UploadStatus.Failed => TransferProgressStatus.Failed,
                                    _ => TransferProgressStatus.NotStarted
                                },
                                Exception = t.Exception,
                                Speed = speed,
                                Duration = duration
                            }
                        );
                    }
                );

            // The content type is always application/octet-stream, whatever the key's extension.
            await client.UploadObjectAsync(
                storageName,
                key,
                "application/octet-stream",
                stream,
                uploadOptions,
                cancellationToken, 
                uploadProgress
            );

            // Metadata is re-read after the upload, which costs one extra request. This returns
            // the size and update time the server actually stored.
            return await GetObjectMetadata(account, storageName, key, cancellationToken);
        }
        catch (GoogleApiException e)
        {
            throw CreateException(e);
        }

    }

    /// <summary>
    /// Downloads an object from the specified bucket and key to the provided output stream, optionally reporting
    /// transfer progress and returning object metadata.
    /// </summary>
    /// <remarks>The download operation streams data directly to the provided output stream. Progress
    /// reporting, if enabled, occurs at a recommended interval to minimize performance impact. The returned metadata
    /// can be used to verify the integrity and attributes of the downloaded object.</remarks>
    /// <param name="account">The cloud account credentials and configuration used to authenticate and authorize the download request.</param>
    /// <param name="storageName">The name of the storage bucket containing the object to download.</param>
    /// <param name="key">The key (path) of the object within the specified bucket to download.</param>
    /// <param name="stream">The output stream to which the object's data will be written. The stream must be writable and remain open until the operation completes.</param>
    /// <param name="options">Transfer options that specify the chunk size for the download operation.</param>
    /// <param name="cancellationToken">A token that can be used to cancel the download operation before completion.</param>
    /// <param name="progress">An optional callback that receives progress updates during the download operation. The interval between updates is recommended to not causing performance issue. Set to null to disable progress reporting.</param>
    /// <returns>A task that represents the asynchronous download operation. The task result contains metadata about the downloaded object, including size and last-modified information.</returns>
    /// <exception cref="TorraRixException">Thrown if the download fails due to an error response from the cloud provider.</exception>
    [NotLoggable]
    public async Task<ObjectMetadata> DownloadObjectAsync(
        ICloudAccount account,
        string storageName,
        string key,
        Stream stream,
        TransferOptions options,
        CancellationToken cancellationToken = default,
        IProgress<ITransferProgress> progress = null,
        string id = null,
        string name = null
    )
    {
        try
        {
            options.ValidateProperties();

            // Create Google Cloud Storage client
            StorageClient client = await CreateClient(account);
            DownloadObjectOptions downloadOptions = new DownloadObjectOptions
            {
                ChunkSize = options.ChunkSize
            };
            // Metadata is fetched before the download so that the progress reports can carry a
            // total size. This call does not pass the cancellation token.
            ObjectMetadata metadata = await GetObjectMetadata(account, storageName, key);
            DateTime startTime = DateTime.UtcNow;
            IProgress<IDownloadProgress> downloadProgress = progress == null
                ? null
                : new Progress<IDownloadProgress>(t =>
                    {
                        TimeSpan duration = DateTime.UtcNow - startTime;
                        double speed = 0;
                        if (duration.TotalSeconds > 0 && t.BytesDownloaded > 0)
                        {
                            speed = t.BytesDownloaded / duration.TotalSeconds;
                        }
                        progress.Report(
                            new TransferProgress
                            {
                                Bytes = t.BytesDownloaded,
                                Status = t.Status switch
                                {
                                    DownloadStatus.Downloading => TransferProgressStatus.Transfering,
                                    DownloadStatus.Completed => TransferProgressStatus.Completed,
                                    DownloadStatus.Failed => TransferProgressStatus.Failed,
                                    _ => TransferProgressStatus.NotStarted
                                },
                                Size = metadata.Size,
                                Exception = t.Exception,
                                Speed = speed,
                                Duration = duration
                            }
                        );
                    }
                );

            await client.DownloadObjectAsync(storageName, key, stream, downloadOptions, 
                cancellationToken, downloadProgress);

            // Metadata is fetched a second time after the download. The object may have changed on
            // the server between the two calls.
            return await GetObjectMetadata(account, storageName, key, cancellationToken);

        }
        catch (GoogleApiException e)
        {
            throw CreateException(e);
        }

    }

    /// <summary>
    /// Retrieves a stream containing the contents of an object stored in a cloud storage bucket, optionally limited to a
    /// specific byte range.
    /// </summary>
    /// <param name="cloudAccount">The cloud account credentials and configuration used to access the storage service.</param>
    /// <param name="storageName">The name of the storage bucket containing the object to retrieve.</param>
    /// <param name="key">The key (path) of the object within the storage bucket.</param>
    /// <param name="start">The zero-based byte offset at which to begin reading the object. Use 0 to start from the beginning.</param>
    /// <param name="end">The zero-based byte offset at which to stop reading the object.</param>
    /// <param name="id">An optional client-side identifier for tracking or logging purposes. This value is not used by the underlying storage service and may be null.</param>
    /// <param name="cancellationToken">A token that can be used to observe cancellation requests for the asynchronous operation.</param>
    /// <returns>A stream that provides read access to the requested portion of the object. The caller is responsible for disposing the stream when finished.</returns>
    /// <exception cref="TorraRixException">Thrown if an error occurs while getting the object stream, such as a permission error or network issue.</exception>
    [NotLoggable]
    protected override async Task<Stream> GetObjectStreamAsync(
        ICloudAccount cloudAccount,
        string storageName,
        string key,
        long start,
        long end,
        string id = null,
        CancellationToken cancellationToken = default
    )
    {
        try
        {
            // Create Google Cloud Storage client
            StorageClient client = await CreateClient(cloudAccount);

            ObjectsResource.GetRequest request = client.Service.Objects.Get(storageName, key);

            request.ModifyRequest = req =>
            {
                // The HTTP Range header is inclusive at both ends, so start 0 and end 99 returns
                // 100 bytes.
                req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(start, end);
                // Without alt=media the object's metadata (JSON) comes back instead of its bytes.
                req.RequestUri = new Uri(req.RequestUri + (string.IsNullOrEmpty(req.RequestUri.Query) ? "?" : "&") + "alt=media");
            };

            // The response stream is returned without being buffered. The caller owns it through
            // the wrapper and must dispose it to release the connection.
            Stream stream = await request.ExecuteAsStreamAsync(cancellationToken);

            return new ResponseStreamWrapper(
                    stream
                )
                ;
        }
        catch (GoogleApiException e)
        {
            Logger.LogError("Error in get object stream process. {0}", e);
            throw CreateException(e);
        }
        catch (Exception e)
        {
            Logger.LogError("Error in get object stream process. {0}", e);
            throw new TorraRixException("Error getting object stream.", e);
        }
        
    }
    #endregion

    #region security

    /// <summary>
    /// Generates a pre-signed URL that allows temporary download access to the specified object in cloud storage.
    /// </summary>
    /// <remarks>The URL can be used to download the object without requiring additional authentication for
    /// the duration of its validity. Ensure that the cloud credentials have sufficient permissions to create signed URLs
    /// for the specified storage and key.</remarks>
    /// <param name="cloudAccount">The cloud account credentials and configuration used to access the storage service.</param>
    /// <param name="storageName">The name of the storage bucket containing the object for which to generate a download URL.</param>
    /// <param name="key">The key (path) of the object within the storage bucket.</param>
    /// <param name="expireHours">The duration, in hours, for which the generated download URL will remain valid.</param>
    /// <param name="forceToDownload">true to force the browser to download the file; otherwise, false.</param>
    /// <param name="cancellationToken">A token that can be used to observe cancellation requests for the asynchronous operation.</param>
    /// <param name="id">An optional client-side identifier for tracking or logging purposes. This value is not used by the underlying storage service and may be null.</param>
    /// <returns>A URI that provides temporary download access to the specified object. The URI will expire after the specified duration.</returns>
    [NotLoggable]
    protected override async Task<Uri> GenerateDownloadUri(
        ICloudAccount cloudAccount,
        string storageName,
        string key,
        int expireHours,
        bool forceToDownload,
        CancellationToken cancellationToken = default,
        string id = null
    )
    {
        // The returned client is discarded. The call still checks the credentials and caches a
        // client for this account, and it throws if the credentials do not parse.
        await CreateClient(cloudAccount);

        // Create UrlSigner
        UrlSigner urlSigner = UrlSigner.FromCredential(GoogleCredential.FromJson(cloudAccount.CredentialsData));

        // The download file name is the text after the last "/" in the key. For example,
        // "docs/2024/report.pdf" gives "report.pdf".
        string filename = key.Split('/').Last();

        UrlSigner.RequestTemplate requestTemplate =
            UrlSigner.RequestTemplate.FromBucket(storageName).WithObjectName(key).WithHttpMethod(HttpMethod.Get);

        // The filename is inserted into the quoted header value as it is. A name that contains a
        // quote character ends up inside the header value unchanged.
        if (forceToDownload)
        {
            // Add response header to force download
            requestTemplate = requestTemplate.WithQueryParameters(
                new Dictionary<string, IEnumerable<string>>
                {
                    ["response-content-disposition"] = new[] { $"attachment; filename=\"{filename}\"" }
                }
            );
        }

        // Signing uses the credential's own key, so the credential must be able to sign, as a
        // service-account key can. The expiry is expireHours from the moment of signing.
        return new Uri(await urlSigner.SignAsync(
            requestTemplate, UrlSigner.Options.FromDuration(TimeSpan.FromHours(expireHours))));
    }

    /// <summary>
    /// Generates a pre-signed URI that allows temporary upload access to the specified object in cloud storage.
    /// </summary>
    /// <remarks>The generated URI can be used to upload an object to the specified storage bucket and key
    /// without requiring additional authentication, until it expires. If a content type is specified, it is included as
    /// an upload header.</remarks>
    /// <param name="cloudAccount">The cloud account credentials and configuration used to access the storage service.</param>
    /// <param name="storageName">The name of the storage bucket containing the object for which to generate an upload URI.</param>
    /// <param name="key">The key (path) of the object within the storage bucket.</param>
    /// <param name="expireHours">The duration, in hours, for which the generated signed uri will remain valid.</param>
    /// <param name="contentType">The validated MIME content type for the file to be uploaded. If not provided, the generated URI will not specify a content type.</param>
    /// <param name="cancellationToken">A token that can be used to observe cancellation requests for the asynchronous operation.</param>
    /// <param name="id">An optional client-side identifier for tracking or logging purposes. This value is not used by the underlying storage service and may be null.</param>
    /// <returns>An HTTP upload uri that can be used to upload the specified object. The URI will expire after the specified duration.</returns>
    [NotLoggable]
    protected override async Task<Uri> GenerateUploadUri(
        ICloudAccount cloudAccount,
        string storageName,
        string key,
        int expireHours = 24,
        string contentType = null,
        CancellationToken cancellationToken = default,
        string id = null
    )
    {
        // This call discards its result in the same way as the download signer; it only checks the
        // credentials and caches a client.
        await CreateClient(cloudAccount);

        // Create UrlSigner
        UrlSigner urlSigner = UrlSigner.FromCredential(GoogleCredential.FromJson(cloudAccount.CredentialsData));

        UrlSigner.RequestTemplate requestTemplate = UrlSigner.RequestTemplate
            .FromBucket(storageName)
            .WithObjectName(key)
            .WithHttpMethod(HttpMethod.Put);

        // Add content type header if provided
        if (!String.IsNullOrEmpty(contentType))
        {
            // When a Content-Type is signed, the uploader must send exactly that header, or the
            // signature does not match.
            requestTemplate = requestTemplate.WithContentHeaders(
                new Dictionary<string, IEnumerable<string>>
                {
                    ["Content-Type"] = new[] { contentType }
                }
            );
        }

        return new Uri(await urlSigner.SignAsync(
            requestTemplate, UrlSigner.Options.FromDuration(TimeSpan.FromHours(expireHours))));

    }

    /// <summary>
    /// Retrieves metadata for an object stored in the specified bucket.
    /// </summary>
    /// <param name="account">The cloud account credentials used to access the storage service.</param>
    /// <param name="storageName">The name of the storage bucket containing the object to retrieve.</param>
    /// <param name="key">The key (path) of the object within the storage bucket.</param>
    /// <param name="cancellationToken">A token that can be used to observe cancellation requests for the asynchronous operation.</param>
    /// <param name="id">An optional client-side identifier for tracking or logging purposes. This value is not used by the underlying storage service and may be null.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the object metadata.</returns>
    /// <exception cref="TorraRixSecurityException">The Google Service Account does not have permission to read the object.</exception>
    /// <exception cref="TorraRixNotFoundException">The requested Storage Objects not found.</exception>
    /// <exception cref="TorraRixException">Other error during the process.</exception>
    protected override async Task<ObjectMetadata> GetObjectMetadata(
        ICloudAccount account,
        string storageName,
        string key,
        CancellationToken cancellationToken = default,
        string id = null
    )
    {
        try
        {
            // Create Google Cloud Storage client
            StorageClient client = await CreateClient(account);

            // Check if object exists by getting its metadata
            Object request = await client.GetObjectAsync(
                storageName,
                key,
                new GetObjectOptions
                {
                    Projection = Projection.Full
                },
                cancellationToken
            );

            // A missing size becomes 0 and a missing update time becomes default(DateTime).
            // ObjectId is not set.
            return new ObjectMetadata
            {
                Size = (long) (request.Size.HasValue ? (long?) request.Size.Value : null).GetValueOrDefault(),
                ModifiedDateUtc = request.UpdatedDateTimeOffset.HasValue
                    ? request.UpdatedDateTimeOffset.Value.UtcDateTime
                    : new DateTime()
            };

        }
        catch (GoogleApiException e)
        {
            throw CreateException(e);
        }

    }
    #endregion

    #region GoogleUpdate
    /// <summary>
    /// Deletes the object with the specified key from the given storage bucket using the provided account credentials.
    /// </summary>
    /// <remarks>Authentication, missing object and network errors are propagated as exceptions.</remarks>
    /// <param name="account">The account credentials used to authorize the delete operation. Must have sufficient permissions to delete objects in the specified storage.</param>
    /// <param name="storageName">The name of the storage bucket containing the object to delete.</param>
    /// <param name="key">The key (path) of the object to delete within the specified storage bucket.</param>
    /// <param name="cancellationToken">A token that can be used to observe cancellation requests for the asynchronous operation.</param>
    /// <param name="progress">An optional progress reporter for tracking the status of the delete operation.</param>
    /// <param name="id">An optional client-side identifier for tracking or logging purposes. This value is not used by the underlying storage service and may be null.</param>
    /// <returns>A task that represents the asynchronous delete operation.</returns>
    protected override async Task DeleteObjectAsync(
        ICloudAccount account,
        string storageName,
        string key,
        CancellationToken cancellationToken = default,
        IProgress<ITransferProgress> progress = null,
        string id = null
    )
    {
        try
        {
            // Create Google Cloud Storage client
            StorageClient client = await CreateClient(account);

            // Delete the object — no response body required
            // Pass DeleteObjectOptions only if you need preconditions
            await client.DeleteObjectAsync(storageName, key, null, cancellationToken);
        }
        catch (GoogleApiException e)
        {
            throw CreateException(e);
        }
        catch (Exception e)
        {
            throw new TorraRixException(e.Message, e);
        }

    }

    /// <summary>
    /// Creates a new folder in the specified storage bucket and path, using the provided account credentials.
    /// </summary>
    /// <remarks>The folder is created as an empty object whose name ends with "/".
    /// Folder creation is performed in the specified storage location only if the account has appropriate permissions.
    /// The returned metadata includes an empty folder ID, size (always zero), and the last modified date in
    /// UTC.</remarks>
    /// <param name="account">The account credentials used to authenticate the operation. Must have permission to create folders in the specified storage.</param>
    /// <param name="storageName">The name of the storage bucket where the folder will be created.</param>
    /// <param name="path">The path within the storage bucket where the folder will be created.</param>
    /// <param name="folderName">The name of the folder to create.</param>
    /// <param name="cancellationToken">A token that can be used to cancel the asynchronous operation.</param>
    /// <param name="id">An optional client-side identifier for tracking or logging purposes. This value is not used by the underlying storage service and may be null.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains metadata about the created folder, including its identifier, size, and last modified date in UTC.</returns>
    /// <exception cref="TorraRixSecurityException">The Google Service Account does not have permission to create the folder.</exception>
    /// <exception cref="TorraRixException">Other error during the process.</exception>
    protected override async Task<ObjectMetadata> CreateFolderAsync(
        ICloudAccount account,
        string storageName,
        string path,
        string folderName,
        CancellationToken cancellationToken = default,
        string id = null
    )
    {
        try
        {
            // path is joined as it is, so it must already end with "/" or be empty. For example,
            // "a/" with folder "b" gives "a/b/", while "a" with "b" gives "ab/".
            string newpath = path + folderName + "/";

            // Create Google Cloud Storage client
            StorageClient client = await CreateClient(account);

            // Google Cloud Storage uses "folder/" as object names for folders
            using MemoryStream stream = new MemoryStream();
            // Uploading an empty stream creates a zero-byte marker object. Listing with a
            // delimiter then shows the folder even when it holds no files.
            await client.UploadObjectAsync(
                storageName,
                newpath,
                "application/octet-stream",
                stream,
                null,
                cancellationToken);

            // The returned metadata is built locally and is not read back from the server, so
            // ModifiedDateUtc is the local clock.
            ObjectMetadata metadata = new ObjectMetadata
            {
                ObjectId = "",
                Size = 0,
                ModifiedDateUtc = DateTime.UtcNow
            };

            return metadata;

        }
        catch (GoogleApiException e)
        {
            throw CreateException(e);
        }
        catch (Exception e)
        {
            throw new TorraRixException(e.Message, e);
        }

    }
    #endregion

    /// <summary>
    /// Retrieves the geographical region in which the specified storage bucket is hosted.
    /// </summary>
    /// <remarks>For Google Cloud Storage the region is not resolved and an empty string is returned.</remarks>
    /// <param name="account">The cloud account credentials used to access the storage provider.</param>
    /// <param name="storageName">The name of the storage bucket whose region information is being requested.</param>
    /// <returns>A task that represents the asynchronous operation. The task result is always an empty string.</returns>
    protected override async Task<string> GetRegion(ICloudAccount account, string storageName)
    {
        // Task.Run is only used to produce a completed task. Google buckets are not asked for
        // their region.
        return await Task.Run(() => "");
    }

    #region ICloudProviderTransferService

    /// <summary>
    /// Copies an object from one storage location to another using the specified account and transfer options, with
    /// optional progress reporting and cancellation support.
    /// </summary>
    /// <remarks>If progress reporting is required, provide a non-null implementation of IProgress to receive
    /// updates during the transfer. Keys ending with "/" are copied as folders. The method can be canceled using
    /// the provided CancellationToken.</remarks>
    /// <param name="account">The cloud account credentials used to authorize the copy operation. Cannot be null.</param>
    /// <param name="sourceBucket">The name of the bucket containing the source object to copy. Cannot be null or empty.</param>
    /// <param name="sourceKey">The key (path) of the source object within the source bucket. Cannot be null or empty.</param>
    /// <param name="destBucket">The name of the destination bucket where the object will be copied. Cannot be null or empty.</param>
    /// <param name="destKey">The key (path) for the destination object within the destination bucket. Cannot be null or empty.</param>
    /// <param name="options">Options that control transfer behavior, such as the number of concurrent operations for folder copies. Cannot be null.</param>
    /// <param name="cancellationToken">A token that can be used to cancel the operation before it completes.</param>
    /// <param name="progress">An optional callback to receive progress updates during the transfer operation. Set to null to disable progress reporting.</param>
    /// <returns>A task that represents the asynchronous copy operation. The task result is an empty metadata instance.</returns>
    public override async Task<ObjectMetadata> CopyObjectAsync(
        ICloudAccount account,
        string sourceBucket,
        string sourceKey,
        string destBucket,
        string destKey,
        TransferOptions options,
        CancellationToken cancellationToken = default,
        IProgress<ITransferProgress> progress = null,
        string id = null,
        string name = null,
        string destId = null
    )
    {
        try
        {
            options.ValidateProperties();

            // Check if source is a folder
            if (sourceKey != null && sourceKey.EndsWith("/"))
            {
                await CopyFolderAsync(account, sourceBucket, sourceKey, destBucket, destKey, options, 
                    cancellationToken, progress, id);

                return new ObjectMetadata();
            }

            // Create Google Cloud Storage client
            StorageClient client = await CreateClient(account);

            // Get source object metadata for progress reporting
            ObjectMetadata sourceMetadata = await GetObjectMetadata(account, sourceBucket, sourceKey, cancellationToken, id);

            // The size comes from a separate metadata request made before the copy, so it reflects
            // the object as it was before the server-side copy ran.
            long objectSize = sourceMetadata.Size;
            DateTime startTime = DateTime.UtcNow;

            // Report initial progress (0%)
            progress?.Report(
                new TransferProgress
                {
                    TransferId = id,
                    Bytes = 0,
                    Size = objectSize,
                    Status = TransferProgressStatus.Starting,
                    Speed = 0,
                    Duration = TimeSpan.Zero,
                    StartTimeUtc = startTime,
                    ProgressTimeUtc = startTime
                }
            );

            // Single server-side copy call
            await client.CopyObjectAsync(
                sourceBucket,
                sourceKey,
                destBucket,
                destKey,
                null,
                cancellationToken
            );

            // The copy happens on the server, so there are no intermediate reports, only a
            // Starting report and a Completed report. Speed is the object size divided by the wall
            // time of the copy call.
            DateTime endTime = DateTime.UtcNow;
            TimeSpan duration = endTime - startTime;
            double speed = duration.TotalSeconds > 0 && objectSize > 0
                ? objectSize / duration.TotalSeconds
                : 0;

            // Report completion (100%)
            progress?.Report(
                new TransferProgress
                {
                    TransferId = id,
                    Bytes = objectSize,
                    Size = objectSize,
                    Status = TransferProgressStatus.Completed,
                    Speed = speed,
                    Duration = duration,
                    StartTimeUtc = startTime,
                    ProgressTimeUtc = endTime
                }
            );

            // An empty metadata instance is returned, not the destination object's metadata.
            return new ObjectMetadata();
        }
        catch (GoogleApiException e)
        {
            throw CreateException(e);
        }
        catch (TorraRixException)
        {
            // Re-throw TorraRixException without wrapping (e.g., DataConflictException)
            throw;
        }
        catch (Exception e)
        {
            throw new TorraRixException(
                $"Error copying object from {sourceBucket}/{sourceKey} to {destBucket}/{destKey}",
                e
            );
        }

    }

    /// <summary>
    /// Moves an object from one storage location to another using the specified account credentials and transfer options.
    /// </summary>
    /// <remarks>This method performs an asynchronous move operation by copying the object to the destination and 
    /// then deleting it from the source. If cancellation or progress reporting is required, provide the corresponding 
    /// parameters.</remarks>
    /// <param name="account">The cloud account credentials used to authorize the move operation. Cannot be null.</param>
    /// <param name="sourceBucket">The name of the source storage bucket containing the object to move. Cannot be null or empty.</param>
    /// <param name="sourceKey">The key (path) of the object within the source bucket. Cannot be null or empty.</param>
    /// <param name="destBucket">The name of the destination storage bucket to which the object will be moved. Cannot be null or empty.</param>
    /// <param name="destKey">The key (path) under which the object will be stored in the destination bucket. Cannot be null or empty.</param>
    /// <param name="options">Options that control transfer behavior, such as the number of concurrent operations for folder moves. Cannot be null.</param>
    /// <param name="cancellationToken">A token that can be used to cancel the move operation before it completes.</param>
    /// <param name="progress">An optional progress reporter that receives updates about the transfer operation. Can be null if progress reporting is not required.</param>
    /// <returns>A task that represents the asynchronous move operation.</returns>
    public override async Task MoveObjectAsync(
        ICloudAccount account,
        string sourceBucket,
        string sourceKey,
        string destBucket,
        string destKey,
        TransferOptions options,
        CancellationToken cancellationToken = default,
        IProgress<ITransferProgress> progress = null,
        string id = null,
        string name = null,
        string destId = null
    )
    {
        try
        {
            options.ValidateProperties();

            // Check if source is a folder
            if (sourceKey != null && sourceKey.EndsWith("/"))
            {
                await MoveFolderAsync(account, sourceBucket, sourceKey, destBucket, destKey, options, cancellationToken, progress, id);
                return;
            }

            // Single file move: Copy then Delete
            await CopyObjectAsync(account, sourceBucket, sourceKey, destBucket, destKey, options, 
                cancellationToken, progress,id,name);
            // The delete runs only after CopyObjectAsync has returned successfully. If the delete
            // fails, both the source and the destination remain.
            await DeleteObjectAsync(account, sourceBucket, sourceKey, cancellationToken, id: id);

        }
        catch (GoogleApiException e)
        {
            throw CreateException(e);
        }
        catch (TorraRixException)
        {
            // Re-throw TorraRixException without wrapping (e.g., DataConflictException)
            throw;
        }
        catch (Exception e)
        {
            throw new TorraRixException(
                $"Error moving object from {sourceBucket}/{sourceKey} to {destBucket}/{destKey}",
                e
            );
        }

    }

    /// <summary>
    /// Recursively copies all objects under a source folder (prefix) to a destination folder (prefix) using concurrent batch operations.
    /// Preserves folder hierarchy. Supports cooperative cancellation.
    /// </summary>
    private async Task CopyFolderAsync(
        ICloudAccount account,
        string sourceBucket,
        string sourceKey,
        string destBucket,
        string destKey,
        TransferOptions options,
        CancellationToken cancellationToken,
        IProgress<ITransferProgress> progress,
        string id
    )
    {
        // Create Google Cloud Storage client
        StorageClient client = await CreateClient(account);

        // Ensure destination key ends with "/" for folder representation
        if (!destKey.EndsWith("/"))
        {
            // Appending "/" keeps the relative names separated. For example, destKey "b" with
            // source object "a/x" under sourceKey "a/" becomes "b/x", not "bx".
            destKey += "/";
        }

        // Collect all objects under the source prefix
        List<Object> objectsToCopy = new List<Object>();
        long totalSize = 0;

        // Every object under the prefix is collected before any copy begins, so objects added
        // while the copy runs are not included. This includes the folder marker object, whose
        // relative path is empty, so it is copied to destKey itself.
        await foreach (var obj in client.ListObjectsAsync(sourceBucket, sourceKey).WithCancellation(cancellationToken))
        {
            objectsToCopy.Add(obj);
            totalSize += (long)(obj.Size ?? 0);
        }

        // A prefix with no objects at all, not even a marker object, is reported as not found and
        // nothing is copied.
        if (objectsToCopy.Count == 0)
        {
            throw new TorraRixNotFoundException("Source folder not found: " + sourceKey, "NOT_FOUND");
        }

        DateTime startTime = DateTime.UtcNow;
        long bytesTransferred = 0;
        object progressLock = new object();

        // Report initial progress
        progress?.Report(
            new TransferProgress
            {
                TransferId = id,
                Bytes = 0,
                Size = totalSize,
                Status = TransferProgressStatus.Starting,
                Speed = 0,
                Duration = TimeSpan.Zero,
                StartTimeUtc = startTime,
                ProgressTimeUtc = startTime
            }
        );

        // Use semaphore to control concurrency
        SemaphoreSlim semaphore = new SemaphoreSlim((int)options.ConcurrentChunks);
        List<Task> tasks = new List<Task>();
        List<Exception> failures = new List<Exception>();
        object failuresLock = new object();

        foreach (Object obj in objectsToCopy)
        {
            // The wait happens before each task is started, so at most ConcurrentChunks copies are
            // in flight. If cancellation is triggered here, the loop exits and leaves tasks
            // already started running unobserved.
            await semaphore.WaitAsync(cancellationToken);

            Task copyTask = Task.Run(async () =>
                {
                    try
                    {
                        // Calculate destination path
                        string relativePath = obj.Name.Substring(sourceKey.Length);
                        string destObjectKey = destKey + relativePath;

                        long objectSize = (long)(obj.Size ?? 0);

                        // Copy the object
                        await client.CopyObjectAsync(sourceBucket, obj.Name, destBucket, destObjectKey, null,
                            cancellationToken);

                        // Update progress
                        long transferred;
                        // Several tasks add to the running total at the same time, so the add and
                        // the read happen under one lock. Each report then carries a total that no
                        // other task changed midway.
                        lock (progressLock)
                        {
                            bytesTransferred += objectSize;
                            transferred = bytesTransferred;
                        }

                        if (progress != null)
                        {
                            DateTime now = DateTime.UtcNow;
                            TimeSpan elapsed = now - startTime;
                            double speed = elapsed.TotalSeconds > 0 && transferred > 0
                                ? transferred / elapsed.TotalSeconds
                                : 0;

                            // Reports can be delivered out of order, because tasks complete in any
                            // order and Progress<T> posts each report separately.
                            progress.Report(
                                new TransferProgress
                                {
                                    TransferId = id,
                                    Bytes = transferred,
                                    Size = totalSize,
                                    Status = TransferProgressStatus.Transfering,
                                    Speed = speed,
                                    Duration = elapsed,
                                    StartTimeUtc = startTime,
                                    ProgressTimeUtc = now
                                }
                            );
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed copy is recorded and the other copies go on. All failures are
                        // raised together once every task has ended.
                        lock (failuresLock)
                        {
                            failures.Add(ex);
                        }

                        Logger.LogError("Failed to copy object " + obj.Name + ": " + ex.Message);
                    }
                    finally
                    {
                        // The release is in finally so that a failing copy never permanently uses
                        // up a concurrency slot.
                        semaphore.Release();
                    }
                }, cancellationToken
            );

            tasks.Add(copyTask);
        }

        // Wait for all copy operations to complete
        await Task.WhenAll(tasks);

        // Check if any copies failed
        if (failures.Count > 0)
        {
            // Objects that were copied before a failure stay at the destination; nothing is rolled
            // back.
            throw new TorraRixException(
                $"Failed to copy {failures.Count} of {objectsToCopy.Count} objects under {sourceBucket}/{sourceKey}",
                new AggregateException(failures)
            );
        }

        // Report completion
        DateTime endTime = DateTime.UtcNow;
        TimeSpan duration = endTime - startTime;
        // The final speed uses totalSize over the total elapsed time, matching the Completed
        // report, which sets Bytes to totalSize.
        double finalSpeed = duration.TotalSeconds > 0 && totalSize > 0
            ? totalSize / duration.TotalSeconds
            : 0;

        progress?.Report(
            new TransferProgress
            {
                TransferId = id,
                Bytes = totalSize,
                Size = totalSize,
                Status = TransferProgressStatus.Completed,
                Speed = finalSpeed,
                Duration = duration,
                StartTimeUtc = startTime,
                ProgressTimeUtc = endTime
            }
        );
    }

    /// <summary>
    /// Recursively moves all objects under a source folder (prefix) to a destination folder (prefix).
    /// Uses copy-all-then-delete-all strategy for safety. Supports cooperative cancellation.
    /// </summary>
    private async Task MoveFolderAsync(
        ICloudAccount account,
        string sourceBucket,
        string sourceKey,
        string destBucket,
        string destKey,
        TransferOptions options,
        CancellationToken cancellationToken,
        IProgress<ITransferProgress> progress,
        string id
    )
    {
        // Create Google Cloud Storage client
        StorageClient client = await CreateClient(account);

        // First, collect list of objects to delete after copy
        List<Object> objectsToDelete = new List<Object>();

        // The source is listed separately from the listing inside CopyFolderAsync. An object added
        // between the two listings is deleted without having been copied.
        await foreach (var obj in client.ListObjectsAsync(sourceBucket, sourceKey)
                           .WithCancellation(cancellationToken))
        {
            objectsToDelete.Add(obj);
        }

        // Phase 1: Copy all objects to destination
        await CopyFolderAsync(account, sourceBucket, sourceKey, destBucket, destKey, options, cancellationToken
            , progress, id);

        // Phase 2: Delete all copied objects from source
        SemaphoreSlim semaphore = new SemaphoreSlim((int)options.ConcurrentChunks);
        List<Task> deleteTasks = new List<Task>();
        List<Exception> failures = new List<Exception>();
        object failuresLock = new object();

        // Deletes start only after CopyFolderAsync has returned with no failures. A copy failure
        // throws before any source object is removed.
        foreach (Object obj in objectsToDelete)
        {
            // The semaphore caps concurrent deletes at ConcurrentChunks, as in the copy phase.
            await semaphore.WaitAsync(cancellationToken);

            Task deleteTask = Task.Run(async () =>
                {
                    try
                    {
                        // Delete the object
                        await client.DeleteObjectAsync(sourceBucket, obj.Name, null, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        // A failed delete is recorded and the remaining deletes go on. Objects
                        // that could not be deleted then exist at both the source and the
                        // destination.
                        lock (failuresLock)
                        {
                            failures.Add(ex);
                        }

                        Logger.LogError("Failed to delete source object " + obj.Name + " after move: " + ex.Message);
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }, cancellationToken
            );

            deleteTasks.Add(deleteTask);
        }

        // Wait for all delete operations to complete
        await Task.WhenAll(deleteTasks);

        // Check if any deletes failed
        if (failures.Count > 0)
        {
            throw new TorraRixException(
                $"Move copy phase succeeded but failed to delete {failures.Count} of {objectsToDelete.Count} source objects under {sourceBucket}/{sourceKey}",
                new AggregateException(failures)
            );
        }
    }

    #endregion

    #region helper methods

    /// <summary>
    /// Dispose Google storage
    /// </summary>
    protected override void DisposeProvider()
    {
        // The client is disposed and both cache fields are cleared before the semaphore is
        // disposed. Any CreateClient call after this point fails when it waits on the disposed
        // semaphore.
        _cachedClient?.Dispose();
        _cachedClient = null;
        _cachedAccount = null;
        _clientLock?.Dispose();
    }

        /// <summary>
        /// Creates a new Google Cloud Storage client using the provided cloud account credentials.
        /// Uses a cached client instance for improved performance across repeated operations.
        /// </summary>
        /// <remarks>If the caller is unfamiliar with the Google.Cloud.Storage.V1 StorageClient, please see https://cloud.google.com/storage/docs/reference/libraries#client-libraries-usage-dotnet for more information.</remarks>
        /// <param name="account">The cloud account containing credentials required to authenticate with Google Cloud Storage. Cannot be null and must have valid credentials.</param>
        /// <returns>A task that returns a StorageClient instance configured with the specified account's credentials. The client can be used to interact with Google Cloud Storage services.</returns>
    private async Task<StorageClient> CreateClient(ICloudAccount account)
    {
        // One semaphore guards the cached client and account, so concurrent callers never build
        // two clients or dispose one that another caller just received. The wait takes no
        // cancellation token, so a caller cannot abandon it.
        await _clientLock.WaitAsync();
        try
        {
            // Return cached client if account hasn't changed
            if (_cachedClient != null && ReferenceEquals(_cachedAccount, account))
            {
                return _cachedClient;
            }

            // Dispose old client if it exists and is different
            if (_cachedClient != null)
            {
                // Replacing the cached client disposes the old one. A caller that received it
                // earlier and is still using it, such as a folder copy still running, is then left
                // holding a disposed client.
                _cachedClient.Dispose();
                _cachedClient = null;
            }

            // Create new client
            // GOOGLE_STORAGE_URL (the JSON API base, ".../storage/v1/") points the client at another host.
            _cachedClient = await new StorageClientBuilder
            {
                Credential = GoogleCredential.FromJson(account.CredentialsData),
                BaseUri = Environment.GetEnvironmentVariable("GOOGLE_STORAGE_URL") is { Length: > 0 } baseUri ? baseUri : null
            }.BuildAsync();

            // The account is recorded only after CreateAsync succeeds. If creation throws, the
            // cache stays empty and the next call tries again.
            _cachedAccount = account;
            return _cachedClient;
        }
        finally
        {
            _clientLock.Release();
        }
    }

    /// <summary>
    /// Create a google exception
    /// </summary>
    /// <param name="ex">Original exception</param>
    /// <returns>Nicer exception</returns>
    internal Exception CreateException(GoogleApiException ex)
    {
        // Both 401 and 403 map to the security exception with code "ACCESS". The message from the
        // API error body is used when there is one.
        if (ex.HttpStatusCode == HttpStatusCode.Forbidden || ex.HttpStatusCode == HttpStatusCode.Unauthorized)
        {
            return new TorraRixSecurityException(
                "Access denied: " + (ex.Error?.Message ?? ex.Message)
                , ex, "ACCESS"
            );
        }

        // A 404 maps to not-found for buckets as well as objects, even though the message always
        // says "Object".
        if (ex.HttpStatusCode == HttpStatusCode.NotFound)
        {
            return new TorraRixNotFoundException(
                "Object not found: " + (ex.Error?.Message ?? ex.Message)
                , ex, "NOT_FOUND"
            );
        }

        // Any other status becomes a generic TorraRixException whose message ends in the API
        // error code, or ends empty after ": " when there is no error body.
        return new TorraRixException($"{ex.Message}: {ex.Error?.Code}", ex);
    }
    #endregion
}
