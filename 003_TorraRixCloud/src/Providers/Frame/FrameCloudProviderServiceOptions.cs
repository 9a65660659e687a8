using Microsoft.Extensions.Configuration;

namespace TorraRix.Cloud.Providers.Frame
{
    /// <summary>
    /// Settings of the Frame.io provider. The account's SecretKey is the API (bearer) token.
    /// </summary>
    public class FrameCloudProviderServiceOptions : CloudProviderServiceOptions
    {
        public FrameCloudProviderServiceOptions()
        {
        }

        public FrameCloudProviderServiceOptions(IConfiguration config, string configSectionName, bool validate = false) : base(config, configSectionName, validate)
        {
        }

        /// <summary>
        /// Base address of the Frame.io API (v2); an account's ServiceUrl takes precedence.
        /// </summary>
        public Uri Url { get; set; } = new Uri("https://api.frame.io/v2/");

        public string UserAgent { get; set; } = "Belnenia/V1";
    }
}
