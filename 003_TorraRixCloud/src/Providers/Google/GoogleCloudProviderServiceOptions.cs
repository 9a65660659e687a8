using Microsoft.Extensions.Configuration;

namespace TorraRix.Cloud.Providers.Google;

/// <summary>
/// Options of the Google Cloud Storage provider; it reads none of its own yet.
/// </summary>
public class GoogleCloudProviderServiceOptions : CloudProviderServiceOptions
{
    public GoogleCloudProviderServiceOptions()
    {
    }

    public GoogleCloudProviderServiceOptions(IConfiguration config, string configSectionName, bool validate = false) : base(config, configSectionName, validate)
    {
    }
}
