using TorraRix.Cloud.Providers;
using Microsoft.Extensions.Configuration;

namespace TorraRix.Cloud.Providers.Atomosphere
{
    /// <summary>
    /// Settings for the Atomosphere provider, layered on the shared provider options; the extra
    /// properties carry no validation here.
    /// </summary>
    public class AtomosphereCloudProviderServiceOptions : CloudProviderServiceOptions
    {
        public AtomosphereCloudProviderServiceOptions() : base()
        {
        }

        /// <summary>
        /// Binds from the named configuration section through the base constructor, which also
        /// receives the validate flag.
        /// </summary>
        public AtomosphereCloudProviderServiceOptions(IConfiguration config, string configSectionName, bool validate = false) : base(config, configSectionName, validate)
        {
        }

        /// <summary>
        /// User Agent string to use in API requests
        /// </summary>
        public string UserAgent { get; set; }
        
        /// <summary>
        /// Atomosphere API base URL
        /// </summary>
        public string BaseUrl { get; set; }
        
        /// <summary>
        /// Atomosphere API version
        /// </summary>
        public string ApiVersion { get; set; }
        
        /// <summary>
        /// Request timeout in seconds
        /// </summary>
        public int RequestTimeoutSeconds { get; set; } = 300;
        
        /// <summary>
        /// Maximum number of retry attempts for failed requests
        /// </summary>
        public int MaxRetryAttempts { get; set; } = 3;
    }
}
