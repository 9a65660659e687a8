using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using TorraRix.Cloud.Providers.AWS;
using TorraRix.Cloud.Transfer;
using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Security;
using Microsoft.Extensions.Logging;
using SignatureVersion = TorraRix.Entities.SignatureVersion;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace TorraRix.Cloud.Providers.GenericS3;

/// <summary>
///     Generic S3 Compatible Cloud Service - Uses AWS SDK S3 operations with configurable options
/// </summary>
public class GenericS3CloudProviderService : AWSCloudProviderService, IGenericS3CloudProviderService
{
    private readonly GenericS3CloudProviderServiceOptions options;

    /// <summary>
    ///     Constructor of GenericS3 Compatible Cloud Service
    /// </summary>
    /// <param name="loggerFactory">Logger Factory</param>
    public GenericS3CloudProviderService(ILoggerFactory loggerFactory)
        : this(new GenericS3CloudProviderServiceOptions(), loggerFactory) { }

    /// <summary>
    ///     Constructor of GenericS3 Compatible Cloud Service with options
    /// </summary>
    /// <param name="options">Service options</param>
    /// <param name="loggerFactory">Logger Factory</param>
    public GenericS3CloudProviderService(GenericS3CloudProviderServiceOptions options, ILoggerFactory loggerFactory)
        : this(options, null, loggerFactory) { }

    /// <summary>
    ///     Constructor of GenericS3 Compatible Cloud Service
    /// </summary>
    /// <param name="options">options</param>
    /// <param name="user">User Provider</param>
    /// <param name="loggerFactory">Logger Factory</param>
    public GenericS3CloudProviderService(GenericS3CloudProviderServiceOptions options, IUserProvider? user,
        ILoggerFactory loggerFactory) : base(options, user, loggerFactory) {
        this.options = options ?? new GenericS3CloudProviderServiceOptions();
    }

    /// <summary>
    ///     Gets options that are used to configure client.
    /// </summary>
    public override GenericS3CloudProviderServiceOptions Options => options;

    // BROWSING OPERATIONS 

    /// <summary>
    ///     Dispose Cloud Provider
    /// </summary>
    protected override void DisposeProvider() {
        // Method body intentionally left empty as there are no resources to dispose.
    }

    /// <summary>
    ///     Get Region of Storage
    /// </summary>
    /// <param name="account">Cloud account</param>
    /// <param name="bucketName">Storage Name</param>
    /// <returns>Region name</returns>
    /// <exception cref="TorraRixException">TorraRix Exception</exception>
    protected override async Task<string> GetRegion(ICloudAccount account, string bucketName) {
        try {
            // Region doesn't apply in Generic S3 compatible services, so empty
            await Task.CompletedTask;
            return string.Empty;
        }
        catch (Exception ex) {
            throw new TorraRixValidationException("Error getting region.", ex, "DEFAULT");
        }
    }

    // PRE-SIGNED URL OPERATIONS 
    
    /// <summary>
    ///     Generate Download Url
    /// </summary>
    /// <param name="cloudAccount">Cloud account</param>
    /// <param name="storageName">Storage Name</param>
    /// <param name="key">Path of Object in storage</param>
    /// <param name="expireHours">Url expire time in hour</param>
    /// <param name="forceToDownload">force to download</param>
    /// <param name="cancellationToken">Cancellation Token</param>
    /// <param name="id">ID of Object for consumer side</param>
    /// <returns>Url</returns>
    protected override async Task<Uri> GenerateDownloadUri(ICloudAccount cloudAccount, string storageName, string key,
        int expireHours, bool forceToDownload, CancellationToken cancellationToken = default, string? id = null) {
        try {
            // Create the client directly with any needed options, here with default options
            using var client = await CreateClient(cloudAccount, storageName);
            
            var fileName = key.Split('/').Last();

            var request = new GetPreSignedUrlRequest {
                BucketName = storageName,
                Key = key,
                Verb = HttpVerb.GET,
                Expires = DateTime.UtcNow.AddHours(expireHours),
                Protocol = SignedLinkProtocol(client)
            };
            
            // Handle response content disposition for forcing download
            if (forceToDownload) {
                if (string.IsNullOrEmpty(cloudAccount.ServiceUrl) || !cloudAccount.ServiceUrl.Contains("object-matrix.com")) {
                    // Standard S3: Use ResponseHeaderOverrides which AWS SDK handles correctly
                    request.ResponseHeaderOverrides = new ResponseHeaderOverrides {
                        ContentDisposition = $"attachment; filename=\"{fileName}\""
                    };
                }
                // For Object Matrix: Skip ResponseHeaderOverrides because of "+" encoding bug in AWS SDK URL construction
            }

            var url = client.GetPreSignedURL(request);
            return new Uri(url);
        }
        catch (Exception ex) {
            Logger.LogError("Error in generate download url.{0}", ex);
            throw ex is TorraRixException torraRixException
                ? torraRixException
                : new TorraRixException("Error in generate download url.", ex, TorraRixExceptionLevel.System);
        }
    }

    /// <summary>
    ///      Generate Upload Url
    /// </summary>
    /// <param name="cloudAccount">Cloud account</param>
    /// <param name="storageName">Storage Name</param>
    /// <param name="key">Path of Object in storage</param>
    /// <param name="expireHours">Url expire time in hour</param>
    /// <param name="contentType">Content Type of File</param>
    /// <param name="cancellationToken">Cancellation Token</param>
    /// <param name="id">ID of Object for provider side</param>
    /// <returns>Url</returns>
    protected override async Task<Uri> GenerateUploadUri(ICloudAccount cloudAccount, string storageName, string key,
        int expireHours = 24, string? contentType = null, CancellationToken cancellationToken = default, string? id = null) {
        try {
            // Create the client directly with any needed options, here with default options
            using var client = await CreateClient(cloudAccount, storageName);

            var request = new GetPreSignedUrlRequest {
                BucketName = storageName,
                Key = key,
                Verb = HttpVerb.PUT,
                Expires = DateTime.UtcNow.AddHours(expireHours),
                Protocol = SignedLinkProtocol(client)
            };

            // Set content type if provided
            if (!string.IsNullOrEmpty(contentType)) {
                request.ContentType = contentType;
            }

            var url = client.GetPreSignedURL(request);
            return new Uri(url);
        } catch (Exception ex) {
            Logger.LogError("Error in generate upload url.{0}", ex);
            throw ex is TorraRixException torraRixException
                ? torraRixException
                : new TorraRixException("Error in generate upload url.", ex, TorraRixExceptionLevel.System);
        }
    }
    
    /// <summary>
    /// Generate signature v2 url
    /// </summary>
    /// <param name="cloudAccount">Cloud account</param>
    /// <param name="storageName">Storage Name</param>
    /// <param name="key">Path of Object in storage</param>
    /// <param name="expireHours">Url expire time in hour</param>
    /// <param name="forceToDownload">force to download</param>
    /// <returns>Url</returns>
    private async Task<Uri> GenerateSignatureV2Url(ICloudAccount cloudAccount, string storageName, string key, int expireHours, bool forceToDownload)
    {
        try
        {
            var awsAccessKey = cloudAccount.AccessKey;
            var awsSecretKey = cloudAccount.SecretKey;

            // Calculate expiry time in Unix timestamp
            var expiryTime = (long)(DateTime.UtcNow.AddHours(expireHours) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

            // Build basic parameters
            var parameters = new Dictionary<string, string>
            {
                ["AWSAccessKeyId"] = awsAccessKey,
                ["Expires"] = expiryTime.ToString()
            };

            // Handle forced download
            if (forceToDownload)
            {
                var fileName = key.Split('/').Last();
                parameters["response-content-disposition"] = $"attachment; filename=\"{fileName}\"";
            }

            // Generate signature string
            // Important: Extract and preserve the path portion of the key exactly as is
            var encodedKey = EncodeKeyForStringToSign(key);
            var canonicalResource = $"/{storageName}/{encodedKey}";
            
            // Build string to sign
            var stringToSignBuilder = new StringBuilder();
            stringToSignBuilder.Append("GET\n\n\n");
            stringToSignBuilder.Append(expiryTime);
            stringToSignBuilder.Append("\n");
            stringToSignBuilder.Append(canonicalResource);

            // Add forced download parameter to string to sign
            if (parameters.ContainsKey("response-content-disposition"))
            {
                // Only add response-* parameters in signature
                stringToSignBuilder.Append("?response-content-disposition=");
                stringToSignBuilder.Append(parameters["response-content-disposition"]);
            }

            var stringToSign = stringToSignBuilder.ToString();

            Logger.LogDebug("String to sign: " + stringToSign);

            // Calculate signature using HMAC SHA1
            string signature;
            using (var hmac = new System.Security.Cryptography.HMACSHA1(Encoding.UTF8.GetBytes(awsSecretKey)))
            {
                // String to sign must be UTF8 encoded ONLY, not URL encoded
                var stringToSignBytes = Encoding.UTF8.GetBytes(stringToSign);
                var hashBytes = hmac.ComputeHash(stringToSignBytes);
                // Base64 encoding is part of signature computation, not URL encoding
                // Only EscapeDataString() is used for actual parameter values
                signature = Convert.ToBase64String(hashBytes);
            }

            // Add signature parameter
            parameters["Signature"] = signature;

            // Build final URL
            var serviceHost = ExtractHostFromServiceUrl(cloudAccount.ServiceUrl);
            var encodedKeyForUrl = EncodeKeyForUrl(key);
            var baseUrl = $"https://{serviceHost}/{storageName}/{encodedKeyForUrl}";

            // Encode query parameters
            var queryString = string.Join("&", parameters.Select(p =>
                p.Key + "=" + Uri.EscapeDataString(p.Value)));

            var finalUrl = baseUrl + "?" + queryString;

            Logger.LogInformation("Generated S3 presigned URL: " + baseUrl);

            await Task.CompletedTask;
            return new Uri(finalUrl);
        }
        catch (Exception ex)
        {
            Logger.LogError("Error generating S3 presigned URL: " + ex.Message);
            throw new TorraRixException("Error generating S3 presigned URL", ex, TorraRixExceptionLevel.System);
        }
    }

    /// <summary>
    /// Encode key for string to sign (preserves forward slashes)
    /// </summary>
    /// <param name="key">Object key</param>
    /// <returns>Encoded key</returns>
    private string EncodeKeyForStringToSign(string key)
    {
        // Format in string to sign: /storageName/key
        // Key should be encoded but forward slashes should remain as forward slashes
        var pathSegments = key.Split('/');
        for (int i = 0; i < pathSegments.Length; i++)
        {
            pathSegments[i] = Uri.EscapeDataString(pathSegments[i]);
        }
        return string.Join("/", pathSegments);
    }
    
    private string EncodeKeyForUrl(string key)
    {
        var pathSegments = key.Split('/');
        for (int i = 0; i < pathSegments.Length; i++)
        {
            pathSegments[i] = Uri.EscapeDataString(pathSegments[i]);
        }
        return string.Join("/", pathSegments);
    }
    
    /// <summary>
    /// Extract host from service URL
    /// </summary>
    private string ExtractHostFromServiceUrl(string serviceUrl)
    {
        if (string.IsNullOrEmpty(serviceUrl))
            return string.Empty;

        var uri = new Uri(serviceUrl);
        return uri.Host;
    }

    private S3GenericOptions GetS3Options(ICloudAccount account)
    {
        S3GenericOptions s3Options;

        // Parse CredentialsData
        if (!string.IsNullOrEmpty(account.CredentialsData) && !account.InternalStorage)
        {
            try
            {
                s3Options = System.Text.Json.JsonSerializer.Deserialize<S3GenericOptions>(account.CredentialsData, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
            }
            catch
            {
                // Fallback to defaults if deserialization fails
                s3Options = new S3GenericOptions
                {
                    AddressingModel = AddressingModel.PathStyle,
                    SignatureVersion = SignatureVersion.Version4,
                    Ssl = true,
                    LocalNetwork = false,
                    DisableSslCertificateValidation = false
                };
            }
        }
        else
        {
            // Use defaults for legacy accounts
            s3Options = new S3GenericOptions
            {
                AddressingModel = AddressingModel.PathStyle,
                SignatureVersion = SignatureVersion.Version4,
                Ssl = true,
                LocalNetwork = false,
                DisableSslCertificateValidation = false
            };
        }

        // Determine SSL based on ServiceUrl protocol (override options if URL specifies)
        if (!string.IsNullOrEmpty(account.ServiceUrl))
        {
            var uri = new Uri(account.ServiceUrl);
            s3Options.Ssl = uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase);
        }

        return s3Options;
    }

    private string ComputeSHA256Hash(string data)
    {
        using (var sha256 = SHA256.Create())
        {
            var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(data));
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }
    }

    private byte[] ComputeHMACSHA256(byte[] key, byte[] data)
    {
        using (var hmac = new HMACSHA256(key))
        {
            return hmac.ComputeHash(data);
        }
    }



    // API OPERATIONS

    /// <summary>
    ///     Create Client of Cloud Vendor Storage Service
    /// </summary>
    /// <param name="account">Cloud account</param>
    /// <param name="bucketName">Storage Name</param>
    /// <param name="retryCount">Retry Count</param>
    /// <returns>Client of storage provider</returns>
    /// <exception cref="TorraRixException">TorraRix Exception</exception>
    protected override async Task<AmazonS3Client> CreateClient(ICloudAccount account, string? bucketName = null, int retryCount = 3) {
        var url = account.ServiceUrl;
        // Parse CredentialsData
        S3GenericOptions s3Options;
        if (!string.IsNullOrEmpty(account.CredentialsData) && !account.InternalStorage)
        {
            var jsonOptions = new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PropertyNamingPolicy = null
            };
            try
            {
                s3Options = System.Text.Json.JsonSerializer.Deserialize<S3GenericOptions>(account.CredentialsData, jsonOptions)!;
            }
            catch
            {
                s3Options = new S3GenericOptions
                {
                    AddressingModel = AddressingModel.PathStyle,
                    SignatureVersion = SignatureVersion.Version4,
                    Ssl = true,
                    LocalNetwork = false,
                    DisableSslCertificateValidation = false
                };
            }
        }
        else
        {
            s3Options = new S3GenericOptions
            {
                AddressingModel = AddressingModel.PathStyle,
                SignatureVersion = SignatureVersion.Version4,
                Ssl = true,
                LocalNetwork = false,
                DisableSslCertificateValidation = false
            };
        }

        await Task.CompletedTask;

        // Configure client based on S3 options
        var s3Config = new AmazonS3Config
        {
            ServiceURL = url,
            ForcePathStyle = s3Options.AddressingModel == AddressingModel.PathStyle, // Configure addressing model
            UseHttp = !s3Options.Ssl, // For non-SSL connections
            SignatureMethod = s3Options.SignatureVersion == SignatureVersion.Version4
                ? Amazon.Runtime.SigningAlgorithm.HmacSHA256 // S3 Signature V4 uses HMAC-SHA256
                : Amazon.Runtime.SigningAlgorithm.HmacSHA1,  // S3 Signature V2 uses HMAC-SHA1
            RetryMode = RequestRetryMode.Standard,
            MaxErrorRetry = retryCount
        };

        if (s3Options.DisableSslCertificateValidation) {
            // Create custom HttpClient that bypasses SSL certificate validation
            var customHttpClient = new HttpClientHandler {
                ServerCertificateCustomValidationCallback = (message, cert, chain, sslPolicyErrors) => true
            };

            var factory = new CustomHttpClientFactory(customHttpClient);
            s3Config.HttpClientFactory = factory;
        }

        return new AmazonS3Client(account.AccessKey, account.SecretKey, s3Config);
    }

    /// <summary>
    ///     Get Object stream of file in storage
    /// </summary>
    /// <param name="cloudAccount">Cloud account</param>
    /// <param name="storageName">Storage Name</param>
    /// <param name="key">Path of Object in Storage</param>
    /// <param name="start">Start of Range to get</param>
    /// <param name="end">End of Range that want to get</param>
    /// <param name="id">ID of Object for provider side</param>
    /// <param name="cancellationToken">Cancellation Token</param>
    /// <returns>Stream of File</returns>
    protected override async Task<Stream> GetObjectStreamAsync(ICloudAccount cloudAccount, string storageName, string key, long start, long end, string? id = null, CancellationToken cancellationToken = default) {
        try {
            Logger.LogDebug("GetObjectStreamAsync called for key '{Key}' in storage '{StorageName}': range {Start}-{End}", key, storageName, start, end);

            // Validate input parameters
            if (start < 0) {
                Logger.LogError("Invalid start position {Start} for key '{Key}': cannot be negative", start, key);
                throw new TorraRixValidationException("Start position cannot be negative.", "DOWNLOAD_OBJECT");
            }

            if (end < start) {
                Logger.LogError("Invalid range for key '{Key}': end position {End} is less than start position {Start}", key, end, start);
                throw new TorraRixValidationException("End position cannot be less than start position.", "DOWNLOAD_OBJECT");
            }

            // Get object metadata to check file size
            var objectMetadata = await GetObjectMetadata(cloudAccount, storageName, key, cancellationToken, id);
            Logger.LogDebug("Object metadata for key '{Key}': file size {FileSize} bytes, requested range {Start}-{End}", key, objectMetadata.Size, start, end);

            // Handle empty files
            if (objectMetadata.Size == 0) {
                Logger.LogInformation("Empty file detected for key '{Key}'. Returning empty stream.", key);
                return new MemoryStream();
            }

            // Handle case where start is beyond file end
            if (start >= objectMetadata.Size) {
                Logger.LogWarning("Start position {Start} is beyond file size {FileSize} for key '{Key}'. Returning empty stream.", start, objectMetadata.Size, key);
                return new MemoryStream();
            }

            // Adjust end to not exceed file size
            if (end >= objectMetadata.Size) {
                end = objectMetadata.Size - 1;
                Logger.LogDebug("Adjusted end position to {End} (file size - 1) for key '{Key}'", end, key);
            }

            // Make direct S3 GET request with Range header
            var stream = await MakeDirectHttpGetRequest(cloudAccount, storageName, key, start, end, cancellationToken);
            Logger.LogDebug("Range request successful for key '{Key}': received response stream", key);
            return stream;
        }
        catch (Exception ex) {
            Logger.LogError("Error in get object stream process for key '{Key}' (range {Start}-{End}): {ErrorMessage}", key, start, end, ex.Message);
            throw ex is TorraRixException torraRixException
                ? torraRixException
                : new TorraRixException("Error in get object stream process.", ex, TorraRixExceptionLevel.System);
        }
    }

    /// <summary>
    ///     Download Object (Complete file)
    /// </summary>
    /// <param name="account">Cloud account</param>
    /// <param name="storageName">Storage Name</param>
    /// <param name="key">Path of Object in storage</param>
    /// <param name="stream">Stream to write</param>
    /// <param name="options">Transfer options</param>
    /// <param name="cancellationToken">Cancellation Token</param>
    /// <param name="progress">Progress of Download</param>
    /// <param name="id">ID of Object for provider</param>
    /// <param name="name">Name of Object for consumer</param>
    /// <returns>Object Metadata</returns>
    public async Task<ObjectMetadata> DownloadObjectAsync(ICloudAccount account, string storageName, string key, Stream stream,
        TransferOptions options, CancellationToken cancellationToken = default,
        IProgress<ITransferProgress>? progress = null, string? id = null, string? name = null) {
        options.ValidateProperties();
        try {
            Logger.LogDebug("Starting download for key '{Key}' in storage '{StorageName}'", key, storageName);

            var fileInfo = await GetObjectMetadata(account, storageName, key, cancellationToken, id);
            var objectSize = fileInfo.Size;

            // Handle empty files - S3 doesn't allow GET requests on 0-byte files
            if (objectSize == 0) {
                Logger.LogInformation("Empty file detected for key '{Key}'. Download completed with 0 bytes.", key);
                
                // Report completion immediately for empty files
                progress?.Report(new TransferProgress {
                    Status = TransferProgressStatus.Completed,
                    Size = 0,
                    Bytes = 0,
                    Speed = 0,
                    Duration = TimeSpan.Zero
                });
                
                return fileInfo;
            }

            // Create progress tracker
            var progressTracker = new AWSCloudProviderService.TransferProgressTracker(objectSize, progress);
            progressTracker.ReportStarting();

            // Calculate optimal chunk size based on file size, max 100MB
            const int MinChunkSize = 1024 * 1024; // 1MB minimum
            const int MaxChunkSize = 100 * 1024 * 1024; // 100MB maximum
            const int MaxChunksTarget = 3;
            var maxConcurrentForCalculation = Math.Max(1, options.ConcurrentChunks * MaxChunksTarget); // More total chunks for better resilience
            
            var calculatedOptimalChunk = (int)Math.Min(MaxChunkSize, 
                Math.Max(MinChunkSize, objectSize / maxConcurrentForCalculation));
            var fixedChunkSize = Math.Max(options.ChunkSize, calculatedOptimalChunk);
            
            // Use conservative concurrency to prevent CPU overload
            var maxConcurrent = Math.Max(1, Math.Min(options.ConcurrentChunks, Environment.ProcessorCount * 2));
            
            Exception? downloadError = null;
            long bytes = 0;
            
            // Only adjust upward if the file is very large and would exceed S3 limits
            if (objectSize > fixedChunkSize * 10000L) {
                fixedChunkSize = (int)Math.Ceiling(objectSize / 10000.0);
                Logger.LogDebug("Adjusted chunk size to {ChunkSize} bytes for large file '{Key}' ({FileSize} bytes)", fixedChunkSize, key, objectSize);
            }

            var totalChunks = (int)Math.Ceiling((double)objectSize / fixedChunkSize);

            Logger.LogInformation("Starting download for key '{Key}': {FileSize} bytes in {TotalChunks} chunks of {ChunkSize} bytes with {Concurrency} concurrent downloads",
                key, objectSize, totalChunks, fixedChunkSize, maxConcurrent);

            // Use dictionary to track chunks being downloaded
            var chunkResults = new System.Collections.Concurrent.ConcurrentDictionary<int, byte[]>();
            var completedChunks = new System.Collections.Concurrent.ConcurrentDictionary<int, bool>();
            var semaphore = new SemaphoreSlim(maxConcurrent);

            // Download chunks concurrently
            var tasks = new Task[totalChunks];
            for (var i = 0; i < totalChunks; i++) {
                var currentChunkIndex = i;
                tasks[i] = Task.Run(async () => {
                    await semaphore.WaitAsync(cancellationToken);
                    try {
                        var start = (long)currentChunkIndex * fixedChunkSize;
                        var end = Math.Min(start + fixedChunkSize - 1, objectSize - 1);
                        var chunkSize = (int)(end - start + 1);
                        
                        // Retry logic with exponential backoff
                        var retryCount = 0;
                        
                        while (retryCount <= options.RetryCount && !cancellationToken.IsCancellationRequested) {
                            try {
                                // Make direct HTTP GET request with Range header for this chunk ONLY
                                using var chunkStream = await MakeDirectHttpGetRequest(account, storageName, key, start, end, cancellationToken);
                                
                                // Read chunk data in smaller steps to avoid CPU spikes
                                var chunkData = new byte[chunkSize];
                                var totalRead = 0;
                                
                                while (totalRead < chunkSize) {
                                    var remainingInChunk = chunkSize - totalRead;
                                    var smallBufferSize = Math.Min(remainingInChunk, 32768); // 32KB read buffer to prevent CPU spikes
                                    
                                    var read = await chunkStream.ReadAsync(chunkData, totalRead, smallBufferSize, cancellationToken);
                                    if (read == 0) break; // End of stream
                                    
                                    totalRead += read;
                                }
                                
                                if (totalRead == chunkSize) {
                                    chunkResults[currentChunkIndex] = chunkData;
                                } else {
                                    // A short body is a failed attempt; the catch below retries the chunk.
                                    throw new EndOfStreamException($"Chunk {currentChunkIndex} of key '{key}' ended after {totalRead} of {chunkSize} bytes");
                                }
                                
                                // Mark chunk as completed
                                completedChunks[currentChunkIndex] = true;
                                progressTracker.ReportChunkCompleted(totalRead);
                                
                                Logger.LogDebug("Successfully downloaded chunk {ChunkIndex}/{TotalChunks} for key '{Key}' ({ChunkSize} bytes, range {Start}-{End})", 
                                    currentChunkIndex + 1, totalChunks, key, totalRead, start, end);
                                
                                return; // Success - exit retry loop
                                
                            } catch (Exception ex) {
                                retryCount++;
                                
                                if (retryCount > options.RetryCount) {
                                    Logger.LogError("Max retry count exceeded for chunk {ChunkIndex} of key '{Key}' (range {Start}-{End}): {ErrorMessage}", 
                                        currentChunkIndex, key, start, end, ex.Message);
                                    downloadError = ex;
                                    return;
                                }
                                
                                // Exponential backoff with jitter to prevent thundering herd
                                var baseDelayMs = Math.Min(1000 * (int)Math.Pow(2, retryCount - 1), 5000); // Cap at 5 seconds
                                var jitter = (new Random()).Next(0, baseDelayMs / 4); // Add up to 25% jitter
                                var delayMs = baseDelayMs + jitter;
                                
                                Logger.LogWarning("Retrying chunk {ChunkIndex} for key '{Key}' after {Delay}ms (attempt {RetryCount}/{MaxRetries}): {ErrorMessage}",
                                    currentChunkIndex, key, delayMs, retryCount, options.RetryCount, ex.Message);
                                
                                await Task.Delay(delayMs, cancellationToken);
                            }
                        }
                    } finally {
                        semaphore.Release();
                    }
                }, cancellationToken);
            }

            // Wait for all chunks to complete
            try {
                await Task.WhenAll(tasks);
            }
            catch (Exception ex) {
                Logger.LogError("One or more chunks failed to download for key '{Key}': {ErrorMessage}", key, ex.Message);
                // Task.WhenAll already threw an exception, let's continue to report it
            }

            if (downloadError != null) {
                Logger.LogError("Download failed for key '{Key}': {ErrorMessage}", key, downloadError.Message);
                throw new TorraRixException("Download failed due to chunk errors.", downloadError, TorraRixExceptionLevel.System);
            }

            // Check if any chunks were not completed
            var missingChunks = new List<int>();
            for (var i = 0; i < totalChunks; i++) {
                if (!completedChunks.ContainsKey(i) || !chunkResults.ContainsKey(i)) {
                    missingChunks.Add(i);
                }
            }
            
            if (missingChunks.Any()) {
                Logger.LogError("Missing chunks for key '{Key}': {MissingChunks}", key, string.Join(", ", missingChunks));
                throw new TorraRixException($"Download incomplete - missing {missingChunks.Count} chunks", TorraRixExceptionLevel.System);
            }

            // Write all chunks to output stream in correct order with minimal memory retention
            Logger.LogDebug("Writing {TotalChunks} chunks to output stream for key '{Key}'", totalChunks, key);
            for (var i = 0; i < totalChunks; i++) {
                if (chunkResults.TryGetValue(i, out var chunkData)) {
                    // Write the chunk directly to the output stream
                    await stream.WriteAsync(chunkData, 0, chunkData.Length, cancellationToken);
                    bytes += chunkData.Length;
                    
                    // Remove from dictionary immediately to free memory
                    chunkResults.TryRemove(i, out _);
                } else {
                    throw new TorraRixException($"Missing chunk {i} for key '{key}'", TorraRixExceptionLevel.System);
                }
                chunkData = null; // Force GC cleanup
            }

            if (bytes != objectSize) {
                Logger.LogWarning("Downloaded bytes {DownloadedBytes} does not match expected size {ExpectedSize} for key '{Key}'", bytes, objectSize, key);
            }

            // Report final completion
            progressTracker.ReportCompleted(bytes);
            Logger.LogInformation("Download completed successfully for key '{Key}'. Total bytes downloaded: {TotalBytes}", key, bytes);

            return fileInfo;
        }
        catch (Exception ex) {
            Logger.LogError("Error in download process for key '{Key}': {ErrorMessage}", key, ex.Message);
            
            // Report failure
            progress?.Report(new TransferProgress {
                Status = TransferProgressStatus.Failed,
                Exception = ex,
                Speed = 0,
                Duration = TimeSpan.Zero
            });
            
            throw ex is TorraRixException torraRixException
                ? torraRixException
                : new TorraRixException("Error in download process.", ex, TorraRixExceptionLevel.System);
        }
    }

    /// <summary>
    ///     Make Direct HTTP GET Request to Generic S3 endpoint
    /// </summary>
    private async Task<Stream> MakeDirectHttpGetRequest(ICloudAccount account, string storageName, string key, long start, long end, CancellationToken cancellationToken) {
        var s3Options = GetS3Options(account);
        var serviceUrl = account.ServiceUrl;
        
        // Remove trailing slash from service URL
        if (serviceUrl.EndsWith("/")) {
            serviceUrl = serviceUrl.TrimEnd('/');
        }
        
        // Build request URL based on addressing model
        string requestUrl;
        if (s3Options.AddressingModel == AddressingModel.PathStyle) {
            // Path-style: {serviceUrl}/{bucketName}/{key}
            requestUrl = $"{serviceUrl}/{storageName}/{EncodeKeyForUrl(key)}";
        } else {
            // Virtual-hosted-style: {scheme}://{bucketName}.{serviceHost}{maybePort}/{key}
            var uri = new Uri(serviceUrl);
            var hostWithPort = uri.Port == -1 || uri.Port == (uri.Scheme == "https" ? 443 : 80)
                ? uri.Host
                : $"{uri.Host}:{uri.Port}";

            requestUrl = $"{uri.Scheme}://{storageName}.{hostWithPort}/{EncodeKeyForUrl(key)}";
        }

        // Use appropriate HttpClient based on SSL configuration
        var httpClient = CreateHttpClientForDirectRequest(s3Options);

        try {
            // Create request with Range header
            var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
            request.Headers.Range = new RangeHeaderValue(start, end);

            // Add authentication
            if (s3Options.SignatureVersion == SignatureVersion.Version2) {
                await AddAWSv2Signature(request, account, storageName, key, s3Options);
            } else {
                AddAWSv4Signature(request, account, storageName, key, s3Options);
            }

            Logger.LogDebug("Making direct HTTP GET request to: {RequestUrl} with range {Start}-{End}", requestUrl, start, end);

            var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            
            if (response.IsSuccessStatusCode || response.StatusCode == System.Net.HttpStatusCode.PartialContent) {
                var stream = await response.Content.ReadAsStreamAsync();
                return new DirectHttpResponseStream(stream, response, httpClient);
            } else {
                var errorContent = await response.Content.ReadAsStringAsync();
                Logger.LogError("HTTP request failed with status {StatusCode}: {ErrorContent}", response.StatusCode, errorContent);
                
                // Create appropriate exception type based on HTTP status code
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || 
                    response.StatusCode == System.Net.HttpStatusCode.Forbidden) {
                    throw new TorraRixSecurityException(
                        $"Access denied: {response.StatusCode}", 
                        "ACCESS");
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound) {
                    throw new TorraRixNotFoundException(
                        $"Object not found: {response.StatusCode}", 
                        "NOT_FOUND");
                }
                else {
                    throw new TorraRixException(
                        $"HTTP request failed: {response.StatusCode} - {errorContent}", 
                        TorraRixExceptionLevel.System);
                }
            }
        }
        catch (Exception) {
            httpClient?.Dispose();
            throw;
        }
    }

    private HttpClient CreateHttpClientForDirectRequest(S3GenericOptions s3Options) {
        HttpClient httpClient;
        
        if (s3Options.DisableSslCertificateValidation) {
            httpClient = new HttpClient(new HttpClientHandler {
                ServerCertificateCustomValidationCallback = (message, cert, chain, sslPolicyErrors) => true
            });
        }
        else {
            httpClient = new HttpClient();
        }
        
        httpClient.Timeout = TimeSpan.FromMinutes(30);
        return httpClient;
    }

    /// <summary>
    ///     Add AWS S3 Signature Version 4 (Simplified)
    /// </summary>
    private void AddAWSv4Signature(HttpRequestMessage request, ICloudAccount account, string storageName, string key, S3GenericOptions s3Options) {
        var awsAccessKey = account.AccessKey;
        var awsSecretKey = account.SecretKey;
        
        // Fixed signing region
        var region = "us-east-1";
        var service = "s3";
        var timestamp = DateTime.UtcNow;
        var dateStamp = timestamp.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var datetime = timestamp.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture);
        
        var payloadHash = "UNSIGNED-PAYLOAD"; // For GET requests

        // Step 1: Add required headers (Host, Date, and the payload hash, which S3 reads from
        // x-amz-content-sha256 to rebuild the canonical request)
        request.Headers.Host = request.RequestUri!.Host;
        request.Headers.Add("X-Amz-Date", datetime);
        request.Headers.Add("x-amz-content-sha256", payloadHash);
        
        // Step 2: Create canonical request components
        var httpMethod = request.Method.ToString().ToUpper();
        var canonicalUri = request.RequestUri.AbsolutePath;
        var canonicalQueryString = request.RequestUri.Query.TrimStart('?');
        var canonicalHeaders = $"host:{request.RequestUri.Host}\nx-amz-content-sha256:{payloadHash}\nx-amz-date:{datetime}\n";
        var signedHeaders = "host;x-amz-content-sha256;x-amz-date";
        
        // Step 3: Build canonical request string
        var canonicalRequest = $"{httpMethod}\n{canonicalUri}\n{canonicalQueryString}\n{canonicalHeaders}\n{signedHeaders}\n{payloadHash}";
        
        // DEBUG: Log canonical request components for debugging
        Logger.LogDebug("AWS V4 Signature Debug - Canonical Request: {CanonicalRequest}", canonicalRequest.Replace("\n", "\\n"));
        Logger.LogDebug("AWS V4 Signature Debug - Request URI: {RequestUri}", request.RequestUri.ToString());
        
        // Step 4: Create string to sign
        var credentialScope = $"{dateStamp}/{region}/{service}/aws4_request";
        var stringToSign = $"AWS4-HMAC-SHA256\n{datetime}\n{credentialScope}\n{ComputeSHA256Hash(canonicalRequest)}";
        
        // DEBUG: Log string to sign for debugging
        Logger.LogDebug("AWS V4 Signature Debug - String to Sign: {StringToSign}", stringToSign);
        Logger.LogDebug("AWS V4 Signature Debug - Credential Scope: {CredentialScope}", credentialScope);
        
        // Step 5: Calculate signature
        var kDate = ComputeHMACSHA256(Encoding.UTF8.GetBytes("AWS4" + awsSecretKey), Encoding.UTF8.GetBytes(dateStamp));
        var kRegion = ComputeHMACSHA256(kDate, Encoding.UTF8.GetBytes(region));
        var kService = ComputeHMACSHA256(kRegion, Encoding.UTF8.GetBytes(service));
        var kSigning = ComputeHMACSHA256(kService, Encoding.UTF8.GetBytes("aws4_request"));
        var signature = ComputeHMACSHA256(kSigning, Encoding.UTF8.GetBytes(stringToSign));
        
        // Step 6: Build authorization header
        var authorizationHeader = $"AWS4-HMAC-SHA256 Credential={awsAccessKey}/{credentialScope}, SignedHeaders={signedHeaders}, Signature={BitConverter.ToString(signature).Replace("-", "").ToLowerInvariant()}";
        
        // DEBUG: Log authorization header for debugging
        Logger.LogDebug("AWS V4 Signature Debug - Authorization Header: {AuthorizationHeader}", authorizationHeader);
        
        // Step 7: Add Authorization header
        request.Headers.TryAddWithoutValidation("Authorization", authorizationHeader);
    }

    /// <summary>
    ///     Add AWS S3 Signature Version 2
    /// </summary>
    private Task AddAWSv2Signature(HttpRequestMessage request, ICloudAccount account, string storageName, string key, S3GenericOptions s3Options) {
        var awsAccessKey = account.AccessKey;
        var awsSecretKey = account.SecretKey;
        
        // Calculate expiry time (1 hour from now)
        var timestamp = DateTime.UtcNow;
        var expiryTime = (long)(timestamp.AddHours(1) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        
        // Build basic request parameters
        var parameters = new Dictionary<string, string>
        {
            ["AWSAccessKeyId"] = awsAccessKey,
            ["Expires"] = expiryTime.ToString()
        };
        
        // Generate string to sign according to AWS Signature V2
        var encodedKey = EncodeKeyForStringToSign(key);
        var stringToSign = $"GET\n\n\n{expiryTime}\n/{storageName}/{encodedKey}";
        
        // Calculate signature using HMAC-SHA1
        using var hmac = new System.Security.Cryptography.HMACSHA1(Encoding.UTF8.GetBytes(awsSecretKey));
        var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));
        parameters["Signature"] = signature;
        
        // Modify request URL
        var builder = new UriBuilder(request.RequestUri);
        var queryString = string.Join("&", parameters.Select(p =>
            p.Key + "=" + Uri.EscapeDataString(p.Value)));
        
        builder.Query = string.IsNullOrEmpty(builder.Query) ? queryString : builder.Query.TrimStart('?') + "&" + queryString;
        request.RequestUri = builder.Uri;
        
        return Task.CompletedTask;
    }
}
