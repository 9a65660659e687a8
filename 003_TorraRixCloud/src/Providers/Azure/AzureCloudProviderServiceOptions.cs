using Microsoft.Extensions.Configuration;

namespace TorraRix.Cloud.Providers.Azure;

/// <summary>
/// Azure Storage provider-specific settings that extend <see cref="CloudProviderServiceOptions"/>.
/// </summary>
/// <remarks>
/// Currently all settings are inherited from the base class.
/// This class exists to provide a strongly-typed configuration section for Azure
/// and to allow adding Azure-specific settings in the future.
/// </remarks>
public class AzureCloudProviderServiceOptions : CloudProviderServiceOptions
{
    /// <summary>
    /// The parameterless constructor lets the options be created empty and filled by binding.
    /// </summary>
    public AzureCloudProviderServiceOptions() : base() { }

    /// <summary>
    /// All section reading and optional validation is done by the base constructor.
    /// </summary>
    public AzureCloudProviderServiceOptions(IConfiguration config, string configSectionName, bool validate = false)
        : base(config, configSectionName, validate) { }
}
