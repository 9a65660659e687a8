using Amazon.S3;
using Amazon.S3.Model;
using TorraRix.Cloud.Providers.AWS;
using TorraRix.Cloud.Transfer;
using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Log;
using TorraRix.Security;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace TorraRix.Cloud.Providers.Cloudflare
{
    /// <summary>
    /// Cloudflare (R2) implementation of the TorraRix services. Note: This
    /// implementation reuses the AWS S3 client because Cloudflare's R2 is
    /// S3-compatible.
    /// </summary>
    /// <seealso cref="TorraRix.Cloud.Providers.AWS.AWSCloudProviderService" />
    public class CloudflareCloudProviderService : AWSCloudProviderService, ICloudflareCloudProviderService
    {
        private readonly CloudflareCloudProviderServiceOptions _options;

        /// <summary>
        /// Initializes a new instance of the <see cref="CloudflareCloudProviderService"/> class.
        /// </summary>
        /// <param name="loggerFactory">The logger factory.</param>
        public CloudflareCloudProviderService(ILoggerFactory loggerFactory) : this(new CloudflareCloudProviderServiceOptions(), loggerFactory)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="CloudflareCloudProviderService"/> class.
        /// </summary>
        /// <param name="options">The options.</param>
        /// <param name="loggerFactory">The logger factory.</param>
        public CloudflareCloudProviderService(CloudflareCloudProviderServiceOptions options, ILoggerFactory loggerFactory) : this(options, null, loggerFactory)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="CloudflareCloudProviderService"/> class.
        /// </summary>
        /// <param name="options">Provider options.</param>
        /// <param name="user">User provider.</param>
        /// <param name="loggerFactory">The logger factory.</param>
        public CloudflareCloudProviderService(CloudflareCloudProviderServiceOptions options, IUserProvider user, ILoggerFactory loggerFactory) : base(options, user, loggerFactory)
        {
            // Falls back to default options when null is passed so Options and CreateClient never
            // read a null field.
            this._options = options ?? new CloudflareCloudProviderServiceOptions();
        }

        /// <summary>
        /// Gets the service options.
        /// </summary>
        /// <value>
        /// The service options.
        /// </value>
        public override CloudflareCloudProviderServiceOptions Options { get { return _options; } }

        /// <inheritdoc />
        protected override void DisposeProvider()
        {
        }

        /// <summary>
        /// Uploads the object to Cloudflare R2 using multipart upload when needed.
        /// </summary>
        [NotLoggable]
        public override async Task<ObjectMetadata> UploadObjectAsync(ICloudAccount account, string storageName, string key, Stream stream, TransferOptions options, CancellationToken cancellationToken = default, IProgress<ITransferProgress>? progress = null, string? id = null, string? name = null)
        {
            options.ValidateProperties();
            int retryCount = 0;
            // Set whenever the multipart upload must be abandoned; the finally block reads it to
            // decide whether to send the abort request.
            bool abortData = false;
            // Shared across parallel workers; once any worker sets it, every retry loop stops at
            // its next check.
            Exception error = null;
            long sent = 0;
            // Requires a stream with a known length, read once up front for progress reporting.
            long size = stream.Length;
            // Kept outside the try so the finally block can still abort using it; it stays null if
            // initiation itself failed.
            string? uploadId = null;


            using (var client = await CreateClient(account, storageName))
            {
                try
                {
                    var initiateRequest = new InitiateMultipartUploadRequest
                    {
                        BucketName = storageName,
                        Key = key
                    };
                    
                    progress?.Report(new TransferProgress { Status = TransferProgressStatus.Starting, Size = size, Speed = 0, Duration = TimeSpan.Zero });
                    // An empty stream gives no part, and a multipart upload cannot complete
                    // without one, so it is put whole.
                    if (size == 0)
                    {
                        await client.PutObjectAsync(new PutObjectRequest { BucketName = storageName, Key = key, InputStream = stream, DisablePayloadSigning = true }, cancellationToken);
                        progress?.Report(new TransferProgress { Status = TransferProgressStatus.Completed, Size = size, Bytes = size, Speed = 0, Duration = TimeSpan.Zero });
                        return await GetObjectMetadata(account, storageName, key, cancellationToken);
                    }
                    Logger.LogDebug("InitiateMultipartUploadAsync for key: " + key + ".");
                    // Any other stream starts a multipart upload, even one that fits in a single
                    // chunk.
                    var initiateResponse = await client.InitiateMultipartUploadAsync(initiateRequest, cancellationToken);
                    uploadId = initiateResponse.UploadId;

                    // Lazy sequence: chunks are read from the stream one by one as
                    // Parallel.ForEach pulls them, so the stream is read sequentially even though
                    // parts upload concurrently.
                    var chunks = ChunkStream(stream, options.ChunkSize);

                    var completeRequest = new CompleteMultipartUploadRequest
                    {
                        BucketName = storageName,
                        Key = key,
                        UploadId = initiateResponse.UploadId,
                        PartETags = new List<PartETag>()
                    };

                    // Parallel.ForEach blocks the calling thread until all workers finish, and
                    // each worker blocks on its part upload, so up to ConcurrentChunks threads are
                    // held.
                    System.Threading.Tasks.Parallel.ForEach(chunks, new() { MaxDegreeOfParallelism = (int)options.ConcurrentChunks }, (chunk, state, index) =>
                    {
                        while (error == null)
                        {
                            try
                            {
                                // Cancellation is checked only before each attempt; an in-flight
                                // part is cancelled through the token passed to the upload call.
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    abortData = true;
                                    state.Break();
                                    break;
                                }

                                // The index is zero-based while part numbers start at 1, so chunk
                                // 0 becomes part 1.
                                var partNumber = (int)index + 1;
                                var uploadRequest = new UploadPartRequest
                                {
                                    BucketName = storageName,
                                    Key = key,
                                    UploadId = initiateResponse.UploadId,
                                    PartNumber = partNumber,
                                    PartSize = chunk.Length,
                                    InputStream = chunk,
                                    // disable signing payload for R2 compatibility
                                    DisablePayloadSigning = true
                                };

                                Logger.LogDebug($"UploadPartAsync partNumber: {partNumber} for key: {key}.");
                                // Synchronous wait is needed because the Parallel.ForEach body is
                                // not async.
                                var response = client.UploadPartAsync(uploadRequest, cancellationToken).GetAwaiter().GetResult();
                                
                                // The parts list and byte total are shared by all workers, so both
                                // updates happen under one lock; parts may be added out of order.
                                lock (completeRequest)
                                {
                                    sent += chunk.Length;
                                    completeRequest.PartETags.Add(new PartETag(partNumber, response.ETag));
                                }


                                // Reads sent outside the lock, so concurrent reports can arrive
                                // with totals out of order.
                                progress?.Report(new TransferProgress { Bytes = sent, Size = size, Status = TransferProgressStatus.Transfering, Speed = 0, Duration = TimeSpan.Zero });
                                break;
                            }
                            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.Unauthorized || ex.StatusCode == HttpStatusCode.Forbidden || ex.StatusCode == HttpStatusCode.NotFound)
                            {
                                Logger.LogError(ex.Message, ex);
                                state.Break();
                                error = ex;
                                abortData = true;
                                break;
                            }
                            catch (Exception ex)
                            {
                                Logger.LogDebug($"Retry: {retryCount} - {ex.Message}", ex);
                                // The retry budget is shared by all chunks, not per chunk; for
                                // example with RetryCount 3, four failures spread over any parts
                                // end the whole upload.
                                Interlocked.Increment(ref retryCount);
                                // Below the limit the loop repeats and the same chunk is uploaded
                                // again.
                                if (retryCount > options.RetryCount)
                                {
                                    state.Break();
                                    error = ex;
                                    abortData = true;
                                }
                            }
                        }
                    });
                    // Throws before completion if cancelled; the catch below then sets abortData, so
                    // the finally block aborts.
                    cancellationToken.ThrowIfCancellationRequested();

                    if (error != null)
                    {
                        Logger.LogError("Max chunk retry exceeded.{0}",error);
                        // S3 errors go through CreateException for provider-specific mapping;
                        // anything else is wrapped as a retry-exceeded failure.
                        throw error is AmazonS3Exception ex ? CreateException(ex) : new TorraRixException("Max chunk retry exceeded.", error, TorraRixExceptionLevel.Error);
                    }

                    Logger.LogDebug("CompleteMultipartUploadAsync for key: " + key + ".");
                    // Runs after the error check, so a failed part aborts the upload with its own
                    // error instead of a completion error.
                    await client.CompleteMultipartUploadAsync(completeRequest, cancellationToken);

                    progress?.Report(new TransferProgress { Status = TransferProgressStatus.Completed, Size = size, Bytes = size, Speed = 0, Duration = TimeSpan.Zero });
                    return await GetObjectMetadata(account, storageName, key, cancellationToken);
                }
                catch (Exception exception)
                {
                    // Whatever failed after initiation (a part, cancellation, completion), the
                    // parts sent so far are released by the abort in the finally block.
                    abortData = uploadId != null;
                    Logger.LogError("Error in upload process.{0}", exception);
                    progress?.Report(new TransferProgress { Status = TransferProgressStatus.Failed, Exception = exception, Size = size, Speed = 0, Duration = TimeSpan.Zero });
                    // TorraRixException instances are rethrown as they are so mapped errors are
                    // not wrapped twice.
                    throw exception is TorraRixException ? exception : new TorraRixException("Error in upload process.", exception, TorraRixExceptionLevel.Error);
                }
                finally
                {
                    if (abortData)
                    {
                        try
                        {
                            await client.AbortMultipartUploadAsync(new AbortMultipartUploadRequest
                            {
                                BucketName = storageName,
                                Key = key,
                                UploadId = uploadId
                            }, CancellationToken.None);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError("Error in AbortMultipartUploadAsync.{0}",ex);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Creates the S3 client configured for Cloudflare R2 endpoints.
        /// </summary>
        /// <param name="account">The account.</param>
        /// <param name="bucketName">Optional bucket name (not used).</param>
        /// <param name="retryCount">Max retry count.</param>
        /// <returns>Amazon.S3.AmazonS3Client</returns>
        protected override async Task<AmazonS3Client> CreateClient(ICloudAccount account, string bucketName = null, int retryCount = 3)
        {
            var cred = account;
            var url = account.ServiceUrl;
            // Nothing here awaits; this keeps the async override signature.
            await Task.CompletedTask;

            AWSCloudProviderServiceS3Config options = new AWSCloudProviderServiceS3Config(Options?.UserAgent)
            {
                ServiceURL = url,
                ForcePathStyle = true,
                RetryMode = Amazon.Runtime.RequestRetryMode.Standard,
                MaxErrorRetry = retryCount
            };
            return new AmazonS3Client(cred.AccessKey, cred.SecretKey, options);
        }

        internal IEnumerable<Stream> ChunkStream(Stream stream, int chunkSize)
        {
            // Zero means no chunking: a single chunk holds the whole stream, up to the largest
            // array size.
            if (chunkSize == 0)
            {
                chunkSize = (int)Math.Min(stream.Length, Array.MaxLength);
            }

            // Non-seekable or unreadable streams yield no chunks at all.
            while (stream.CanSeek && stream.CanRead)
            {
                // Allocates a full chunkSize buffer every time.
                byte[] buffer = new byte[chunkSize];
                // A single Read may return fewer bytes than requested before the end, giving a
                // shorter chunk than chunkSize.
                int read = stream.Read(buffer, 0, buffer.Length);
                if (read == 0)
                {
                    yield break;
                }

                // Copies just the bytes read so the part length matches the data; the buffer is
                // not reused across chunks.
                var ms = new MemoryStream(buffer.Take(read).ToArray());
                ms.Position = 0;
                yield return ms;
            }
        }
    }

    /// <summary>
    /// Options for configuring <see cref="CloudflareCloudProviderService"/>.
    /// </summary>
    public class CloudflareCloudProviderServiceOptions : AWSCloudProviderServiceOptions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CloudflareCloudProviderServiceOptions"/> class.
        /// </summary>
        public CloudflareCloudProviderServiceOptions()
        {
        }

        /// <summary>
        /// Initializes options from configuration.
        /// </summary>
        public CloudflareCloudProviderServiceOptions(Microsoft.Extensions.Configuration.IConfiguration config, string configSectionName, bool validate = false) : base(config, configSectionName, validate)
        {
        }
    }
}
