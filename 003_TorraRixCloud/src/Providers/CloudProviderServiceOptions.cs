/*
 * Abstract options base shared by cloud providers. It is built either empty for manual setup or
 * from a named configuration section through OptionBase, with validation only when requested.
 */
using TorraRix.Common;
using TorraRix.Cloud;
using Microsoft.Extensions.Configuration;
using System.Data.Common;

namespace TorraRix.Cloud.Providers
{
    public abstract class CloudProviderServiceOptions : OptionBase, ICloudProviderServiceOptions
    {
        public CloudProviderServiceOptions()
        {
        }

        public CloudProviderServiceOptions(IConfiguration config, string configSectionName, bool validate = false) : base(config, configSectionName, validate, true)
        {
        }
    }
}
