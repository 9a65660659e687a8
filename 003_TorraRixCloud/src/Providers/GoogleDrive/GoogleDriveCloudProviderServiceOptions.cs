/*
 * Adds Google Drive client ID and secret settings to the shared provider options, and both
 * constructors leave all configuration loading and validation to the base class.
 */
using Microsoft.Extensions.Configuration;

namespace TorraRix.Cloud.Providers.GoogleDrive;

public class GoogleDriveCloudProviderServiceOptions : CloudProviderServiceOptions
{
    public GoogleDriveCloudProviderServiceOptions() : base()
    {

    }

    public GoogleDriveCloudProviderServiceOptions(IConfiguration config, string configSectionName, bool validate = false)
        : base(config, configSectionName, validate)
    {

    }

    public string? ClientId { get; set; }

    public string? ClientSecret { get; set; }
}
