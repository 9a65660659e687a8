/*
 * Reuses the AWS provider's option loading unchanged for the generic S3 provider; both
 * constructors forward to the base class without adding settings.
 */
using TorraRix.Cloud.Providers.AWS;
using Microsoft.Extensions.Configuration;

namespace TorraRix.Cloud.Providers.GenericS3;

public class GenericS3CloudProviderServiceOptions : AWSCloudProviderServiceOptions
{
    public GenericS3CloudProviderServiceOptions()
    {
    }

    public GenericS3CloudProviderServiceOptions(IConfiguration config, string configSectionName, bool validate = false) : 
        base(config, configSectionName, validate)
    {
    }
}
