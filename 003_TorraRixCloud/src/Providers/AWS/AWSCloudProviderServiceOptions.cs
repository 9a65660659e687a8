using Microsoft.Extensions.Configuration;

namespace TorraRix.Cloud.Providers.AWS
{
    /// <summary>
    /// Options for the S3 provider. Values come from the base constructor reading the named
    /// configuration section.
    /// </summary>
    public class AWSCloudProviderServiceOptions : CloudProviderServiceOptions
    {
        public AWSCloudProviderServiceOptions()
        {
        }

        /// <summary>
        /// Binding and optional validation are left to the base class.
        /// </summary>
        public AWSCloudProviderServiceOptions(IConfiguration config, string configSectionName, bool validate = false)
            : base(config, configSectionName, validate)
        {
        }

        // Overrides to the S3 client API UserAgent, this is needed if we have custom HTTP clients we want to use
        public string UserAgent { get; set; }

    }
}
