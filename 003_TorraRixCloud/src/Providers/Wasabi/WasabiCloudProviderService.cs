/*
 * Wasabi provider that overrides parts of the AWS S3 provider: client creation, region lookup,
 * access-log row parsing and logging-bucket creation. The endpoint comes from a URL pattern
 * containing a _REGION_ token, and a region-free base URL is derived from it once in the
 * constructor. Each client created for a named bucket first looks up that bucket's region, then
 * uses either the base URL or the pattern filled with that region. Log rows the base parser
 * rejects are retried as move records, and each side of a move becomes a delete or an insert.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using TorraRix.Cloud.Providers.AWS;
using TorraRix.Cloud;
using TorraRix.Entities;
using TorraRix.Error;
using Microsoft.Extensions.Logging;
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TorraRix.Cloud.Providers.Wasabi
{
    public class WasabiCloudProviderService : AWSCloudProviderService, IWasabiCloudProviderService
    {
        /// <summary>
        /// Placeholder in the URL pattern that CreateClient and GetServiceUrl replace with a
        /// bucket's region.
        /// </summary>
        public const string SERVICE_URL_REGION = "_REGION_";

        public string BaseServiceUrl { get; }
        public string ServiceUrlPattern { get; }

        /// <summary>
        /// An empty WASABI_URL counts as unset, so the default pattern is used.
        /// </summary>
        public WasabiCloudProviderService(ILoggerFactory loggerFactory) : this(new WasabiCloudProviderServiceOptions()
        {
            // WASABI_URL points the provider at another S3 host (a local one in tests).
            Url = new Uri(Environment.GetEnvironmentVariable("WASABI_URL") is { Length: > 0 } url ? url : "https://s3._REGION_.wasabisys.com")
        }, loggerFactory)
        {
        }

        public WasabiCloudProviderService(WasabiCloudProviderServiceOptions options, ILoggerFactory loggerFactory) : this(options, null, loggerFactory)
        {
        }

        public WasabiCloudProviderService(WasabiCloudProviderServiceOptions options, TorraRix.Security.IUserProvider user, ILoggerFactory loggerFactory) : base(options, user, loggerFactory)
        {
            _options = options;
            ServiceUrlPattern = options.Url.ToString();
            // The token is removed ignoring case, and the ".." this leaves is collapsed. For the
            // default host "s3._REGION_.wasabisys.com", removal gives "s3..wasabisys.com" and the
            // collapse gives "s3.wasabisys.com".
            BaseServiceUrl = options.Url.ToString().Replace(SERVICE_URL_REGION, "", StringComparison.OrdinalIgnoreCase).Replace("..", ".");
        }

        /// <summary>
        /// Matches only MOVE.OBJECT_FROM and MOVE.OBJECT_TO rows and captures space-separated
        /// fields with lazy groups: key, quoted URI, HTTP status, error code, bytes sent and object
        /// size, up to the space that follows the size.
        /// </summary>
        static readonly Regex LogPattern = new Regex(@"(?<Operation>(MOVE\.OBJECT_FROM)|(MOVE\.OBJECT_TO)) (?<Key>.*?) (?<URI>"".*?"") (?<HttpStatus>.*?) (?<ErrorCode>.*?) (?<BytesSent>.*?) (?<ObjectSize>.*?) ", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        readonly WasabiCloudProviderServiceOptions _options;

        public override WasabiCloudProviderServiceOptions Options => _options;

        protected override void DisposeProvider()
        {
        }

        protected override bool ProcessLogRecord(string row, out IStorageObjectChange res)
        {
            // The S3 log format is tried first; only rows it rejects are checked against the move
            // pattern.
            if (base.ProcessLogRecord(row, out res)) return true;

            var m = LogPattern.Match(row);
            if (m != null && m.Success)
            {
                ObjectChangeType type = ObjectChangeType.Unknown;
                // The pattern ignores case, so "move.object_to" also matches; upper-casing here
                // lets both spellings reach the switch cases.
                switch (m.Groups["Operation"].Value.ToUpper())
                {
                    case "MOVE.OBJECT_FROM":
                        type = ObjectChangeType.Delete;
                        break;

                    case "MOVE.OBJECT_TO":
                        type = ObjectChangeType.Insert;
                        break;
                }

                if (type != ObjectChangeType.Unknown)
                {
                    var key = m.Groups["Key"].Value;

                    // A row counts only when the size parses as a long and the status is exactly
                    // 200. A "-" size or a 404 status leaves the method returning false.
                    if (long.TryParse(m.Groups["ObjectSize"].Value, out var size)
                        && int.TryParse(m.Groups["HttpStatus"].Value, out var http)
                        && http == 200)
                    {
                        // The key is URL-decoded twice: "a%2520b" becomes "a%20b", then "a b".
                        // WebUtility.UrlDecode also turns "+" into a space.
                        key = System.Net.WebUtility.UrlDecode(System.Net.WebUtility.UrlDecode(key));
                        res = new StorageObjectChange
                        {
                            Key = key,
                            Size = size,
                            Type = type
                        };

                        return true;
                    }
                }
            }

            return false;
        }

        protected override async Task<string> GetRegion(ICloudAccount account, string bucketName)
        {
            try
            {
                // This client is created without a bucket name, so CreateClient does not call
                // GetRegion again and the lookup cannot recurse.
                using (var client = await CreateClient(account))
                {
                    var location = await client.GetBucketLocationAsync(bucketName);
                    // An empty location is reported as "us-east-1", the system name of USEast1.
                    return string.IsNullOrEmpty(location.Location) ? Amazon.RegionEndpoint.USEast1.SystemName : location.Location;
                }
            }
            catch (AmazonS3Exception ex)
            {
                throw CreateException(ex);
            }
            catch (Exception ex)
            {
                // Non-S3 failures become a validation exception with code "DEFAULT"; S3 service
                // errors go through CreateException instead.
                throw new TorraRixValidationException("Error getting region.", ex, "DEFAULT");
            }
        }

        /// <summary>
        /// Escapes each path segment separately so the slashes survive: "a b/c#d" becomes
        /// "a%20b/c%23d".
        /// </summary>
        private string EncodeKeyForStringToSign(string key)
        {
            var parts = key.Split('/');
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = Uri.EscapeDataString(parts[i]);
            }
            return string.Join("/", parts);
        }

        /// <summary>
        /// Same per-segment escaping as EncodeKeyForStringToSign.
        /// </summary>
        private string EncodeKeyForUrl(string key)
        {
            var parts = key.Split('/');
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = Uri.EscapeDataString(parts[i]);
            }
            return string.Join("/", parts);
        }

        /// <summary>
        /// Returns only the host part, and "" for null or empty input; a relative string makes the
        /// Uri constructor throw.
        /// </summary>
        private string ExtractHostFromServiceUrl(string serviceUrl)
        {
            if (string.IsNullOrEmpty(serviceUrl))
                return string.Empty;
            var uri = new Uri(serviceUrl);
            return uri.Host;
        }

        /// <summary>
        /// Each call with a bucket name costs an extra GetBucketLocation request through a separate
        /// client before the real client is built.
        /// </summary>
        protected override async Task<AmazonS3Client> CreateClient(ICloudAccount account, string bucketName = null, int retryCount = 3)
        {
            var serviceUrl = BaseServiceUrl;

            if (!string.IsNullOrEmpty(bucketName))
            {
                //  Getting bucket region and setting service URL
                var region = await GetRegion(account, bucketName);
                // "us-east-1", compared case-insensitively through ToLower, uses the base URL. Any
                // other region fills the pattern: "eu-central-1" with the default pattern gives
                // host "s3.eu-central-1.wasabisys.com".
                serviceUrl = region.ToLower() == "us-east-1"
                                ? BaseServiceUrl
                                : ServiceUrlPattern.Replace(SERVICE_URL_REGION, region, StringComparison.OrdinalIgnoreCase);
            }

            // ForcePathStyle keeps the bucket in the request path rather than the host name, so
            // the regional host stays fixed. Standard retry mode allows retryCount retries, 3 by
            // default.
            var config = new AWSCloudProviderServiceS3Config(Options?.UserAgent)
            {
                ServiceURL = serviceUrl,
                RetryMode = RequestRetryMode.Standard,
                MaxErrorRetry = retryCount,
                ForcePathStyle = true
            };
            return new AmazonS3Client(account.AccessKey, account.SecretKey, config);
        }

        /// <summary>
        /// Chooses the endpoint the same way as CreateClient but waits synchronously on GetRegion
        /// through .Result.
        /// </summary>
        private string GetServiceUrl(ICloudAccount account, string bucketName)
        {
            var serviceUrl = BaseServiceUrl;

            if (!string.IsNullOrEmpty(bucketName))
            {
                //  Getting bucket region and setting service URL
                var region = GetRegion(account, bucketName).Result;
                serviceUrl = region.ToLower() == "us-east-1"
                                ? BaseServiceUrl
                                : ServiceUrlPattern.Replace(SERVICE_URL_REGION, region, StringComparison.OrdinalIgnoreCase);
            }

            return serviceUrl;
        }

        protected override async Task CreateStorageLoggingBucket(ICloudAccount account, string storageName, string targetBucketName)
        {
            // The client targets the region of the source storage, not the new logging bucket.
            var client = await CreateClient(account, storageName);
            using (client)
            {
                // The logging bucket is requested in us-east-1 with the LogDeliveryWrite canned
                // ACL, which grants the S3 log delivery group write access.
                var req = new PutBucketRequest()
                {
                    BucketName = targetBucketName,
                    BucketRegionName = "us-east-1",
                    CannedACL = S3CannedACL.LogDeliveryWrite
                };
                var res = await client.PutBucketAsync(req);
            }
        }
    }
}
