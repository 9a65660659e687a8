using TorraRix.Cloud.Providers.AWS;
using Microsoft.Extensions.Configuration;
using System;

namespace TorraRix.Cloud.Providers.Wasabi
{
    /// <summary>
    /// Adds a per-bucket byte limit and three endpoints to the S3 options. The default limit is 20
    /// × 2^40 = 21990232555520 bytes, so TB here means binary terabytes. The three Uri properties
    /// stay null unless something sets them.
    /// </summary>
    public class WasabiCloudProviderServiceOptions
        : AWSCloudProviderServiceOptions
    {
        #region Constructors

        public WasabiCloudProviderServiceOptions()
        {
        }
        /// <summary>
        /// Does no work of its own. Reading the section and the optional validation, which is off
        /// unless asked for, are left to the base constructor.
        /// </summary>
        public WasabiCloudProviderServiceOptions(IConfiguration config, string configSectionName, bool validate = false)
            : base(config, configSectionName, validate)
        {
        }

        #endregion Constructors

        #region Properties - Public

        // 20 TB
        public long MaxBucketBytes { get; set; } = 21990232555520;

        /// <summary>
        /// Wasabi URL
        /// </summary>
        /// <value>
        /// The URL.
        /// </value>
        public Uri Url { get; set; }
        /// <summary>
        /// Wasabi URL for billing calls
        /// </summary>
        public Uri BillingUrl { get; set; }
        /// <summary>
        /// Wasabi URL for auth calls
        /// </summary>
        public Uri AuthUrl { get; set; }

        #endregion Properties - Public
    }
}
