using Amazon.Runtime;
using Amazon.S3;
using TorraRix.Cloud.Providers.AWS;
using TorraRix.Entities;
using TorraRix.Security;
using Microsoft.Extensions.Logging;

namespace TorraRix.Cloud.Providers.Atomosphere
{
    /// <summary>
    /// Atomosphere storage speaks the S3 API, so transfers and change-log reading (server access
    /// logs written to the logging bucket, as for AWS and Wasabi) come from the AWS provider; this
    /// class only points the client at the Atomosphere endpoint: the account's ServiceUrl, else
    /// <see cref="AtomosphereCloudProviderServiceOptions.BaseUrl"/>, with the ApiVersion as path.
    /// </summary>
    public class AtomosphereCloudProviderService : AWSCloudProviderService, IAtomosphereCloudProviderService
    {
        public AtomosphereCloudProviderService(ILoggerFactory loggerFactory) : this(new AtomosphereCloudProviderServiceOptions(), loggerFactory)
        {
        }

        public AtomosphereCloudProviderService(AtomosphereCloudProviderServiceOptions options, ILoggerFactory loggerFactory) : this(options, null, loggerFactory)
        {
        }

        public AtomosphereCloudProviderService(AtomosphereCloudProviderServiceOptions options, IUserProvider user, ILoggerFactory loggerFactory)
            : base(new AWSCloudProviderServiceOptions { UserAgent = options?.UserAgent }, user, loggerFactory)
        {
            AtomosphereOptions = options ?? new AtomosphereCloudProviderServiceOptions();
        }

        public virtual AtomosphereCloudProviderServiceOptions AtomosphereOptions { get; }

        protected override void DisposeProvider()
        {
        }

        /// <summary>
        /// The service URL for an account; one endpoint serves every bucket, whatever its region.
        /// </summary>
        protected virtual string GetServiceUrl(ICloudAccount account)
        {
            var baseUrl = !string.IsNullOrEmpty(account?.ServiceUrl) ? account.ServiceUrl : AtomosphereOptions.BaseUrl;
            if (string.IsNullOrEmpty(baseUrl))
                throw new Error.TorraRixValidationException("No Atomosphere URL: set the account's ServiceUrl or the BaseUrl option.", "ATOMOSPHERE_URL");

            return string.IsNullOrEmpty(AtomosphereOptions.ApiVersion)
                ? baseUrl
                : baseUrl.TrimEnd('/') + "/" + AtomosphereOptions.ApiVersion.Trim('/');
        }

        protected override Task<AmazonS3Client> CreateClient(ICloudAccount account, string bucketName = null, int retryCount = 3)
        {
            var serviceUrl = GetServiceUrl(account);
            var config = new AWSCloudProviderServiceS3Config(AtomosphereOptions.UserAgent)
            {
                ServiceURL = serviceUrl,
                ForcePathStyle = true,
                UseHttp = serviceUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase),
                RetryMode = RequestRetryMode.Standard,
                // The configured attempts win over the caller's default.
                MaxErrorRetry = AtomosphereOptions.MaxRetryAttempts >= 0 ? AtomosphereOptions.MaxRetryAttempts : retryCount,
                Timeout = TimeSpan.FromSeconds(AtomosphereOptions.RequestTimeoutSeconds > 0 ? AtomosphereOptions.RequestTimeoutSeconds : 300)
            };

            return Task.FromResult(new AmazonS3Client(account.AccessKey, account.SecretKey, config));
        }

    }
}
