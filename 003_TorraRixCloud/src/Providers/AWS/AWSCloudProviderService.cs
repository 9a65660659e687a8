/*
 * Implements the S3 side of the cloud storage service: it lists buckets and objects, resolves
 * bucket regions, tracks object changes through S3 server access logs, moves data with chunked
 * parallel uploads and downloads, serves ranged read streams and presigned links, and copies or
 * moves single objects and whole prefixes. Most operations build a short-lived AmazonS3Client
 * through CreateClient, which first asks GetRegion for the bucket's region, and dispose it when
 * they finish. Change tracking runs in a fixed order. EnbaleStorageLogging points a bucket's
 * access logs at a sibling log bucket, GetStorageChanges parses the pending log files,
 * SetStorageChangesAsProcessed renames the consumed ones with a timestamped prefix, and
 * DeleteOldStorageChanges removes renamed files once they pass retention. S3 errors are turned
 * into the project's exception types by CreateException. The only mutable state shared across
 * calls and instances is the static bucket-region cache.
 */
using Amazon;
using Amazon.CloudWatch;
using Amazon.CloudWatch.Model;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using TorraRix.Cloud.Storage;
using TorraRix.Cloud.Transfer;
using TorraRix.Error;
using TorraRix.Entities;
using TorraRix.Log;
using TorraRix.Security;
using Amazon.S3.Transfer;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TorraRix.Cloud.Providers.AWS;

/// <summary>
/// Apart from the static region cache, the only instance state is Options. Each public or
/// overridden operation opens its own clients, so calls on one instance do not share connections or
/// in-flight state.
/// </summary>
public class AWSCloudProviderService : CloudProviderService, IAWSCloudProviderService
{

    // 5MB max size for a single PUT rest operation
    private const long SinglePutMaxSize = 5 * 1024 * 1024L;

    /// <summary>
    /// This value is passed as the access-log TargetPrefix, so every delivered log object's key
    /// starts with it, and GetStorageChanges lists by it. Files renamed by
    /// SetStorageChangesAsProcessed start with PROCESSED instead, so they drop out of that listing.
    /// </summary>
    public const string LOGGING_FILE_PREFIX = "wcsm";

    /// <summary>
    /// GetLoggingStorageName appends this to a bucket name to name its log bucket. For example,
    /// "photos" becomes "photos-wcsm-log".
    /// </summary>
    public const string LOGGING_BUCKET_POSTFIX = "-wcsm-log";

    /// <summary>
    /// This marks log files that have already been consumed. DeleteOldStorageChanges lists only
    /// keys with this prefix and reads their embedded timestamp to decide what to delete.
    /// </summary>
    public const string PROCESSED_PREFIX = "PROCESSED";

    /// <summary>
    /// This parses keys written by SetStorageChangesAsProcessed. For example,
    /// "PROCESSED_1000_meta_wcsmX" gives Time "1000", Metadata "meta" (the lazy group stops at the
    /// next underscore) and Rest "wcsmX". Only the Time group is read, by DeleteOldStorageChanges.
    /// </summary>
    private static readonly Regex ProcessedFilePattern = new Regex(@"PROCESSED_(?<Time>\d*)_(?<Metadata>.+?)_(?<Rest>.*)");

    /// <summary>
    /// This matches one S3 access-log record. The pattern is unanchored, so "PUT.OBJECT" is found
    /// inside "REST.PUT.OBJECT". After the operation it expects space-separated key, quoted request
    /// URI, HTTP status, error code, bytes sent and object size, with a trailing space required
    /// after the size. IgnoreCase lets the operation appear in any case, which is why
    /// ProcessLogRecord upper-cases it.
    /// </summary>
    private static readonly Regex LogPattern =
      new(@"(?<Operation>(PUT\.OBJECT)|(DELETE\.OBJECT)|(POST\.UPLOAD)|(COPY\.OBJECT_GET)) (?<Key>.*?) (?<URI>"".*?"") (?<HttpStatus>.*?) (?<ErrorCode>.*?) (?<BytesSent>.*?) (?<ObjectSize>.*?) ", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Global memory cache for bucket regions with size limiting
    private static readonly IMemoryCache _regionCache = new MemoryCache(new MemoryCacheOptions
    {
        SizeLimit = 10000,
        CompactionPercentage = 0.25,
        ExpirationScanFrequency = TimeSpan.FromMinutes(30)
    });

    /// <summary>
    /// The constructor replaces a null argument with defaults, so this is never null after
    /// construction. CreateClient reads its UserAgent for every client it builds.
    /// </summary>
    public virtual AWSCloudProviderServiceOptions Options { get; }

    /// <summary>
    /// This chains with null options and a null user provider. The final constructor substitutes
    /// default options.
    /// </summary>
    public AWSCloudProviderService(ILoggerFactory loggerFactory) : this(null, loggerFactory) { }

    /// <summary>
    /// This passes a null user provider to the base class.
    /// </summary>
    public AWSCloudProviderService(AWSCloudProviderServiceOptions options, ILoggerFactory loggerFactory) : this(options, null, loggerFactory) { }

    public AWSCloudProviderService(AWSCloudProviderServiceOptions options, IUserProvider user, ILoggerFactory loggerFactory) : base(user, loggerFactory)
    {
        // Substituting defaults here lets CreateClient and other readers use Options without a
        // null check on the property itself.
        Options = options ?? new AWSCloudProviderServiceOptions();
    }

    /// <summary>
    /// There is nothing to release, because no client outlives a single operation; each method
    /// disposes the clients it creates.
    /// </summary>
    protected override void DisposeProvider() { }

    /// <summary>
    /// The bucket listing is account-wide and is filtered by name prefix on the client. For each
    /// bucket, the region is resolved on a worker task, with at most ten lookups in flight, and is
    /// served from the static cache when possible. A region lookup failure is swallowed and leaves
    /// Region empty, so one inaccessible bucket does not fail the whole listing. Size is reported
    /// as 0 for every bucket.
    /// </summary>
    protected override async Task<ICloudStorageCollection> GetStorages(ICloudAccount account, bool includeRegion = true, bool includeSize = true, string prefix = "")
    {
        try
        {
            // No bucket name is passed, so the client is built for us-east-1 without a region
            // lookup. ListBuckets is an account-level call.
            using (var client = await CreateClient(account))
            {
                // A null Buckets list becomes empty. An empty prefix matches every name, because
                // StartsWith("") is true.
                var buckets = ((await client.ListBucketsAsync()).Buckets ?? new List<S3Bucket>()).Where(t => t.BucketName.StartsWith(prefix)).ToList();

                // The semaphore is awaited in the loop before each Task.Run. This caps concurrent
                // GetBucketLocation calls at ten, and the loop pauses while all slots are busy.
                var semaphore = new SemaphoreSlim(10);
                try
                {
                    var tasks = new List<Task<CloudStorage>>();

                    foreach (var bucket in buckets)
                    {
                        await semaphore.WaitAsync();

                        var task = Task.Run(async () =>
                        {
                            try
                            {
                                string region = "";
                                double size = 0;

                                try
                                {
                                    if (includeRegion)
                                        {
                                            // The key includes the account id, because the same
                                            // bucket name seen through different accounts is
                                            // cached separately.
                                            var cacheKey = $"{account.Id}:{bucket.BucketName}";
                                            if (!_regionCache.TryGetValue(cacheKey, out region))
                                            {
                                                // Each cache miss costs one region call, and
                                                // GetRegion builds its own client for it. This is
                                                // why the cache matters for accounts with many
                                                // buckets.
                                                region = await GetRegion(account, bucket.BucketName);
                                                // Size 1 counts each entry against the cache's
                                                // SizeLimit of 10000. A cache with a SizeLimit
                                                // throws if an entry has no size. An entry is
                                                // evicted after one hour without reads, or after 24
                                                // hours regardless of use, whichever comes first.
                                                var cacheEntryOptions = new MemoryCacheEntryOptions()
                                                    .SetSize(1)
                                                    .SetPriority(CacheItemPriority.Normal)
                                                    .SetAbsoluteExpiration(TimeSpan.FromHours(24))
                                                    .SetSlidingExpiration(TimeSpan.FromHours(1));

                                                _regionCache.Set(cacheKey, region, cacheEntryOptions);
                                            }
                                        }
                                }
                                catch (Exception)
                                {
                                    //nop
                                    region = "";
                                }

                                // The region is an empty string when includeRegion is false or
                                // when the lookup failed.
                                return new CloudStorage
                                {
                                    Name = bucket.BucketName,
                                    CreationDate = bucket.CreationDate,
                                    Region = region,
                                    Size = size
                                };
                            }
                            finally
                            {
                                // The slot is released in finally, so a failing lookup cannot
                                // shrink the pool and stall the loop at WaitAsync.
                                semaphore.Release();
                            }
                        });

                        tasks.Add(task);
                    }

                    // WhenAll returns results in task order, so the collection keeps the order of
                    // the filtered bucket list.
                    var results = await Task.WhenAll(tasks);
                    return new CloudStorageCollection(results);
                }
                finally
                {
                    // The semaphore is disposed only after WhenAll, when no task can still call
                    // Release.
                    semaphore?.Dispose();
                }
            }
        }
        catch (AmazonS3Exception ex)
        {
            // S3 errors from the listing itself are mapped by status code through CreateException.
            throw CreateException(ex);
        }
        catch (Exception ex)
        {
            // Any other failure is wrapped in the project's generic exception, with the original
            // as inner exception.
            throw new TorraRixException($"Error getting storages", ex);
        }
    }

    /// <summary>
    /// This returns one page of at most count entries under path. The response's
    /// NextContinuationToken is carried in the collection so the caller can ask for the next page.
    /// With groupKeys, "/" acts as the delimiter. For example, listing "docs/" returns the objects
    /// directly under it plus one Directory entry per subfolder prefix such as "docs/a/", rather
    /// than every nested key.
    /// </summary>
    [return: NotLoggable]
    protected override async Task<ICloudStorageObjectCollection> GetStorageObjects(ICloudAccount account, string bucketName, string path, bool groupKeys = true, string continuationToken = null, int count = 1000, string? id = null)
    {
        try
        {
            // Passing the bucket name makes CreateClient look up the bucket's region first, so
            // requests go to the right regional endpoint.
            using (var client = await CreateClient(account, bucketName))
            {
                // An empty continuation token is sent as null, so the listing starts at the first
                // page.
                var res = await client.ListObjectsV2Async(new ListObjectsV2Request
                {
                    BucketName = bucketName,
                    Prefix = path,
                    ContinuationToken = string.IsNullOrEmpty(continuationToken) ? null : continuationToken,
                    MaxKeys = count,
                    Delimiter = groupKeys ? "/" : null,
                });

                // Either list can be null in the response and is replaced with an empty one, so
                // the projection below never sees null.
                var files = res.S3Objects ?? new List<S3Object>();
                var folders = res.CommonPrefixes ?? new List<string>();

                // A null Size becomes 0 and a missing LastModified becomes the current UTC time.
                // Keys ending in "/" are folder placeholder objects and are typed Directory.
                var result = files.Select(t => new CloudStorageObject(t.Key, t.Size ?? 0, t.LastModified.HasValue ? t.LastModified.Value.ToUniversalTime() : DateTime.Now.ToUniversalTime(), type: t.Key.EndsWith('/') ? CloudStorageObjectType.Directory : CloudStorageObjectType.File))
                    .Union(folders.Select(t => new CloudStorageObject(t, 0, DateTime.MinValue, CloudStorageObjectType.Directory)))
                    .Where(t => t.Path != path) //deleted the parent folder from the list
                    .ToList<ICloudStorageObject>();

                // The bucket name and path are stored with the page and token, so the caller can
                // request the next page from the same place.
                return new CloudStorageObjectCollection(result, res.NextContinuationToken, bucketName, path);
            }
        }
        catch (AmazonS3Exception ex)
        {
            throw CreateException(ex);
        }
        catch (Exception ex)
        {
            throw new TorraRixException("Error getting storage objects.", ex);
        }
    }

    /// <summary>
    /// CreateClient calls this for every bucket-scoped client. This method builds its client
    /// without a bucket name, which avoids recursion. For example, an empty location constraint
    /// maps to "us-east-1", the legacy value "EU" maps to "eu-west-1", and any other value such as
    /// "ap-south-1" is returned unchanged.
    /// </summary>
    protected override async Task<string> GetRegion(ICloudAccount account, string bucketName)
    {
        try
        {
            using (var client = await CreateClient(account))
            {
                // Location can be null, and the null-conditional keeps a missing value on the
                // empty-string path below.
                string region = (await client.GetBucketLocationAsync(new GetBucketLocationRequest() { BucketName = bucketName })).Location?.Value;
                if (string.IsNullOrEmpty(region))
                    return RegionEndpoint.USEast1.SystemName;
                if (string.Equals(region, "EU", StringComparison.OrdinalIgnoreCase))
                    return RegionEndpoint.EUWest1.SystemName;
                return region;
            }
        }
        catch (AmazonS3Exception ex)
        {
            throw CreateException(ex);
        }
        catch (Exception ex)
        {
            // Non-S3 failures come back as validation exceptions, unlike most other methods here,
            // which use the generic type.
            throw new TorraRixValidationException($"Error getting region.", ex);
        }
    }

    public virtual string GetLoggingStorageName(string storageName)
    {
        // This is plain concatenation, so a log bucket name is valid only if the source name plus
        // the suffix is still a valid bucket name.
        return storageName + LOGGING_BUCKET_POSTFIX;
    }

    /// <summary>
    /// The log bucket is checked, created if absent, and then named in the source bucket's logging
    /// configuration. The existence check and creation run even when enable is false, so disabling
    /// can still create the log bucket. Enabling sets the target bucket and the log file prefix;
    /// disabling sends a configuration with neither.
    /// </summary>
    public virtual async Task EnbaleStorageLogging(ICloudAccount account, string storageName, bool enable)
    {
        // The client targets the source bucket's region. The log bucket is created in that same
        // region by CreateStorageLoggingBucket.
        using (var client = await CreateClient(account, storageName))
        {
            // The log bucket name is derived the same way IsStorageLoggingEnabled later compares
            // it, so the two stay consistent.
            var targetBucketName = GetLoggingStorageName(storageName);
            var regionExist = true;

            try
            {
                // The location request is used as an existence probe. A 404 means the log bucket
                // is absent. Any other error from this call is outside the wrapping try below and
                // reaches the caller as a raw AmazonS3Exception.
                await client.GetBucketLocationAsync(targetBucketName);
                regionExist = true;
            }
            catch (AmazonS3Exception e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                // Only a NotFound status is treated as "bucket absent". The exception filter lets
                // every other status propagate.
                regionExist = false;
            }

            try
            {
                // The bucket is created before the logging configuration is written, because S3
                // checks that the target bucket exists when logging is configured.
                if (!regionExist)
                    await CreateStorageLoggingBucket(account, storageName, targetBucketName);

                // With enable false, both target fields are null. Sending a logging configuration
                // with no target is how bucket logging is turned off.
                await client.PutBucketLoggingAsync(new PutBucketLoggingRequest
                {
                    BucketName = storageName,
                    LoggingConfig = new S3BucketLoggingConfig
                    {
                        TargetBucketName = enable ? targetBucketName : null,
                        TargetPrefix = enable ? LOGGING_FILE_PREFIX : null
                    }
                });
            }
            catch (AmazonS3Exception ex)
            {
                throw CreateException(ex);
            }
            catch (Exception ex)
            {
                // Non-S3 failures carry the code BUCKET_LOGGING_SET so callers can tell this
                // failure apart.
                throw new TorraRixValidationException("Error setting storage logging", ex, "BUCKET_LOGGING_SET");
            }
        }
    }

    /// <summary>
    /// This returns true only when the target bucket is exactly the name GetLoggingStorageName
    /// produces. Logging to any other bucket, or no logging, counts as disabled.
    /// </summary>
    public virtual async Task<bool> IsStorageLoggingEnabled(ICloudAccount account, string storageName)
    {
        try
        {
            using (var client = await CreateClient(account, storageName))
            {
                var logging = await client.GetBucketLoggingAsync(storageName);

                // With logging off, the configuration has no target. The null-conditional chain
                // then compares null to the expected name and yields false.
                return logging?.BucketLoggingConfig?.TargetBucketName == GetLoggingStorageName(storageName);
            }
        }
        catch (AmazonS3Exception ex)
        {
            // S3 errors, such as a missing source bucket, are mapped by status code.
            throw CreateException(ex);
        }
        catch (Exception ex)
        {
            throw new TorraRixException("Error getting storage logging status.", ex);
        }
    }

    /// <summary>
    /// Each log file is renamed inside the log bucket by copy-then-delete. For example, with
    /// metaData "jobA", log "wcsm123" and a Unix time of 1000, the new key is
    /// "PROCESSED_1000_jobA_wcsm123". Files are handled one at a time, so a failure leaves earlier
    /// files renamed and later ones untouched. Every file in one call gets the same timestamp.
    /// </summary>
    public virtual async Task SetStorageChangesAsProcessed(ICloudAccount account, string storageName, IEnumerable<string> logFiles, string metaData = "")
    {
        try
        {
            // The client is built for the source bucket's region before storageName is reassigned.
            // This works because CreateStorageLoggingBucket creates the log bucket in that same
            // region.
            using (var client = await CreateClient(account, storageName))
            {
                // From here on, storageName names the log bucket, so both the copy and the delete
                // act there.
                storageName = GetLoggingStorageName(storageName);
                // The timestamp is taken once, before the loop. DeleteOldStorageChanges later
                // compares it, in seconds, against its retention cutoff.
                var unixTime = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds();

                foreach (var log in logFiles)
                {
                    // Without metadata, the renamed key is "PROCESSED_{time}_{log}".
                    var data = string.IsNullOrEmpty(metaData) ? log : $"{metaData}_{log}";

                    //copy --> delete
                    await client.CopyObjectAsync(storageName, log, storageName, $"{PROCESSED_PREFIX}_{unixTime}_{data}");

                    // The delete comes after the copy succeeds, so a failure between the two
                    // leaves the original log in place rather than losing it.
                    await client.DeleteObjectAsync(storageName, log);
                }
            }
        }
        catch (Exception ex)
        {
            // All failures, S3 ones included, are wrapped in the generic exception rather than
            // mapped by status code.
            throw new TorraRixException("Error setting WCSM log as processed.", ex);
        }
    }

    /// <summary>
    /// A retention of 0 or less does nothing. Otherwise the method deletes renamed log files whose
    /// embedded Unix time is older than now minus the retention. Only one listing page, up to 1000
    /// keys, is examined per call.
    /// </summary>
    public virtual async Task DeleteOldStorageChanges(ICloudAccount account, string storageName, int retentionPerdiodDays)
    {
        if (retentionPerdiodDays > 0)
        {
            try
            {
                using (var client = await CreateClient(account, storageName))
                {
                    // The client was built for the source bucket's region, and the log bucket
                    // shares that region.
                    storageName = GetLoggingStorageName(storageName);
                    // For example, a retention of 7 gives a cutoff of now minus 7 days in Unix
                    // seconds. A file stamped with an earlier time is deleted.
                    var unixTime = new DateTimeOffset(DateTime.UtcNow.AddDays(-retentionPerdiodDays)).ToUnixTimeSeconds();

                    // The "/" delimiter groups keys that contain a slash into common prefixes,
                    // which the loop below does not visit.
                    var req = new ListObjectsV2Request
                    {
                        BucketName = storageName,
                        Prefix = PROCESSED_PREFIX,
                        MaxKeys = 1000,
                        Delimiter = "/"
                    };

                    var res = await client.ListObjectsV2Async(req);

                    foreach (var t in res.S3Objects ?? new List<S3Object>())
                    {
                        // A key that fails the pattern, or has an empty Time group that cannot be
                        // parsed, is left alone.
                        var match = ProcessedFilePattern.Match(t.Key);
                        if (match != null && match.Success && long.TryParse(match.Groups["Time"].Value, out var l))
                        {
                            // The comparison is strict, so a file stamped exactly at the cutoff is
                            // kept.
                            if (l < unixTime)
                                await client.DeleteObjectAsync(storageName, t.Key);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, S3 ones included, is wrapped in the generic exception.
                throw new TorraRixException("Error deleting old log files.", ex);
            }
        }
    }

    //https://docs.aws.amazon.com/AmazonS3/latest/dev/LogFormat.html
    public virtual async Task<IStorageObjectChanges> GetStorageChanges(ICloudAccount account, string storageName, int maxObjectChanges = 100000, ObjectChangeType changeType = ObjectChangeType.Insert | ObjectChangeType.Delete)
    {
        // The logging check, the first page of log files and the parsing all run inside this try,
        // so their failures are mapped or wrapped below.
        try
        {
            // Changes are read from the log bucket, not from the data bucket named by storageName.
            var logBucketName = GetLoggingStorageName(storageName);

            // This check opens its own client. If logging is off or points elsewhere, the caller
            // gets a validation exception with code BUCKET_LOGGING_DISABLED.
            if (await IsStorageLoggingEnabled(account, storageName) == false)
                throw new TorraRixValidationException("Storage logging is not enabled for the storage " + storageName, "BUCKET_LOGGING_DISABLED");

            // The client is built for the log bucket's own region, resolved with a separate region
            // call.
            using (var client = await CreateClient(account, logBucketName))
            {
                // Only keys with the log prefix are listed, so renamed PROCESSED_ files are
                // skipped. At most 1000 log files are considered per call; once they are marked
                // processed they stop matching, and a later call reaches the next ones.
                var req = new ListObjectsV2Request
                {
                    BucketName = logBucketName,
                    Prefix = LOGGING_FILE_PREFIX,
                    MaxKeys = 1000
                };
                var res = await client.ListObjectsV2Async(req);

                try
                {
                    // Parsing failures are wrapped with their own message. They are not S3
                    // exceptions at this level, so the outer catch rethrows this wrapper as it is.
                    return await InternalGetStorageChanges(account, storageName, maxObjectChanges, res, changeType);
                }
                catch (Exception ex)
                {
                    throw new TorraRixException("Error reading storage changes.", ex);
                }
            }
        }
        catch (AmazonS3Exception ex)
        {
            throw CreateException(ex);
        }
        catch (TorraRixException)
        {
            // This rethrow keeps project exceptions, including the logging-disabled validation and
            // the wrapper above, from being wrapped a second time.
            throw;
        }
        catch (Exception ex)
        {
            throw new TorraRixException("Error getting storage changes.", ex);
        }
    }

    /// <summary>
    /// Log files are read in listing order, line by line, and turned into a set of changes with at
    /// most one entry per object key. Every file that was read is recorded, so the caller can pass
    /// the list to SetStorageChangesAsProcessed. A file is always read to its end, so the set can
    /// exceed maxObjectChanges by one file's worth of records.
    /// </summary>
    protected virtual async Task<IStorageObjectChanges> InternalGetStorageChanges(ICloudAccount account, string storageName, int maxObjectChanges, ListObjectsV2Response listRes, ObjectChangeType changeType)
    {
        var logBucketName = GetLoggingStorageName(storageName);
        // This opens a second client for the log bucket, separate from the one GetStorageChanges
        // used for the listing.
        using (var client = await CreateClient(account, logBucketName))
        {
            var logFiles = new List<string>();
            // This is a set, so the Remove-then-Add below keeps only the latest record per key.
            var changeList = new HashSet<IStorageObjectChange>();

            foreach (var obj in listRes.S3Objects ?? new List<S3Object>())
            {
                // The check is strict and runs before each file. For example, with a maximum of
                // 100, a count of exactly 100 still reads the next file, while a count of 101
                // stops, and that next file is neither read nor listed.
                if (changeList.Count > maxObjectChanges)
                    break;

                // The key is added before reading, so logFiles lists exactly the files whose
                // records went into this result.
                logFiles.Add(obj.Key);

                // The GetObject response and the reader are disposed once the file is read, which
                // releases the connection before the next file.
                using (var stream = await client.GetObjectAsync(logBucketName, obj.Key))
                using (var streamReader = new StreamReader(stream.ResponseStream))
                {
                    while (true)
                    {
                        // ReadLine returns null at end of stream, which ends this file.
                        var row = streamReader.ReadLine();
                        if (row == null)
                            break;

                        //supporting single and multiple actions per row (expects only one action per row)
                        if (ProcessLogRecord(row, out var item))
                        {
                            // Change items compare by key only, so removing before adding
                            // lets a later record for the same object replace an earlier one, and
                            // the final type is that of the last matching record.
                            changeList.Remove(item);

                            // The filter runs after the removal. For example, with changeType
                            // Insert only, an insert followed by a delete of the same key leaves
                            // the key out entirely: the delete removes the insert and is not added
                            // itself.
                            if (changeType.HasFlag(item.Type))
                                changeList.Add(item);
                        }
                    }
                }
            }

            // The storage name stored with the result is the data bucket's name, not the log
            // bucket's.
            return new StorageObjectChanges(storageName, logFiles, changeList);
        }
    }

    /// <summary>
    /// The log bucket is created in the source bucket's region. S3 access logging requires the
    /// source and target buckets to be in the same region. The LogDeliveryWrite canned ACL grants
    /// S3's log delivery group permission to write log objects.
    /// </summary>
    protected virtual async Task CreateStorageLoggingBucket(ICloudAccount account, string storageName, string targetBucketName)
    {
        using (var client = await CreateClient(account, storageName))
        {
            // This region call is separate from the one CreateClient made for the same bucket.
            var region = await GetRegion(account, storageName);

            await client.PutBucketAsync(new PutBucketRequest
            {
                BucketName = targetBucketName,
                BucketRegionName = region,
                CannedACL = S3CannedACL.LogDeliveryWrite,
            });
        }
    }

    /// <summary>
    /// This returns the total in bytes from CloudWatch's daily BucketSizeBytes metric, summed over
    /// every storage type the bucket reports. For example, StandardStorage 100 plus
    /// StandardIAStorage 50 gives 150. A failed query for one storage type is ignored and adds
    /// nothing. Only a failure of the metric listing itself is wrapped and thrown.
    /// </summary>
    protected virtual async Task<double> GetBucketSize(ICloudAccount account, RegionEndpoint region, string bucketName) //bytes
    {
        var bucketSize = 0.0;

        try
        {
            // The CloudWatch client is built directly from the account keys and the region
            // argument, not through CreateClient.
            using (var cloudWatch = new AmazonCloudWatchClient(account.AccessKey, account.SecretKey, region))
            {
                var res = await cloudWatch.ListMetricsAsync(new ListMetricsRequest
                {
                    Dimensions = new List<DimensionFilter>() {
                        new DimensionFilter() { Name = "BucketName", Value = bucketName}
                    },
                    MetricName = "BucketSizeBytes",
                    Namespace = "AWS/S3"
                });
                // Each StorageType dimension found in the listed metrics becomes one statistics
                // query with both dimensions set.
                foreach (var storageTypeDimension in res.Metrics.SelectMany(t => t.Dimensions).Where(t => t.Name == "StorageType"))
                {
                    try
                    {
                        // The window is the last 24 hours with a one-day period, matching the
                        // metric's daily publication.
                        var metricsGetRequest = new GetMetricStatisticsRequest
                        {
                            Dimensions = [
                                new Dimension() { Name = "BucketName", Value = bucketName },
                                new Dimension() { Name = "StorageType", Value = storageTypeDimension.Value }
                            ],
                            MetricName = "BucketSizeBytes",
                            Namespace = "AWS/S3",
                            Statistics = new List<string> { "Average" },
                            EndTime = DateTime.UtcNow,
                            StartTime = DateTime.UtcNow.AddDays(-1),
                            Period = 86400
                        };

                        var metrics = await cloudWatch.GetMetricStatisticsAsync(metricsGetRequest);
                        // The first returned average is taken, or 0 when there are no datapoints
                        // or the average is null.
                        bucketSize += metrics.Datapoints.Select(t => t.Average).FirstOrDefault() ?? 0;
                    }
                    catch
                    {
                        //nop;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            throw new TorraRixException("Error getting bucket size.", ex);
        }

        return bucketSize;
    }

    // Tracks transfer progress and reports it
    internal class TransferProgressTracker
    {
        /// <summary>
        /// This is reported as Size in every progress message except ReportCompleted, which reports
        /// its own argument instead.
        /// </summary>
        private readonly long _totalSize;
        /// <summary>
        /// This may be null. Every report uses the null-conditional operator, so a null reporter
        /// turns all reporting into no-ops.
        /// </summary>
        private readonly IProgress<ITransferProgress> _progress;
        /// <summary>
        /// Speed and duration are measured from construction, not from ReportStarting. Building the
        /// tracker early therefore counts setup time.
        /// </summary>
        private readonly DateTime _startTime;
        /// <summary>
        /// This is only changed under _lock in ReportChunkCompleted, which parallel part tasks call
        /// concurrently.
        /// </summary>
        private long _completedBytes;
        private DateTime _lastProgressTime;

        public long TotalSize => _totalSize;

        /// <summary>
        /// The lock makes the add-and-report sequence atomic, so concurrent parts cannot publish
        /// totals out of order or lose an addition.
        /// </summary>
        private readonly object _lock = new object();

        public TransferProgressTracker(long totalSize, IProgress<ITransferProgress> progress)
        {
            _totalSize = totalSize;
            _progress = progress;
            _completedBytes = 0;
            _startTime = DateTime.UtcNow;
            _lastProgressTime = _startTime;
        }

        /// <summary>
        /// This reports the Starting status with the total size, and with zero bytes, speed and
        /// duration.
        /// </summary>
        public void ReportStarting()
        {
            _progress?.Report(new TransferProgress
            {
                Status = TransferProgressStatus.Starting,
                Size = _totalSize,
                Speed = 0,
                Duration = TimeSpan.Zero
            });
        }

        /// <summary>
        /// The running total grows by chunkSize. Speed is the average since construction, not the
        /// latest chunk's rate. For example, 10 MiB done after 4 s reports about 2.6 MB/s
        /// (2,621,440 bytes per second). The int parameter limits one report to about 2 GiB, and
        /// callers cast larger values down.
        /// </summary>
        public void ReportChunkCompleted(int chunkSize)
        {
            lock (_lock)
            {
                _completedBytes += chunkSize;
                var now = DateTime.UtcNow;
                var duration = now - _startTime;

                double speed = 0;
                // The guard avoids dividing by a zero duration, which can happen when reports
                // arrive within the timer resolution.
                if (duration.TotalSeconds > 0 && _completedBytes > 0)
                {
                    speed = _completedBytes / duration.TotalSeconds;
                }

                _progress?.Report(new TransferProgress
                {
                    Status = TransferProgressStatus.Transfering,
                    Bytes = _completedBytes,
                    Size = _totalSize,
                    Speed = speed,
                    Duration = duration
                });

                _lastProgressTime = now;
            }
        }

        /// <summary>
        /// finalSize becomes both Bytes and Size. A caller that passes less than the total, as on
        /// partial copies and moves, shows that smaller figure as the finished size. This call does
        /// not take the lock and does not update the running total.
        /// </summary>
        public void ReportCompleted(long finalSize)
        {
            var duration = DateTime.UtcNow - _startTime;
            double speed = 0;
            if (duration.TotalSeconds > 0 && finalSize > 0)
            {
                speed = finalSize / duration.TotalSeconds;
            }

            _progress?.Report(new TransferProgress
            {
                Status = TransferProgressStatus.Completed,
                Bytes = finalSize,
                Size = finalSize,
                Speed = speed,
                Duration = duration
            });
        }
    }

    /// <summary>
    /// The stream is uploaded by one of three paths. A zero-length stream gets an empty PutObject.
    /// A stream no larger than both the chunk size and 5 MiB gets one PutObject from the stream
    /// itself. Anything else becomes a multipart upload with parts sent in parallel. The stream
    /// must report Length. On success the result is read back with GetObjectMetadata; on any
    /// failure after a multipart upload has started, the outer finally aborts it.
    /// </summary>
    [NotLoggable]
    public override async Task<ObjectMetadata> UploadObjectAsync(ICloudAccount account, string storageName, string key, Stream stream, TransferOptions options,
        CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string? id = null, string? name = null)
    {
        options.ValidateProperties();

        // Part tasks set this flag through Interlocked.Exchange. It stops the read loop from
        // starting new parts and ends retry loops in other parts.
        bool abortData = false;
        // A non-null error, like abortData, makes the finally block abort a started multipart
        // upload.
        Exception error = null;

        // Part tasks add to this with Interlocked.Add as they finish. It grows only on completion,
        // so the read loop usually ends on a zero-byte read rather than on this count.
        long sent = 0;
        // Reading Length up front means the stream must support it; for non-seekable streams that
        // cannot report a length, this call throws.
        long size = stream.Length;
        // The client is created outside the inner try and disposed in the outermost finally. It is
        // therefore still usable for AbortMultipartUpload in the finally block below.
        var client = await CreateClient(account, storageName);
        try
        {
            // This stays null on the empty and single-request paths, so the abort in finally runs
            // only after InitiateMultipartUpload has succeeded.
            string uploadId = null;

            // Initialize progress tracker
            var progressTracker = new TransferProgressTracker(size, progress);

            try
            {
                // Handle empty file case separately
                if (stream.Length == 0)
                {
                    // Report starting
                    progress?.Report(new TransferProgress
                    {
                        Status = TransferProgressStatus.Starting,
                        Size = 0,
                        Speed = 0,
                        Duration = TimeSpan.Zero
                    });

                    // Use simple PutObject for empty files
                    var putObjectRequest = new PutObjectRequest
                    {
                        BucketName = storageName,
                        Key = key,
                    };

                    // SDK3 recommended approach - PutObject instead of multipart for empty files
                    // This avoids potential issues with zero-length parts
                    await client.PutObjectAsync(putObjectRequest, cancellationToken);
                    // Report transfer progress
                    progress?.Report(new TransferProgress
                    {
                        Bytes = 0,
                        Size = 0,
                        Status = TransferProgressStatus.Transfering,
                        Speed = 0,
                        Duration = TimeSpan.Zero
                    });

                    // Report completion
                    progress?.Report(new TransferProgress
                    {
                        Status = TransferProgressStatus.Completed,
                        Size = 0,
                        Bytes = 0,
                        Speed = 0,
                        Duration = TimeSpan.Zero
                    });

                    // Get the object metadata since we know the upload completed successfully
                    return await GetObjectMetadata(account, storageName, key, cancellationToken);
                }

                // A ChunkSize of 0 or less falls back to 5 MiB. For example, an 8 MiB chunk and a
                // 4 MiB file give 4 ≤ min(8, 5), so one PutObject is used. A 2 MiB chunk and a 4
                // MiB file go multipart with 2 MiB parts. An 8 MiB chunk and a 6 MiB file go
                // multipart as a single 8 MiB part.
                long partSize = options.ChunkSize > 0 ? options.ChunkSize : SinglePutMaxSize;
                if (size <= Math.Min(partSize, SinglePutMaxSize))
                {
                    // The tracker reports the real size, and on this path it is completed with
                    // that size after the single request.
                    progressTracker.ReportStarting();

                    Logger.LogDebug($"PutObjectAsync (single request, {size} bytes) for key: {key}.");

                    // AutoCloseStream false leaves the caller's stream open after the request.
                    // Chunk encoding and the default checksum are turned off, so the body is sent
                    // as a plain payload.
                    var putObjectRequest = new PutObjectRequest
                    {
                        BucketName = storageName,
                        Key = key,
                        InputStream = stream,
                        AutoCloseStream = false,
                        UseChunkEncoding = false,
                        DisableDefaultChecksumValidation = true,
                    };

                    // This sends the whole caller stream as one request body. No progress is
                    // reported between Starting and Completed on this path.
                    await client.PutObjectAsync(putObjectRequest, cancellationToken);

                    // Completion is reported with the known size before the metadata round-trip.
                    progressTracker.ReportCompleted(size);

                    // Get the object metadata since we know the upload completed successfully
                    return await GetObjectMetadata(account, storageName, key, cancellationToken);
                }

                // Initialize multipart upload
                var initRequest = new InitiateMultipartUploadRequest
                {
                    BucketName = storageName,
                    Key = key,
                };

                // Report starting
                progressTracker.ReportStarting();

                Logger.LogDebug("InitiateMultipartUploadAsync for key: " + key + ".");

                // The returned upload id ties every UploadPart, CompleteMultipartUpload and
                // AbortMultipartUpload call together.
                var initResponse = await client.InitiateMultipartUploadAsync(initRequest, cancellationToken);
                // The id is stored right away, so any later failure, including one during reading,
                // lets the finally block abort this upload.
                uploadId = initResponse.UploadId;

                // S3 part numbers start at 1. This counter is advanced only on the loop thread, so
                // each part gets a unique number in read order.
                var partNumber = 1;

                // If the total number of parts is too high for partSize, increase the part size
                var chunkSize = partSize;
                // S3 allows at most 10000 parts. For example, 100 GiB (107,374,182,400 bytes) with
                // 5 MiB parts would need 20480 parts, so the chunk grows to ceil(size / 10000) =
                // 10,737,419 bytes, which yields exactly 10000 parts.
                if (Math.Ceiling((double)size / chunkSize) > 10000)
                {
                    // Only the chunk size changes; the part numbering scheme stays the same.
                    chunkSize = (long)Math.Ceiling((double)size / 10000);
                }

                // The dictionary is keyed by part number, so CompleteMultipartUpload can list the
                // ETags in ascending order no matter which part finished first.
                var partETags = new ConcurrentDictionary<int, string>();
                // One entry is kept per failed or cancelled part. A non-empty dictionary makes the
                // method throw instead of completing the upload.
                var failedParts = new ConcurrentDictionary<int, Exception>();

                // Optimize memory usage by using smaller buffer pool
                var bufferPool = System.Buffers.ArrayPool<byte>.Shared;

                // Semaphore to control total memory usage and concurrency
                var semaphore = new SemaphoreSlim((int)options.ConcurrentChunks);

                // Every part task is kept, so all are awaited before the outcome is decided.
                var tasks = new List<Task>();

                try
                {
                    // The loop stops at the end of the stream, when a part has aborted, or when
                    // cancellation is requested. The semaphore wait inside bounds both the parts
                    // in flight and the rented buffers to ConcurrentChunks.
                    while (sent < size && !abortData && !cancellationToken.IsCancellationRequested)
                    {
                        // Rent buffer from pool
                        var buffer = bufferPool.Rent((int)chunkSize);
                        // This is captured by the part task below. Each loop iteration has its own
                        // variable, so parts do not share lengths.
                        int bytesRead = 0;

                        try
                        {
                            // The read asks for the whole rented array, and Rent may return an
                            // array longer than chunkSize, so a part can be larger than chunkSize.
                            // A single ReadAsync may also return fewer bytes, and whatever one
                            // read returns becomes one part.
                            bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                            // A zero-byte read means the stream has ended. No task takes this
                            // buffer, so it is returned here.
                            if (bytesRead == 0)
                            {
                                bufferPool.Return(buffer);
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // The buffer goes back to the pool before the error is thrown. The
                            // outer catch then records the error, and the finally block aborts the
                            // upload.
                            bufferPool.Return(buffer);
                            Logger.LogError("Error reading from stream: {0}", ex);
                            throw ex is TorraRixException ce ? ce : new TorraRixException("Error in upload process (read failed).", ex);
                        }

                        // Acquire semaphore before starting the upload task
                        await semaphore.WaitAsync(cancellationToken);

                        // The number is copied before the increment, so each closure keeps its own
                        // part number.
                        var currentPartNumber = partNumber++;

                        // From here the task owns the buffer and the semaphore slot, and its
                        // finally returns both.
                        var task = Task.Run(async () =>
                        {
                            try
                            {
                                // Create a memory stream from the buffer without copying
                                using (var memoryStream = new MemoryStream(buffer, 0, bytesRead))
                                {
                                    // The MemoryStream wraps the rented buffer at the read length
                                    // without copying. The buffer must therefore stay with this
                                    // task until the request completes.
                                    var uploadPartRequest = new UploadPartRequest
                                    {
                                        BucketName = storageName,
                                        Key = key,
                                        UploadId = uploadId,
                                        PartNumber = currentPartNumber,
                                        PartSize = bytesRead,
                                        InputStream = memoryStream,
                                        UseChunkEncoding = false,
                                        DisableDefaultChecksumValidation = true,
                                    };

                                    // A part is tried at most RetryCount + 1 times. For example,
                                    // with RetryCount 2 it gets attempts 1, 2 and 3. These retries
                                    // come on top of the SDK's own per-request retries configured
                                    // in CreateClient.
                                    int attempt = 0;
                                    bool success = false;

                                    // The loop also stops as soon as another part sets abortData
                                    // or the caller cancels, so a doomed upload stops sending
                                    // data.
                                    while (attempt <= options.RetryCount && !abortData && !cancellationToken.IsCancellationRequested)
                                    {
                                        try
                                        {
                                            Logger.LogDebug($"UploadPartAsync partNumber: {currentPartNumber} for key: {key}. Attempt: {attempt + 1}");

                                            // The part is sent with the caller's token, so
                                            // cancellation can interrupt an in-flight part.
                                            var response = await client.UploadPartAsync(uploadPartRequest, cancellationToken);

                                            // The ETag is stored under the part number.
                                            // CompleteMultipartUpload needs every part's ETag.
                                            partETags[currentPartNumber] = response.ETag;

                                            // Update progress tracking
                                            Interlocked.Add(ref sent, bytesRead);
                                            // This is reported only after a confirmed upload, so a
                                            // failed attempt never inflates progress.
                                            progressTracker.ReportChunkCompleted(bytesRead);

                                            success = true;
                                            break;
                                        }
                                        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.Unauthorized || ex.StatusCode == HttpStatusCode.Forbidden || ex.StatusCode == HttpStatusCode.NotFound)
                                        {
                                            // Don't retry authorization or not found errors
                                            Logger.LogError($"Non-retryable error uploading part {currentPartNumber}: {ex.Message}", ex);
                                            // 401, 403 and 404 fail the part at once. Retrying
                                            // cannot help when access is denied or the bucket or
                                            // upload is gone.
                                            failedParts[currentPartNumber] = ex;
                                            // Setting the shared flag stops the reader loop and
                                            // the retry loops of other parts.
                                            Interlocked.Exchange(ref abortData, true);
                                            break;
                                        }
                                        catch (Exception ex)
                                        {
                                            // Any other exception counts as one failed attempt.
                                            attempt++;
                                            Logger.LogDebug($"Retry: {attempt} - Error uploading part {currentPartNumber}: {ex.Message}");

                                            // Once the attempts pass RetryCount, the part is
                                            // recorded as failed and the whole upload is aborted.
                                            if (attempt > options.RetryCount)
                                            {
                                                Logger.LogError($"Max retry count exceeded for part {currentPartNumber}: {ex.Message}", ex);
                                                failedParts[currentPartNumber] = ex;
                                                Interlocked.Exchange(ref abortData, true);
                                                break;
                                            }

                                            // Reset memory stream position for retry
                                            memoryStream.Position = 0;
                                        }
                                    }

                                    // The loop ended without success and without a recorded error,
                                    // which happens when another part aborted or the caller
                                    // cancelled. Recording it here guarantees the upload is never
                                    // completed with a part missing.
                                    if (!success && !failedParts.ContainsKey(currentPartNumber))
                                    {
                                        failedParts[currentPartNumber] = new OperationCanceledException($"Upload for part {currentPartNumber} was canceled");
                                    }
                                }
                            }
                            finally
                            {
                                // Always release the buffer back to the pool
                                bufferPool.Return(buffer);
                                // The slot is released after the buffer is returned, so the reader
                                // cannot rent a new buffer before this one is back.
                                semaphore.Release();
                            }
                        }, cancellationToken);

                        tasks.Add(task);
                    }

                    // Part tasks catch their own upload errors, so failures are checked through
                    // the dictionaries rather than through exceptions from WhenAll.
                    await Task.WhenAll(tasks);

                    // abortData can be set without any recorded failure, and that case gets a
                    // generic exception.
                    if (failedParts.Count > 0 || abortData)
                    {
                        // FirstOrDefault follows dictionary enumeration order, so the exception
                        // thrown is not necessarily the lowest failed part.
                        error = failedParts.Values.FirstOrDefault() ?? new Exception("Upload aborted due to errors");
                        throw error;
                    }

                    // S3 requires the completion list in ascending part number order, which the
                    // OrderBy provides.
                    var completeRequest = new CompleteMultipartUploadRequest
                    {
                        BucketName = storageName,
                        Key = key,
                        UploadId = uploadId,
                        PartETags = partETags.OrderBy(p => p.Key).Select(p => new PartETag(p.Key, p.Value)).ToList()
                    };

                    Logger.LogDebug("CompleteMultipartUploadAsync for key: " + key + ".");

                    // A failure here, after every part has succeeded, still goes to the catch and
                    // the finally, which abort the upload.
                    var completeResponse = await client.CompleteMultipartUploadAsync(completeRequest, cancellationToken);

                    // Completion is reported with the stream length, not with the sum of bytes
                    // actually sent.
                    progressTracker.ReportCompleted(size);

                    // Get the object metadata since we know the upload completed successfully
                    return await GetObjectMetadata(account, storageName, key, cancellationToken);
                }
                finally
                {
                    // On success the semaphore is disposed only after WhenAll has awaited every
                    // task.
                    semaphore.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Every failure path is logged here and reported as Failed, including read errors,
                // part failures and cancellation.
                Logger.LogError("Error in upload process: {0}", ex);
                // A failure after the parts (completion, cancellation) also aborts the upload below.
                error ??= ex;

                // Report failed status if not already done
                progress?.Report(new TransferProgress
                {
                    Status = TransferProgressStatus.Failed,
                    Exception = ex,
                    Size = size,
                });

                // Project exceptions pass through unchanged; everything else is wrapped, with the
                // original kept as inner exception.
                throw ex is TorraRixException ce ? ce : new TorraRixException("Error in upload process.", ex);
            }
            finally
            {
                // The abort runs only when a failure was recorded and a multipart upload exists,
                // so failures on the single-request paths skip it.
                if (abortData || error != null)
                {
                    if (uploadId != null)
                    {
                        try
                        {
                            // CancellationToken.None lets the cleanup run even when the caller's
                            // token caused the failure. Without the abort, already uploaded parts
                            // would stay stored in the bucket.
                            await client.AbortMultipartUploadAsync(new AbortMultipartUploadRequest()
                            {
                                BucketName = storageName,
                                Key = key,
                                UploadId = uploadId
                            }, CancellationToken.None);
                        }
                        catch (Exception ex)
                        {
                            // An abort failure is only logged, so the original upload exception
                            // still reaches the caller.
                            Logger.LogError("Error in AbortMultipartUploadAsync: {0}", ex);
                        }
                    }
                }
            }
        }
        finally
        {
            // The client is disposed after the abort attempt, which is why it lives outside the
            // inner try.
            client.Dispose();
        }
    }

    /// <summary>
    /// This streams the object with TransferUtility.OpenStreamAsync and copies it into the
    /// destination with CopyToAsync. While the copy runs, it polls the destination's Length every
    /// 100 ms to report progress. Those progress figures include any bytes the destination held
    /// before the call, and speed is always 0.
    /// </summary>
    [NotLoggable]
    public async Task<ObjectMetadata> DownloadObjectAsync_Old(ICloudAccount account, string storageName, string key, Stream stream, TransferOptions options,
            CancellationToken cancellationToken = default, IProgress<ITransferProgress>? progress = null)
    {
        try
        {
            options.ValidateProperties();

            // Report starting
            progress?.Report(new TransferProgress
            {
                Status = TransferProgressStatus.Starting,
                Speed = 0,
                Duration = TimeSpan.Zero
            });

            // The client is created inside the try, so S3 errors from the metadata or the stream
            // are logged, reported as Failed and wrapped below.
            using (var client = await CreateClient(account, storageName))
            {
                // Get object metadata to determine size for progress tracking
                var objectMetadata = await client.GetObjectMetadataAsync(new GetObjectMetadataRequest
                {
                    BucketName = storageName,
                    Key = key
                }, cancellationToken);

                // The object's length is used only as Size in progress messages.
                long objectSize = objectMetadata.ContentLength;

                // Use TransferUtility from SDK3
                // TransferUtility automatically handles multipart downloads for large files
                var config = new TransferUtilityConfig
                {
                    ConcurrentServiceRequests = (int)options.ConcurrentChunks,
                    MinSizeBeforePartUpload = options.ChunkSize
                };

                using (var transferUtility = new TransferUtility(client, config))
                {
                    var downloadRequest = new TransferUtilityOpenStreamRequest()
                    {
                        BucketName = storageName,
                        Key = key
                    };

                    // OpenStreamAsync returns a readable stream over the object body. It is
                    // disposed after the copy finishes.
                    using (var downloadStream = await transferUtility.OpenStreamAsync(downloadRequest, cancellationToken))
                    {
                        // Create a copy task that allows progress reporting
                        var copyTask = downloadStream.CopyToAsync(stream, options.ChunkSize, cancellationToken);

                        // If we have a progress reporter, monitor the copy task
                        if (progress != null)
                        {
                            long bytes = 0;

                            // The loop only watches the copy. It does not await it, so a copy
                            // failure surfaces at the await below.
                            while (!copyTask.IsCompleted)
                            {
                                await Task.Delay(100); // Check progress every 100ms
                                // A report is sent only when the destination length has changed
                                // since the last poll.
                                if (bytes != stream.Length)
                                {
                                    bytes = stream.Length;
                                    progress.Report(new TransferProgress
                                    {
                                        Status = TransferProgressStatus.Transfering,
                                        Size = objectSize,
                                        Bytes = bytes,
                                        Speed = 0
                                    });
                                }

                            }

                            await copyTask;
                        }
                        else
                        {
                            // If no progress reporting, just await the copy task
                            await copyTask;
                        }

                        // Completion is reported with the object's length as both Bytes and Size.
                        progress?.Report(new TransferProgress
                        {
                            Size = objectSize,
                            Bytes = objectSize,
                            Status = TransferProgressStatus.Completed,
                            Speed = 0,
                            Duration = TimeSpan.Zero
                        });

                        // Return the metadata for the object
                        return await GetObjectMetadata(account, storageName, key, cancellationToken);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogError("Error in download process.{0}", ex);

            progress?.Report(new TransferProgress
            {
                Status = TransferProgressStatus.Failed,
                Exception = ex,
                Speed = 0,
                Duration = TimeSpan.Zero
            });

            // Project exceptions are rethrown as they are; others are wrapped with the original as
            // inner exception.
            throw ex is TorraRixException ce ? ce : new TorraRixException("Error in download process.", ex);
        }
    }

    /// <summary>
    /// The object is split into ChunkSize byte ranges, and each range is fetched with its own
    /// ranged GET on a Parallel.ForEach worker. Each range is buffered in memory, then written at
    /// its offset into the destination, so the stream must be seekable and writable. The loop is
    /// synchronous and blocks the calling thread until every chunk ends. The first error recorded
    /// by any worker stops the others, and the method then throws it.
    /// </summary>
    [NotLoggable]
    public async Task<ObjectMetadata> DownloadObjectAsync(ICloudAccount account, string storageName, string key, Stream stream, TransferOptions options,
            CancellationToken cancellationToken = default, IProgress<ITransferProgress>? progress = null, string? id = null, string? name = null)
    {
        // Validation runs outside the try, so its exceptions reach the caller without logging or a
        // Failed report.
        options.ValidateProperties();

        try
        {
            using (var client = await CreateClient(account, storageName))
            {
                // Get object metadata to determine size for progress tracking
                var objectMetadata = await client.GetObjectMetadataAsync(new GetObjectMetadataRequest
                {
                    BucketName = storageName,
                    Key = key
                }, cancellationToken);

                // This lock serialises setting Position and writing on the shared destination.
                // Without it, one chunk's write could land at another chunk's offset.
                object interLock = new object();
                var objectSize = objectMetadata.ContentLength;
                // All range arithmetic uses this value. It must be positive: 0 is rejected by the
                // 10000-chunk check below before any division.
                int fixedChunkSize = options.ChunkSize;
                // One counter is shared by every chunk, so RetryCount is a budget for the whole
                // download, not per chunk. For example, with RetryCount 3, the fourth transient
                // failure anywhere stops the download.
                int retryCount = 0;
                // This is updated only under interLock and is used for the final log line.
                long bytes = 0;
                // The first failure any worker records here ends every chunk loop, because the
                // loops run only while this is null.
                Exception error = null;

                Logger.LogInformation("Starting download for key '{Key}' in storage '{StorageName}'. File size: {ObjectSize} bytes, Chunk size: {ChunkSize} bytes", 
                    key, storageName, objectSize, fixedChunkSize);

                // Progress is computed against the object's length, taken from the HEAD response.
                var progressTracker = new TransferProgressTracker(objectSize, progress);

                // Report starting
                progressTracker.ReportStarting();

                // Handle empty file case
                if (objectSize == 0)
                {
                    // A zero-byte object needs no range request, since no inclusive byte range can
                    // address zero bytes.
                    Logger.LogInformation("Empty file detected for key '{Key}'. Completing download immediately.", key);
                    progressTracker.ReportCompleted(0);
                    return await GetObjectMetadata(account, storageName, key, cancellationToken);
                }

                // The download allows at most 10000 chunks and rejects larger objects instead of
                // resizing the chunk. For example, a 1 MiB chunk allows up to 10,485,760,000
                // bytes. A ChunkSize of 0 gives a limit of 0, so any non-empty object is rejected
                // here before the division below.
                if (objectMetadata.ContentLength > fixedChunkSize * 10000L)
                {
                    throw new TorraRixValidationException("Invalid chunk size.", "DOWNLOAD_OBJECT");
                }

                // For example, 2,621,440 bytes with 1 MiB chunks gives 3 chunks: 0–1048575,
                // 1048576–2097151 and 2097152–2621439.
                var totalChunks = (int)Math.Ceiling((double)objectSize / fixedChunkSize);
                Logger.LogInformation("Download will use {TotalChunks} chunks for key '{Key}'. Concurrency: {ConcurrentChunks}", 
                    totalChunks, key, options.ConcurrentChunks);

                // At most ConcurrentChunks ranges are fetched at once, so peak buffered memory is
                // roughly ConcurrentChunks × ChunkSize.
                Parallel.ForEach(Enumerable.Range(0, totalChunks), new ParallelOptions() { MaxDegreeOfParallelism = (int)options.ConcurrentChunks },
                 (chunkIndex, state) =>
                 {
                     // Each worker retries its chunk until it succeeds (break) or until any worker
                     // records an error.
                     while (error == null)
                     {
                         try
                         {
                             if (cancellationToken.IsCancellationRequested)
                             {
                                 Logger.LogWarning("Download cancelled for key '{Key}' at chunk {ChunkIndex}", key, chunkIndex);
                                 // Break lets chunks with lower indices still run but starts no
                                 // higher ones. No error is recorded here, so the loop below does
                                 // not report cancellation as a failure.
                                 state.Break();
                                 return; // Just break out of this chunk
                             }

                             // Calculate exact range boundaries
                             long startByte = (long)chunkIndex * fixedChunkSize;
                             // The end byte is inclusive and clamped to the last byte of the
                             // object, so the final chunk may be shorter.
                             long endByte = Math.Min(startByte + fixedChunkSize - 1, objectSize - 1);
                             // Because both ends are inclusive, the size is end minus start plus
                             // one. For example, 0–1048575 gives 1,048,576 bytes.
                             long actualChunkSize = endByte - startByte + 1;

                             // Skip if invalid range
                             if (startByte >= objectSize || startByte > endByte || endByte >= objectSize)
                             {
                                 Logger.LogWarning("Invalid chunk boundaries for key '{Key}' chunk {ChunkIndex}: start={Start}, end={End}, fileSize={ObjectSize}. Skipping chunk.",
                                               key, chunkIndex, startByte, endByte, objectSize);
                                 // A chunk with impossible bounds is skipped without recording an
                                 // error.
                                 break;
                             }

                             Logger.LogDebug("Downloading chunk {ChunkIndex}/{TotalChunks} for key '{Key}': bytes {Start}-{End} (size: {ActualChunkSize})",
                                        chunkIndex + 1, totalChunks, key, startByte, endByte, actualChunkSize);

                             // ByteRange sends an inclusive HTTP Range header matching startByte
                             // and endByte.
                             var getRequest = new GetObjectRequest
                             {
                                 BucketName = storageName,
                                 Key = key,
                                 ByteRange = new ByteRange(startByte, endByte),
                             };

                             // The call blocks this worker until the response arrives. No
                             // cancellation token is passed, so an in-flight chunk finishes or
                             // fails regardless of cancellation.
                             using var response = client.GetObjectAsync(getRequest).GetAwaiter().GetResult();
                             // The network body is buffered outside the lock, so several chunks
                             // can download at once and only the memory-to-destination copy is
                             // serialised.
                             using var responseStream = new MemoryStream();

                             response.ResponseStream.CopyTo(responseStream);
                             lock (interLock)
                             {
                                 // The position is set on every write because chunks finish in any
                                 // order.
                                 stream.Position = startByte;
                                 responseStream.Position = 0;
                                 // This writes exactly the range's bytes at its offset, so the
                                 // destination ends up ordered no matter which chunk finished
                                 // first.
                                 responseStream.CopyTo(stream);
                                 bytes += actualChunkSize;
                             }

                             // The chunk is reported after it has been written, so progress never
                             // runs ahead of the data in the destination.
                             progressTracker.ReportChunkCompleted((int)actualChunkSize);
                             Logger.LogDebug("Completed chunk {ChunkIndex}/{TotalChunks} for key '{Key}': {ActualChunkSize} bytes", 
                                         chunkIndex + 1, totalChunks, key, actualChunkSize);
                             // Breaking out of the while ends this chunk's retry loop after
                             // success.
                             break;
                         }
                         catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.Unauthorized || ex.StatusCode == HttpStatusCode.Forbidden || ex.StatusCode == HttpStatusCode.NotFound)
                         {
                             // Specific handling for authorization-related errors
                             Logger.LogError("Authorization/access error downloading chunk {ChunkIndex} for key '{Key}': {ErrorMessage}",
                                          chunkIndex, key, ex.Message);
                             // Setting error ends this worker's loop and makes the others stop at
                             // their next check.
                             state.Break();
                             error = ex; // Don't retry - these are permission issues
                         }
                         catch (AmazonS3Exception ex) when (ex.Message.Contains("functionality that is not implemented"))
                         {
                             // ActiveScale compatibility - range requests not supported
                             Logger.LogError("ActiveScale compatibility error downloading chunk {ChunkIndex} for key '{Key}': {ErrorMessage}. " +
                                          "This may indicate range request issues with the storage provider.",
                                          chunkIndex, key, ex.Message);
                             // Some S3-compatible stores reject range requests with this message.
                             // Retrying cannot help, so the download stops.
                             state.Break();
                             error = ex;
                         }
                         catch (AmazonS3Exception ex)
                         {
                             // General S3 errors
                             Logger.LogWarning("S3 error downloading chunk {ChunkIndex} for key '{Key}' (retry {RetryCount}): {ErrorMessage}",
                                           chunkIndex, key, retryCount, ex.Message);
                             // Any other S3 error also stops the download without retry. Only
                             // non-S3 exceptions are retried.
                             state.Break();
                             error = ex;
                         }
                         catch (Exception ex)
                         {
                             Logger.LogWarning("Unexpected error downloading chunk {ChunkIndex} for key '{Key}' (retry {RetryCount}/{MaxRetries}): {ErrorMessage}",
                                            chunkIndex, key, retryCount, options.RetryCount, ex.Message);

                             // Interlocked keeps the shared count exact while several workers fail
                             // at the same time.
                             Interlocked.Increment(ref retryCount);
                             // Until the shared budget is exceeded, the while loop retries the
                             // same chunk at once, with no delay.
                             if (retryCount > options.RetryCount) // Give up after max retries
                             {
                                 Logger.LogError("Max retry count exceeded for chunk {ChunkIndex} of key '{Key}': {ErrorMessage}",
                                             chunkIndex, key, ex.Message);
                                 state.Break();
                                 error = ex; // Stop other threads
                             }
                         }
                     }
                 });

                //handle the exceptions
                if (error != null)
                {
                    Logger.LogError("Download failed for key '{Key}' after {RetryCount} retries: {ErrorMessage}", 
                        key, retryCount, error.Message);
                    // A recorded S3 error is mapped by status code. A 404 becomes a not-found
                    // exception, which the first catch below rethrows unchanged.
                    throw error is AmazonS3Exception s ? CreateException(s) : new TorraRixException("Max chunk retry exceeded.", error);
                }

                Logger.LogInformation("Download completed successfully for key '{Key}'. Total bytes downloaded: {TotalBytes}", key, bytes);
                // The returned metadata comes from a separate HEAD request after the data has been
                // written.
                return await GetObjectMetadata(account, storageName, key, cancellationToken);
            }
        }
        catch (TorraRixNotFoundException ex)
        {
            // Not-found errors are logged and rethrown without a Failed progress report.
            Logger.LogError("Error in download process.{0}", ex);
            throw;
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.Unauthorized || ex.StatusCode == HttpStatusCode.Forbidden || ex.StatusCode == HttpStatusCode.NotFound)
        {
            // 401, 403 and 404 from the initial HEAD request arrive here as raw S3 exceptions and
            // are mapped by status code.
            Logger.LogError(ex.Message, ex);
            throw CreateException(ex);
        }
        catch (Exception ex)
        {
            // Everything else, including validation of the chunk size, is reported as Failed
            // before being rethrown.
            Logger.LogError("Error in download process.{0}", ex);

            progress?.Report(new TransferProgress
            {
                Status = TransferProgressStatus.Failed,
                Exception = ex,
                Speed = 0,
                Duration = TimeSpan.Zero
            });

            // Project exceptions keep their type; other exceptions are wrapped.
            throw ex is TorraRixException ce ? ce : new TorraRixException("Error in download process.", ex);
        }
    }

    /// <summary>
    /// This returns a stream over the inclusive range start to end, with end clamped to the
    /// object's last byte. For example, for a 1000-byte object, 900–5000 yields bytes 900–999 (100
    /// bytes), and a start of 1000 yields an empty stream. The caller owns the returned stream, and
    /// disposing it also disposes the S3 response and the client.
    /// </summary>
    [NotLoggable]
    protected override async Task<Stream> GetObjectStreamAsync(ICloudAccount cloudAccount, string storageName, string key, long start, long end, string? id = null, CancellationToken cancellationToken = default)
    {
        try
        {
            Logger.LogDebug("GetObjectStreamAsync called for key '{Key}' in storage '{StorageName}': range {Start}-{End}", 
                key, storageName, start, end);

            // The client is not in a using block, because on success ownership passes to the
            // returned wrapper.
            var client = await CreateClient(cloudAccount, storageName);

            // Validate input parameters
            if (start < 0)
            {
                // Negative starts are rejected with a validation exception. The catch below keeps
                // it unwrapped because it is a project exception.
                Logger.LogError("Invalid start position {Start} for key '{Key}': cannot be negative", start, key);
                throw new TorraRixValidationException("Start position cannot be negative.", "DOWNLOAD_OBJECT");
            }
            // A single-byte range such as 5–5 is allowed; only end before start is rejected.
            if (end < start)
            {
                Logger.LogError("Invalid range for key '{Key}': end position {End} is less than start position {Start}", key, end, start);
                throw new TorraRixValidationException("End position cannot be less than start position.", "DOWNLOAD_OBJECT");
            }

            // First check if the object exists and get its metadata
            var objectMetadata = await client.GetObjectMetadataAsync(new GetObjectMetadataRequest
            {
                BucketName = storageName,
                Key = key
            }, cancellationToken);

            // The HEAD response supplies the length used to clamp the range and to detect empty
            // objects.
            Logger.LogDebug("Object metadata for key '{Key}': file size {FileSize} bytes, requested range {Start}-{End}", 
                key, objectMetadata.ContentLength, start, end);

            // Handle empty files specially
            if (objectMetadata.ContentLength == 0)
            {
                // The same empty-stream result comes back for a zero-byte object whatever range
                // was asked for.
                Logger.LogInformation("Empty file detected for key '{Key}'. Returning empty stream.", key);
                return new MemoryStream(); // Return empty stream
            }

            // Check if start position is beyond file size
            if (start >= objectMetadata.ContentLength)
            {
                // A start at or past the end yields an empty stream instead of letting S3 reject
                // an unsatisfiable range.
                Logger.LogWarning("Start position {Start} is beyond file size {FileSize} for key '{Key}'. Returning empty stream.", 
                    start, objectMetadata.ContentLength, key);
                return new MemoryStream(); // Return empty stream
            }

            // Clamp end position to file size
            if (end >= objectMetadata.ContentLength)
            {
                // Clamping keeps the Range header inside the object, so S3 returns exactly the
                // remaining bytes.
                end = objectMetadata.ContentLength - 1;
                Logger.LogDebug("Adjusted end position to {End} (file size - 1) for key '{Key}'", end, key);
            }

            // The range is inclusive at both ends, so end − start + 1 bytes are returned.
            var getRequest = new GetObjectRequest
            {
                BucketName = storageName,
                Key = key,
                ByteRange = new ByteRange(start, end),
            };

            Logger.LogDebug("Making range request for key '{Key}': ByteRange({Start}, {End})", key, start, end);

            // The caller's token applies only to sending the request. Reading the body later
            // happens through the wrapper.
            var response = await client.GetObjectAsync(getRequest, cancellationToken);
            
            Logger.LogDebug("Range request successful for key '{Key}': received {ContentLength} bytes", 
                key, response.ContentLength);

            // The wrapper takes the response and the client, so both stay alive until the caller
            // disposes the stream.
            return new ResponseStreamWrapper(response, client);
        }
        catch (AmazonS3Exception ex) when (ex.Message.Contains("functionality that is not implemented"))
        {
            // Specific handling for ActiveScale and similar providers
            Logger.LogError("Storage provider does not support range requests for key '{Key}' (range {Start}-{End}): {ErrorMessage}. " +
                         "This may indicate ActiveScale or similar provider limitations.",
                         key, start, end, ex.Message);
            // Providers that do not implement range requests are reported with a message naming
            // that cause.
            throw new TorraRixException($"Range request not supported by storage provider: {ex.Message}", ex);
        }
        catch (Exception ex)
        {
            Logger.LogError("Error in get object stream process for key '{Key}' (range {Start}-{End}): {ErrorMessage}", 
                key, start, end, ex.Message);
            // Project exceptions pass through; any other failure is wrapped with the original as
            // inner exception.
            throw ex is TorraRixException ce ? ce : new TorraRixException("Error in get object stream process.", ex);
        }
    }

    // A wrapper class to properly dispose of the S3 client and response when the stream is disposed
    public class ResponseStreamWrapper : Stream
    {
        /// <summary>
        /// This is the S3 response body. Every read, seek and property access is forwarded to it.
        /// </summary>
        private readonly Stream _innerStream;
        /// <summary>
        /// These are disposed in order, response then client, after the inner stream. The wrapper
        /// therefore owns the client's whole remaining lifetime.
        /// </summary>
        private readonly IDisposable[] _resourcesToDispose;

        public ResponseStreamWrapper(GetObjectResponse response, IAmazonS3 client)
        {
            // The body is captured once; the response object itself is kept only so it can be
            // disposed.
            _innerStream = response.ResponseStream;
            _resourcesToDispose = new IDisposable[] { response, client };
        }

        public override bool CanRead => _innerStream.CanRead;
        public override bool CanSeek => _innerStream.CanSeek;
        public override bool CanWrite => _innerStream.CanWrite;
        public override long Length => _innerStream.Length;
        public override long Position { get => _innerStream.Position; set => _innerStream.Position = value; }

        public override void Flush() => _innerStream.Flush();
        public override int Read(byte[] buffer, int offset, int count) => _innerStream.Read(buffer, offset, count);
        /// <summary>
        /// Forwarding ReadAsync sends async reads straight to the network stream. Without it, the
        /// base Stream class would run the synchronous Read on a separate task.
        /// </summary>
        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            await _innerStream.ReadAsync(buffer, offset, count, cancellationToken);
        public override long Seek(long offset, SeekOrigin origin) => _innerStream.Seek(offset, origin);
        public override void SetLength(long value) => _innerStream.SetLength(value);
        public override void Write(byte[] buffer, int offset, int count) => _innerStream.Write(buffer, offset, count);

        /// <summary>
        /// Resources are released only on explicit disposal, not from a finalizer, so a caller that
        /// never disposes keeps the connection and client open.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _innerStream.Dispose();
                foreach (var resource in _resourcesToDispose)
                {
                    resource.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// This builds a presigned GET link that expires expireHours from now, using the scheme chosen
    /// by SignedLinkProtocol. With forceToDownload, the link carries a Content-Disposition override
    /// that makes browsers save the file under the last key segment. For example, key
    /// "a/b/report.pdf" gives filename "report.pdf". The override is skipped for one service host,
    /// checked by URL substring.
    /// </summary>
    protected override async Task<Uri> GenerateDownloadUri(ICloudAccount cloudAccount, string storageName, string key, int expireHours, bool forceToDownload, CancellationToken cancellationToken = default, string? id = null)
    {
        try
        {
            // CreateClient resolves the bucket's region, and the link is signed for that regional
            // endpoint.
            using (var client = await CreateClient(cloudAccount, storageName))
            {
                // Extract filename from key for Content-Disposition header
                var fileName = key.Split('/').Last();

                // Create the presigned URL request
                var urlRequest = new GetPreSignedUrlRequest
                {
                    BucketName = storageName,
                    Key = key,
                    Verb = HttpVerb.GET,
                    Expires = DateTime.UtcNow.AddHours(expireHours),
                    Protocol = SignedLinkProtocol(client),
                };

                //Bug : ObjectMatrix
                var isObjectMatrix = cloudAccount?.ServiceUrl != null && cloudAccount.ServiceUrl.Contains("object-matrix.com");

                // The override is added only when a download is forced and the account's service
                // URL does not contain the host name checked above.
                if (forceToDownload && !isObjectMatrix)
                {
                    urlRequest.ResponseHeaderOverrides = new ResponseHeaderOverrides
                    {
                        ContentDisposition = "attachment; filename=\"" + fileName + "\""
                    };
                }

                // Generate and return the presigned URL
                return new Uri(await client.GetPreSignedURLAsync(urlRequest));
            }
        }
        catch (Exception ex)
        {
            // Every failure is logged, and non-project exceptions are wrapped with the original as
            // inner exception.
            Logger.LogError("Error in generate download url.{0}", ex);
            throw ex is TorraRixException ce ? ce : new TorraRixException("Error in generate download url.", ex);
        }
    }

    /// <summary>
    /// This builds a presigned PUT link valid for expireHours, 24 by default.
    /// </summary>
    protected override async Task<Uri> GenerateUploadUri(
    ICloudAccount cloudAccount,
    string storageName,
    string key,
    int expireHours = 24,
    string contentType = null,
    CancellationToken cancellationToken = default, string? id = null)
    {
        try
        {
            using (var client = await CreateClient(cloudAccount, storageName))
            {
                // The link's expiry is measured from signing time in UTC.
                var urlRequest = new GetPreSignedUrlRequest
                {
                    BucketName = storageName,
                    Key = key,
                    Verb = HttpVerb.PUT,
                    Expires = DateTime.UtcNow.AddHours(expireHours),
                    Protocol = SignedLinkProtocol(client),
                };
                // When a content type is given, it becomes part of the signature, so the uploader
                // must send the same Content-Type header or S3 rejects the request.
                if (!string.IsNullOrEmpty(contentType))
                {
                    urlRequest.ContentType = contentType;
                }

                // The signed string is returned as a Uri; nothing is uploaded by this call.
                return new Uri(await client.GetPreSignedURLAsync(urlRequest));
            }
        }
        catch (Exception ex)
        {
            Logger.LogError("Error in generate upload url.{0}", ex);
            throw ex is TorraRixException ce ? ce : new TorraRixException("Error in generate upload url.", ex);
        }
    }

    /// <summary>
    /// A key ending in "/" is treated as a folder. It exists when at least one object has that
    /// prefix, and it reports size 0 with the current local time. Any other key is read with a HEAD
    /// request. S3 errors, such as a missing key, are mapped by status code, so a missing object
    /// surfaces as a not-found exception.
    /// </summary>
    protected override async Task<ObjectMetadata> GetObjectMetadata(ICloudAccount account, string storageName, string key, CancellationToken cancellationToken = default, string? id = null)
    {
        try
        {
            using (var client = await CreateClient(account, storageName))
            {
                //if key is folder (list object and return object size)
                if (key.EndsWith("/"))
                {
                    // MaxKeys 1 is enough, because only existence matters. The placeholder object
                    // or any object under the prefix counts.
                    var res = await client.ListObjectsV2Async(new ListObjectsV2Request()
                    {
                        BucketName = storageName,
                        Prefix = key,
                        MaxKeys = 1
                    }, cancellationToken);
                    // An empty prefix throws a generic exception rather than a not-found one.
                    if (res.KeyCount == 0)
                        throw new TorraRixException("folder does not exist: " + key);
                    else
                        return new ObjectMetadata { Size = 0, ModifiedDateUtc = DateTime.Now };
                }
                else
                {
                    var metadata = await client.GetObjectMetadataAsync(new GetObjectMetadataRequest()
                    {
                        BucketName = storageName,
                        Key = key,
                    }, cancellationToken);

                    // A missing LastModified becomes default(DateTime) rather than failing.
                    return new ObjectMetadata()
                    {
                        Size = metadata.ContentLength,
                        ModifiedDateUtc = metadata.LastModified.GetValueOrDefault()
                    };
                }
            }
        }
        catch (AmazonS3Exception ex)
        {
            // A 404 from the HEAD request becomes a not-found exception, which callers such as
            // CopyFileAsync and MoveFileAsync rely on to fail early.
            throw CreateException(ex);
        }
        catch (Exception ex)
        {
            throw new TorraRixException(ex.Message, ex);
        }
    }

    /// <summary>
    /// A key ending in "/" deletes every object under that prefix, one request per object, page by
    /// page. A per-object S3 failure is logged and skipped, so the call can succeed while some
    /// objects remain. Progress for folders counts objects, not bytes. A single key is one delete,
    /// reported as 1 of 1.
    /// </summary>
    protected override async Task DeleteObjectAsync(ICloudAccount account, string storageName, string key, CancellationToken cancellationToken = default, IProgress<ITransferProgress>? progress = null, string? id = null)
    {
        try
        {
            // The client is bound to the bucket's region, and every delete in the loop below
            // reuses it.
            using (var client = await CreateClient(account, storageName))
            {
                // Check if the key is a folder (ends with "/")
                if (key.EndsWith("/"))
                {
                    // Report starting
                    progress?.Report(new TransferProgress
                    {
                        Status = TransferProgressStatus.Starting,
                        Size = 0
                    });

                    // The folder path runs when the key ends with "/", including the folder's own
                    // placeholder object, which is deleted along with the rest.
                    Logger.LogDebug("Deleting folder: " + key + " in bucket " + storageName);

                    // First, list all objects in the folder (including nested objects)
                    var listRequest = new ListObjectsV2Request
                    {
                        BucketName = storageName,
                        Prefix = key,
                        MaxKeys = 1000 // Get up to 1000 objects per request
                    };

                    // This grows page by page, so the total is known only after the last page.
                    var totalObjectsCount = 0;
                    var deletedObjectsCount = 0;

                    do
                    {
                        // Each page returns at most 1000 keys. The continuation token set at the
                        // end of the loop fetches the next one.
                        var listResponse = await client.ListObjectsV2Async(listRequest, cancellationToken);
                        // A null object list counts as zero, which keeps the running total valid.
                        totalObjectsCount += listResponse.S3Objects?.Count ?? 0;

                        // Delete each object individually
                        foreach (var s3Object in listResponse.S3Objects ?? new List<S3Object>())
                        {
                            try
                            {
                                var deleteRequest = new DeleteObjectRequest
                                {
                                    BucketName = storageName,
                                    Key = s3Object.Key
                                };

                                // Objects are deleted one by one, in listing order.
                                await client.DeleteObjectAsync(deleteRequest, cancellationToken);
                                // Only successful deletes are counted, so skipped failures lower
                                // the final count.
                                deletedObjectsCount++;

                                // Update progress periodically (every 10 objects or at the end)
                                if (deletedObjectsCount % 10 == 0 || deletedObjectsCount == totalObjectsCount)
                                {
                                    // For example, with 25 objects on one page, progress is
                                    // reported at 10, 20 and 25. Math.Max keeps Size from falling
                                    // below Bytes.
                                    progress?.Report(new TransferProgress
                                    {
                                        Status = TransferProgressStatus.Transfering,
                                        Bytes = deletedObjectsCount,
                                        Size = Math.Max(totalObjectsCount, deletedObjectsCount),
                                        Speed = 0,
                                        Duration = TimeSpan.Zero
                                    });
                                }
                            }
                            catch (AmazonS3Exception ex)
                            {
                                // Continue with other deletions, but log the error
                                Logger.LogWarning("Failed to delete object " + s3Object.Key + ": " + ex.Message);
                            }
                        }

                        // Set up for next page if there are more objects
                        listRequest.ContinuationToken = listResponse.NextContinuationToken;
                    }
                    while (!string.IsNullOrEmpty(listRequest.ContinuationToken));

                    // Report completion
                    progress?.Report(new TransferProgress
                    {
                        Status = TransferProgressStatus.Completed,
                        Bytes = deletedObjectsCount,
                        Size = deletedObjectsCount,
                        Speed = 0,
                        Duration = TimeSpan.Zero
                    });

                    // The count logged is the number of objects actually deleted, which can be
                    // less than the number listed.
                    Logger.LogDebug($"Successfully deleted folder {key} with {deletedObjectsCount} objects");
                }
                else
                {
                    // Report starting for single object deletion
                    progress?.Report(new TransferProgress
                    {
                        Status = TransferProgressStatus.Starting,
                        Size = 1,
                        Speed = 0,
                        Duration = TimeSpan.Zero
                    });

                    // A single key is deleted without checking that it exists first.
                    var deleteRequest = new DeleteObjectRequest()
                    {
                        BucketName = storageName,
                        Key = key
                    };

                    // The caller's token applies, so cancellation can stop the delete.
                    await client.DeleteObjectAsync(deleteRequest, cancellationToken);

                    // For single objects, progress counts one object rather than bytes.
                    progress?.Report(new TransferProgress
                    {
                        Status = TransferProgressStatus.Completed,
                        Bytes = 1,
                        Size = 1,
                        Speed = 0,
                        Duration = TimeSpan.Zero
                    });
                }
            }
        }
        catch (AmazonS3Exception ex)
        {
            // Failed progress is reported before the S3 error is mapped, so listeners see the
            // failure even when the exception type changes.
            progress?.Report(new TransferProgress
            {
                Status = TransferProgressStatus.Failed,
                Exception = ex,
                Speed = 0,
                Duration = TimeSpan.Zero
            });
            throw CreateException(ex);
        }
        catch (Exception ex)
        {
            progress?.Report(new TransferProgress
            {
                Status = TransferProgressStatus.Failed,
                Exception = ex,
                Speed = 0,
                Duration = TimeSpan.Zero
            });
            // Non-S3 failures keep their message in the wrapping exception.
            throw new TorraRixException(ex.Message, ex);
        }
    }

    /// <summary>
    /// The folder is created as an empty placeholder object whose key ends in "/". The path is
    /// joined as it stands, so it needs its own trailing slash. For example, path "docs/" and
    /// folder name "new" give "docs/new/". The returned metadata is built locally rather than read
    /// back.
    /// </summary>
    protected override async Task<ObjectMetadata> CreateFolderAsync(ICloudAccount account, string storageName, string path, string folderName, CancellationToken cancellationToken = default, string? id = null)
    {
        try
        {
            // The key is built before the client, but inside the try, so a null argument is
            // wrapped like any other failure.
            string key = path + folderName + "/";
            using (var client = await CreateClient(account, storageName))
            {
                var putRequest = new PutObjectRequest
                {
                    BucketName = storageName,
                    Key = key,
                    ContentBody = string.Empty
                };

                // Putting an existing key again overwrites the placeholder with another empty
                // body.
                await client.PutObjectAsync(putRequest, cancellationToken);

                return new ObjectMetadata()
                {
                    ObjectId = "",
                    Size = 0,
                    ModifiedDateUtc = DateTime.UtcNow
                };
            }
        }
        catch (AmazonS3Exception ex)
        {
            throw CreateException(ex);
        }
        catch (Exception ex)
        {
            throw new TorraRixException(ex.Message, ex);
        }
    }

    /// <summary>
    /// A signed link takes the scheme of the client's endpoint: an http:// S3 host gets http links.
    /// </summary>
    protected static Protocol SignedLinkProtocol(AmazonS3Client client)
        => client.Config.ServiceURL?.StartsWith("http://", StringComparison.OrdinalIgnoreCase) == true ? Protocol.HTTP : Protocol.HTTPS;

    /// <summary>
    /// A bucket-scoped client first asks GetRegion for the bucket's region, which is one more
    /// client and request each time, with no caching here. Without a bucket name, it uses
    /// us-east-1. retryCount becomes the SDK's MaxErrorRetry in standard mode. The SDK therefore
    /// retries each request itself, underneath the retry loops in the transfer methods.
    /// </summary>
    protected virtual async Task<AmazonS3Client> CreateClient(ICloudAccount account, string bucketName = null, int retryCount = 3)
    {
        // us-east-1 serves account-level calls such as ListBuckets and region lookups.
        RegionEndpoint region = RegionEndpoint.USEast1;
        if (!string.IsNullOrEmpty(bucketName))
        {
            var rName = await GetRegion(account, bucketName);
            // The system name comes from GetRegion, which already maps empty and "EU" locations to
            // concrete regions.
            region = RegionEndpoint.GetBySystemName(rName);
        }

        // The client owns the account keys and region. Callers must dispose it, which each method
        // does with using or through the response wrapper.
        return new AmazonS3Client(account.AccessKey, account.SecretKey, new AWSCloudProviderServiceS3Config(Options?.UserAgent)
        {
            RegionEndpoint = region,
            RetryMode = RequestRetryMode.Standard,
            MaxErrorRetry = retryCount
        });
    }

    /// <summary>
    /// This turns one access-log line into a change record, or returns false. PUT.OBJECT,
    /// COPY.OBJECT_GET and POST.UPLOAD become inserts, which must have status 200 and a numeric
    /// object size. DELETE.OBJECT becomes a delete with status 200 or 204 and any size field. For
    /// example, "REST.PUT.OBJECT photos/a%2520b.jpg \"PUT /photos/a%2520b.jpg HTTP/1.1\" 200 - -
    /// 1024 " gives Insert, key "photos/a b.jpg" and size 1024.
    /// </summary>
    protected virtual bool ProcessLogRecord(string row, out IStorageObjectChange res)
    {
        // The out value is set before any return, so res is null whenever the method returns
        // false.
        res = null;
        var match = LogPattern.Match(row);
        if (match != null && match.Success)
        {
            var action = ObjectChangeType.None;
            // The operation is upper-cased because the pattern ignores case, so "put.object" must
            // land in the same case as "PUT.OBJECT".
            switch (match.Groups["Operation"].Value.ToUpper())
            {
                case "PUT.OBJECT":
                case "COPY.OBJECT_GET":
                case "POST.UPLOAD":
                    action = ObjectChangeType.Insert;
                    break;

                case "DELETE.OBJECT":
                    action = ObjectChangeType.Delete;
                    break;
            }

            // Any other matched text leaves the action at None and the record is ignored.
            if (action != ObjectChangeType.None)
            {
                //should work with both operations "REST.PUT.OBJECT", "REST.COPY.OBJECT_GET"
                var key = match.Groups["Key"].Value;

                // Only records with status 200 and a numeric object size count, and deletes,
                // which S3 logs with 204 and size "-"; other records are ignored.
                var isDelete = action == ObjectChangeType.Delete;
                // For a delete, a size of "-" fails to parse, leaving objectSize at 0, and the
                // record still counts. For example, a DELETE.OBJECT line with 204 and size "-"
                // gives Delete with size 0, while a PUT line with status 403 is ignored.
                if ((long.TryParse(match.Groups["ObjectSize"].Value, out var objectSize) || isDelete) &&
                    int.TryParse(match.Groups["HttpStatus"].Value, out var httpStatus)
                    && (httpStatus == 200 || isDelete && httpStatus == 204))
                {
                    // The key is URL-decoded twice. For example, "a%2520b" becomes "a%20b" and
                    // then "a b".
                    key = WebUtility.UrlDecode(WebUtility.UrlDecode(key));
                    // Size is the logged object size for inserts and 0 for deletes whose size
                    // field was "-".
                    res = new StorageObjectChange { Key = key, Size = objectSize, Type = action };

                    return true;
                }
            }
        }
        // Non-matching lines, unknown operations and records with a failing status all return
        // false with res null.
        return false;
    }

    /// <summary>
    /// 401 and 403 become security exceptions with code ACCESS. 404 becomes a not-found exception
    /// with code NOT_FOUND, and its message always says the bucket is missing, even when a key is.
    /// Every other status becomes a generic exception whose message includes the S3 error code.
    /// </summary>
    internal Exception CreateException(AmazonS3Exception ex)
    {
        if (ex.StatusCode == HttpStatusCode.Forbidden || ex.StatusCode == HttpStatusCode.Unauthorized)
            return new TorraRixSecurityException("Access denied: " + ex.ErrorCode, ex, "ACCESS");
        else if (ex.StatusCode == HttpStatusCode.NotFound)
            return new TorraRixNotFoundException("Bucket not found: " + ex.ErrorCode, ex, "NOT_FOUND");
        else
            return new TorraRixException(ex.Message + ": " + ex.ErrorCode, ex);
    }

    // Class to track copy operation results for each file
    private class CopyResult
    {
        /// <summary>
        /// This is the key in the source bucket. It also keys the result dictionaries in the folder
        /// copy and move methods.
        /// </summary>
        public string SourceKey { get; set; }
        /// <summary>
        /// For prefix copies, this is the destination prefix plus the key's path relative to the
        /// source prefix.
        /// </summary>
        public string DestinationKey { get; set; }
        /// <summary>
        /// This is the object's listed size, used to total the bytes of successful copies for the
        /// final progress report.
        /// </summary>
        public long Size { get; set; }
        /// <summary>
        /// The folder copy and move methods sort results into success and failure by this flag
        /// after all tasks finish.
        /// </summary>
        public bool Success { get; set; }
        public Exception Error { get; set; }
        /// <summary>
        /// The three classification flags are set only by MarkFailed, and only for S3 exceptions.
        /// For any other exception type they keep their previous values.
        /// </summary>
        public bool IsUnsupportedOperation { get; set; }
        public bool IsPermissionError { get; set; }
        public bool IsRetryableError { get; set; }
        public string ETag { get; set; }
        /// <summary>
        /// This is set only by PerformMultipartCopyAsync, right after the upload is initiated.
        /// </summary>
        public string UploadId { get; set; }
        /// <summary>
        /// The start time is the moment of construction, so Duration includes every retry and
        /// backoff delay.
        /// </summary>
        public DateTime StartTime { get; set; } = DateTime.UtcNow;
        public DateTime? EndTime { get; set; }
        /// <summary>
        /// The copy loops overwrite this before each attempt, so it ends at the index of the last
        /// attempt.
        /// </summary>
        public int RetryCount { get; set; } = 0;
        /// <summary>
        /// This is zero until MarkCompleted or MarkFailed sets EndTime.
        /// </summary>
        public TimeSpan Duration => EndTime?.Subtract(StartTime) ?? TimeSpan.Zero;

        /// <summary>
        /// This marks success and stamps the end time. It does not clear Error or the flags left by
        /// an earlier failed attempt.
        /// </summary>
        public void MarkCompleted()
        {
            Success = true;
            EndTime = DateTime.UtcNow;
        }

        /// <summary>
        /// This runs after every failed attempt, so the final Error and flags describe the last
        /// failure.
        /// </summary>
        public void MarkFailed(Exception exception)
        {
            Success = false;
            Error = exception;
            EndTime = DateTime.UtcNow;

            // Check for specific error types
            if (exception is AmazonS3Exception s3Exception)
            {
                // These use the same classifiers as the retry decisions, so the flags agree with
                // why the loop stopped.
                IsUnsupportedOperation = AWSCloudProviderService.IsUnsupportedOperationError(s3Exception);
                IsPermissionError = AWSCloudProviderService.IsPermissionError(s3Exception);
                IsRetryableError = AWSCloudProviderService.IsRetryableError(s3Exception);
            }
        }
    }

    /// <summary>
    /// A source key ending in "/" copies every object under that prefix; any other key copies one
    /// object. All copies are server-side, so no object data passes through this process. S3 errors
    /// are mapped by status code, and other failures are wrapped with both source and destination
    /// in the message.
    /// </summary>
    public override async Task<ObjectMetadata> CopyObjectAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, TransferOptions options,
        CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string? id = null, string? name = null, string? destId = null)
    {
        try
        {
            // Validation runs inside the try, so its failures come back wrapped in the copy error.
            options.ValidateProperties();

            // Check if this is a folder/prefix copy operation
            if (sourceKey.EndsWith("/"))
            {
                // The folder copy may finish with only some objects copied; it throws only when
                // nothing was copied or every failure was a permission error.
                await CopyFolderAsync(account, sourceBucket, sourceKey, destBucket, destKey, options, cancellationToken, progress, id);
            }
            else
            {
                // The single-object path fails fast when the source is missing, because
                // GetObjectMetadata raises a not-found exception.
                await CopyFileAsync(account, sourceBucket, sourceKey, destBucket, destKey, options, cancellationToken, progress, id);
            }
        }
        catch (AmazonS3Exception ex)
        {
            throw CreateException(ex);
        }
        catch (Exception ex)
        {
            throw new TorraRixException($"Error copying object from {sourceBucket}/{sourceKey} to {destBucket}/{destKey}", ex);
        }
        return default;
    }

    /// <summary>
    /// The source is read with GetObjectMetadata for its size, which also fails early when it does
    /// not exist. Objects larger than 100 MiB (104,857,600 bytes) are copied in parts; smaller ones
    /// use one CopyObject. The tracker reports Starting, the per-part or whole-object progress, and
    /// then Completed with the full size.
    /// </summary>
    private async Task CopyFileAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, TransferOptions options,
        CancellationToken cancellationToken, IProgress<ITransferProgress> progress, string? id)
    {
        // Initialize progress tracker
        var progressTracker = new TransferProgressTracker(0, progress); // We'll determine the size later

        // Get the metadata to determine the size and check if the object exists
        var objectMetadata = await GetObjectMetadata(account, sourceBucket, sourceKey, cancellationToken, id);
        // This size drives both the choice between single and multipart copy and the progress
        // total.
        var objectSize = objectMetadata.Size;

        // Update progress tracker with actual size
        progressTracker = new TransferProgressTracker(objectSize, progress);

        // Report starting
        progressTracker.ReportStarting();

        // If the object is large enough to use multipart upload
        if (objectSize > 100 * 1024 * 1024) // 100 MB threshold for multipart (adjust as needed)
        {
            // The multipart path uses ChunkSize as the part size, or 100 MiB when it is not
            // positive.
            await MultipartCopyObjectAsync(account, sourceBucket, sourceKey, destBucket, destKey, objectSize, options, cancellationToken, progressTracker, id);
        }
        else
        {
            // A single server-side CopyObject is used for objects up to 100 MiB.
            await SingleCopyObjectAsync(account, sourceBucket, sourceKey, destBucket, destKey, objectSize, cancellationToken, progressTracker, id);
        }

        // Report completion
        progressTracker.ReportCompleted(objectSize);
    }

    /// <summary>
    /// Every key under the source prefix is listed first, then each object is copied on its own
    /// task, with ConcurrentChunks in flight. Each object gets up to 3 retries with backoff for
    /// transient errors. Destination keys swap the source prefix for destKey. For example, source
    /// "a/" and destination "b" turn "a/x/y.txt" into "b/x/y.txt". The call throws only when no
    /// object was copied or every failure was a permission error; partial success is logged.
    /// </summary>
    private async Task CopyFolderAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, TransferOptions options,
        CancellationToken cancellationToken, IProgress<ITransferProgress> progress, string? id)
    {
        // The source bucket's client is used only for listing; each copy builds its own client in
        // the destination bucket's region.
        using (var client = await CreateClient(account, sourceBucket))
        {
            // Ensure the destination key ends with "/"
            if (!destKey.EndsWith("/")) destKey += "/";

            // List all objects in the source folder
            var listRequest = new ListObjectsV2Request
            {
                BucketName = sourceBucket,
                Prefix = sourceKey,
                MaxKeys = 1000
            };

            // This sums listed sizes across pages and becomes the tracker's total.
            long totalSize = 0;
            // The whole listing is held in memory before any copy starts.
            var objectsToCopy = new List<S3Object>();

            do
            {
                var listResponse = await client.ListObjectsV2Async(listRequest, cancellationToken);
                objectsToCopy.AddRange(listResponse.S3Objects ?? new List<S3Object>());
                totalSize += listResponse.S3Objects?.Sum(obj => obj.Size ?? 0) ?? 0;

                listRequest.ContinuationToken = listResponse.NextContinuationToken;
            }
            while (!string.IsNullOrEmpty(listRequest.ContinuationToken));

            // An empty prefix is reported as not found. A folder placeholder such as "a/" counts
            // as an object and is copied to "b/".
            if (objectsToCopy.Count == 0)
            {
                throw new TorraRixNotFoundException($"Source folder not found: {sourceKey}", "NOT_FOUND");
            }

            // Initialize progress tracker for the folder copy
            var progressTracker = new TransferProgressTracker(totalSize, progress);
            progressTracker.ReportStarting();

            // Enhanced tracking for partial failures
            var copyResults = new ConcurrentDictionary<string, CopyResult>();
            // This limits how many objects are copied at once. Large objects also run parallel
            // part copies inside that limit.
            var semaphore = new SemaphoreSlim((int)options.ConcurrentChunks);
            var tasks = new List<Task>();

            Logger.LogDebug($"Starting folder copy: {objectsToCopy.Count} objects, total size: {totalSize} bytes");

            // Copy each object with robust error handling and retry logic
            foreach (var s3Object in objectsToCopy)
            {
                // Waiting before Task.Run keeps at most ConcurrentChunks copy tasks alive at once.
                await semaphore.WaitAsync(cancellationToken);
                
                var task = Task.Run(async () =>
                {
                    var result = new CopyResult
                    {
                        SourceKey = s3Object.Key,
                        Size = s3Object.Size ?? 0
                    };

                    // Create destination key by replacing source prefix with destination prefix
                    var relativePath = s3Object.Key.Substring(sourceKey.Length);
                    // The relative path is the source key with the source prefix cut off, so
                    // nested folders keep their layout under the destination.
                    var destinationKey = destKey + relativePath;
                    result.DestinationKey = destinationKey;

                    // The per-object retry limit is fixed at 3 and does not follow
                    // options.RetryCount.
                    var retryCount = 0;
                    const int maxRetries = 3;

                    // An object gets at most four attempts, and cancellation ends the attempts
                    // early.
                    while (retryCount <= maxRetries && !cancellationToken.IsCancellationRequested)
                    {
                        try
                        {
                            // The attempt index is recorded before each try.
                            result.RetryCount = retryCount;
                            var objectSize = s3Object.Size ?? 0;

                            // Use multipart copy for large objects with enhanced error handling
                            if (objectSize > 100 * 1024 * 1024) // 100 MB threshold
                            {
                                // The multipart path falls back to a single CopyObject when the
                                // provider rejects multipart operations.
                                await SafeMultipartCopyObjectAsync(account, sourceBucket, s3Object.Key, destBucket, destinationKey, 
                                                                 objectSize, options, cancellationToken, result);
                            }
                            else
                            {
                                // Objects up to 100 MiB use one server-side CopyObject in the
                                // destination region.
                                await SafeSingleCopyObjectAsync(account, sourceBucket, s3Object.Key, destBucket, destinationKey, 
                                                              cancellationToken, result);
                            }

                            result.MarkCompleted();
                            // Progress for the folder copy grows by one object's full size at a
                            // time.
                            progressTracker.ReportChunkCompleted((int)objectSize);
                            Logger.LogDebug($"Successfully copied {s3Object.Key} to {destinationKey}" + (retryCount > 0 ? $" (retry {retryCount})" : ""));
                            break; // Success - exit retry loop
                        }
                        catch (Exception ex)
                        {
                            // The failure is recorded first, so the result keeps the latest error
                            // even when a retry follows.
                            result.MarkFailed(ex);

                            // Determine if this error should be retried
                            bool shouldRetry = false;
                            
                            // An S3 error is retried only when it looks transient and is neither
                            // an unsupported-operation nor a permission error.
                            if (ex is AmazonS3Exception s3Ex)
                            {
                                shouldRetry = IsRetryableError(s3Ex) && 
                                            !IsUnsupportedOperationError(s3Ex) && 
                                            !IsPermissionError(s3Ex);
                            }
                            else if (ex.GetType().Name.Contains("Http") || ex.GetType().Name.Contains("Network") || 
                                   ex.GetType().Name.Contains("Socket") || ex.GetType().Name.Contains("Timeout") ||
                                   ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
                                   ex.Message.Contains("network", StringComparison.OrdinalIgnoreCase))
                            {
                                // Network-related errors are retryable
                                shouldRetry = true;
                            }
                            

                            // Retries stop once three have been made, even for transient errors.
                            if (shouldRetry && retryCount < maxRetries)
                            {
                                // This counts retries, not attempts, so the first retry waits for
                                // the backoff with retryCount 1.
                                retryCount++;
                                
                                // Exponential backoff for retries
                                var delayMs = Math.Min(1000 * (int)Math.Pow(2, retryCount - 1), 10000);
                                // The backoff doubles from 1000 ms: 1000, 2000 and 4000 ms for
                                // retries 1 to 3. The 10000 ms cap is never reached with three
                                // retries.
                                Logger.LogWarning($"Retry {retryCount}/{maxRetries} for {s3Object.Key} after {delayMs}ms delay. Error: {ex.Message}");
                                
                                // The delay uses the caller's token, so cancellation during
                                // backoff throws out of the task.
                                await Task.Delay(delayMs, cancellationToken);
                            }
                            else
                            {
                                // Final failure - log and give up
                                if (result.IsUnsupportedOperation)
                                {
                                    Logger.LogWarning($"Unsupported operation for {s3Object.Key}: {ex.Message}");
                                }
                                else if (result.IsPermissionError)
                                {
                                    Logger.LogError($"Permission error copying {s3Object.Key}: {ex.Message}");
                                }
                                else if (retryCount >= maxRetries)
                                {
                                    Logger.LogError($"Failed to copy {s3Object.Key} after {maxRetries} retries: {ex.Message}");
                                }
                                else
                                {
                                    Logger.LogError($"Failed to copy object {s3Object.Key}: {ex.Message}");
                                }
                                // A final failure ends the loop with the result still marked as
                                // failed.
                                break; // Exit retry loop on final failure
                            }
                        }
                    }

                    // Every attempted object leaves exactly one result under its source key.
                    copyResults[s3Object.Key] = result;
                    // The slot is released after the result is stored, so the next object's task
                    // can start.
                    semaphore.Release();
                }, cancellationToken);

                tasks.Add(task);
            }

            // Wait for all copy operations to complete
            await Task.WhenAll(tasks);

            // Analyze results and determine overall success
            var failedResults = copyResults.Values.Where(r => !r.Success).ToList();
            // Results are split after all tasks finish, so these counts are final.
            var succeededResults = copyResults.Values.Where(r => r.Success).ToList();
            var unsupportedOpResults = failedResults.Where(r => r.IsUnsupportedOperation).ToList();
            var permissionErrorResults = failedResults.Where(r => r.IsPermissionError).ToList();
            // These groups drive the warnings and the exception choices below.
            var retryableErrorResults = failedResults.Where(r => r.IsRetryableError).ToList();

            // The total in the log comes from the listing, so it also counts objects whose tasks
            // never stored a result.
            Logger.LogInformation($"Copy operation completed: {succeededResults.Count} successful, {failedResults.Count} failed out of {objectsToCopy.Count} total objects");
            
            // Report unsupported operations as informational
            if (unsupportedOpResults.Any())
            {
                // Unsupported operations are only logged here. They cause a throw only through the
                // rules below.
                Logger.LogWarning($"Provider does not support some copy operations. Unsupported: {unsupportedOpResults.Count} objects");
            }

            // Report permission errors as separate category
            if (permissionErrorResults.Any())
            {
                // Permission failures are logged as a group before the fatal check below.
                Logger.LogWarning($"Permission errors encountered for {permissionErrorResults.Count} objects");
            }

            // Only throw if there are failures and no successes (complete failure)
            if (succeededResults.Count == 0 && failedResults.Count > 0)
            {
                // The thrown exception carries the first failed result's error, in dictionary
                // order, as its inner exception.
                var firstError = failedResults.First().Error;
                throw new TorraRixException($"All copy operations failed. Total objects: {objectsToCopy.Count}", firstError);
            }

            // Check for mixed errors - if all failures are permission errors, it's probably fatal
            if (permissionErrorResults.Count == failedResults.Count && permissionErrorResults.Any())
            {
                // When every failure is a permission error, the call throws even though some
                // objects were copied.
                var permissionError = permissionErrorResults.First().Error;
                throw new TorraRixException($"All copy operations failed due to insufficient permissions. Failed objects: {permissionErrorResults.Count}", permissionError);
            }

            // For operations where some succeeded, log as warning but don't fail completely
            if (failedResults.Any())
            {
                // Mixed failures with at least one success end without an exception, only a
                // warning.
                var partialSuccessMsg = $"Partial copy operation completed. Success: {succeededResults.Count}, Failed: {failedResults.Count}";
                Logger.LogWarning(partialSuccessMsg);
                
                // Report progress for successful operations only
                var successfulSize = succeededResults.Sum(r => r.Size);
                // The final progress reports only the bytes of successful copies as the completed
                // size.
                progressTracker.ReportCompleted(successfulSize);
            }
            else
            {
                // Complete success
                progressTracker.ReportCompleted(totalSize);
            }

            // The log line reports successes against the number of listed objects.
            Logger.LogDebug($"Copy folder operation completed: {sourceKey} to {destKey} with {succeededResults.Count}/{objectsToCopy.Count} objects copied successfully");
        }
    }

    // Enhanced single copy with error handling
    private async Task SafeSingleCopyObjectAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey,
        CancellationToken cancellationToken, CopyResult result)
    {
        // The client targets the destination bucket's region, since CopyObject is sent to the
        // destination.
        using (var client = await CreateClient(account, destBucket))
        {
            var copyRequest = new CopyObjectRequest
            {
                SourceBucket = sourceBucket,
                SourceKey = sourceKey,
                DestinationBucket = destBucket,
                DestinationKey = destKey,
            };

            // The copy is server-side; S3 reads the source directly, so no data moves through this
            // process.
            var response = await client.CopyObjectAsync(copyRequest, cancellationToken);
            // The ETag is stored on the result for the caller's records.
            result.ETag = response.ETag;
        }
    }

    // Enhanced multipart copy with graceful fallback
    private async Task SafeMultipartCopyObjectAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey,
        long objectSize, TransferOptions options, CancellationToken cancellationToken, CopyResult result)
    {
        // The multipart copy is tried first. Only errors that IsMultipartUnsupportedError
        // recognises switch to a single CopyObject; other errors propagate to the caller's retry
        // loop.
        try
        {
            // If this fails, PerformMultipartCopyAsync has already aborted its upload before
            // rethrowing, so the fallback starts clean.
            await PerformMultipartCopyAsync(account, sourceBucket, sourceKey, destBucket, destKey, objectSize, options, cancellationToken, result);
        }
        catch (AmazonS3Exception ex) when (IsMultipartUnsupportedError(ex))
        {
            Logger.LogWarning($"Multipart copy not supported, falling back to single copy for {sourceKey}");
            // The fallback is one server-side CopyObject into the same destination key.
            await SafeSingleCopyObjectAsync(account, sourceBucket, sourceKey, destBucket, destKey, cancellationToken, result);
        }
    }

    /// <summary>
    /// The object is split into byte ranges of at least 5 MiB, each range is copied into a new
    /// multipart upload with parallel CopyPart calls, and the upload is completed with the ETags in
    /// part order. On any failure the upload is aborted and the exception rethrown. For example,
    /// 200 MiB with an 8 MiB chunk gives 25 parts; a 1 MiB chunk is raised to 5 MiB, giving 40
    /// parts.
    /// </summary>
    private async Task PerformMultipartCopyAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey,
        long objectSize, TransferOptions options, CancellationToken cancellationToken, CopyResult result)
    {
        // The client is bound to the destination bucket's region. CopyPart is sent to the
        // destination, which reads from the source.
        using (var client = await CreateClient(account, destBucket))
        {
            // This stays null until the upload is initiated, so the catch block aborts only an
            // upload that exists.
            string uploadId = null;

            // Calculate part size for multipart copy - ensure minimum 5MB (S3 requirement for multipart copy)
            var copyPartSize = Math.Max(options.ChunkSize, SinglePutMaxSize);

            // The part count is rounded up, so the last part holds the remainder.
            var totalParts = (int)Math.Ceiling((double)objectSize / copyPartSize);
            // S3 allows at most 10000 parts. For example, 100 GiB with 5 MiB parts would need
            // 20480, so the part size grows to 10,737,419 bytes, giving 10000 parts.
            if (totalParts > 10000)
            {
                copyPartSize = (long)Math.Ceiling((double)objectSize / 10000);
                totalParts = (int)Math.Ceiling((double)objectSize / copyPartSize);
            }

            // The dictionary is keyed by part number, so completion can order the ETags however
            // the parts finish.
            var partETags = new ConcurrentDictionary<int, string>();
            var failedParts = new ConcurrentDictionary<int, Exception>();
            // This is a plain shared flag. Any failing part sets it to stop the retry loops of the
            // others.
            var abortUpload = false;

            try
            {
                // Initialize multipart upload
                var initRequest = new InitiateMultipartUploadRequest
                {
                    BucketName = destBucket,
                    Key = destKey,
                };

                // The upload is initiated on the destination key; nothing is visible there until
                // completion.
                var initResponse = await client.InitiateMultipartUploadAsync(initRequest, cancellationToken);
                uploadId = initResponse.UploadId;
                // The id is also stored on the result, where callers can see which upload was
                // used.
                result.UploadId = uploadId;

                // Semaphore to control concurrency
                var semaphore = new SemaphoreSlim(Math.Min((int)options.ConcurrentChunks, totalParts));
                // Every part task is collected so none is left running when the outcome is
                // checked.
                var partTasks = new List<Task>();

                // Perform parallel part copying
                var partNumber = 1;
                // Parts are scheduled in order, from 1 to totalParts.
                while (partNumber <= totalParts)
                {
                    // The semaphore is capped at the smaller of ConcurrentChunks and the part
                    // count, so this wait limits the copies in flight.
                    await semaphore.WaitAsync(cancellationToken);

                    // The number is copied before the loop increments it, so each task keeps its
                    // own part number.
                    var currentPartNumber = partNumber;
                    var task = Task.Run(async () =>
                    {
                        try
                        {
                            // Calculate byte range for this part
                            long startByte = (currentPartNumber - 1) * copyPartSize;
                            // For example, a 12 MiB object with 5 MiB parts gives part 3 the range
                            // 10,485,760–12,582,911, ending at the last byte.
                            long endByte = Math.Min(startByte + copyPartSize - 1, objectSize - 1);

                            // Copy with retry logic
                            int retryCount = 0;

                            // A part gets at most RetryCount + 1 attempts, and stops early when
                            // another part aborts or the caller cancels.
                            while (retryCount <= options.RetryCount && !abortUpload && !cancellationToken.IsCancellationRequested)
                            {
                                try
                                {
                                    // FirstByte and LastByte are inclusive, so each part copies
                                    // exactly its computed range of the source.
                                    var copyPartRequest = new CopyPartRequest
                                    {
                                        SourceBucket = sourceBucket,
                                        SourceKey = sourceKey,
                                        DestinationBucket = destBucket,
                                        DestinationKey = destKey,
                                        UploadId = uploadId,
                                        PartNumber = currentPartNumber,
                                        FirstByte = startByte,
                                        LastByte = endByte
                                    };

                                    var copyPartResponse = await client.CopyPartAsync(copyPartRequest, cancellationToken);
                                    partETags[currentPartNumber] = copyPartResponse.ETag;
                                    // Returning ends the task after success; the finally still
                                    // releases the slot.
                                    return; // Success
                                }
                                catch (AmazonS3Exception ex) when (IsPermissionError(ex))
                                {
                                    // Don't retry permission errors - fail immediately
                                    failedParts[currentPartNumber] = ex;
                                    // Permission errors, including 404, stop this part at once and
                                    // signal every other part to stop.
                                    abortUpload = true;
                                    return;
                                }
                                catch (AmazonS3Exception ex) when (IsUnsupportedOperationError(ex))
                                {
                                    // Don't retry unsupported operations - fail immediately
                                    failedParts[currentPartNumber] = ex;
                                    // Unsupported errors also stop at once. The caller's fallback
                                    // check then receives this S3 exception.
                                    abortUpload = true;
                                    return;
                                }
                                catch (Exception ex)
                                {
                                    // Any other error counts as one failed attempt before the
                                    // backoff.
                                    retryCount++;

                                    // Once the attempts pass RetryCount, the part fails and the
                                    // whole copy is aborted.
                                    if (retryCount > options.RetryCount)
                                    {
                                        failedParts[currentPartNumber] = ex;
                                        abortUpload = true;
                                        return;
                                    }

                                    // Backoff before retrying
                                    await Task.Delay(TimeSpan.FromMilliseconds(100 * retryCount), cancellationToken);
                                }
                            }
                        }
                        finally
                        {
                            // The slot is released in finally, so every exit path, return or
                            // exception, frees it.
                            semaphore.Release();
                        }
                    }, cancellationToken);

                    partTasks.Add(task);
                    // The counter advances only after the task has captured its part number.
                    partNumber++;
                }

                // Wait for all parts to complete
                await Task.WhenAll(partTasks);

                // Check if we should abort due to errors
                if (failedParts.Count > 0 || abortUpload)
                {
                    // The first recorded failure is thrown, which lets
                    // SafeMultipartCopyObjectAsync inspect the original S3 exception for a
                    // fallback.
                    throw failedParts.Values.FirstOrDefault() ?? new Exception("Multipart copy operation was aborted");
                }

                // Complete multipart copy
                var completeRequest = new CompleteMultipartUploadRequest
                {
                    BucketName = destBucket,
                    Key = destKey,
                    UploadId = uploadId,
                    PartETags = partETags.OrderBy(p => p.Key).Select(p => new PartETag(p.Key, p.Value)).ToList()
                };

                var completeResponse = await client.CompleteMultipartUploadAsync(completeRequest, cancellationToken);
                // The ETag of the completed object is stored on the result.
                result.ETag = completeResponse.ETag;
            }
            catch (Exception)
            {
                // Cleanup incomplete multipart upload
                if (!string.IsNullOrEmpty(uploadId))
                {
                    // Aborting discards the parts already copied into the unfinished upload.
                    try
                    {
                        // CancellationToken.None lets the cleanup run even when cancellation
                        // caused the failure.
                        await client.AbortMultipartUploadAsync(new AbortMultipartUploadRequest
                        {
                            BucketName = destBucket,
                            Key = destKey,
                            UploadId = uploadId
                        }, CancellationToken.None);
                    }
                    catch (Exception abortEx)
                    {
                        // Abort failures are only logged, so the original exception is the one
                        // rethrown.
                        Logger.LogError("Error aborting multipart upload: {0}", abortEx);
                    }
                }
                // The rethrow keeps the original exception type, which the fallback and retry
                // checks depend on.
                throw;
            }
        }
    }

    // Enhanced error categorization methods

    /// <summary>
    /// Determines if an error indicates that the provider doesn't support the operation
    /// </summary>
    private static bool IsUnsupportedOperationError(AmazonS3Exception ex)
    {
        // Check for common AWS error codes that indicate unsupported operations
        if (ex.ErrorCode == "NotImplemented" ||
            ex.ErrorCode == "UnsupportedOperation" ||
            ex.ErrorCode == "MethodNotAllowed" ||
            ex.StatusCode == HttpStatusCode.NotImplemented ||
            ex.StatusCode == HttpStatusCode.MethodNotAllowed)
        {
            // NotImplemented and MethodNotAllowed, as either error code or HTTP status, count as
            // unsupported.
            return true;
        }

        // Check for provider-specific error codes
        if (ex.ErrorCode == "InvalidRequest")
        {
            // The message check is case-insensitive. For example, InvalidRequest with "This copy
            // request is not supported" counts as unsupported.
            var message = ex.Message?.ToLowerInvariant() ?? "";
            if (message.Contains("not supported") || 
                message.Contains("not implemented") ||
                message.Contains("unsupported"))
            {
                return true;
            }
        }

        // Check for specific HTTP status codes that indicate unsupported operations
        if (ex.StatusCode == HttpStatusCode.BadRequest)
        {
            // For a 400 response, only these specific phrases count, so other bad requests stay
            // classified as plain failures.
            var message = ex.Message?.ToLowerInvariant() ?? "";
            if (message.Contains("operation not supported") ||
                message.Contains("feature not available") ||
                message.Contains("not supported in this configuration"))
            {
                return true;
            }
        }

        // Check for AWS-compatible provider specific errors
        if (ex.ErrorCode == "FeatureNotSupported" ||
            ex.ErrorCode == "NotSupported" ||
            ex.ErrorCode == "UnsupportedApiVersion" ||
            ex.ErrorCode == "OperationNotSupported")
        {
            // These codes come from S3-compatible providers rather than S3 itself.
            return true;
        }

        // Anything else is not unsupported, so the callers may treat it as retryable or final
        // depending on the other checks.
        return false;
    }

    /// <summary>
    /// Determines if an error indicates multipart operations are not supported
    /// </summary>
    private static bool IsMultipartUnsupportedError(AmazonS3Exception ex)
    {
        // Every generally unsupported error also counts as unsupported for multipart.
        if (IsUnsupportedOperationError(ex))
            return true;

        // Check for specific multipart-related unsupported errors
        if (ex.ErrorCode == "InvalidRequest")
        {
            // For example, InvalidRequest with "part size" or "upload id" in its message triggers
            // the fallback to a single copy.
            var message = ex.Message?.ToLowerInvariant() ?? "";
            if (message.Contains("multipart") || 
                message.Contains("part size") ||
                message.Contains("upload id"))
            {
                return true;
            }
        }

        // Some providers might not support multipart uploads
        if (ex.ErrorCode == "MultipartUploadNotSupported" ||
            ex.ErrorCode == "NoSuchUpload" && ex.Message?.Contains("not supported", StringComparison.OrdinalIgnoreCase) == true)
        {
            // && binds tighter than ||, so NoSuchUpload counts only when its message also says
            // "not supported".
            return true;
        }

        return false;
    }

    /// <summary>
    /// Determines if an error indicates a permission/authorization issue
    /// </summary>
    private static bool IsPermissionError(AmazonS3Exception ex)
    {
        // 404 is grouped with auth errors, so a missing bucket or key is never retried by the copy
        // and move loops.
        if (ex.StatusCode == HttpStatusCode.Unauthorized ||
            ex.StatusCode == HttpStatusCode.Forbidden ||
            ex.StatusCode == HttpStatusCode.NotFound)
        {
            return true;
        }

        // These codes count as permission errors even when the HTTP status is something else.
        if (ex.ErrorCode == "AccessDenied" ||
            ex.ErrorCode == "InvalidAccessKeyId" ||
            ex.ErrorCode == "SignatureDoesNotMatch" ||
            ex.ErrorCode == "TokenRefreshRequired" ||
            ex.ErrorCode == "AccountProblem" ||
            ex.ErrorCode == "InsufficientAccountPermissions")
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Determines if an error represents a transient condition that might be worth retrying
    /// </summary>
    private static bool IsRetryableError(AmazonS3Exception ex)
    {
        // HTTP 5xx errors are typically transient
        if (ex.StatusCode == HttpStatusCode.InternalServerError ||
            ex.StatusCode == HttpStatusCode.BadGateway ||
            ex.StatusCode == HttpStatusCode.ServiceUnavailable ||
            ex.StatusCode == HttpStatusCode.GatewayTimeout ||
            ex.StatusCode == HttpStatusCode.RequestTimeout)
        {
            // 500, 502, 503, 504 and 408 are treated as transient.
            return true;
        }

        // Some specific error codes that indicate temporary issues
        if (ex.ErrorCode == "Throttling" ||
            ex.ErrorCode == "ThrottledException" ||
            ex.ErrorCode == "ProvisionedThroughputExceededException" ||
            ex.ErrorCode == "RequestLimitExceeded" ||
            ex.ErrorCode == "SlowDown" ||
            ex.StatusCode == HttpStatusCode.TooManyRequests)
        {
            // Throttling codes and 429 are retryable, since the copy loops back off before
            // retrying.
            return true;
        }

        // Network-related errors
        if (ex.ErrorCode == "RequestTimeout" ||
            ex.ErrorCode == "ServiceUnavailable" ||
            ex.ErrorCode == "InternalError")
        {
            // These codes match the transient statuses above by name, for providers that report
            // them differently.
            return true;
        }

        // Everything else is final for the retry loops that use this check.
        return false;
    }


    /// <summary>
    /// This copies the whole object with one server-side request, then reports its full size as one
    /// chunk. Progress therefore jumps from 0 to the full size.
    /// </summary>
    private async Task SingleCopyObjectAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, long objectSize,
        CancellationToken cancellationToken, TransferProgressTracker progressTracker, string? id)
    {
        // The client targets the destination region, where the copy request is sent.
        using (var client = await CreateClient(account, destBucket))
        {
            var copyRequest = new CopyObjectRequest
            {
                SourceBucket = sourceBucket,
                SourceKey = sourceKey,
                DestinationBucket = destBucket,
                DestinationKey = destKey
            };

            // Execute the copy operation - this is much faster than download+upload
            await client.CopyObjectAsync(copyRequest, cancellationToken);
            
            // Update progress
            progressTracker.ReportChunkCompleted((int)objectSize);
        }
    }

    /// <summary>
    /// This is the multipart copy used for single-object copies. The part size is ChunkSize, or 100
    /// MiB when ChunkSize is not positive, with no 5 MiB minimum or 10000-part cap applied here,
    /// unlike PerformMultipartCopyAsync. Retries for a part run back to back with no delay.
    /// Progress grows by each part's size as parts complete, and any failure aborts the upload and
    /// is rethrown.
    /// </summary>
    private async Task MultipartCopyObjectAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, long objectSize,
        TransferOptions options, CancellationToken cancellationToken, TransferProgressTracker progressTracker, string? id)
    {
        // The client is bound to the destination bucket's region.
        using (var client = await CreateClient(account, destBucket))
        {
            // This stays null until initiation succeeds, which guards the abort in the catch
            // block.
            string? uploadId = null;

            // Calculate part size for multipart copy
            var copyPartSize = options.ChunkSize > 0 ? options.ChunkSize : (long)(100 * 1024 * 1024); // 100MB default

            // For example, 250 MiB with the default part size gives 3 parts: 100, 100 and 50 MiB.
            var totalParts = (int)Math.Ceiling((double)objectSize / copyPartSize);
            var partETags = new ConcurrentDictionary<int, string>();
            var failedParts = new ConcurrentDictionary<int, Exception>();
            // This plain flag is shared by all part tasks and stops their retry loops after any
            // failure.
            var abortUpload = false;

            try
            {
                // Initialize multipart upload
                var initRequest = new InitiateMultipartUploadRequest
                {
                    BucketName = destBucket,
                    Key = destKey,
                };

                var initResponse = await client.InitiateMultipartUploadAsync(initRequest, cancellationToken);
                // The id is kept for CopyPart, CompleteMultipartUpload and the abort on failure.
                uploadId = initResponse.UploadId;

                // Semaphore to control concurrency
                var semaphore = new SemaphoreSlim((int)options.ConcurrentChunks);
                // Every part task is kept and awaited before the outcome is checked.
                var tasks = new List<Task>();

                // Perform parallel part copying
                var partNumber = 1;
                // Part numbers run from 1 to totalParts.
                while (partNumber <= totalParts)
                {
                    // This wait limits parts in flight to ConcurrentChunks.
                    await semaphore.WaitAsync(cancellationToken);

                    // The captured number stays fixed inside the task while the loop counter
                    // advances.
                    var currentPartNumber = partNumber;
                    var task = Task.Run(async () =>
                    {
                        try
                        {
                            // Calculate byte range for this part
                            long startByte = (currentPartNumber - 1) * copyPartSize;
                            // The end byte is inclusive and clamped to the object's last byte.
                            long endByte = Math.Min(startByte + copyPartSize - 1, objectSize - 1);
                            // This size is what the tracker adds when the part finishes.
                            long currentPartSize = endByte - startByte + 1;

                            // Copy with retry logic
                            int retryCount = 0;
                            // A part gets at most RetryCount + 1 attempts, and stops when another
                            // part aborts or the caller cancels.
                            while (retryCount <= options.RetryCount && !abortUpload && !cancellationToken.IsCancellationRequested)
                            {
                                try
                                {
                                    var copyPartRequest = new CopyPartRequest
                                    {
                                        SourceBucket = sourceBucket,
                                        SourceKey = sourceKey,
                                        DestinationBucket = destBucket,
                                        DestinationKey = destKey,
                                        UploadId = uploadId,
                                        PartNumber = currentPartNumber,
                                        FirstByte = startByte,
                                        LastByte = endByte
                                    };

                                    var copyPartResponse = await client.CopyPartAsync(copyPartRequest, cancellationToken);
                                    // ETags are keyed by part number for ordered completion.
                                    partETags[currentPartNumber] = copyPartResponse.ETag;

                                    // Update progress tracking
                                    progressTracker.ReportChunkCompleted((int)currentPartSize);
                                    // Success ends the task; the finally releases the slot.
                                    return; // Success
                                }
                                catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.Unauthorized ||
                                                                  ex.StatusCode == HttpStatusCode.Forbidden ||
                                                                  ex.StatusCode == HttpStatusCode.NotFound)
                                {
                                    // Don't retry authorization or not found errors
                                    failedParts[currentPartNumber] = ex;
                                    // 401, 403 and 404 fail the part at once and stop the other
                                    // parts.
                                    abortUpload = true;
                                    return;
                                }
                                catch (Exception ex)
                                {
                                    // Other errors count as attempts. The next try follows at
                                    // once.
                                    retryCount++;
                                    // Once the attempts pass RetryCount, the whole copy is
                                    // aborted.
                                    if (retryCount > options.RetryCount)
                                    {
                                        failedParts[currentPartNumber] = ex;
                                        abortUpload = true;
                                        return;
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // The slot is released on every exit path.
                            semaphore.Release();
                        }
                    }, cancellationToken);

                    tasks.Add(task);
                    // The counter advances after the task has captured its part number.
                    partNumber++;
                }

                // Wait for all parts to complete
                await Task.WhenAll(tasks);

                // Check if we should abort due to errors
                if (failedParts.Count > 0 || abortUpload)
                {
                    // The first recorded failure is thrown, in dictionary order, or a generic
                    // exception if the copy was only flagged as aborted.
                    throw failedParts.Values.FirstOrDefault() ?? new Exception("Copy operation was aborted");
                }

                // Complete multipart copy
                var completeRequest = new CompleteMultipartUploadRequest
                {
                    BucketName = destBucket,
                    Key = destKey,
                    UploadId = uploadId,
                    PartETags = partETags.OrderBy(p => p.Key).Select(p => new PartETag(p.Key, p.Value)).ToList()
                };

                // Completion sends the ETags in ascending part order, as S3 requires.
                await client.CompleteMultipartUploadAsync(completeRequest, cancellationToken);
            }
            catch (Exception)
            {
                // Cleanup incomplete multipart upload
                if (!string.IsNullOrEmpty(uploadId))
                {
                    try
                    {
                        // The abort runs with CancellationToken.None, so cancellation cannot skip
                        // the cleanup.
                        await client.AbortMultipartUploadAsync(new AbortMultipartUploadRequest
                        {
                            BucketName = destBucket,
                            Key = destKey,
                            UploadId = uploadId
                        }, CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        // Abort failures are only logged; the original exception is rethrown.
                        Logger.LogError("Error aborting multipart upload: {0}", ex);
                    }
                }
                // The rethrow keeps the original exception for CopyObjectAsync to map or wrap.
                throw;
            }
        }
    }
    /// <summary>
    /// A key ending in "/" on either side takes the folder path; otherwise one object is copied and
    /// then its source deleted. Project exceptions pass through unchanged. Unsupported S3
    /// operations get a message naming the error code, permission errors are mapped by status code,
    /// and everything else is wrapped with source and destination in the message.
    /// </summary>
    public override async Task MoveObjectAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, TransferOptions options,
        CancellationToken cancellationToken = default, IProgress<ITransferProgress> progress = null, string? id = null, string? name = null, string? destId = null)
    {
        try
        {
            // Validation runs inside the try, so its failures come back wrapped.
            options.ValidateProperties();

            // Check if this is a folder/prefix move operation
            if (sourceKey.EndsWith("/") || destKey.EndsWith("/"))
            {
                // The folder path adds trailing slashes to both keys, so "a" and "b/" are treated
                // as "a/" and "b/".
                await MoveFolderSafeAsync(account, sourceBucket, sourceKey, destBucket, destKey, options, cancellationToken, progress, id);
            }
            else
            {
                // The single-object move first reads the source's metadata, so a missing source
                // fails before anything is copied.
                await MoveFileAsync(account, sourceBucket, sourceKey, destBucket, destKey, options, cancellationToken, progress, id);
            }
        }
        catch (TorraRixException)
        {
            // Re-throw TorraRix exceptions as-is
            throw;
        }
        catch (AmazonS3Exception ex) when (IsUnsupportedOperationError(ex))
        {
            // Provider doesn't support move operations - provide meaningful message
            throw new TorraRixException($"Move operation not supported by provider: {ex.ErrorCode}", ex);
        }
        catch (AmazonS3Exception ex) when (IsPermissionError(ex))
        {
            // Permission issue - more specific error message
            throw CreateException(ex);
        }
        catch (Exception ex)
        {
            // Every other failure, including non-S3 ones from the copy or delete phases, is
            // wrapped here.
            throw new TorraRixException($"Error moving object from {sourceBucket}/{sourceKey} to {destBucket}/{destKey}", ex);
        }
    }

    /// <summary>
    /// Moves a single file by copying it to the destination and then deleting the source
    /// </summary>
    private async Task MoveFileAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey, TransferOptions options,
        CancellationToken cancellationToken, IProgress<ITransferProgress> progress, string? id)
    {
        // One retry count is shared by both phases, so retries used on the copy leave fewer for
        // the delete.
        var retryCount = 0;
        const int maxRetries = 3;
        Exception lastException = null;
        // Once the copy succeeds, this flag makes later loop passes repeat only the delete, never
        // the copy.
        bool copySucceeded = false;

        // Get the metadata to determine the size and check if the object exists
        var objectMetadata = await GetObjectMetadata(account, sourceBucket, sourceKey, cancellationToken, id);
        // The size from the metadata sets both the progress total and the half-size steps of each
        // phase.
        var objectSize = objectMetadata.Size;

        // Initialize progress tracker
        var progressTracker = new TransferProgressTracker(objectSize, progress);
        // Starting is reported with the full size before the copy begins.
        progressTracker.ReportStarting();

        // Retry logic for the entire move operation
        while (retryCount <= maxRetries && !cancellationToken.IsCancellationRequested)
        {
            // Each loop pass runs the copy if it is still needed, then the delete. A failure
            // chooses between retrying, throwing and accepting a partial result.
            try
            {
                // Step 1: Copy the object to the destination (with separate error handling)
                if (!copySucceeded)
                {
                    // The copy reports through this adapter into the move's tracker. Its
                    // completion counts as half the size, and its in-flight bytes are halved and
                    // forwarded as they are. Progress<T> runs callbacks through the captured
                    // synchronization context or the thread pool, so they may arrive after the
                    // awaited copy has returned.
                    await CopyFileAsync(account, sourceBucket, sourceKey, destBucket, destKey, options, cancellationToken,
                        new Progress<ITransferProgress>(p =>
                        {
                            // Forward progress for the copy phase (50% of total progress)
                            if (p.Status == TransferProgressStatus.Completed)
                            {
                                // For example, with a 100-byte object, the copy's completion adds
                                // 50 to the tracker and the delete's completion adds the other 50.
                                progressTracker.ReportChunkCompleted((int)(objectSize / 2));
                            }
                            else if (p.Status == TransferProgressStatus.Transfering)
                            {
                                // Report intermediate progress for copy phase
                                var copyProgress = Math.Min(p.Bytes / 2, objectSize / 2);
                                // These intermediate reports go straight to the caller's reporter,
                                // bypassing the tracker's running total.
                                progress?.Report(new TransferProgress
                                {
                                    Status = TransferProgressStatus.Transfering,
                                    Bytes = copyProgress,
                                    Size = objectSize,
                                    Speed = p.Speed,
                                    Duration = p.Duration
                                });
                            }
                        }), id);

                    // This is set only after the copy has fully finished, so a retry after a
                    // failed delete skips the copy.
                    copySucceeded = true;
                    Logger.LogDebug($"Copy phase completed for file move: {sourceKey} to {destKey}");
                }

                // Step 2: Delete the source object
                await DeleteObjectAsync(account, sourceBucket, sourceKey, cancellationToken, 
                    new Progress<ITransferProgress>(p => {
                        // Forward progress for the delete phase (remaining 50%)
                        if (p.Status == TransferProgressStatus.Completed)
                        {
                            // The delete runs the single-object branch of DeleteObjectAsync, since
                            // the source key does not end in "/".
                            progressTracker.ReportChunkCompleted((int)(objectSize / 2));
                        }
                    }), id);

                // Report completion
                progressTracker.ReportCompleted(objectSize);
                
                Logger.LogDebug($"Successfully moved file {sourceKey} to {destKey}" + (retryCount > 0 ? $" (retry {retryCount})" : ""));
                // Returning here ends the move after both phases succeed.
                return; // Success - exit retry loop
            }
            catch (Exception ex)
            {
                // The last failure is kept for the exception thrown when the loop ends through
                // cancellation.
                lastException = ex;

                // If copy hasn't succeeded yet, we can retry the copy
                if (!copySucceeded)
                {
                    // Determine if this error should be retried
                    bool shouldRetry = false;
                    
                    // Before the copy has succeeded, only transient S3 errors or network-like
                    // exceptions lead to a retry.
                    if (ex is AmazonS3Exception s3Ex)
                    {
                        shouldRetry = IsRetryableError(s3Ex) && 
                                    !IsUnsupportedOperationError(s3Ex) && 
                                    !IsPermissionError(s3Ex);
                    }
                    else if (ex.GetType().Name.Contains("Http") || ex.GetType().Name.Contains("Network") || 
                           ex.GetType().Name.Contains("Socket") || ex.GetType().Name.Contains("Timeout") ||
                           ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
                           ex.Message.Contains("network", StringComparison.OrdinalIgnoreCase))
                    {
                        // Network-related errors are retryable
                        shouldRetry = true;
                    }

                    // At most three retries are made. The next failure after that goes to the else
                    // branch and is rethrown.
                    if (shouldRetry && retryCount < maxRetries)
                    {
                        retryCount++;
                        
                        // Exponential backoff for retries
                        var delayMs = Math.Min(1000 * (int)Math.Pow(2, retryCount - 1), 10000);
                        Logger.LogWarning($"Retry {retryCount}/{maxRetries} for move of {sourceKey} after {delayMs}ms delay. Error: {ex.Message}");
                        
                        // The backoff is 1000, 2000 and 4000 ms, and it uses the caller's token.
                        await Task.Delay(delayMs, cancellationToken);
                        
                        // Continue retry loop to retry the copy
                    }
                    else
                    {
                        // Final copy failure - cannot proceed
                        Logger.LogError($"Failed to copy file {sourceKey} during move after {maxRetries} retries: {ex.Message}");
                        // The rethrow leaves the source untouched, since the delete never ran.
                        throw;
                    }
                }
                else
                {
                    // Copy succeeded but delete failed
                    bool shouldRetryDelete = false;
                    
                    // After a successful copy, the same transient checks decide whether the delete
                    // is retried.
                    if (ex is AmazonS3Exception s3Ex)
                    {
                        shouldRetryDelete = IsRetryableError(s3Ex) && !IsUnsupportedOperationError(s3Ex) && !IsPermissionError(s3Ex);
                    }
                    else if (ex.GetType().Name.Contains("Http") || ex.GetType().Name.Contains("Network") || 
                           ex.GetType().Name.Contains("Socket") || ex.GetType().Name.Contains("Timeout") ||
                           ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
                           ex.Message.Contains("network", StringComparison.OrdinalIgnoreCase))
                    {
                        shouldRetryDelete = true;
                    }

                    // A retried delete shares the retry count with any earlier copy retries.
                    if (shouldRetryDelete && retryCount < maxRetries)
                    {
                        retryCount++;
                        
                        var delayMs = Math.Min(1000 * (int)Math.Pow(2, retryCount - 1), 10000);
                        Logger.LogWarning($"Retry {retryCount}/{maxRetries} for delete phase of move {sourceKey} after {delayMs}ms delay. Error: {ex.Message}");
                        
                        // After the delay, the loop repeats only the delete, because copySucceeded
                        // is true.
                        await Task.Delay(delayMs, cancellationToken);
                        
                        // Continue retry loop to retry only the delete operation
                    }
                    else
                    {
                        // Delete failed but copy succeeded
                        // Report partial success - file was copied but couldn't delete source
                        Logger.LogWarning($"Move operation partially completed: file copied to {destKey} but could not delete source {sourceKey}. Error: {ex.Message}");
                        
                        // Report completion with warnings
                        progressTracker.ReportCompleted(objectSize / 2); // Only move progress for copy phase
                        
                        // The method returns normally, without an exception. The object now exists
                        // at both keys, and completion is reported with half the size.
                        return;
                    }
                }
            }
        }

        // If we exhausted all retries
        throw new TorraRixException($"Failed to move file {sourceKey} after {maxRetries} retries", lastException);
    }

    /// <summary>
    /// Enhanced folder move operation with robust error handling and selective deletion
    /// </summary>
    private async Task MoveFolderSafeAsync(ICloudAccount account, string sourceBucket, string sourceKey, string destBucket, string destKey,
        TransferOptions options, CancellationToken cancellationToken, IProgress<ITransferProgress> progress, string? id)
    {
        // This client, bound to the source bucket's region, lists the sources, deletes them, and
        // also runs the cleanup deletes against the destination bucket.
        using (var client = await CreateClient(account, sourceBucket))
        {
            // Ensure both keys end with "/"
            if (!sourceKey.EndsWith("/")) sourceKey += "/";
            // Both keys are normalised, so the prefix cut used to build destination keys always
            // removes a whole folder segment.
            if (!destKey.EndsWith("/")) destKey += "/";

            // List all objects in the source folder
            var listRequest = new ListObjectsV2Request
            {
                BucketName = sourceBucket,
                Prefix = sourceKey,
                MaxKeys = 1000
            };

            // The total is summed across all listing pages, and the progress tracker uses it.
            long totalSize = 0;
            // The full listing is held in memory across both phases.
            var objectsToMove = new List<S3Object>();

            do
            {
                var listResponse = await client.ListObjectsV2Async(listRequest, cancellationToken);
                objectsToMove.AddRange(listResponse.S3Objects ?? new List<S3Object>());
                totalSize += listResponse.S3Objects?.Sum(obj => obj.Size ?? 0) ?? 0;

                listRequest.ContinuationToken = listResponse.NextContinuationToken;
            }
            while (!string.IsNullOrEmpty(listRequest.ContinuationToken));

            // An empty prefix means nothing to move and is reported as not found.
            if (objectsToMove.Count == 0)
            {
                throw new TorraRixNotFoundException($"Source folder not found: {sourceKey}", "NOT_FOUND");
            }

            // Initialize progress tracker
            var progressTracker = new TransferProgressTracker(totalSize, progress);
            // Starting is reported with the total listed size.
            progressTracker.ReportStarting();

            // These results record which sources have a verified copy. Only those are deleted
            // later, and only those are candidates for cleanup on failure.
            var copyResults = new ConcurrentDictionary<string, CopyResult>();
            // This holds one entry per attempted delete: true for deleted, or accepted as
            // undeletable; false for failed.
            var deleteResults = new ConcurrentDictionary<string, bool>();
            // One semaphore limits both the copy phase and the delete phase. Tasks release their
            // slot when they end.
            var semaphore = new SemaphoreSlim((int)options.ConcurrentChunks);

            Logger.LogDebug($"Starting safe folder move: {objectsToMove.Count} objects, total size: {totalSize} bytes");

            // This try covers both phases. If anything throws, the catch removes destination
            // copies whose sources were not deleted.
            try
            {
                // Start copy phase
                var copyTasks = new List<Task>();

                // Phase 1: Copy all objects to destination with robust error handling
                foreach (var s3Object in objectsToMove)
                {
                    // This wait limits the copy tasks in flight to ConcurrentChunks.
                    await semaphore.WaitAsync(cancellationToken);
                    
                    var copyTask = Task.Run(async () =>
                    {
                        // The destination key swaps the normalised source prefix for the
                        // destination prefix. For example, "a/x.txt" moves to "b/x.txt".
                        var result = new CopyResult
                        {
                            SourceKey = s3Object.Key,
                            DestinationKey = destKey + s3Object.Key.Substring(sourceKey.Length),
                            Size = s3Object.Size ?? 0
                        };

                        // Each object gets at most three copy retries, fixed rather than taken
                        // from options.
                        var retryCount = 0;
                        const int maxRetries = 3;

                        // Cancellation ends the attempts early and leaves the result marked as not
                        // successful.
                        while (retryCount <= maxRetries && !cancellationToken.IsCancellationRequested)
                        {
                            try
                            {
                                result.RetryCount = retryCount;
                                var objectSize = s3Object.Size ?? 0;

                                // Use multipart copy for large objects with enhanced error handling
                                if (objectSize > 100 * 1024 * 1024) // 100 MB threshold
                                {
                                    // Objects above 100 MiB try a multipart copy, falling back to
                                    // a single CopyObject when the provider rejects multipart.
                                    await SafeMultipartCopyObjectAsync(account, sourceBucket, s3Object.Key, destBucket, result.DestinationKey, 
                                                                     objectSize, options, cancellationToken, result);
                                }
                                else
                                {
                                    // Smaller objects are copied with one server-side request.
                                    await SafeSingleCopyObjectAsync(account, sourceBucket, s3Object.Key, destBucket, result.DestinationKey, 
                                                                  cancellationToken, result);
                                }

                                // Success is set directly here. EndTime stays unset, so Duration
                                // reads zero for these results.
                                result.Success = true;
                                // Each copy counts for half the object's size; the delete phase
                                // adds the other half.
                                progressTracker.ReportChunkCompleted((int)(objectSize / 2)); // Only copy progress
                                Logger.LogDebug($"Successfully copied {s3Object.Key} to {result.DestinationKey}" + (retryCount > 0 ? $" (retry {retryCount})" : ""));
                                break; // Success - exit retry loop
                            }
                            catch (Exception ex)
                            {
                                // The failure is recorded before the retry decision, so the last
                                // error and its flags stay on the result.
                                result.MarkFailed(ex);

                                // Determine if this error should be retried
                                bool shouldRetry = false;
                                
                                // Only transient S3 errors that are neither unsupported nor
                                // permission-related lead to a retry.
                                if (ex is AmazonS3Exception s3Ex)
                                {
                                    shouldRetry = IsRetryableError(s3Ex) && 
                                                !IsUnsupportedOperationError(s3Ex) && 
                                                !IsPermissionError(s3Ex);
                                }
                                else if (ex.GetType().Name.Contains("Http") || ex.GetType().Name.Contains("Network") || 
                                       ex.GetType().Name.Contains("Socket") || ex.GetType().Name.Contains("Timeout") ||
                                       ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
                                       ex.Message.Contains("network", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Network-related errors are retryable
                                    shouldRetry = true;
                                }

                                // The backoff is 1000, 2000 and 4000 ms for retries 1 to 3.
                                if (shouldRetry && retryCount < maxRetries)
                                {
                                    retryCount++;
                                    
                                    // Exponential backoff for retries
                                    var delayMs = Math.Min(1000 * (int)Math.Pow(2, retryCount - 1), 10000);
                                    Logger.LogWarning($"Retry {retryCount}/{maxRetries} for {s3Object.Key} after {delayMs}ms delay. Error: {ex.Message}");
                                    
                                    await Task.Delay(delayMs, cancellationToken);
                                }
                                else
                                {
                                    // Final failure - log and give up
                                    if (result.IsUnsupportedOperation)
                                    {
                                        Logger.LogWarning($"Unsupported copy operation for {s3Object.Key}: {ex.Message}");
                                    }
                                    else if (result.IsPermissionError)
                                    {
                                        Logger.LogError($"Permission error copying {s3Object.Key}: {ex.Message}");
                                    }
                                    else if (retryCount >= maxRetries)
                                    {
                                        Logger.LogError($"Failed to copy {s3Object.Key} after {maxRetries} retries during move: {ex.Message}");
                                    }
                                    else
                                    {
                                        Logger.LogError($"Failed to copy object {s3Object.Key} during move: {ex.Message}");
                                    }
                                    // A final failure leaves the result unsuccessful, which keeps
                                    // this object's source from being deleted.
                                    break; // Exit retry loop on final failure
                                }
                            }
                        }

                        // Every object whose copy task ran leaves one result, which the delete
                        // phase looks up by source key.
                        copyResults[s3Object.Key] = result;
                        // The slot is released after the result is stored.
                        semaphore.Release();
                    }, cancellationToken);

                    copyTasks.Add(copyTask);
                }

                // Wait for all copy operations to complete
                await Task.WhenAll(copyTasks);

                // Phase 2: Analyze copy results and determine what can be safely deleted
                var failedCopyResults = copyResults.Values.Where(r => !r.Success).ToList();
                // Only these objects are eligible for deleting their source.
                var successfulCopyResults = copyResults.Values.Where(r => r.Success).ToList();
                var unsupportedOpResults = failedCopyResults.Where(r => r.IsUnsupportedOperation).ToList();
                // Permission failures are grouped to decide whether the whole move is fatal.
                var permissionErrorResults = failedCopyResults.Where(r => r.IsPermissionError).ToList();

                // The totals are logged before any decision to throw.
                Logger.LogInformation($"Move copy phase completed: {successfulCopyResults.Count} successful, {failedCopyResults.Count} failed out of {objectsToMove.Count} total objects");

                // Only throw if there are failures and no successes (complete failure)
                if (successfulCopyResults.Count == 0 && failedCopyResults.Count > 0)
                {
                    // When nothing was copied, the catch finds nothing to clean up, and the
                    // exception carries the first error.
                    var firstError = failedCopyResults.First().Error;
                    throw new TorraRixException($"All copy operations failed during move. Total objects: {objectsToMove.Count}", firstError);
                }

                // Check for permission errors - if all failures are permission errors, it's probably fatal
                if (permissionErrorResults.Count == failedCopyResults.Count && permissionErrorResults.Any())
                {
                    // When every failure is a permission error, the move throws even though some
                    // objects were copied. No source has been deleted yet, so the catch removes
                    // all those destination copies.
                    var permissionError = permissionErrorResults.First().Error;
                    throw new TorraRixException($"All copy operations failed due to insufficient permissions during move. Failed objects: {permissionErrorResults.Count}", permissionError);
                }

                // For operations where some succeeded, log as warning but don't fail completely
                if (failedCopyResults.Any())
                {
                    // Partial copy success continues. Sources whose copy failed stay in place and
                    // are not retried.
                    Logger.LogWarning($"Partial copy phase completed. Will only delete successfully copied objects. Success: {successfulCopyResults.Count}, Failed: {failedCopyResults.Count}");
                }

                Logger.LogDebug($"Copy phase completed. Proceeding to delete {successfulCopyResults.Count} successfully copied objects");

                // Phase 3: Delete only the objects that were successfully copied to destination
                var deleteTasks = new List<Task>();

                // Only sources with a verified destination copy are deleted, so a failed copy
                // never loses data.
                foreach (var s3Object in objectsToMove.Where(obj => copyResults[obj.Key].Success))
                {
                    // The same semaphore that limited copies now limits deletes.
                    await semaphore.WaitAsync(cancellationToken);
                    
                    var deleteTask = Task.Run(async () =>
                    {
                        var retryCount = 0;
                        // Deletes get at most two retries, with shorter backoff than copies.
                        const int maxRetries = 2; // Fewer retries for delete operations
                        // This stays false unless the delete succeeds or the provider does not
                        // support deletion.
                        bool deleteSucceeded = false;

                        // Cancellation ends the attempts with the delete recorded as not done.
                        while (retryCount <= maxRetries && !cancellationToken.IsCancellationRequested)
                        {
                            try
                            {
                                var deleteRequest = new DeleteObjectRequest
                                {
                                    BucketName = sourceBucket,
                                    Key = s3Object.Key
                                };

                                // The delete is sent through the source-region client to the
                                // source bucket.
                                await client.DeleteObjectAsync(deleteRequest, cancellationToken);
                                deleteSucceeded = true;
                                // Each delete adds the other half of the object's size to
                                // progress.
                                progressTracker.ReportChunkCompleted((int)((s3Object.Size ?? 0) / 2)); // Only delete progress
                                Logger.LogDebug($"Successfully deleted source object {s3Object.Key}" + (retryCount > 0 ? $" (retry {retryCount})" : ""));
                                break; // Success - exit retry loop
                            }
                            catch (AmazonS3Exception ex) when (IsUnsupportedOperationError(ex))
                            {
                                // Provider doesn't support deletion
                                Logger.LogWarning($"Delete operation not supported by provider for {s3Object.Key}: {ex.ErrorCode}");
                                // Mark as "completed" since we can't do more
                                deleteSucceeded = true;
                                break;
                            }
                            catch (Exception ex)
                            {
                                // Determine if this error should be retried
                                bool shouldRetry = false;
                                
                                if (ex is AmazonS3Exception s3Ex)
                                {
                                    // Permission errors are not retried. Unsupported errors were
                                    // already handled by the catch above.
                                    shouldRetry = IsRetryableError(s3Ex) && !IsPermissionError(s3Ex);
                                }
                                else if (ex.GetType().Name.Contains("Http") || ex.GetType().Name.Contains("Network") || 
                                       ex.GetType().Name.Contains("Socket") || ex.GetType().Name.Contains("Timeout") ||
                                       ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
                                       ex.Message.Contains("network", StringComparison.OrdinalIgnoreCase))
                                {
                                    shouldRetry = true;
                                }

                                // At most two retries; a third failure gives up on this object.
                                if (shouldRetry && retryCount < maxRetries)
                                {
                                    retryCount++;
                                    
                                    // The backoff is 500 ms, then 1000 ms; the 5000 ms cap is not
                                    // reached with two retries.
                                    var delayMs = Math.Min(500 * (int)Math.Pow(2, retryCount - 1), 5000);
                                    Logger.LogWarning($"Retry {retryCount}/{maxRetries} for delete {s3Object.Key} after {delayMs}ms delay. Error: {ex.Message}");
                                    
                                    await Task.Delay(delayMs, cancellationToken);
                                }
                                else
                                {
                                    // Final delete failure - but copy succeeded, so handle gracefully
                                    Logger.LogError($"Failed to delete source object {s3Object.Key}{(retryCount >= maxRetries ? $" after {maxRetries} retries" : "")}: {ex.Message}");
                                    // Giving up leaves the object at both source and destination,
                                    // recorded as a failed delete.
                                    break; // Exit retry loop - move will be partial
                                }
                            }
                        }

                        // Each attempted delete records its outcome under the source key.
                        deleteResults[s3Object.Key] = deleteSucceeded;
                        // The slot is released once the outcome is recorded.
                        semaphore.Release();
                    }, cancellationToken);

                    deleteTasks.Add(deleteTask);
                }

                // Wait for all deletion operations to complete
                await Task.WhenAll(deleteTasks);

                // Phase 4: Analyze final results and report completion
                var deleteSuccesses = deleteResults.Count(kvp => kvp.Value);
                // Delete failures mean some objects now exist in both places.
                var deleteFailures = deleteResults.Count(kvp => !kvp.Value);
                // Copy successes include objects whose source could not be deleted.
                var copySuccesses = copyResults.Count(kvp => kvp.Value.Success);

                // All three counts are logged before the final progress figure is reported.
                Logger.LogInformation($"Move operation completed: {copySuccesses} objects copied, {deleteSuccesses} source objects deleted, {deleteFailures} delete failures");

                // If some copies succeeded but no deletes succeeded, this is a partial success
                if (deleteFailures > 0)
                {
                    // A partial move is a warning, not an exception, so the call still returns
                    // normally.
                    Logger.LogWarning($"Move completed with partial success: {deleteFailures} source objects could not be deleted but were successfully copied to destination.");
                }

                // Report final progress - even with partial success, we have successfully copied the objects
                var reportedSize = copyResults.Values.Where(r => r.Success && deleteResults.GetValueOrDefault(r.SourceKey))
                                                   .Sum(r => r.Size) +
                                 copyResults.Values.Where(r => r.Success && !deleteResults.GetValueOrDefault(r.SourceKey))
                                                .Sum(r => r.Size) / 2;
                
                // For example, objects of 100 and 60 bytes both copied, with only the 100-byte
                // source deleted, give 100 + 60 / 2 = 130 as the completed size.
                progressTracker.ReportCompleted(reportedSize);

                // The count logged here is the number of copies, which includes objects whose
                // source could not be deleted.
                Logger.LogDebug($"Move folder operation completed: {sourceKey} to {destKey} with {copySuccesses} objects moved successfully");
            }
            catch (Exception)
            {
                // Attempt cleanup of copied objects whose sources were not deleted if move operation fails
                var successfulCopies = copyResults.Values.Where(r => r.Success && !string.IsNullOrEmpty(r.DestinationKey) && !deleteResults.GetValueOrDefault(r.SourceKey)).ToList();
                
                // Only destination copies whose source still exists are removed, so no object is
                // left in two places and none is lost. For example, if five copies succeeded and
                // three sources were deleted before the failure, the remaining two destination
                // copies are removed.
                if (successfulCopies.Any())
                {
                    // The cleanup count is logged before any delete is attempted.
                    Logger.LogWarning($"Move operation failed, attempting to clean up {successfulCopies.Count} successfully copied objects");
                    
                    try
                    {
                        // The cleanup deletes run all at once, without the semaphore.
                        await Task.WhenAll(successfulCopies.Select(async result =>
                        {
                            try
                            {
                                var deleteRequest = new DeleteObjectRequest
                                {
                                    BucketName = destBucket,
                                    Key = result.DestinationKey
                                };
                                // CancellationToken.None lets the cleanup run even after the
                                // caller cancelled. The request goes through the source-region
                                // client against the destination bucket.
                                await client.DeleteObjectAsync(deleteRequest, CancellationToken.None);
                                Logger.LogDebug($"Cleaned up copied object: {result.DestinationKey}");
                            }
                            catch (Exception cleanupEx)
                            {
                                // A failed cleanup delete is logged, and the other cleanup deletes
                                // continue.
                                Logger.LogError($"Failed to cleanup copied object {result.DestinationKey}: {cleanupEx.Message}");
                            }
                        }));
                        
                        // This message is logged even when some cleanup deletes failed.
                        Logger.LogInformation($"Cleanup completed for {successfulCopies.Count} objects");
                    }
                    catch (Exception cleanupEx)
                    {
                        // An error in the cleanup itself is logged so it cannot replace the
                        // original exception.
                        Logger.LogError($"Error during move cleanup: {cleanupEx.Message}");
                    }
                }
                
                // The original exception is rethrown for MoveObjectAsync to map or wrap.
                throw;
            }
        }
    }
}
